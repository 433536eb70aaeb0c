/*
 * Adds a host-only in-game menu that saves the current base layout to a text file and later
 * reapplies it. Update limits everything to the local host player, toggles the menu on the
 * configured key, and refreshes a cached flag once per second that says whether loading is
 * allowed. OnGUI draws the menu from that cache and calls SavePreset, LoadPreset or a file delete.
 * SavePreset walks all active Furniture and Mannequin objects and writes them as sectioned
 * key=value text. LoadPreset parses that text back, moves existing furniture by name through
 * ForceMoveObject, and re-dresses mannequins from their own items, loose floor items and spare
 * mannequins, without creating or destroying any furniture.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Globalization; 
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using Unity.Netcode.Components;

namespace FurniturePresetsMod
{
    /// <summary>
    /// Sits on the same GameObject as the PlayerNetworking component that Start reads, and acts
    /// only for that player when it is both server and local player.
    /// </summary>
    public class FurniturePresetsComponent : MonoBehaviour
    {
        /// <summary>
        /// Null until Start runs; while it is null Update returns at once, so the menu can never
        /// open.
        /// </summary>
        private PlayerNetworking localPlayer;
        /// <summary>
        /// Only the menu key in Update changes this; OnGUI draws nothing while it is false.
        /// </summary>
        private bool isUiOpen = false;
        /// <summary>
        /// True from a click on the key button until the next key press in OnGUI; while it is set,
        /// Update ignores the menu key, so that press is captured rather than closing the menu.
        /// </summary>
        private bool isRebinding = false;

        /// <summary>
        /// Holds file names without the .txt extension, rebuilt by RefreshPresetsList at start,
        /// after a save and after a delete.
        /// </summary>
        private List<string> availablePresets = new List<string>();
        private string presetsDirectory;
        /// <summary>
        /// Bound to the text field in OnGUI and used unchanged as the file name on save; when
        /// empty, the save button does nothing.
        /// </summary>
        private string newPresetName = "MyBaseSetup";

        /// <summary>
        /// Filled by TryStealUI; either sprite stays null if no matching Image is found, and
        /// drawing then falls back to a plain GUI.Box.
        /// </summary>
        private Sprite customPanelSprite;
        private Sprite customButtonSprite;
        /// <summary>
        /// Set once either sprite is found, after which TryStealUI never searches again.
        /// </summary>
        private bool uiStolen = false;

        private Vector2 scrollPosition;
        
        /// <summary>
        /// Cached result of CanLoadPreset, refreshed when the menu opens and then once per second,
        /// so OnGUI, which runs several times per frame, does not repeat the scene search on every
        /// event.
        /// </summary>
        private bool cachedCanLoad = false;
        private string cachedLoadReason = "";
        private float cacheTimer = 0f;

        /// <summary>
        /// statusTimer counts down from 5 seconds only while the menu is open, and OnGUI shows
        /// statusMessage while it is above zero.
        /// </summary>
        private string statusMessage = "";
        private float statusTimer = 0f;

        /// <summary>
        /// Lowercase substrings that IsBlacklisted tests against lowercased object and data names;
        /// any hit excludes the object from both saving and loading.
        /// </summary>
        private readonly List<string> blacklist = new List<string>
        {
            "stockpile", "gamebutton", "medicalterminal", "gnomehouse", "graphics"
        };

        private void Start()
        {
            localPlayer = GetComponent<PlayerNetworking>();
            // Presets live in a FurniturePresets folder under the BepInEx plugin path, created
            // here if absent so that later GetFiles and WriteAllText calls find it.
            presetsDirectory = Path.Combine(Paths.PluginPath, "FurniturePresets");
            if (!Directory.Exists(presetsDirectory)) Directory.CreateDirectory(presetsDirectory);
            RefreshPresetsList();
        }

        /// <summary>
        /// Searches every loaded Image, including inactive ones, for two sprites identified by
        /// their object and parent names, so the IMGUI menu can be drawn with the game's own panel
        /// and button art.
        /// </summary>
        private void TryStealUI()
        {
            if (uiStolen) return;
            var allImages = Resources.FindObjectsOfTypeAll<Image>();
            foreach (var image in allImages)
            {
                if (image.sprite != null && image.transform.parent != null)
                {
                    // The scan does not stop at the first hit, so if several Images match, the
                    // last one found supplies the sprite.
                    if (image.gameObject.name == "Image" && image.transform.parent.name == "Settings")
                        customPanelSprite = image.sprite;
                    if (image.gameObject.name == "Bg" && image.transform.parent.name.Contains("SGButtonPrimaryUGUI"))
                        customButtonSprite = image.sprite;
                }
            }
            // Marks the search done if at least one sprite was found, so a missing second sprite
            // is never looked for again; if neither is found, the search repeats on each menu
            // open.
            if (customPanelSprite != null || customButtonSprite != null) uiStolen = true;
        }

        private void Update()
        {
            if (localPlayer == null || !localPlayer.IsServer || !localPlayer.IsLocalPlayer) return;

            // The key toggles the menu open or closed; while a rebind is pending the key is
            // ignored, so it is not read twice.
            if (Input.GetKeyDown(FurniturePresetsPlugin.MenuKey.Value) && !isRebinding)
            {
                TryStealUI();
                isUiOpen = !isUiOpen;

                // Shows the cursor while the menu is open and hides it on close, so the buttons
                // can be clicked.
                if (localPlayer.Controller != null) localPlayer.Controller.ShowCursor(isUiOpen);
                // Refreshing on open makes the first drawn frame show the current load state, not
                // the state from when the menu was last closed.
                if (isUiOpen) UpdateCache();
            }

            if (isUiOpen)
            {
                cacheTimer -= Time.deltaTime;
                // The countdown reaches zero at most once per second; at 60 fps that is about once
                // every 60 frames.
                if (cacheTimer <= 0f)
                {
                    UpdateCache();
                    cacheTimer = 1.0f; 
                }

                if (statusTimer > 0f) statusTimer -= Time.deltaTime;
            }
        }

        private void ShowStatus(string msg)
        {
            statusMessage = msg;
            statusTimer = 5f;
        }

        private void UpdateCache()
        {
            cachedCanLoad = CanLoadPreset(out cachedLoadReason);
        }

        private void RefreshPresetsList()
        {
            availablePresets.Clear();
            // Lists only top-level .txt files in the presets folder; if the folder is missing, the
            // list stays empty instead of throwing.
            if (Directory.Exists(presetsDirectory))
            {
                string[] files = Directory.GetFiles(presetsDirectory, "*.txt");
                foreach (var file in files) availablePresets.Add(Path.GetFileNameWithoutExtension(file));
            }
        }

        /// <summary>
        /// Loading is allowed only when a HomeManager exists in the scene and, if a
        /// GameProgressionManager exists, its state's text is InLobby. Any exception returns false
        /// with an empty reason, so the menu then shows "Blocked:" with no text after it.
        /// </summary>
        private bool CanLoadPreset(out string reason)
        {
            reason = "";
            
            try
            {
                HomeManager homeManager = UnityEngine.Object.FindFirstObjectByType<HomeManager>();
                
                if (homeManager == null) 
                { 
                    reason = "Must be in the Base to load presets!"; 
                    return false; 
                }

                // With no GameProgressionManager instance this check is skipped and loading is
                // allowed.
                if (GameProgressionManager.Instance != null && GameProgressionManager.Instance.CurrentGameState.ToString() != "InLobby")
                { 
                    reason = "Cannot load preset while the raid is active!"; 
                    return false; 
                }
                
                return true; 
            }
            catch { return false; } 
        }

        /// <summary>
        /// Null furniture counts as blacklisted, so callers can skip it with the same test.
        /// Matching is by substring after lowercasing, so an object named GameButton_02 becomes
        /// gamebutton_02 and hits the gamebutton term.
        /// </summary>
        private bool IsBlacklisted(Furniture f)
        {
            if (f == null || f.gameObject == null) return true;
            string objName = f.gameObject.name.ToLower();
            // Missing FurnitureData is treated as an empty data name, which contains no term.
            string dataName = f.FurnitureData != null ? f.FurnitureData.name.ToLower() : "";
            
            foreach (var term in blacklist)
            {
                if (objName.Contains(term) || dataName.Contains(term)) return true;
            }
            return false;
        }

        /// <summary>
        /// G9 with the invariant culture gives enough digits to read a float back unchanged and
        /// always writes a dot, which keeps commas free as the separator in Pos and Rot lines.
        /// ParseFloat reads that form and returns 0 for anything it cannot parse instead of
        /// throwing.
        /// </summary>
        private string FormatFloat(float f) => f.ToString("G9", CultureInfo.InvariantCulture);
        private float ParseFloat(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float val) ? val : 0f;

        /// <summary>
        /// Collects all active, non-blacklisted furniture and all active mannequins into a
        /// PresetData, then writes it as text, overwriting any file of the same name. Any exception
        /// is logged and shown in the status line, and the preset list is refreshed only on
        /// success.
        /// </summary>
        private void SavePreset(string presetName)
        {
            try
            {
                PresetData data = new PresetData();

                // 1. Save Furniture
                Furniture[] allFurn = UnityEngine.Object.FindObjectsByType<Furniture>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                foreach (var furn in allFurn)
                {
                    if (IsBlacklisted(furn)) continue;
                    // Mannequins are also Furniture here; skipping them keeps them out of the
                    // furniture section, so each is saved once, below, with its outfit and pose.
                    if (furn.GetComponent<Mannequin>() != null) continue;

                    // idName prefers the FurnitureData name and otherwise uses the object name
                    // with Unity's (Clone) suffix removed, so Shelf(Clone) becomes Shelf. dataName
                    // stays empty when there is no data, and LoadPreset treats an empty name as no
                    // constraint.
                    data.furniture.Add(new SavedFurniture
                    {
                        idName = furn.FurnitureData != null ? furn.FurnitureData.name : furn.gameObject.name.Replace("(Clone)", "").Trim(),
                        dataName = furn.FurnitureData != null ? furn.FurnitureData.name : "",
                        objName = furn.gameObject.name.Replace("(Clone)", "").Trim(),
                        position = furn.transform.position,
                        rotation = furn.transform.rotation
                    });
                }

                // 2. Save Mannequins & Equipment via InventoryBase
                Mannequin[] allMans = UnityEngine.Object.FindObjectsByType<Mannequin>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                // The pose is read by reflection from a non-public field; if the field or its
                // NetworkVariable<int> is absent, poseIndex keeps its default.
                var poseField = typeof(Mannequin).GetField("n_poseIndex", BindingFlags.NonPublic | BindingFlags.Instance);
                
                foreach (var man in allMans)
                {
                    SavedMannequin savedMan = new SavedMannequin
                    {
                        position = man.transform.position,
                        rotation = man.transform.rotation
                    };

                    if (poseField != null)
                    {
                        var poseVar = poseField.GetValue(man) as NetworkVariable<int>;
                        if (poseVar != null) savedMan.poseIndex = poseVar.Value;
                    }

                    int itemCount = 0;
                    // Iterate through the 10 equipment slots
                    for (int slot = 0; slot < 10; slot++)
                    {
                        InventoryBase.InventoryItem invItem = man.GetItemInSlot(slot);
                        // Empty slots are skipped, and an item with no data or no name is neither
                        // saved nor counted in itemCount.
                        if (invItem.IsValidItem)
                        {
                            ItemData itemData = man.GetItemData((int)invItem.ItemIndex);
                            if (itemData != null && !string.IsNullOrEmpty(itemData.name))
                            {
                                savedMan.items.Add(new SavedMannequinItem
                                {
                                    slotIndex = slot,
                                    itemName = itemData.name
                                });
                                itemCount++;
                            }
                        }
                    }
                    
                    Debug.Log($"[FurniturePresets] Mannequin saved with {itemCount} items and Pose {savedMan.poseIndex}.");
                    data.mannequins.Add(savedMan);
                }

                // 3. Write to File
                StringBuilder sb = new StringBuilder();
                foreach (var f in data.furniture)
                {
                    // Each record starts with a header line followed by Key=value lines;
                    // LoadPreset relies on the header coming first to know which record the
                    // following lines belong to.
                    sb.AppendLine("[FURNITURE]");
                    sb.AppendLine("IDName=" + f.idName);
                    sb.AppendLine("DataName=" + f.dataName);
                    sb.AppendLine("ObjName=" + f.objName);
                    sb.AppendLine("Pos=" + FormatFloat(f.position.x) + "," + FormatFloat(f.position.y) + "," + FormatFloat(f.position.z));
                    // Rotation is stored as the raw quaternion components x, y, z and w, not as
                    // Euler angles.
                    sb.AppendLine("Rot=" + FormatFloat(f.rotation.x) + "," + FormatFloat(f.rotation.y) + "," + FormatFloat(f.rotation.z) + "," + FormatFloat(f.rotation.w));
                }

                foreach (var m in data.mannequins)
                {
                    sb.AppendLine("[MANNEQUIN]");
                    sb.AppendLine("Pos=" + FormatFloat(m.position.x) + "," + FormatFloat(m.position.y) + "," + FormatFloat(m.position.z));
                    sb.AppendLine("Rot=" + FormatFloat(m.rotation.x) + "," + FormatFloat(m.rotation.y) + "," + FormatFloat(m.rotation.z) + "," + FormatFloat(m.rotation.w));
                    sb.AppendLine($"Pose={m.poseIndex}");
                    foreach (var item in m.items)
                    {
                        // Each item line gives the slot number and the item data name, separated
                        // by a comma.
                        sb.AppendLine($"Item={item.slotIndex},{item.itemName}");
                    }
                }

                // The name from the text field goes into the path as-is, and an existing preset
                // with that name is overwritten.
                File.WriteAllText(Path.Combine(presetsDirectory, presetName + ".txt"), sb.ToString());
                ShowStatus($"Saved {data.furniture.Count} furn & {data.mannequins.Count} mannequins!");
                RefreshPresetsList();
            }
            catch (Exception ex) 
            { 
                Debug.LogError("[FurniturePresets] Save error: " + ex.Message);
                ShowStatus("Error saving preset!");
            }
        }

        /// <summary>
        /// Does nothing unless the cached check allows loading and the file exists. It parses the
        /// whole file first, then moves furniture, then re-dresses mannequins in three phases.
        /// Because parsing finishes before anything moves, a parse exception such as a non-numeric
        /// Pose value reaches the catch before the scene is touched.
        /// </summary>
        private void LoadPreset(string presetName)
        {
            if (!cachedCanLoad) return;

            string filePath = Path.Combine(presetsDirectory, presetName + ".txt");
            if (!File.Exists(filePath)) return;

            try
            {
                PresetData data = new PresetData();
                SavedFurniture currentFurn = null;
                SavedMannequin currentMan = null;

                string[] lines = File.ReadAllLines(filePath);
                foreach (string rawLine in lines)
                {
                    // Trimming means indentation or trailing spaces do not break header or key
                    // detection; unrecognised lines are ignored.
                    string line = rawLine.Trim();
                    // A header starts a new record and clears the other kind, so at most one of
                    // currentFurn and currentMan is set. Pos and Rot lines before any header set
                    // neither and are dropped.
                    if (line == "[FURNITURE]")
                    {
                        currentFurn = new SavedFurniture();
                        data.furniture.Add(currentFurn);
                        currentMan = null;
                    }
                    else if (line == "[MANNEQUIN]")
                    {
                        currentMan = new SavedMannequin();
                        data.mannequins.Add(currentMan);
                        currentFurn = null;
                    }
                    else if (line.StartsWith("IDName=") && currentFurn != null) currentFurn.idName = line.Substring(7);
                    else if (line.StartsWith("DataName=") && currentFurn != null) currentFurn.dataName = line.Substring(9);
                    else if (line.StartsWith("ObjName=") && currentFurn != null) currentFurn.objName = line.Substring(8);
                    else if (line.StartsWith("Pose=") && currentMan != null) currentMan.poseIndex = int.Parse(line.Substring(5));
                    else if (line.StartsWith("Pos="))
                    {
                        // Pos needs at least three comma-separated parts and Rot at least four; a
                        // shorter line is skipped and the record keeps its default value.
                        string[] v = line.Substring(4).Split(',');
                        if (v.Length >= 3)
                        {
                            Vector3 pos = new Vector3(ParseFloat(v[0]), ParseFloat(v[1]), ParseFloat(v[2]));
                            if (currentFurn != null) currentFurn.position = pos;
                            if (currentMan != null) currentMan.position = pos;
                        }
                    }
                    else if (line.StartsWith("Rot="))
                    {
                        string[] v = line.Substring(4).Split(',');
                        if (v.Length >= 4)
                        {
                            Quaternion rot = new Quaternion(ParseFloat(v[0]), ParseFloat(v[1]), ParseFloat(v[2]), ParseFloat(v[3]));
                            if (currentFurn != null) currentFurn.rotation = rot;
                            if (currentMan != null) currentMan.rotation = rot;
                        }
                    }
                    else if (line.StartsWith("Item=") && currentMan != null)
                    {
                        string[] v = line.Substring(5).Split(',');
                        // int.Parse throws on a non-numeric slot, which aborts the whole load
                        // through the catch below.
                        if (v.Length >= 2) currentMan.items.Add(new SavedMannequinItem { slotIndex = int.Parse(v[0]), itemName = v[1] });
                    }
                }

                int movedFurnCount = 0;
                int equippedManCount = 0;

                // Match existing furniture
                var allFurniture = UnityEngine.Object.FindObjectsByType<Furniture>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                                            .Where(f => f != null && !IsBlacklisted(f) && f.GetComponent<Mannequin>() == null)
                                            .ToList();

                foreach (var savedFurn in data.furniture)
                {
                    // Takes the first candidate that passes any of three tests: its data name
                    // or its object name equals the saved idName; its data name equals the saved
                    // dataName; or its object name equals the saved objName. Each test
                    // first requires a non-empty saved name, so empty names never match.
                    var match = allFurniture.FirstOrDefault(f =>
                    {
                        string fDataName = f.FurnitureData != null && f.FurnitureData.name != null ? f.FurnitureData.name : "";
                        string currentObjName = f.gameObject.name.Replace("(Clone)", "").Trim();
                        
                        return (!string.IsNullOrEmpty(savedFurn.idName) && (fDataName == savedFurn.idName || currentObjName == savedFurn.idName)) ||
                               (!string.IsNullOrEmpty(savedFurn.dataName) && fDataName == savedFurn.dataName) ||
                               (!string.IsNullOrEmpty(savedFurn.objName) && currentObjName == savedFurn.objName);
                    });

                    if (match != null)
                    {
                        ForceMoveObject(match.gameObject, savedFurn.position, savedFurn.rotation);
                        // Removing the match means each scene object is moved at most once, so two
                        // saved chairs go to two different chairs; a saved entry with no remaining
                        // match is skipped.
                        allFurniture.Remove(match); 
                        movedFurnCount++;
                    }
                }

                // --- MANNEQUIN SYNC ---
                var allMannequins = UnityEngine.Object.FindObjectsByType<Mannequin>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).ToList();
                // All active ItemInstance objects, which phase 2 treats as loose items that can be
                // put onto a mannequin.
                var allItemInstances = UnityEngine.Object.FindObjectsByType<ItemInstance>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).ToList();
                var poseField = typeof(Mannequin).GetField("n_poseIndex", BindingFlags.NonPublic | BindingFlags.Instance);
                
                // reservedMannequins holds the mannequins paired with saved entries, in the same
                // order; virtualItemPool holds the items taken off them, together with their
                // instance data.
                List<Mannequin> reservedMannequins = new List<Mannequin>();
                List<PooledItem> virtualItemPool = new List<PooledItem>();

                // Phase 1: Move Mannequins and clear their internal arrays to the virtual pool
                for (int i = 0; i < data.mannequins.Count; i++)
                {
                    // Saved entry i goes to the i-th mannequin found in the scene. With three
                    // saved and two present, the third saved entry is skipped; with two saved and
                    // three present, the third mannequin stays unreserved and can donate items in
                    // phase 2.
                    if (i < allMannequins.Count)
                    {
                        Mannequin matchMan = allMannequins[i];
                        reservedMannequins.Add(matchMan);
                        ForceMoveObject(matchMan.gameObject, data.mannequins[i].position, data.mannequins[i].rotation);

                        // Every named item on a reserved mannequin goes into the pool before
                        // ClearInventory, so clearing does not lose it; items without data are not
                        // pooled.
                        for (int slot = 0; slot < 10; slot++)
                        {
                            InventoryBase.InventoryItem invItem = matchMan.GetItemInSlot(slot);
                            if (invItem.IsValidItem)
                            {
                                ItemData itemData = matchMan.GetItemData((int)invItem.ItemIndex);
                                if (itemData != null && !string.IsNullOrEmpty(itemData.name))
                                {
                                    virtualItemPool.Add(new PooledItem
                                    {
                                        data = invItem.InstanceData,
                                        name = itemData.name
                                    });
                                }
                            }
                        }
                        matchMan.ClearInventory();
                    }
                }

                // Phase 2: Iterate Mannequins and assign matching items from the pool
                for (int i = 0; i < data.mannequins.Count; i++)
                {
                    // Every reserved mannequin counts as loaded, even if some of its items are
                    // never found.
                    if (i < reservedMannequins.Count)
                    {
                        Mannequin matchMan = reservedMannequins[i];
                        var savedMan = data.mannequins[i];
                        equippedManCount++;

                        // The pose is set only when the field and its NetworkVariable were found;
                        // otherwise the mannequin keeps its current pose.
                        if (poseField != null)
                        {
                            var poseVar = poseField.GetValue(matchMan) as NetworkVariable<int>;
                            if (poseVar != null) poseVar.Value = savedMan.poseIndex;
                        }

                        foreach (var savedItem in savedMan.items)
                        {
                            bool assigned = false;

                            // 1. Check Virtual Pool (keeps the original item instance data)
                            var pooledItem = virtualItemPool.FirstOrDefault(p => p.name == savedItem.itemName);
                            if (pooledItem != null)
                            {
                                int added = matchMan.TryAddItemToSlot(pooledItem.data, savedItem.slotIndex);
                                // TryAddItemToSlot returns how many were added, and 0 means the
                                // slot refused the item. A refused pooled entry stays in the pool
                                // for a later saved item or for the drop in phase 3.
                                if (added > 0)
                                {
                                    virtualItemPool.Remove(pooledItem);
                                    assigned = true;
                                    Debug.Log($"[FurniturePresets] Equipped {savedItem.itemName} from Virtual Pool.");
                                    continue;
                                }
                            }

                            // 2. Check Loose Floor Items
                            if (!assigned)
                            {
                                // The floor item's data is looked up through matchMan.GetItemData,
                                // using the floor item's itemIndex.
                                var floorItem = allItemInstances.FirstOrDefault(item => 
                                {
                                    if (item == null) return false;
                                    ItemData iData = matchMan.GetItemData((int)item.InstanceData.itemIndex);
                                    return iData != null && iData.name == savedItem.itemName;
                                });

                                if (floorItem != null)
                                {
                                    int added = matchMan.TryAddItemToSlot(floorItem.InstanceData, savedItem.slotIndex);
                                    if (added > 0)
                                    {
                                        // The floor object is despawned only after its data is on
                                        // the mannequin, then removed from the list so it cannot
                                        // be used twice.
                                        floorItem.Despawn();
                                        allItemInstances.Remove(floorItem);
                                        assigned = true;
                                        Debug.Log($"[FurniturePresets] Equipped {savedItem.itemName} from Floor.");
                                        continue;
                                    }
                                }
                            }

                            // 3. Check other, non-reserved Mannequins
                            if (!assigned)
                            {
                                // Only mannequins not reserved above are searched; they stay where
                                // they are and only give up the matching item.
                                foreach (var otherMan in allMannequins)
                                {
                                    if (reservedMannequins.Contains(otherMan)) continue; // Skip ones we just cleared

                                    bool foundOnOther = false;
                                    for (int slot = 0; slot < 10; slot++)
                                    {
                                        InventoryBase.InventoryItem invItem = otherMan.GetItemInSlot(slot);
                                        if (invItem.IsValidItem)
                                        {
                                            ItemData itemData = otherMan.GetItemData((int)invItem.ItemIndex);
                                            if (itemData != null && itemData.name == savedItem.itemName)
                                            {
                                                int added = matchMan.TryAddItemToSlot(invItem.InstanceData, savedItem.slotIndex);
                                                if (added > 0)
                                                {
                                                    // The item is removed from the donor only after the
                                                    // target has accepted it, so a refused add leaves
                                                    // the donor unchanged.
                                                    otherMan.RemoveFromSlot(slot);
                                                    foundOnOther = true;
                                                    Debug.Log($"[FurniturePresets] Equipped {savedItem.itemName} from OTHER Mannequin.");
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    // Stops at the first donor that supplies the item.
                                    if (foundOnOther) { assigned = true; break; }
                                }
                            }
                            
                            // A missing item is only logged; its slot stays empty and loading
                            // carries on.
                            if (!assigned) Debug.LogWarning($"[FurniturePresets] Warning: Could not find item '{savedItem.itemName}' anywhere!");
                        }
                    }
                }

                // Phase 3: Drop leftover items on the floor above the first mannequin so they can be recovered
                if (virtualItemPool.Count > 0)
                {
                    // Items still in the pool were taken off mannequins but never reassigned. They
                    // are respawned 1.5 units above the first reserved mannequin, or above the
                    // player if none was reserved.
                    Vector3 dropPos = reservedMannequins.Count > 0 ? reservedMannequins[0].transform.position + Vector3.up * 1.5f : localPlayer.transform.position + Vector3.up * 1.5f;
                    foreach (var leftover in virtualItemPool)
                    {
                        // SpawnItem creates a new object from the item name, and SetInstanceData
                        // applies the pooled instance data to it; if spawning returns null, that
                        // item is not recreated.
                        var spawned = localPlayer.Inventory.SpawnItem(leftover.name, dropPos);
                        if (spawned != null)
                        {
                            spawned.SetInstanceData(leftover.data);
                            var rb = spawned.GetComponent<Rigidbody>();
                            // insideUnitSphere gives a random vector of length up to 1, so each
                            // item gets a velocity of up to 2 units per second, which keeps the
                            // items from landing in one exact spot.
                            if (rb != null) rb.linearVelocity = UnityEngine.Random.insideUnitSphere * 2f; // Slight scatter
                            Debug.Log($"[FurniturePresets] Dropped leftover item '{leftover.name}' onto the floor.");
                        }
                    }
                }

                ShowStatus($"Loaded {movedFurnCount} Furn, {equippedManCount} Mannequins!");
                Debug.Log($"[FurniturePresets] Successfully loaded preset: {presetName}");
            }
            catch (Exception ex) 
            { 
                Debug.LogError("[FurniturePresets] Load error: " + ex.Message + "\n" + ex.StackTrace);
                ShowStatus("Load Error! Check Log.");
            }
        }

        /// <summary>
        /// Makes a Rigidbody kinematic while the transform is set, so physics does not push the
        /// object during the move, then restores its earlier state. If the object has a
        /// NetworkTransform, its public Teleport(Vector3, Quaternion, Vector3) is found by
        /// reflection and called with the new pose and current scale. A missing method or any
        /// exception from it is ignored, leaving only the local transform change.
        /// </summary>
        private void ForceMoveObject(GameObject obj, Vector3 pos, Quaternion rot)
        {
            if (obj == null) return;
            
            var rb = obj.GetComponent<Rigidbody>();
            bool wasKinematic = true;
            if (rb != null)
            {
                wasKinematic = rb.isKinematic; 
                rb.isKinematic = true; 
            }

            obj.transform.position = pos;
            obj.transform.rotation = rot;

            var netTransform = obj.GetComponent<NetworkTransform>();
            if (netTransform != null)
            {
                try
                {
                    var teleportMethod = typeof(NetworkTransform).GetMethod("Teleport", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(Vector3), typeof(Quaternion), typeof(Vector3) }, null);
                    if (teleportMethod != null) teleportMethod.Invoke(netTransform, new object[] { pos, rot, obj.transform.localScale });
                }
                catch { }
            }

            // Force physics tree to accept new location immediately
            Physics.SyncTransforms();

            if (rb != null)
            {
                rb.isKinematic = wasKinematic;
            }
        }

        /// <summary>
        /// Converts the sprite's pixel rectangle in its texture to 0–1 UV coordinates, so only that
        /// sprite's area of a shared atlas is drawn. For example, a 64x32 sprite at (128,0) in a
        /// 512x256 texture gives UV (0.25, 0, 0.125, 0.125). Without a sprite or texture it draws
        /// an empty box instead.
        /// </summary>
        private void DrawSpriteRect(Rect rect, Sprite sprite)
        {
            if (sprite != null && sprite.texture != null)
            {
                Rect coords = sprite.textureRect;
                Texture2D tex = sprite.texture;
                Rect uv = new Rect(coords.x / tex.width, coords.y / tex.height, coords.width / tex.width, coords.height / tex.height);
                GUI.DrawTextureWithTexCoords(rect, tex, uv);
            }
            else GUI.Box(rect, "");
        }

        /// <summary>
        /// Runs for every GUI event while the menu is open and rebuilds the styles and layout each
        /// time. A pending rebind is handled first, before any control sees the event.
        /// </summary>
        private void OnGUI()
        {
            if (!isUiOpen) return;

            Event e = Event.current;
            // The first key-down after clicking the key button becomes the new menu key; Use
            // consumes the event, so the text field and buttons do not also react to it.
            if (isRebinding && e.isKey && e.type == EventType.KeyDown)
            {
                FurniturePresetsPlugin.MenuKey.Value = e.keyCode;
                isRebinding = false;
                e.Use();
            }

            // A lower depth draws this GUI in front of OnGUI content from scripts with a higher
            // depth.
            GUI.depth = -100;

            GUIStyle headerStyle = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            GUIStyle buttonStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };

            float windowWidth = 600f;
            float windowHeight = 620f; 
            // Centres the 600x620 panel; on a 1920x1080 screen it starts at (660, 230).
            float windowX = (Screen.width - windowWidth) / 2f;
            float windowY = (Screen.height - windowHeight) / 2f;
            
            Rect mainRect = new Rect(windowX, windowY, windowWidth, windowHeight);

            if (customPanelSprite != null) DrawSpriteRect(mainRect, customPanelSprite);
            else GUI.Box(mainRect, "");

            // The layout area is inset 60 px on each side and 55 px from the top, leaving a
            // 480x540 region inside the panel art.
            GUILayout.BeginArea(new Rect(mainRect.x + 60f, mainRect.y + 55f, windowWidth - 120f, windowHeight - 80f));

            GUILayout.BeginHorizontal();
            GUILayout.Label("Furniture Presets", headerStyle);

            string keyBtnText = isRebinding ? "Press Key..." : $"Key: [{FurniturePresetsPlugin.MenuKey.Value}]";
            // Each button draws its sprite or box first, then a GUI.Button with a label-based
            // style over the same rect, so the clickable area shows no default button background.
            Rect keyRect = GUILayoutUtility.GetRect(130f, 35f);
            if (customButtonSprite != null) DrawSpriteRect(keyRect, customButtonSprite);
            else GUI.Box(keyRect, "");
            // Clicking only sets isRebinding; the key itself is captured on a later event at the
            // top of OnGUI.
            if (GUI.Button(keyRect, keyBtnText, buttonStyle)) isRebinding = true;
            GUILayout.EndHorizontal();
            
            // When no status is shown, 25 px of space keeps the rows below from shifting.
            if (statusTimer > 0f)
            {
                GUI.color = new Color(0.4f, 1f, 0.4f); 
                GUILayout.Label(statusMessage, new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter });
                GUI.color = Color.white;
            }
            else GUILayout.Space(25f);

            GUILayout.Label("Save Current Layout:");
            GUILayout.BeginHorizontal();
            newPresetName = GUILayout.TextField(newPresetName, GUILayout.Width(330f), GUILayout.Height(35f));
            GUILayout.Space(10f);
            
            Rect saveBtnRect = GUILayoutUtility.GetRect(120f, 35f);
            if (customButtonSprite != null) DrawSpriteRect(saveBtnRect, customButtonSprite);
            else GUI.Box(saveBtnRect, "");
            if (GUI.Button(saveBtnRect, "SAVE", buttonStyle)) { if (!string.IsNullOrEmpty(newPresetName)) SavePreset(newPresetName); }
            GUILayout.EndHorizontal();

            GUILayout.Space(20f);
            GUILayout.Label("Load Preset:");
            
            if (!cachedCanLoad) 
            { 
                GUI.color = new Color(1f, 0.4f, 0.4f); 
                GUILayout.Label("Blocked: " + cachedLoadReason, new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold }); 
                GUI.color = Color.white; 
            }

            GUILayout.Space(10f);
            // The list height is the window height minus 290 px, which is 330 px for the 620 px
            // window.
            scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Width(windowWidth - 120f), GUILayout.Height(windowHeight - 290f));
            
            string toDelete = null;

            if (availablePresets.Count == 0) { GUILayout.Label("No presets found."); }
            else
            {
                foreach (var preset in availablePresets)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(preset, GUILayout.Width(220f), GUILayout.Height(40f));

                    // Load buttons are disabled while loading is blocked, and LoadPreset checks
                    // the same cached flag again.
                    GUI.enabled = cachedCanLoad;
                    Rect loadBtnRect = GUILayoutUtility.GetRect(120f, 40f);
                    if (customButtonSprite != null) DrawSpriteRect(loadBtnRect, customButtonSprite);
                    else GUI.Box(loadBtnRect, "");
                    if (GUI.Button(loadBtnRect, "LOAD", buttonStyle)) { LoadPreset(preset); }
                    GUI.enabled = true;

                    GUILayout.Space(20f);

                    GUI.color = new Color(1f, 0.4f, 0.4f);
                    Rect delBtnRect = GUILayoutUtility.GetRect(40f, 40f);
                    if (customButtonSprite != null) DrawSpriteRect(delBtnRect, customButtonSprite);
                    else GUI.Box(delBtnRect, "");
                    // The click only records which preset to delete; the file is removed after the
                    // list has been drawn.
                    if (GUI.Button(delBtnRect, "X", buttonStyle)) { toDelete = preset; }
                    GUI.color = Color.white;

                    GUILayout.EndHorizontal();
                    GUILayout.Space(10f);
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Deleting after EndScrollView leaves availablePresets unchanged while the loop above
            // enumerates it, since RefreshPresetsList clears and refills that list. The file is
            // removed without confirmation.
            if (toDelete != null)
            {
                File.Delete(Path.Combine(presetsDirectory, toDelete + ".txt"));
                RefreshPresetsList();
            }
        }
    }
}
