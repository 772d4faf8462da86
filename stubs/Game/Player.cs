// Stand-in for the game's players, gear and items: up to four PlayerAgents (slot 0 is the local
// player) with position, health, alive/downed state, a backpack of gear per slot and ammo.
using System.Text.Json;
using AIGraph;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using SNetwork;
using UnityEngine;

namespace Agents
{
    public class Agent : MonoBehaviour
    {
        public Vector3 Position { get => transform.position; set => transform.position = value; }
        public Quaternion Rotation { get => transform.rotation; set => transform.rotation = value; }
        public AIG_CourseNode CourseNode { get; set; } = null!;
        public bool Alive { get; set; } = true;
        public Vector3 EyePosition => Position + new Vector3(0, 1.6f, 0);
    }
}

namespace Player
{
    public enum InventorySlot : byte
    {
        None = 0, GearStandard = 1, GearSpecial = 2, GearMelee = 3, GearClass = 10, ResourcePack = 4, Consumable = 5,
        InLevelCarry = 6, Hackingtool = 7, Pickup = 8, InPocket = 9, Count = 11,
    }

    public enum AmmoType { Standard, Special, Class, ResourcePackRel, CurrentConsumable, None }

    public class PlayerSound
    {
        private readonly PlayerAgent m_owner;
        internal PlayerSound(PlayerAgent owner) => m_owner = owner;
        public void Post(uint eventId, bool isGlobal = true) => Console.WriteLine($"[Game] sound {eventId} at {m_owner.PlayerName}");
    }

    public class PlayerInventoryBase
    {
        public InventorySlot WieldedSlot { get; set; } = InventorySlot.GearStandard;
    }

    public class PlayerAgent : Agents.Agent
    {
        public PlayerInventoryBase Inventory { get; } = new();
        public int PlayerSlotIndex { get; internal set; }
        public string PlayerName { get => Owner.NickName; set => Owner.NickName = value; }
        public SNet_Player Owner { get; internal set; } = null!;
        public bool IsLocallyOwned => Owner.IsLocal;
        public PlayerSound Sound { get; }
        public float Health { get; set; } = 25f;
        public float HealthMax { get; set; } = 25f;

        public PlayerAgent() => Sound = new PlayerSound(this);

        public override string ToString() => $"{PlayerName} (slot {PlayerSlotIndex})";
    }

    public static class PlayerManager
    {
        public static readonly List<PlayerAgent> PlayerAgentsInLevel = new();

        public static PlayerAgent? GetLocalPlayerAgent() => PlayerAgentsInLevel.FirstOrDefault(p => p && p.IsLocallyOwned);

        public static bool TryGetPlayerAgent(ref int slot, out PlayerAgent agent)
        {
            int s = slot;
            agent = PlayerAgentsInLevel.FirstOrDefault(p => p.PlayerSlotIndex == s)!;
            return agent != null;
        }

        /// <summary>Host: the player of that slot, created on first use (slot 0 is the local one).</summary>
        public static PlayerAgent Spawn(int slot, string name, Vector3 position)
        {
            var existing = PlayerAgentsInLevel.FirstOrDefault(p => p.PlayerSlotIndex == slot);
            if (existing) return existing!;
            var go = new GameObject($"PlayerAgent_{slot}");
            var agent = go.AddComponent<PlayerAgent>();
            agent.PlayerSlotIndex = slot;
            agent.Owner = SNet.AddPlayer(slot, name, slot == 0);
            agent.Owner.PlayerAgent = agent;
            agent.Position = position;
            agent.CourseNode = LevelGeneration.Builder.CurrentFloor.NodeAt(position)!;
            PlayerAgentsInLevel.Add(agent);
            return agent;
        }
    }

    public class BackpackItem
    {
        public Gear.GearIDRange? GearIDRange { get; set; }
        public uint ItemID { get; set; }
    }

    public class PlayerBackpack
    {
        public SNet_Player Owner { get; }
        internal readonly Dictionary<InventorySlot, BackpackItem> m_items = new();
        public PlayerBackpack(SNet_Player owner) => Owner = owner;
        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item) => m_items.TryGetValue(slot, out item!);
    }

    public static class PlayerBackpackManager
    {
        private static readonly Dictionary<ulong, PlayerBackpack> s_backpacks = new();

        public static PlayerBackpack GetBackpack(SNet_Player player)
        {
            if (!s_backpacks.TryGetValue(player.Lookup, out var bp)) s_backpacks[player.Lookup] = bp = new PlayerBackpack(player);
            return bp;
        }

        public static PlayerBackpack LocalBackpack => GetBackpack(SNet.LocalPlayer);

        public static bool TryGetItem(SNet_Player player, InventorySlot slot, ref BackpackItem item)
        {
            if (!GetBackpack(player).m_items.TryGetValue(slot, out var found)) return false;
            item = found;
            return true;
        }

        /// <summary>Puts gear into the local player's slot that its item data names.</summary>
        public static void EquipLocalGear(Gear.GearIDRange gear)
        {
            var slot = ItemDataBlock.GetBlock(gear.GetCompID(Gear.eGearComponent.ItemData))?.inventorySlot ?? InventorySlot.None;
            if (slot == InventorySlot.None) throw new InvalidOperationException($"gear '{gear.PublicGearName}' has no item data");
            GetBackpack(SNet.LocalPlayer).m_items[slot] = new BackpackItem { GearIDRange = gear };
            Console.WriteLine($"[Game] {SNet.LocalPlayer.NickName} equips '{gear.PublicGearName}' in {slot}");
        }
    }
}

namespace Gear
{
    public enum eGearComponent { BaseItem = 0, ItemData = 1, Category = 2, FireMode = 3, Receiver = 4, Stock = 5, Mag = 6, Sight = 7, Flashlight = 8 }

    /// <summary>
    /// Gear parsed from a block's GearJSON in the stand-in's own simple form:
    /// {"Name": "...", "Comps": {"ItemData": 101, "Category": 3, ...}}.
    /// </summary>
    public class GearIDRange : Il2CppObjectBase
    {
        private readonly Dictionary<eGearComponent, uint> m_comps = new();
        public string PublicGearName { get; set; } = "";
        public string? PlayfabItemInstanceId { get; set; }

        public GearIDRange(string json)
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("Name", out var n)) PublicGearName = n.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("Comps", out var comps))
                foreach (var p in comps.EnumerateObject())
                    m_comps[Enum.Parse<eGearComponent>(p.Name)] = p.Value.GetUInt32();
        }

        public uint GetCompID(eGearComponent comp) => m_comps.TryGetValue(comp, out var v) ? v : 0;

        /// <summary>FNV-1a over the name and the components, so equal gear gives equal checksums.</summary>
        public uint GetChecksum()
        {
            uint h = 2166136261u;
            void Mix(uint v) { h ^= v; h *= 16777619u; }
            foreach (var c in PublicGearName) Mix(c);
            foreach (var kv in m_comps.OrderBy(kv => kv.Key)) { Mix((uint)kv.Key); Mix(kv.Value); }
            return h;
        }
    }
}

public static class SentryGunInstance_Firing_Bullets
{
    /// <summary>The archetype block whose FireMode matches.</summary>
    public static ArchetypeDataBlock? GetArchetypeDataForFireMode(eWeaponFireMode mode)
        => ArchetypeDataBlock.GetAllBlocks().FirstOrDefault(a => a.FireMode == mode);
}
