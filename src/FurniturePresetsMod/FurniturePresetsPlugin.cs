/*
 * Registers a configurable menu key, with K as the default, and applies every Harmony patch in the
 * assembly. One patch attaches FurniturePresetsComponent to the local player when it spawns, but
 * only when that player is also the server. The remaining classes are plain field holders for a
 * preset: a list of furniture entries and a list of mannequins, each with a position and rotation,
 * with mannequins also holding a pose index and per-slot item names.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace FurniturePresetsMod
{
    [BepInPlugin("Zenritec.furniture_presets", "Furniture Presets", "2.3.0")]
    public class FurniturePresetsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This is static so other classes can read the bound key without holding a reference to
        /// the plugin.
        /// </summary>
        public static ConfigEntry<KeyCode> MenuKey;

        private void Awake()
        {
            MenuKey = Config.Bind("General", "MenuKey", KeyCode.K, "Кнопка меню пресетов");
            var harmony = new Harmony("Zenritec.furniture_presets");
            // PatchAll applies every HarmonyPatch class in this assembly, including the spawn
            // patch below.
            harmony.PatchAll();
            Logger.LogInfo("Furniture Presets 2.3.0 loaded! 100% Item Save/Load Fixed.");
        }
    }

    // Автоматически добавляем ваш компонент к игроку при его спавне
    [HarmonyPatch(typeof(PlayerNetworking), "OnEntitySpawned")]
    public class PlayerSpawnPresetPatch
    {
        static void Postfix(PlayerNetworking __instance)
        {
            // Requiring both conditions means only the host's own player receives the component,
            // and remote or pure-client players never do.
            if (__instance.IsServer && __instance.IsLocalPlayer)
            {
                __instance.gameObject.AddComponent<FurniturePresetsComponent>();
            }
        }
    }

    public class PresetData
    {
        public System.Collections.Generic.List<SavedFurniture> furniture = new System.Collections.Generic.List<SavedFurniture>();
        public System.Collections.Generic.List<SavedMannequin> mannequins = new System.Collections.Generic.List<SavedMannequin>();
    }

    public class SavedFurniture
    {
        public Vector3 position;
        public Quaternion rotation;
        public string idName = "";
        public string dataName = "";
        public string objName = "";
    }

    public class SavedMannequin
    {
        public Vector3 position;
        public Quaternion rotation;
        public int poseIndex;
        public System.Collections.Generic.List<SavedMannequinItem> items = new System.Collections.Generic.List<SavedMannequinItem>();
    }

    public class SavedMannequinItem
    {
        /// <summary>
        /// This pairs a mannequin slot number with the name of the item stored in that slot.
        /// </summary>
        public int slotIndex;
        public string itemName;
    }

    public class PooledItem
    {
        public ItemData.InstanceData data;
        public string name;
    }
}
