// Stand-in for the game's item replication: spawning an item prints it with its ammo and hands the
// new item to the callback.
using AIGraph;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace AIGraph
{
    public struct pCourseNode
    {
        public int NodeID;
        public void Set(AIG_CourseNode node) => NodeID = node?.NodeID ?? 0;
    }
}

namespace Player
{
    public struct pItemData_Custom
    {
        public float ammo;
        public byte byteId;
        public byte byteState;
    }

    public struct pItemData
    {
        public uint itemID_gearCRC;
        public InventorySlot slot;
        public pItemData_Custom custom;
        public LG_LayerType originLayer;
        public pCourseNode originCourseNode;
    }
}

public enum ItemMode { Pickup, Instance, ForceSpawn }

public enum ePickupItemInteractionType { None, Pickup, Place, Spawn, Despawn, UserRequest }

public interface ISyncedItem
{
}

public static class SyncedItemCasts
{
    public static T? TryCast<T>(this ISyncedItem item) where T : class => item as T;
}

public class Item : MonoBehaviour
{
    public uint ItemID { get; set; }
    public pItemData Get_pItemData() => m_data;
    internal pItemData m_data;
}

public class LG_PickupItem_Sync : MonoBehaviour
{
    public ItemInLevel item { get; internal set; } = null!;

    public void AttemptPickupInteraction(ePickupItemInteractionType type, SNet_Player? player, pItemData_Custom custom, Vector3 position, Quaternion rotation, AIG_CourseNode? node, bool droppedOnFloor, bool forceUpdate)
    {
        if (type == ePickupItemInteractionType.Place)
        {
            item.m_data.custom = custom;
            if (node != null) item.CourseNode = node;
        }
        Console.WriteLine($"[Game] item {item.ItemID} '{item.name}' {type} by {player?.NickName} (ammo {item.m_data.custom.ammo})");
    }
}

public class ItemInLevel : Item, ISyncedItem
{
    public AIG_CourseNode? CourseNode { get; set; }
    public LG_PickupItem_Sync internalSync { get; internal set; } = null!;
}

public static class ItemReplicationManager
{
    public delegate void delItemCallback(ISyncedItem item, PlayerAgent owner);

    /// <summary>Creates the item at the position, prints it and hands it to the callback.</summary>
    public static void SpawnItem(pItemData data, delItemCallback? callback, ItemMode mode, Vector3 position, Quaternion rotation, AIG_CourseNode node, PlayerAgent owner)
    {
        var block = GameData.ItemDataBlock.GetBlock(data.itemID_gearCRC);
        var go = new GameObject(block?.publicName ?? $"Item_{data.itemID_gearCRC}");
        go.transform.SetPositionAndRotation(position, rotation);
        var item = go.AddComponent<ItemInLevel>();
        item.ItemID = data.itemID_gearCRC;
        item.m_data = data;
        item.internalSync = go.AddComponent<LG_PickupItem_Sync>();
        item.internalSync.item = item;
        Console.WriteLine($"[Game] spawned item {data.itemID_gearCRC} '{go.name}' ({data.slot}, ammo {data.custom.ammo}) {mode} at {position} for {owner?.PlayerName}");
        callback?.Invoke(item, owner!);
    }
}
