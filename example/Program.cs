/*
 * The example host: plays the game and its mod loader for the two plug-ins. It starts them through
 * the stand-in Chainloader, builds the main menu, then reads one command a line from standard input
 * and runs frames, printing what OnGUI drew in the last frame after each command. The Host button
 * starts a host session and builds a small base. README.md lists the commands.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class ExampleHost
    {
        public static void StartMods() =>
            Chainloader.Start(typeof(DiscordInviteMod.DiscordInvitePlugin).Assembly, typeof(FurniturePresetsMod.FurniturePresetsPlugin).Assembly);

        /// <summary>
        /// The main menu panel under a visible CanvasGroup, with the Host and Settings buttons, and
        /// the inactive Settings panel whose images carry the game's art (blank placeholders here).
        /// </summary>
        public static void BuildMenu()
        {
            // NetworkManager's Awake sets Singleton during AddComponent, and StartHost later reads
            // that Singleton.
            new GameObject("NetworkManager").AddComponent<NetworkManager>();
            var canvas = new GameObject("Canvas");
            var menu = Child(canvas, "Menu");
            // CanvasGroup starts with alpha 1 and interactable true, so the menu starts shown.
            menu.AddComponent<CanvasGroup>();
            var buttons = Child(Child(menu, "Button parent"), "Buttons");
            Child(buttons, "Host").AddComponent<Button>().onClick.AddListener(StartHost);
            Child(buttons, "Settings").AddComponent<Button>();
            var settings = Child(canvas, "Settings");
            // Objects under the inactive Settings panel are skipped by GameObject.Find and by
            // FindObjectsByType with Exclude, but are still returned by
            // Resources.FindObjectsOfTypeAll.
            settings.SetActive(false);
            Child(settings, "Image").AddComponent<Image>().sprite = BlankSprite();
            Child(Child(settings, "SGButtonPrimaryUGUI"), "Bg").AddComponent<Image>().sprite = BlankSprite();
        }

        /// <summary>
        /// Starts a host session, hides the menu, builds the base and spawns this machine's player.
        /// </summary>
        public static void StartHost()
        {
            // After this, IsServer reads true on every NetworkBehaviour.
            NetworkManager.Singleton.StartHost();
            // Hiding the canvas also hides the Host and Settings buttons from PressButton, which
            // finds only active buttons.
            GameObject.Find("Canvas").SetActive(false);
            new GameObject("HomeManager").AddComponent<HomeManager>();
            new GameObject("GameProgressionManager").AddComponent<GameProgressionManager>().CurrentGameState = GameProgressionManager.GameState.InLobby;
            // If ItemList.Items starts empty, each item's index is its place here: Helmet 0, Vest
            // 1, Gloves 2, Boots 3.
            foreach (string item in new[] { "Helmet", "Vest", "Gloves", "Boots" }) ItemList.Items.Add(new ItemData { name = item });
            AddFurniture("Chair(Clone)", "Chair", new Vector3(1f, 0f, 2f));
            AddFurniture("Table", "Table", new Vector3(3f, 0f, 2f));
            // The lamp gets no FurnitureData; AddFurniture leaves the field null for a null name.
            AddFurniture("Lamp(Clone)", null, new Vector3(5f, 0f, 1f));
            AddFurniture("Stockpile", "Stockpile", new Vector3(8f, 0f, 8f));
            // The first mannequin gets Helmet in slot 0 and Vest in slot 1, the second gets Gloves
            // in slot 2, so Outfit gives "0=Helmet 1=Vest" and "2=Gloves".
            Dress(AddFurniture("Mannequin(Clone)", "Mannequin", new Vector3(-2f, 0f, 4f)).AddComponent<Mannequin>(), 0, "Helmet", "Vest");
            Dress(AddFurniture("Mannequin(Clone)", "Mannequin", new Vector3(-4f, 0f, 4f)).AddComponent<Mannequin>(), 2, "Gloves");

            var player = new GameObject("Player").AddComponent<PlayerNetworking>();
            // IsLocalPlayer is set before OnEntitySpawned, so code running inside that call
            // already sees this player as the local one.
            player.IsLocalPlayer = true;
            player.OnEntitySpawned();
            // Inventory is null until OnEntitySpawned adds it, so this call must come after it;
            // the boots become a loose ItemInstance that PrintScene lists.
            player.Inventory.SpawnItem("Boots", new Vector3(0f, 0f, 3f));
        }

        /// <summary>
        /// Only the parent is set; the child keeps position zero and the default rotation and
        /// scale.
        /// </summary>
        public static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        public static GameObject AddFurniture(string objectName, string dataName, Vector3 position)
        {
            var furniture = new GameObject(objectName);
            furniture.transform.position = position;
            furniture.AddComponent<Rigidbody>();
            // NetworkTransform offers Teleport, which moves, turns and scales the object at once.
            furniture.AddComponent<NetworkTransform>();
            furniture.AddComponent<Furniture>().FurnitureData = dataName == null ? null : new FurnitureData { name = dataName };
            return furniture;
        }

        /// <summary>
        /// Puts the named items into consecutive slots from the first one given.
        /// </summary>
        public static void Dress(Mannequin mannequin, int firstSlot, params string[] items)
        {
            foreach (string item in items)
            {
                // firstSlot++ fills consecutive slots; a full or out-of-range slot makes
                // TryAddItemToSlot return 0 and leaves the mannequin unchanged.
                mannequin.TryAddItemToSlot(new ItemData.InstanceData { itemIndex = ItemList.Items.FindIndex(i => i.name == item) }, firstSlot++);
            }
        }

        /// <summary>
        /// Clicks the active uGUI button of that name, as the player would.
        /// </summary>
        public static void PressButton(string name) =>
            UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(b => b.name == name).onClick.Invoke();

        /// <summary>
        /// The mannequin's filled slots as "slot=item" pairs, such as "0=Helmet 1=Vest".
        /// </summary>
        public static string Outfit(Mannequin mannequin) => string.Join(" ", Enumerable.Range(0, 10)
            .Where(slot => mannequin.GetItemInSlot(slot).IsValidItem)
            .Select(slot => slot + "=" + mannequin.GetItemData(mannequin.GetItemInSlot(slot).ItemIndex).name));

        private static Sprite BlankSprite() => Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));

        public static void Main()
        {
            // Plug-ins that read Paths.PluginPath get the BepInEx/plugins folder under the working
            // directory.
            Paths.PluginPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
            // Each plug-in's Awake runs here, before any menu object exists; their Start waits for
            // the first frame, which comes after BuildMenu.
            StartMods();
            BuildMenu();
            // The first frame runs every Start, plug-ins' included, and its repaint fills
            // GameHost.Drawn for the first print.
            GameHost.Frame();
            PrintDrawn();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Trim keeps leading spaces from giving an empty command word; "click 10 20"
                // splits into "click" and "10 20", and an empty line falls to the help text.
                string[] words = line.Trim().Split(' ', 2);
                string argument = words.Length > 1 ? words[1] : "";
                Console.WriteLine("> " + line);
                try
                {
                    switch (words[0])
                    {
                        case "key":
                            // The name is case-insensitive, so "key f1" gives KeyCode.F1; an
                            // unknown name throws ArgumentException, which is caught below.
                            GameHost.Key(Enum.Parse<KeyCode>(argument, true));
                            GameHost.Frame();
                            break;
                        case "click":
                            // Invariant culture makes "1.5" parse the same in any locale; one
                            // number throws IndexOutOfRangeException and a word throws
                            // FormatException.
                            float[] xy = argument.Split(' ').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                            GameHost.Click(new Vector2(xy[0], xy[1]));
                            GameHost.Frame();
                            break;
                        case "type":
                            GameHost.Type(argument);
                            GameHost.Frame();
                            break;
                        case "button":
                            PressButton(argument);
                            GameHost.Frame();
                            break;
                        case "wait":
                            // Wait runs its own frames, for 0.5 seconds ceil(30 - 0.001) = 30 of
                            // them, so no extra frame follows.
                            GameHost.Wait(float.Parse(argument, CultureInfo.InvariantCulture));
                            break;
                        case "scene":
                            PrintScene();
                            // No frame ran, so Drawn is unchanged and not printed again.
                            continue;
                        default:
                            Console.WriteLine("Commands: key <KeyCode>, click <x> <y>, type <text>, button <name>, wait <seconds>, scene");
                            continue;
                    }
                    PrintDrawn();
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is InvalidOperationException)
                {
                    Console.WriteLine("Cannot run that: " + ex.Message);
                }
            }
        }

        private static void PrintDrawn()
        {
            // Drawn holds only the last frame's repaint, cleared at the start of that repaint.
            Console.WriteLine(GameHost.Drawn.Count == 0 ? "  (nothing drawn)" : "  drawn:");
            foreach (var control in GameHost.Drawn)
            {
                // A control with a texture is shown by its size, any other by its quoted text.
                string content = control.Texture != null ? $"[texture {control.Texture.width}x{control.Texture.height}]" : $"\"{control.Text}\"";
                Console.WriteLine($"    {control.Kind} {content} at {control.Rect}{(control.Enabled ? "" : " disabled")}");
            }
        }

        private static void PrintScene()
        {
            foreach (var furniture in UnityEngine.Object.FindObjectsByType<Furniture>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // A mannequin is a Furniture whose object also holds a Mannequin component; only
                // active objects are listed.
                var mannequin = furniture.GetComponent<Mannequin>();
                string items = mannequin == null ? "" : $" pose {mannequin.PoseIndex}, items: {Outfit(mannequin)}";
                Console.WriteLine($"  {(mannequin == null ? "Furniture" : "Mannequin")} {furniture.name} at {furniture.transform.position} rot {furniture.transform.rotation}{items}");
            }
            foreach (var item in UnityEngine.Object.FindObjectsByType<ItemInstance>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // A despawned item has been destroyed and is no longer found here.
                Console.WriteLine($"  Loose item {item.name} at {item.transform.position}");
            }
        }
    }
}
