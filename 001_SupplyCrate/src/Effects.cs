/*
 * Gameplay helpers used by the crates. They normalise crate type strings and give a player a
 * resource pack by spawning it at their feet and running pickup interactions on it. They also
 * match worn or configured gear to PlayerOfflineGearDataBlock records, through an ID tag, a
 * checksum or a name, and build weapon display names for swap plans that Swap then equips. The
 * lookups fill static caches lazily on first use. ResetCache clears them, so the next call
 * rebuilds them from the current data blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AIGraph;
using Gear;
using GameData;
using LevelGeneration;
using Il2CppInterop.Runtime;
using Localization;
using Player;
using UnityEngine;

namespace SupplyCrate;

// Gameplay-side helpers: resource packs, weapon/gear slot replacement, name lookup
internal static partial class Effects {
    public static readonly string[] ResourceTypes = { "Ammo", "Medi", "Tool", "Disinfect" };
    public static readonly string[] WeaponTypes = { "Uniform", "Map" };

    /// <summary>
    /// Returns the canonical spelling from the category's list, so "medi" with Resource gives
    /// "Medi". Any other category is checked against WeaponTypes, and a null or unmatched string
    /// gives null.
    /// </summary>
    public static string NormalizeType(string t, CrateCategory cat) => (cat == CrateCategory.Resource ? ResourceTypes : WeaponTypes).FirstOrDefault(g => g.Equals(t, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The pack's ammo value grows by this much per use, so 3 uses give 60.
    /// </summary>
    public const float AMMO_PER_PACK_USE = 20f;

    /// <summary>
    /// "Ammo" and any unrecognised type fall through to the last arm.
    /// </summary>
    public static uint DefaultItemID(string type) => type switch {
        "Medi" => 102,
        "Tool" => 127,
        "Disinfect" => 132,
        _ => 101,
    };

    // Spawns a resource pack at the player's position and hands it to the player
    public static void GiveResourcePack(PlayerAgent player, uint id, int packUses) {
        var blk = ItemDataBlock.GetBlock(id);
        if (blk == null) {
            Plugin.L.LogError($"ResourcePack: ItemDataBlock {id} not found");
            return;
        }

        // Zero or negative uses are clamped to one, so packUses 0 still gives 20 ammo and never an
        // empty pack.
        var ammo = Math.Max(1, packUses) * AMMO_PER_PACK_USE;
        var data = new pItemData {
            custom = new pItemData_Custom { ammo = ammo, byteId = 0, byteState = 0 },
            itemID_gearCRC = id,
            slot = blk.inventorySlot,
            originLayer = player.CourseNode.LayerType
        };
        data.originCourseNode.Set(player.CourseNode);

        // The callback runs once the item exists. It does nothing unless the item casts to
        // ItemInLevel and an owner is supplied. The spawn point is lifted 0.06 above the player's
        // position.
        ItemReplicationManager.SpawnItem(data,
            DelegateSupport.ConvertDelegate<ItemReplicationManager.delItemCallback>(
                new Action<ISyncedItem, PlayerAgent>((item, owner) => {
                    var il = item.TryCast<ItemInLevel>();
                    if (il == null || owner == null) return;
                    // Fills in the course node from the owner only when the spawned item has none.
                    il.CourseNode ??= owner.CourseNode;
                    // Place is sent first with the same ammo value, followed by a Spawn
                    // interaction for the same owner.
                    il.internalSync.AttemptPickupInteraction(ePickupItemInteractionType.Place, owner.Owner, new pItemData_Custom {
                        ammo = ammo
                    }, default, default, null, false, false);

                    il.internalSync.AttemptPickupInteraction(ePickupItemInteractionType.Spawn, owner.Owner, default, default, default, null, false, false);
                })),
            ItemMode.ForceSpawn,
            player.Position + new Vector3(0, 0.06f, 0),
            player.Rotation,
            player.CourseNode,
            player);
    }

    // ----- weapon/gear: replacement by inventory slot -----
    private static readonly Dictionary<uint, InventorySlot> s_slotCache = new();
    /// <summary>
    /// Holds names already reported as missing, so each unknown name logs an error only once until
    /// ResetCache.
    /// </summary>
    private static readonly HashSet<string> s_missingNames = new();

    /// <summary>
    /// Tool and any unlisted value map to GearClass, the same as Class.
    /// </summary>
    public static InventorySlot ToInventorySlot(GearSlot s) => s switch {
        GearSlot.Standard => InventorySlot.GearStandard,
        GearSlot.Special => InventorySlot.GearSpecial,
        GearSlot.Melee => InventorySlot.GearMelee,
        GearSlot.Class => InventorySlot.GearClass,
        GearSlot.Tool => InventorySlot.GearClass,
        _ => InventorySlot.GearClass,
    };


    private static bool IsGearSlot(InventorySlot s) => s == InventorySlot.GearStandard || s == InventorySlot.GearSpecial
                || s == InventorySlot.GearClass || s == InventorySlot.GearMelee;

    /// <summary>
    /// Swap writes this prefix plus the block ID into PlayfabItemInstanceId, and GetOfflineGearID
    /// parses it back out.
    /// </summary>
    private const string OFFLINE_PREFIX = "OfflineGear_ID_";
    // match the currently worn gear to its PlayerOfflineGearDataBlock record so it can be swapped out
    public static uint? GetOfflineGearID(GearIDRange g) {
        if (g == null) return null;
        var tag = g.PlayfabItemInstanceId;
        // With the tag "OfflineGear_ID_42", the ID 42 is returned if block 42 exists.
        if (tag != null && tag.StartsWith(OFFLINE_PREFIX) && uint.TryParse(tag.Substring(OFFLINE_PREFIX.Length), out var tagged)) {
            if (PlayerOfflineGearDataBlock.GetBlock(tagged) != null) return tagged;
        }
        try {
            BuildChecksumMap();
            if (s_checksumToID.TryGetValue(g.GetChecksum(), out var id)) return id;
        } catch (Exception e) {
            Plugin.L.LogError($"GetOfflineGearID: {e.Message}");
        }
        return null;

    }

    private static Dictionary<uint, uint> s_checksumToID;
    /// <summary>
    /// Built once until reset. Blocks whose GearJSON fails to parse are skipped silently, and when
    /// two blocks share a checksum the first one enumerated keeps it.
    /// </summary>
    private static void BuildChecksumMap() {
        if (s_checksumToID != null) return;
        s_checksumToID = new Dictionary<uint, uint>();
        foreach (var b in PlayerOfflineGearDataBlock.GetAllBlocksForEditor()) {
            if (b == null || string.IsNullOrEmpty(b.GearJSON)) continue;
            try {
                var ch = new GearIDRange(b.GearJSON).GetChecksum();
                if (!s_checksumToID.ContainsKey(ch)) s_checksumToID[ch] = b.persistentID;
            } catch { }
        }
        Plugin.Debug($"Offline gear checksum map: {s_checksumToID.Count} entries");
    }

    // gear slot implied by a PlayerOfflineGearDataBlock's bound ItemData inventorySlot
    public static InventorySlot? GetGearSlot(uint id) {
        // An ID of 0 means no gear. Only successful lookups are cached, so a failing ID is
        // recomputed on every call.
        if (id == 0) return null;
        if (s_slotCache.TryGetValue(id, out var s)) return s;
        var blk = PlayerOfflineGearDataBlock.GetBlock(id);
        if (blk == null || string.IsNullOrEmpty(blk.GearJSON)) return null;
        try {
            // The slot comes from the ItemData component named in the gear's JSON, not from the
            // offline block itself.
            var obj = ItemDataBlock.GetBlock(new GearIDRange(blk.GearJSON).GetCompID(eGearComponent.ItemData));
            if (obj == null) return null;
            s_slotCache[id] = obj.inventorySlot;
            return obj.inventorySlot;
        } catch {
            return null;
        }
    }

    // PlayerOfflineGearDataBlock has no helper for lookup by name, so we make one using the
    // .name field (case-sensitive). Duplicate names across blocks resolve to the first block found.
    private static Dictionary<string, uint> s_nameToID;
    private static bool s_rawInit;
    private static bool s_rawOk;
    private static uint s_offPublicName;
    private static uint s_offId;
    private static uint s_offText;
    /// <summary>
    /// Builds the name map on first call and returns 0 for unknown names. The name must not be
    /// null, because the Dictionary lookup rejects null keys.
    /// </summary>
    public static uint FindOfflineGearByName(string name) {
        if (s_nameToID == null) {
            s_nameToID = new(StringComparer.Ordinal);
            foreach (var b in PlayerOfflineGearDataBlock.GetAllBlocksForEditor()) {
                if (b == null || string.IsNullOrEmpty(b.name)) continue;
                if (s_nameToID.ContainsKey(b.name)) {
                    Plugin.Debug($"PlayerOfflineGearDataBlock name '{b.name}' duplicated, using {s_nameToID[b.name]} (ignoring {b.persistentID})");
                    continue;
                }
                s_nameToID[b.name] = b.persistentID;
            }
        }
        if (s_nameToID.TryGetValue(name, out var id)) return id;
        if (s_missingNames.Add(name)) Plugin.L.LogError($"PlayerOfflineGearDataBlock with name '{name}' not found");
        return 0;
    }
    /// <summary>
    /// Clears every lazy cache and the logged-once sets, so the next lookups rebuild and missing
    /// names are reported again.
    /// </summary>
    public static void ResetCache() { s_nameToID = null; s_missingNames.Clear(); s_slotCache.Clear(); s_nameLogged.Clear(); s_checksumToID = null; s_nameCache.Clear(); }

    private static GearIDRange GetGear(PlayerAgent p, InventorySlot slot) {
        BackpackItem item = null;
        // Returns null when the player's backpack holds nothing in that slot.
        if (!PlayerBackpackManager.TryGetItem(p.Owner, slot, ref item)) return null;
        return item?.GearIDRange;
    }

    // persistentID -> weapon display name, filled by GearName
    private static readonly Dictionary<uint, string> s_nameCache = new();
    /// <summary>
    /// The cached value includes the fallback to block.name. This fallback is used when DisplayName
    /// throws or returns an empty string.
    /// </summary>
    public static string GearName(PlayerOfflineGearDataBlock block) {
        if (s_nameCache.TryGetValue(block.persistentID, out var cached)) return cached;
        string name = null;
        try {
            name = DisplayName(new GearIDRange(block.GearJSON));
        } catch { }
        if (string.IsNullOrEmpty(name)) name = block.name;
        s_nameCache[block.persistentID] = name;
        return name;
    }
    /// <summary>
    /// Prefers the localised text for a non-zero Id when it is not blank, and otherwise returns the
    /// untranslated text. If reading Id throws, it stays 0. Every step is appended to log for the
    /// diagnostic line.
    /// </summary>
    private static string Localized(LocalizedText t, StringBuilder log) {
        if (t == null) { log.Append(" PublicName=null"); return null; }
        uint id = 0; string untr = null;
        try { id = t.Id; } catch (Exception e) { log.Append($" Id!{e.Message}"); }
        try { untr = t.UntranslatedText; } catch { }
        log.Append($" PublicName.Id={id} Untranslated='{untr}'");
        if (id != 0) {
            try {
                var txt = Localization.Text.Get(id);
                log.Append($" Text.Get='{txt}'");
                if (!string.IsNullOrWhiteSpace(txt)) return txt;
            } catch (Exception e) { log.Append($" Text.Get!{e.Message}"); }
        }
        return untr;
    }
    // ArchetypeDataBlock.PublicName is a LocalizedText whose IL2CPP wrapper can fail to access.
    // try the generated property, then the backing field, then read the raw il2cpp object.
    private static string ArchetypePublicName(ArchetypeDataBlock arch, StringBuilder log) {
        try { return Localized(arch.PublicName, log); } catch (Exception e) { log.Append($" prop!{e.GetType().Name}"); }
        try { return Localized(arch._PublicName_k__BackingField, log); } catch (Exception e) { log.Append($" field!{e.GetType().Name}"); }
        try {
            if (RawLocalizedText(arch.Pointer, out uint id, out string untr)) {
                log.Append($" raw Id={id} Untranslated='{untr}'");
                if (id != 0) { var txt = Localization.Text.Get(id); log.Append($" Text.Get='{txt}'"); if (!string.IsNullOrWhiteSpace(txt)) return txt; }
                return untr;
            }
            log.Append(" raw: field not found");
        } catch (Exception e) { log.Append($" raw!{e.GetType().Name}: {e.Message}"); }
        return null;
    }
    private static readonly HashSet<string> s_nameLogged = new();
    /// <summary>
    /// Derives a weapon name from the gear's category and fire mode via the archetype's public
    /// name. It falls back to the category's public name and then to PublicGearName. Failures
    /// inside are caught and logged, not thrown.
    /// </summary>
    public static string DisplayName(GearIDRange gear) {
        if (gear == null) return "";
        string genName = gear.PublicGearName;
        var log = new StringBuilder();
        string label = null;
        try {
            uint cat = gear.GetCompID(eGearComponent.Category);
            uint fireMode = gear.GetCompID(eGearComponent.FireMode);
            log.Append($"cat={cat} fireMode={fireMode}");
            var catBlk = GearCategoryDataBlock.GetBlock(cat);
            if (catBlk == null) {
                log.Append(" cat=null");
            } else {
                // Burst, Auto and SemiBurst pick their own archetype, and every other fire mode
                // uses SemiArchetype. For category 12 archID stays 0 and is only logged.
                uint archID = cat == 12 ? 0u : fireMode switch {
                    (uint)eWeaponFireMode.Burst => catBlk.BurstArchetype,
                    (uint)eWeaponFireMode.Auto => catBlk.AutoArchetype,
                    (uint)eWeaponFireMode.SemiBurst => catBlk.SemiBurstArchetype,
                    _ => catBlk.SemiArchetype,
                };
                // Category 12 asks SentryGunInstance_Firing_Bullets for the fire mode's archetype
                // instead of using the category block's archetype IDs.
                var arch = cat == 12 ? SentryGunInstance_Firing_Bullets.GetArchetypeDataForFireMode((eWeaponFireMode)fireMode) : ArchetypeDataBlock.GetBlock(archID);
                log.Append($" archId={archID} arch={(arch == null ? "null" : arch.name)}");
                if (arch != null) label = ArchetypePublicName(arch, log);
                // fall back to the gear category name when the archetype has no usable name (still a weapon name)
                if (string.IsNullOrWhiteSpace(label)) { label = (string)catBlk.PublicName; log.Append($" catPublicName='{label}'"); }
            }
        } catch (Exception e) { log.Append($" EXCEPTION {e.GetType().Name}: {e.Message}"); }
        if (string.IsNullOrWhiteSpace(label)) label = genName;
        // Logs the trace once per generic name, with a null name counted as "".
        if (s_nameLogged.Add(genName ?? "")) Plugin.L.LogInfo($"Weapon name '{genName}': {log} -> '{label}'");
        return label;
    }
    /// <summary>
    /// Only Target decides validity. Slot and the two names are used just for the debug log.
    /// </summary>
    public struct SwapPlan {
        public InventorySlot Slot;
        public PlayerOfflineGearDataBlock Target;
        public string FromName;
        public string ToName;
        public bool Valid => Target != null;
    }

    // base-game gear swap: equips the target gear, tagged with its offline gear id
    public static bool Swap(SwapPlan plan) {
        if (!plan.Valid) return false;
        try {
            PlayerBackpackManager.EquipLocalGear(new GearIDRange(plan.Target.GearJSON) { PlayfabItemInstanceId = OFFLINE_PREFIX + plan.Target.persistentID.ToString() });
            Plugin.Debug($"SwapGear {plan.Slot}: {plan.FromName} -> {plan.Target.persistentID} {plan.ToName}");
            return true;
        } catch (Exception e) { Plugin.L.LogError($"SwapGear failed: {e}"); return false; }
    }
}
