/*
 * Stand-in for the game's own classes, which are not here: the networked player with its cursor
 * controller and item spawner, furniture, mannequins with ten item slots and a pose, items, the
 * game's item list, the base marker and the game-state manager. Only what the plug-ins and the host
 * use is kept.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Every item the game knows; an item's index here is its itemIndex.
/// </summary>
public static class ItemList
{
    public static readonly List<ItemData> Items = new List<ItemData>();
}

public class ItemData : ScriptableObject
{
    public class InstanceData
    {
        public int itemIndex;
    }
}

public class FurnitureData : ScriptableObject { }

public class Furniture : NetworkBehaviour
{
    public FurnitureData FurnitureData;
}

/// <summary>
/// A loose item lying in the world.
/// </summary>
public class ItemInstance : NetworkBehaviour
{
    public ItemData.InstanceData InstanceData { get; private set; }

    public void SetInstanceData(ItemData.InstanceData data) => InstanceData = data;

    public void Despawn() => Destroy(gameObject);
}

public class InventoryBase : NetworkBehaviour
{
    public struct InventoryItem
    {
        public ItemData.InstanceData InstanceData;

        public bool IsValidItem => InstanceData != null;
        public int ItemIndex => InstanceData?.itemIndex ?? -1;
    }

    private readonly ItemData.InstanceData[] slots = new ItemData.InstanceData[10];

    public InventoryItem GetItemInSlot(int slot) => new InventoryItem { InstanceData = slots[slot] };

    public ItemData GetItemData(int index) => index >= 0 && index < ItemList.Items.Count ? ItemList.Items[index] : null;

    /// <summary>
    /// Returns how many items went in: 1 into an empty slot in range, else 0.
    /// </summary>
    public int TryAddItemToSlot(ItemData.InstanceData data, int slot)
    {
        if (slot < 0 || slot >= slots.Length || slots[slot] != null) return 0;
        slots[slot] = data;
        return 1;
    }

    public void RemoveFromSlot(int slot) => slots[slot] = null;

    public void ClearInventory() => Array.Clear(slots);
}

public class Mannequin : InventoryBase
{
    private NetworkVariable<int> n_poseIndex = new NetworkVariable<int>(0);

    public int PoseIndex
    {
        get => n_poseIndex.Value;
        set => n_poseIndex.Value = value;
    }
}

public class HomeManager : MonoBehaviour { }

public class GameProgressionManager : MonoBehaviour
{
    public enum GameState { InLobby, InRaid }

    public static GameProgressionManager Instance { get; private set; }

    public GameState CurrentGameState { get; set; }

    private void Awake() => Instance = this;
}

public class PlayerController : MonoBehaviour
{
    public bool CursorVisible { get; private set; }

    public void ShowCursor(bool show) => CursorVisible = show;
}

public class PlayerInventory : MonoBehaviour
{
    /// <summary>
    /// Creates a loose item from the item list at the position, or returns null for an unknown
    /// name.
    /// </summary>
    public ItemInstance SpawnItem(string itemName, Vector3 position)
    {
        int index = ItemList.Items.FindIndex(item => item.name == itemName);
        if (index < 0) return null;
        var itemObject = new GameObject(itemName);
        itemObject.transform.position = position;
        itemObject.AddComponent<Rigidbody>();
        var item = itemObject.AddComponent<ItemInstance>();
        item.SetInstanceData(new ItemData.InstanceData { itemIndex = index });
        return item;
    }
}

public class PlayerNetworking : NetworkBehaviour
{
    public PlayerController Controller { get; private set; }
    public PlayerInventory Inventory { get; private set; }

    /// <summary>
    /// The game calls this when a player spawns. Mods patch it with Harmony, so it must never be
    /// inlined into its callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEntitySpawned()
    {
        Controller = gameObject.AddComponent<PlayerController>();
        Inventory = gameObject.AddComponent<PlayerInventory>();
    }
}
