// Stand-in for the game's items: item replication (spawning an item prints it with its ammo and
// hands the new item to the callback), equippable items, big pickups and resource packs.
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

/// <summary>An item that a player can hold in a slot.</summary>
public class ItemEquippable : Item
{
    public bool CanWield { get; set; } = true;
    public bool WeaponSwitchAllowed { get; set; } = true;
}

/// <summary>A big pickup lying in the level, with its pickup interaction.</summary>
public class CarryItemPickup_Core : ItemInLevel
{
    public Interact_Base m_interact = null!;
}

/// <summary>
/// A big pickup's interaction: a player who carries nothing in the InLevelCarry slot (by the game's
/// check) may pick it up.
/// </summary>
public class Interact_Pickup_PickupItem : Interact_Timed
{
    public override bool PlayerCanInteract(PlayerAgent source)
        => (!source.IsLocallyOwned || !PlayerBackpackManager.HasItem_Local(InventorySlot.InLevelCarry)) && base.PlayerCanInteract(source);
}

public enum eResourceContainerSpawnType { AmmoWeapon, AmmoTool, Health, Disinfection }

/// <summary>
/// A resource pack in a player's hands, applied to a receiver: ammo packs give a fifth of the
/// initial ammo of the types they refill, a medipack a fifth of the maximum health.
/// </summary>
public class ResourcePackFirstPerson : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    public const float PackFraction = 0.2f;

    public eResourceContainerSpawnType m_packType;
    private PlayerAgent m_owner = null!;
    private PlayerAgent m_actionReceiver = null!;

    /// <summary>Host: the user applies a pack of that type to the receiver.</summary>
    public static void Use(PlayerAgent user, eResourceContainerSpawnType type, PlayerAgent receiver)
        => new ResourcePackFirstPerson { m_packType = type, m_owner = user, m_actionReceiver = receiver }.ApplyPack();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ApplyPack()
    {
        Console.WriteLine($"[Game] {m_owner.PlayerName} applies a {m_packType} pack to {m_actionReceiver.PlayerName}");
        var data = m_actionReceiver.PlayerData;
        var ammo = PlayerBackpackManager.GetBackpack(m_actionReceiver.Owner).AmmoStorage;
        switch (m_packType)
        {
            case eResourceContainerSpawnType.AmmoWeapon:
                ammo.PickupAmmo(AmmoType.Standard, data.AmmoStandardInitial * PackFraction);
                ammo.PickupAmmo(AmmoType.Special, data.AmmoSpecialInitial * PackFraction);
                break;
            case eResourceContainerSpawnType.AmmoTool:
                ammo.PickupAmmo(AmmoType.Class, data.AmmoClassInitial * PackFraction);
                break;
            case eResourceContainerSpawnType.Health:
                m_actionReceiver.Damage.Health = Math.Min(m_actionReceiver.Damage.HealthMax, m_actionReceiver.Damage.Health + m_actionReceiver.Damage.HealthMax * PackFraction);
                break;
        }
    }
}
