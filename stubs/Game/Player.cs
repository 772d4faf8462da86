// Stand-in for the game's players, gear and items: up to four PlayerAgents (slot 0 is the local
// player) with position, health, alive/downed state, a backpack of gear per slot and ammo.
using System.Runtime.CompilerServices;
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
        None = 0, GearStandard = 1, GearSpecial = 2, GearClass = 3, ResourcePack = 4, Consumable = 5,
        InLevelCarry = 6, HackingTool = 7, Pickup = 8, InPocket = 9, GearMelee = 10, Count = 11,
    }

    public enum AmmoType { Standard, Special, Class, ResourcePackRel, CurrentConsumable, None }

    public class PlayerSound
    {
        private readonly PlayerAgent m_owner;
        internal PlayerSound(PlayerAgent owner) => m_owner = owner;
        public void Post(uint eventId, bool isGlobal = true) => Console.WriteLine($"[Game] sound {eventId} at {m_owner.PlayerName}");
    }

    public struct pInventoryStatus
    {
        public InventorySlot wieldedSlot;
    }

    public class PlayerInventoryBase : MonoBehaviour
    {
        public PlayerAgent Owner { get; internal set; } = null!;
        public InventorySlot WieldedSlot { get; set; } = InventorySlot.None;
        public bool WantsFlashlightEnabled { get; set; }

        /// <summary>The item of the wielded slot.</summary>
        public ItemEquippable? m_wieldedItem
            => PlayerBackpackManager.GetBackpack(Owner.Owner).TryGetBackpackItem(WieldedSlot, out var item) ? item.Instance as ItemEquippable : null;
    }

    /// <summary>
    /// The local player's inventory input: each frame CheckInput reads the slot keys, the scroll
    /// wheel, reload and the flashlight through the InputMapper. While the carry slot holds a big
    /// item (by the game's check), only the flashlight works.
    /// </summary>
    public class PlayerInventoryLocal : PlayerInventoryBase
    {
        public Il2CppSystem.Collections.Generic.List<InventorySlot> m_allowedScrollSlots = new();
        public float m_itemScrollTimer;
        public FirstPersonItemHolder m_FPItemHolder => Owner.FPItemHolder;
        public bool AllowScrollInput => true;

        private static readonly (InputAction Action, InventorySlot Slot)[] s_slotKeys =
        {
            (InputAction.SelectStandard, InventorySlot.GearStandard), (InputAction.SelectSpecial, InventorySlot.GearSpecial),
            (InputAction.SelectTool, InventorySlot.GearClass), (InputAction.SelectMelee, InventorySlot.GearMelee),
            (InputAction.SelectResourcePack, InventorySlot.ResourcePack), (InputAction.SelectConsumable, InventorySlot.Consumable),
            (InputAction.SelectHackingTool, InventorySlot.HackingTool),
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            foreach (var slot in new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.ResourcePack, InventorySlot.Consumable, InventorySlot.GearMelee })
                m_allowedScrollSlots.Add(slot);
        }

        private void Update()
        {
            if (Owner != null && Owner.Alive) CheckInput();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckInput()
        {
            if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.Flashlight)) Owner.Sync.WantsToSetFlashlightEnabled(!WantsFlashlightEnabled);
            if (PlayerBackpackManager.HasItem_Local(InventorySlot.InLevelCarry)) return; // a big item is held in both hands until dropped
            if (CheckWieldingKeys()) return;
            var scroll = InputMapper.GetAxisKeyMouse(InputAction.CycleWeapons);
            if (AllowScrollInput && m_wieldedItem is { WeaponSwitchAllowed: true } && scroll != 0f && Clock.Time > m_itemScrollTimer)
            {
                int next = GetNextSlot(WieldedSlot, scroll > 0f ? -1 : 1);
                if (next > -1)
                {
                    Owner.Sync.WantsToWieldSlot((InventorySlot)next);
                    m_itemScrollTimer = Clock.Time + 0.1f;
                }
            }
            if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.Reload) && CanReloadCurrent()) TriggerReload();
        }

        /// <summary>A slot key wields its slot (when it holds an item); true when one did.</summary>
        public bool CheckWieldingKeys()
        {
            foreach (var (action, slot) in s_slotKeys)
                if (InputMapper.GetButtonDownKeyMouseGamepad(action) && slot != WieldedSlot && PlayerBackpackManager.HasItem_Local(slot))
                {
                    Owner.Sync.WantsToWieldSlot(slot);
                    return true;
                }
            return false;
        }

        /// <summary>The next scroll slot after current in that direction that holds an item, or -1.</summary>
        public int GetNextSlot(InventorySlot current, int dir)
        {
            var slots = m_allowedScrollSlots.Where(PlayerBackpackManager.HasItem_Local).ToList();
            int i = slots.IndexOf(current);
            if (slots.Count == 0 || (i >= 0 && slots.Count == 1)) return -1;
            if (i < 0) return (int)(dir > 0 ? slots[0] : slots[^1]);
            return (int)slots[(i + dir + slots.Count) % slots.Count];
        }

        /// <summary>The wielded gear has reserve ammo.</summary>
        public bool CanReloadCurrent()
        {
            var type = PlayerAmmoStorage.GetAmmoTypeFromSlot(WieldedSlot);
            return type != AmmoType.None && PlayerBackpackManager.LocalBackpack.AmmoStorage.GetAmmo(type) > 0f;
        }

        public void TriggerReload() => Console.WriteLine($"[Game] {Owner.PlayerName} reloads {WieldedSlot}");
    }

    /// <summary>A player's synced state: the wielded slot, the flashlight and the inventory.</summary>
    public class PlayerSync : Il2CppObjectBase
    {
        private readonly PlayerAgent m_agent;
        public pInventoryStatus m_syncedInventoryStatus;
        public InventorySlot LastWantedSlot { get; set; }
        public SNet_Packet<pInventoryStatus> m_inventoryStatusPacket = new("InventoryStatus");

        internal PlayerSync(PlayerAgent agent) => m_agent = agent;

        /// <summary>The player wields a slot that holds an item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WantsToWieldSlot(InventorySlot slot, bool broadcastOnly = false)
        {
            if (!PlayerBackpackManager.GetBackpack(m_agent.Owner).TryGetBackpackItem(slot, out _)) return;
            LastWantedSlot = slot;
            m_syncedInventoryStatus.wieldedSlot = slot;
            if (!broadcastOnly) DoInventoryWield(m_syncedInventoryStatus);
        }

        public void DoInventoryWield(pInventoryStatus status)
        {
            m_agent.Inventory.WieldedSlot = status.wieldedSlot;
            Console.WriteLine($"[Game] {m_agent.PlayerName} wields {status.wieldedSlot}");
        }

        public void WantsToSetFlashlightEnabled(bool enabled)
        {
            m_agent.Inventory.WantsFlashlightEnabled = enabled;
            Console.WriteLine($"[Game] {m_agent.PlayerName} flashlight {(enabled ? "on" : "off")}");
        }

        public void SyncInventory(bool sendGear, SNet_Player? target = null)
            => Console.WriteLine($"[Game] {m_agent.PlayerName} inventory synced{(sendGear ? " with gear" : "")}");
    }

    public class PlayerAgent : Agents.Agent
    {
        public PlayerInventoryBase Inventory { get; internal set; } = null!;
        public int PlayerSlotIndex { get; internal set; }
        public string PlayerName { get => Owner.NickName; set => Owner.NickName = value; }
        public SNet_Player Owner { get; internal set; } = null!;
        public bool IsLocallyOwned => Owner.IsLocal;
        public PlayerSound Sound { get; }
        public PlayerLocomotion Locomotion { get; internal set; } = null!;
        public Dam_PlayerDamageBase Damage { get; internal set; } = null!;
        public PlayerSync Sync { get; }
        public FirstPersonItemHolder FPItemHolder { get; } = new();
        public PlayerDataBlock PlayerData => PlayerDataBlock.Current;
        public float Health { get => Damage.Health; set => Damage.Health = value; }
        public float HealthMax => Damage.HealthMax;

        public PlayerAgent()
        {
            Sound = new PlayerSound(this);
            Sync = new PlayerSync(this);
        }

        /// <summary>The player's inventory component, made anew when the player drops into a level.</summary>
        internal void SetupInventory()
        {
            var wielded = Inventory != null ? Inventory.WieldedSlot : InventorySlot.None;
            if (Inventory != null) UnityEngine.Object.DestroyImmediate(Inventory);
            Inventory = IsLocallyOwned ? gameObject.AddComponent<PlayerInventoryLocal>() : gameObject.AddComponent<PlayerInventoryBase>();
            Inventory.Owner = this;
            Inventory.WieldedSlot = wielded;
        }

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

        /// <summary>
        /// Host: the player of that slot, created on first use (slot 0 is the local one), with a
        /// solid capsule collider standing on its position so that trigger colliders detect it.
        /// </summary>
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
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.isTrigger = false;
            capsule.radius = 0.4f;
            capsule.height = 1.8f;
            capsule.center = new Vector3(0f, 0.9f, 0f);
            agent.Damage = agent.IsLocallyOwned ? new Dam_PlayerDamageLocal() : new Dam_PlayerDamageBase();
            agent.Damage.Owner = agent;
            agent.Damage.Health = agent.Damage.HealthMax = agent.PlayerData.health;
            agent.Locomotion = go.AddComponent<PlayerLocomotion>();
            agent.Locomotion.Setup(agent);
            agent.SetupInventory();
            PlayerAgentsInLevel.Add(agent);
            return agent;
        }

        /// <summary>
        /// Host: the players drop into the level: each gets a new inventory, and the local player
        /// registers its backpack and wields its first gear.
        /// </summary>
        public static void Drop()
        {
            foreach (var agent in PlayerAgentsInLevel) agent.SetupInventory();
            // Every player drops in up, at full health, standing.
            foreach (var agent in PlayerAgentsInLevel) { agent.Alive = true; agent.Health = agent.HealthMax; agent.Locomotion.Setup(agent); }
            var local = GetLocalPlayerAgent();
            if (local == null) return;
            // The local player drops in with the gear chosen in the lobby, whatever the last level took.
            var backpack = PlayerBackpackManager.GetBackpack(local.Owner);
            var loadout = Gear.GearManager.Current.m_lastEquippedGearPerSlot;
            for (int s = 0; s < loadout.Length; s++)
            {
                if (loadout[s] is not { } gear || backpack.m_items.GetValueOrDefault((InventorySlot)s)?.GearIDRange?.GetChecksum() == gear.GetChecksum()) continue;
                var item = backpack.NewGearItem((InventorySlot)s, gear);
                backpack.AddBackpackItem(item);
                backpack.FinishLoading(item);
            }
            PlayerBackpackManager.RegisterLocalPlayer(local);
            PlayerBackpackManager.WieldFirstLocalGear();
        }
    }

    public class BackpackItem : Il2CppObjectBase
    {
        public Gear.GearIDRange? GearIDRange { get; set; }
        public uint ItemID { get; set; }
        /// <summary>The spawned item (an ItemEquippable).</summary>
        public Item? Instance { get; set; }
        public bool IsLoaded { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        internal InventorySlot Slot;
    }

    public class PlayerBackpack
    {
        public delegate void delBackpackItemCallback(BackpackItem item);

        public SNet_Player Owner { get; }
        public PlayerAmmoStorage AmmoStorage { get; }
        internal readonly Dictionary<InventorySlot, BackpackItem> m_items = new();

        public PlayerBackpack(SNet_Player owner)
        {
            Owner = owner;
            AmmoStorage = new PlayerAmmoStorage(this);
        }

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item) => m_items.TryGetValue(slot, out item!);

        /// <summary>The item goes into its slot (replacing what was there).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBackpackItem(BackpackItem item)
        {
            if (m_items.TryGetValue(item.Slot, out var old) && old != item && old.Instance) UnityEngine.Object.Destroy(old.Instance!.gameObject);
            m_items[item.Slot] = item;
        }

        /// <summary>
        /// Puts gear into a slot: the item is added at once (the callback gets it) and finishes
        /// loading two frames later, when its ammo is set up.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnAndEquipGearAsync(InventorySlot slot, Gear.GearIDRange gear, delBackpackItemCallback? callback)
        {
            var item = NewGearItem(slot, gear);
            AddBackpackItem(item);
            callback?.Invoke(item);
            StandIn.Frames.Start(Load(item));
        }

        private System.Collections.IEnumerator Load(BackpackItem item)
        {
            yield return null;
            yield return null;
            if (!m_items.TryGetValue(item.Slot, out var current) || current != item) yield break;
            FinishLoading(item);
        }

        internal BackpackItem NewGearItem(InventorySlot slot, Gear.GearIDRange gear)
        {
            var go = new GameObject($"Gear_{gear.PublicGearName}");
            if (Owner.PlayerAgent) go.transform.SetParent(Owner.PlayerAgent!.transform, false);
            var instance = go.AddComponent<ItemEquippable>();
            instance.ItemID = gear.GetCompID(Gear.eGearComponent.ItemData);
            return new BackpackItem { GearIDRange = gear, ItemID = instance.ItemID, Instance = instance, Slot = slot };
        }

        internal void FinishLoading(BackpackItem item)
        {
            item.IsLoaded = true;
            Console.WriteLine($"[Game] {Owner.NickName}'s '{item.GearIDRange?.PublicGearName}' loaded in {item.Slot}");
            var type = PlayerAmmoStorage.GetAmmoTypeFromSlot(item.Slot);
            if (type != AmmoType.None) AmmoStorage.SetupAmmoType(type);
        }
    }

    public class PlayerAmmoStorage : Il2CppObjectBase
    {
        private readonly PlayerBackpack m_backpack;
        private readonly Dictionary<AmmoType, float> m_ammo = new();
        public bool NeedsSync { get; set; }

        internal PlayerAmmoStorage(PlayerBackpack backpack) => m_backpack = backpack;

        public float GetAmmo(AmmoType type) => m_ammo.GetValueOrDefault(type);

        /// <summary>The ammo of a newly loaded gear slot starts at the player's initial amount.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupAmmoType(AmmoType type)
        {
            var data = PlayerDataBlock.Current;
            m_ammo[type] = type switch { AmmoType.Standard => data.AmmoStandardInitial, AmmoType.Special => data.AmmoSpecialInitial, _ => data.AmmoClassInitial };
        }

        public void SetAmmo(AmmoType type, float ammo) => m_ammo[type] = ammo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickupAmmo(AmmoType ammoType, float ammoAmount)
        {
            m_ammo[ammoType] = GetAmmo(ammoType) + ammoAmount;
            Console.WriteLine($"[Game] {m_backpack.Owner.NickName} picks up {ammoAmount} {ammoType} ammo ({GetAmmo(ammoType)})");
        }

        public void UpdateSlotAmmoUI(InventorySlot slot)
            => Console.WriteLine($"[GUI] {m_backpack.Owner.NickName} {slot} ammo {GetAmmo(GetAmmoTypeFromSlot(slot))}");

        public static InventorySlot GetSlotFromAmmoType(AmmoType type) => type switch
        {
            AmmoType.Standard => InventorySlot.GearStandard,
            AmmoType.Special => InventorySlot.GearSpecial,
            AmmoType.Class => InventorySlot.GearClass,
            AmmoType.ResourcePackRel => InventorySlot.ResourcePack,
            AmmoType.CurrentConsumable => InventorySlot.Consumable,
            _ => InventorySlot.None,
        };

        public static AmmoType GetAmmoTypeFromSlot(InventorySlot slot) => slot switch
        {
            InventorySlot.GearStandard => AmmoType.Standard,
            InventorySlot.GearSpecial => AmmoType.Special,
            InventorySlot.GearClass => AmmoType.Class,
            _ => AmmoType.None,
        };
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

        public static bool TryGetItem(SNet_Player player, InventorySlot slot, out BackpackItem item) => GetBackpack(player).m_items.TryGetValue(slot, out item!);

        /// <summary>The same lookup for callers that pass the item by ref (an out parameter as the interop sees it).</summary>
        public static bool TryGetItem<T>(SNet_Player player, InventorySlot slot, ref T item) where T : BackpackItem?
        {
            if (!GetBackpack(player).m_items.TryGetValue(slot, out var found) || found is not T t) return false;
            item = t;
            return true;
        }

        public static BackpackItem? GetLocalItem(InventorySlot slot) => LocalBackpack.m_items.GetValueOrDefault(slot);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasItem_Local(InventorySlot slot) => LocalBackpack.m_items.ContainsKey(slot);

        /// <summary>Empties a local slot; a wielded slot is left (with wieldNext the first gear is wielded).</summary>
        public static void ClearLocalSlot(InventorySlot slot, bool sync, bool wieldNext)
        {
            if (!LocalBackpack.m_items.Remove(slot, out var item)) return;
            if (item.Instance) UnityEngine.Object.Destroy(item.Instance!.gameObject);
            Console.WriteLine($"[Game] {SNet.LocalPlayer.NickName}'s {slot} emptied");
            var local = PlayerManager.GetLocalPlayerAgent();
            if (local != null && local.Inventory.WieldedSlot == slot)
            {
                local.Inventory.WieldedSlot = InventorySlot.None;
                if (wieldNext) WieldFirstLocalGear();
            }
            if (sync) ForceSyncLocalInventory(null);
        }

        public static void ForceSyncLocalInventory(SNet_Player? target)
            => Console.WriteLine($"[Game] {SNet.LocalPlayer.NickName}'s inventory synced to {target?.NickName ?? "all"}");

        /// <summary>The local player's agent is set up for the level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterLocalPlayer(PlayerAgent agent)
            => Console.WriteLine($"[Game] local player {agent.PlayerName} registered");

        /// <summary>The local player wields the first gear slot that holds an item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WieldFirstLocalGear()
        {
            var local = PlayerManager.GetLocalPlayerAgent();
            var slot = new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee }.FirstOrDefault(HasItem_Local);
            if (local != null && slot != InventorySlot.None) local.Sync.WantsToWieldSlot(slot);
        }

        /// <summary>Puts gear into the local player's slot that its item data names.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EquipLocalGear(Gear.GearIDRange gearSetup)
        {
            var slot = ItemDataBlock.GetBlock(gearSetup.GetCompID(Gear.eGearComponent.ItemData))?.inventorySlot ?? InventorySlot.None;
            if (slot == InventorySlot.None) throw new InvalidOperationException($"gear '{gearSetup.PublicGearName}' has no item data");
            Console.WriteLine($"[Game] {SNet.LocalPlayer.NickName} equips '{gearSetup.PublicGearName}' in {slot}");
            Gear.GearManager.Current.m_lastEquippedGearPerSlot[(int)slot] = gearSetup;
            LocalBackpack.SpawnAndEquipGearAsync(slot, gearSetup, null);
        }

        /// <summary>Host: gear chosen in the lobby, already loaded in its slot.</summary>
        public static void SetLoadoutGear(PlayerAgent agent, Gear.GearIDRange gear, InventorySlot slot)
        {
            var backpack = GetBackpack(agent.Owner);
            var item = backpack.NewGearItem(slot, gear);
            backpack.AddBackpackItem(item);
            if (agent.IsLocallyOwned) Gear.GearManager.Current.m_lastEquippedGearPerSlot[(int)slot] = gear;
            Console.WriteLine($"[Game] {agent.PlayerName} carries '{gear.PublicGearName}' in {slot}");
            backpack.FinishLoading(item);
        }

        /// <summary>Big pickups belong to their level: every carry slot is emptied when it goes.</summary>
        internal static void ClearCarriedItems()
        {
            foreach (var backpack in s_backpacks.Values) backpack.m_items.Remove(InventorySlot.InLevelCarry);
        }

        /// <summary>A player picks up a big item: it goes into the carry slot and is wielded.</summary>
        internal static void PickupBigItem(PlayerAgent agent, CarryItemPickup_Core core)
        {
            var backpack = GetBackpack(agent.Owner);
            var instance = core.gameObject.AddComponent<ItemEquippable>();
            instance.ItemID = core.ItemID;
            backpack.AddBackpackItem(new BackpackItem { ItemID = core.ItemID, Instance = instance, Slot = InventorySlot.InLevelCarry, IsLoaded = true });
            core.gameObject.SetActive(false);
            Console.WriteLine($"[Game] {agent.PlayerName} picks up '{core.name}'");
            agent.Sync.WantsToWieldSlot(InventorySlot.InLevelCarry);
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
        /// <summary>The gear's item id: "PlayfabItemId" of the JSON, else its name.</summary>
        public string PlayfabItemId { get; set; } = "";

        public GearIDRange(string json)
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("Name", out var n)) PublicGearName = n.GetString() ?? "";
            PlayfabItemId = doc.RootElement.TryGetProperty("PlayfabItemId", out var id) ? id.GetString() ?? "" : PublicGearName;
            if (doc.RootElement.TryGetProperty("Comps", out var comps))
                foreach (var p in comps.EnumerateObject())
                    m_comps[Enum.Parse<eGearComponent>(p.Name)] = p.Value.GetUInt32();
        }

        public uint GetCompID(eGearComponent comp) => m_comps.TryGetValue(comp, out var v) ? v : 0;

        /// <summary>The gear in the same JSON form it was read from.</summary>
        public string ToJSON() => JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["Name"] = PublicGearName,
            ["PlayfabItemId"] = PlayfabItemId,
            ["Comps"] = m_comps.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
        });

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

    public class GearManager
    {
        public static GearManager Current { get; } = new();

        /// <summary>The gear last equipped (chosen) for each slot, by slot number.</summary>
        public GearIDRange?[] m_lastEquippedGearPerSlot = new GearIDRange?[(int)Player.InventorySlot.Count];

        /// <summary>Every offline gear whose item data goes into that slot.</summary>
        public static GearIDRange[] GetAllGearForSlot(Player.InventorySlot slot)
            => PlayerOfflineGearDataBlock.GetAllBlocks().Select(b => new GearIDRange(b.GearJSON))
                .Where(g => ItemDataBlock.GetBlock(g.GetCompID(eGearComponent.ItemData))?.inventorySlot == slot).ToArray();
    }
}

public static class SentryGunInstance_Firing_Bullets
{
    /// <summary>The archetype block whose FireMode matches.</summary>
    public static ArchetypeDataBlock? GetArchetypeDataForFireMode(eWeaponFireMode mode)
        => ArchetypeDataBlock.GetAllBlocks().FirstOrDefault(a => a.FireMode == mode);
}
