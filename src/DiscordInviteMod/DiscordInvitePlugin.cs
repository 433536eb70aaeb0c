/*
 * Shows a clickable invite logo in the top-right corner of the game's main menu and opens an
 * invite link when it is clicked. The plugin creates one persistent host object carrying
 * DiscordInviteComponent, which loads the logo and arrow images from a local cache or downloads
 * them. A polling coroutine watches the menu's button panel and sets the flags that OnGUI reads to
 * decide whether to draw. A PlayerPrefs flag records the first click, and after it the arrows and
 * their image are dropped for good.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using UnityEngine.Networking;
using BepInEx.Bootstrap;
using UnityEngine.UI;
using UnityEngine.Events;

namespace DiscordInviteMod
{
    [BepInPlugin("Zenritec.discord_invite", "Discord Invite Button", "1.0.3")]
    public class DiscordInvitePlugin : BaseUnityPlugin
    {
        private const string SharedObjectName = "SharedDiscordInviteButton_BG";

        private void Awake()
        {
            // The lookup by a shared name lets several mods carrying this code share one button,
            // because only the first to load creates the host object.
            if (GameObject.Find(SharedObjectName) == null)
            {
                GameObject go = new GameObject(SharedObjectName); 
                // The host object must survive scene loads so the polling coroutine and the cached
                // textures persist between menu and game scenes.
                DontDestroyOnLoad(go);
                go.AddComponent<DiscordInviteComponent>();
                Logger.LogInfo("Discord Invite Button initialized successfully!");
            }
            else
            {
                Logger.LogInfo("Discord Invite Button already exists from another mod. Skipping creation.");
            }
        }
    }

    public class DiscordInviteComponent : MonoBehaviour
    {
        private readonly string discordUrl = "https://discord.gg/exampleinvite";
        private readonly string logoUrl = "https://i.imgur.com/examplelogo.png?maxwidth=520&shape=thumb&fidelity=high";
        private readonly string arrowUrl = "https://i.imgur.com/examplearrow.png?maxwidth=520&shape=thumb&fidelity=high";

        private Texture2D logoTexture;
        private Texture2D arrowTexture;

        /// <summary>
        /// Sizes and offsets are in GUI pixels, measured from the screen's top-left corner.
        /// </summary>
        private readonly float logoSize = 300f;
        private readonly float padding = 40f;

        private readonly float arrowSize = 160f;
        /// <summary>
        /// Arrow centres sit this far from the logo centre and swing by plus or minus
        /// animAmplitude, so from 235 to 285 pixels.
        /// </summary>
        private readonly float baseRadius = 260f; 
        private readonly float animAmplitude = 25f; 
        private readonly float animSpeed = 5f;      

        private GUIStyle transparentStyle;
        private string folderPath;
        private const string PrefsKey = "Zenritec_DiscordInvite_HasClicked";

        /// <summary>
        /// Persisted under PrefsKey, so once set in any session the arrows are never loaded or
        /// drawn again.
        /// </summary>
        private bool hasClickedLogo = false;
        /// <summary>
        /// Written by CheckMenuState every half second and read by OnGUI each frame.
        /// </summary>
        private bool shouldShowButton = false;  
        /// <summary>
        /// Set by any main-menu button click and cleared by Escape or by the menu disappearing, so
        /// the logo hides while the player is inside another menu.
        /// </summary>
        private bool isSubMenuOpen = false;     

        /// <summary>
        /// Remembers which buttons already have a listener, so repeated polls never add a second
        /// listener to the same button.
        /// </summary>
        private HashSet<Button> hookedButtons = new HashSet<Button>();

        private void Start()
        {
            // The arrow image is only fetched when the flag is unset, so a returning user never
            // downloads it.
            hasClickedLogo = PlayerPrefs.GetInt(PrefsKey, 0) == 1;

            folderPath = System.IO.Path.Combine(Paths.PluginPath, "DiscordInviteMod");
            if (!System.IO.Directory.Exists(folderPath))
            {
                System.IO.Directory.CreateDirectory(folderPath);
            }

            StartCoroutine(LoadOrDownloadImage(logoUrl, "DiscordLogoCache.png", (result) => logoTexture = result));
            
            if (!hasClickedLogo)
            {
                StartCoroutine(LoadOrDownloadImage(arrowUrl, "DiscordArrowCache.png", (result) => arrowTexture = result));
            }

            StartCoroutine(CheckMenuState());
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape also resets the flag, and the next poll, within 0.5 seconds, brings the
                // logo back.
                isSubMenuOpen = false;
            }
        }

        private IEnumerator CheckMenuState()
        {
            while (true)
            {
                // The full path is tried first, then any object named "Buttons" whose parent is
                // named "Button parent", so the panel is still found if the outer hierarchy
                // differs.
                GameObject mainButtonsObj = GameObject.Find("Canvas/Menu/Button parent/Buttons");
                
                if (mainButtonsObj == null)
                {
                    GameObject buttonsObj = GameObject.Find("Buttons");
                    if (buttonsObj != null && buttonsObj.transform.parent != null && buttonsObj.transform.parent.name == "Button parent")
                    {
                        mainButtonsObj = buttonsObj;
                    }
                }

                if (mainButtonsObj == null) 
                {
                    shouldShowButton = false;
                    isSubMenuOpen = false;
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                // A fully faded or non-interactable CanvasGroup above the panel counts as hidden.
                // A panel without one counts as visible.
                CanvasGroup cg = mainButtonsObj.GetComponentInParent<CanvasGroup>();
                bool isVisible = true;

                if (cg != null)
                {
                    if (cg.alpha <= 0.01f || !cg.interactable)
                    {
                        isVisible = false;
                    }
                }

                if (!isVisible)
                {
                    shouldShowButton = false;
                    isSubMenuOpen = false;
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                shouldShowButton = !isSubMenuOpen;

                // Passing true also picks up inactive buttons, so they get a listener before they
                // ever appear.
                Button[] buttons = mainButtonsObj.GetComponentsInChildren<Button>(true);
                foreach (var btn in buttons)
                {
                    if (hookedButtons.Add(btn))
                    {
                        btn.onClick.AddListener(() => { isSubMenuOpen = true; });
                    }
                }

                yield return new WaitForSeconds(0.5f);
            }
        }

        private IEnumerator LoadOrDownloadImage(string url, string fileName, Action<Texture2D> onLoaded)
        {
            string localPath = System.IO.Path.Combine(folderPath, fileName);

            // Cached files are read through a file URL with forward slashes. If reading fails, the
            // code falls through to a fresh download.
            if (System.IO.File.Exists(localPath))
            {
                string fileUrl = "file://" + localPath.Replace("\\", "/");
                using (UnityWebRequest uwr = UnityWebRequestTexture.GetTexture(fileUrl))
                {
                    yield return uwr.SendWebRequest();
                    if (uwr.result == UnityWebRequest.Result.Success)
                    {
                        onLoaded?.Invoke(DownloadHandlerTexture.GetContent(uwr));
                        yield break;
                    }
                }
            }

            using (UnityWebRequest uwr = UnityWebRequestTexture.GetTexture(url))
            {
                yield return uwr.SendWebRequest();
                // When the download fails, onLoaded is never called, so the texture stays null and
                // OnGUI draws the text fallback instead.
                if (uwr.result == UnityWebRequest.Result.Success)
                {
                    onLoaded?.Invoke(DownloadHandlerTexture.GetContent(uwr));

                    try
                    {
                        // The raw downloaded bytes are cached, not a re-encoded texture, and a
                        // failed write is ignored because the texture is already in use.
                        System.IO.File.WriteAllBytes(localPath, uwr.downloadHandler.data);
                    }
                    catch { }
                }
            }
        }

        private void OnGUI()
        {
            if (!shouldShowButton) return;

            // The button is hidden whenever a network session is running as client or host, which
            // limits it to the menu.
            if (Unity.Netcode.NetworkManager.Singleton != null)
            {
                if (Unity.Netcode.NetworkManager.Singleton.IsClient || Unity.Netcode.NetworkManager.Singleton.IsServer)
                    return;
            }

            // A lower depth draws this GUI above other OnGUI scripts.
            GUI.depth = -1000;

            // On a 1920-pixel-wide screen this gives x = 1920 - 300 - 40 = 1580 and y = 40, so the
            // logo centre is at (1730, 190).
            Rect logoRect = new Rect(
                Screen.width - logoSize - padding,
                padding,
                logoSize,
                logoSize
            );

            if (!hasClickedLogo && logoTexture != null && arrowTexture != null)
            {
                float centerCircleX = logoRect.x + (logoSize / 2f);
                float centerCircleY = logoRect.y + (logoSize / 2f);

                // Each row holds the placement angle around the logo in radians, the arrow's
                // rotation in degrees, and a phase offset in radians. For the first row, cos(PI) =
                // -1 puts the arrow 235 to 285 pixels left of the centre, at the same height.
                float[,] angles = new float[,] 
                {
                    { Mathf.PI, 90f, 0f },
                    { 2.35619449f, 45f, 2f },
                    { Mathf.PI / 2f, 0f, 4f }
                };

                for (int i = 0; i < 3; i++)
                {
                    float angle = angles[i, 0];
                    float rotationAngle = angles[i, 1];
                    float phaseOffset = angles[i, 2];

                    // The phase offsets of 0, 2 and 4 radians keep the three arrows pulsing out of
                    // step with one another.
                    float dynamicRadius = baseRadius + (Mathf.Sin(Time.realtimeSinceStartup * animSpeed + phaseOffset) * animAmplitude);

                    float px = centerCircleX + Mathf.Cos(angle) * dynamicRadius;
                    float py = centerCircleY + Mathf.Sin(angle) * dynamicRadius;

                    Rect arrowRect = new Rect(
                        px - (arrowSize / 2f),
                        py - (arrowSize / 2f),
                        arrowSize,
                        arrowSize
                    );

                    // The rotation changes the global GUI matrix, so it is saved and restored to
                    // keep it from affecting the next arrow or the logo.
                    Matrix4x4 original = GUI.matrix;
                    GUIUtility.RotateAroundPivot(rotationAngle, new Vector2(px, py));
                    GUI.DrawTexture(arrowRect, arrowTexture, ScaleMode.ScaleToFit, true);
                    GUI.matrix = original;
                }
            }

            if (logoTexture != null)
            {
                // The style is built lazily here because GUI.skin is only available inside OnGUI.
                // Clearing the backgrounds leaves only the logo image visible.
                if (transparentStyle == null)
                {
                    transparentStyle = new GUIStyle(GUI.skin.button);
                    
                    transparentStyle.normal.background = null;
                    transparentStyle.hover.background = null;
                    transparentStyle.active.background = null;
                }

                if (GUI.Button(logoRect, logoTexture, transparentStyle))
                {
                    HandleLogoClick();
                }
            }
            else
            {
                GUIStyle fallbackStyle = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 14,
                    fontStyle = FontStyle.Bold
                };
                // This is the text button drawn until the logo texture arrives, or for good if
                // both the cache and the download fail.
                if (GUI.Button(new Rect(Screen.width - 150 - padding, padding, 150, 50), "Discord", fallbackStyle))
                {
                    HandleLogoClick();
                }
            }
        }

        private void HandleLogoClick()
        {
            // Only the first click persists the flag and frees the arrow texture. Every click
            // opens the link.
            if (!hasClickedLogo)
            {
                hasClickedLogo = true;
                PlayerPrefs.SetInt(PrefsKey, 1);
                PlayerPrefs.Save();

                if (arrowTexture != null)
                {
                    Destroy(arrowTexture);
                    arrowTexture = null;
                }
            }

            Application.OpenURL(discordUrl);
        }
    }
}
