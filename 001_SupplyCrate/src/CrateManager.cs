/*
 * Spawns the configured supply crates once a level finishes building, indexes them by a
 * layout-derived id and by their world-event filter, and keeps their state in step between host
 * and clients. Use goes through RequestUse: the host checks and consumes directly, while a client
 * marks the crate pending, asks the host and runs the crate only when a grant comes back, with
 * TickPending clearing a request that gets no answer. The host broadcasts a crate's state after
 * every consume and every status change it handles, and clients hold state for crates they have
 * not spawned yet until Spawn applies it. Clear runs on build start and on cleanup, so nothing
 * carries over between levels.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using SNetwork;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace SupplyCrate;

internal static class CrateManager
{
    /// <summary>
    /// Warden event type that Init binds to SetCrateStatus.
    /// </summary>
    public const uint EVENT_SET_CRATE_STATUS = 5000u;

    public const string INTERACTION_CHILD = "Interaction";

    /// <summary>
    /// Keyed by the StableHash id, which every peer computes from the same layout and filter, so
    /// network messages can name a crate by id alone.
    /// </summary>
    private static readonly Dictionary<int, CrateInstance> s_crates = [];
    /// <summary>
    /// Case-insensitive, so a second definition whose filter differs only in letter case is
    /// rejected by Spawn as already used.
    /// </summary>
    private static readonly Dictionary<string, CrateInstance> s_byFilter = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True from SpawnLevelCrates until the next Clear; Rebuild does nothing while it is false.
    /// </summary>
    private static bool s_built;

    private const string EV_REQ = "Peldevio.SupplyCrate.Req";
    private const string EV_GRANT = "Peldevio.SupplyCrate.Grant";
    private const string EV_STATE = "Peldevio.SupplyCrate.State.v3";

    public static void Init()
    {
        // The handlers only fire for events registered under the same names on the sending peer.
        GTFO.API.NetworkAPI.RegisterEvent<pUseRequest>(EV_REQ, OnReceiveRequest);
        GTFO.API.NetworkAPI.RegisterEvent<pUseGrant>(EV_GRANT, OnReceiveGrant);
        GTFO.API.NetworkAPI.RegisterEvent<pCrateState>(EV_STATE, OnReceiveState);

        WardenEvents.Add(EVENT_SET_CRATE_STATUS, SetCrateStatus);

        GTFO.API.LevelAPI.OnBuildStart += Clear;   
        GTFO.API.LevelAPI.OnLevelCleanup += Clear;

        GTFO.API.LevelAPI.OnBuildDone += SpawnLevelCrates;
    }

    /// <summary>
    /// Yields 0 when there is no active expedition or the lookup throws.
    /// </summary>
    public static uint CurrentLayout
    {
        get
        {
            try
            {
                return RundownManager.ActiveExpedition?.LevelLayoutData ?? 0;
            }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Linear scan matching the native pointer of each crate's Interact_Timed, so cost grows with
    /// the crate count.
    /// </summary>
    public static bool TryGet(nint interactPtr, out CrateInstance crate)
    {
        foreach (var c in s_crates.Values)
        {
            if (c.Interact != null && c.Interact.Pointer == interactPtr)
            {
                crate = c;
                return true;
            }
        }
        crate = null;
        return false;
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 characters; the mask clears the sign bit so ids are never
    /// negative, and the result does not depend on the process, unlike string.GetHashCode.
    /// </summary>
    private static int StableHash(string s)
    {
        uint h = 2166136261u;
        foreach (char c in s)
        {
            h ^= c;
            h *= 16777619u;
        }
        return (int)(h & 0x7FFFFFFF);
    }

    /// <summary>
    /// Clear resets s_built, so it is set back before respawning the crates for the current layout.
    /// </summary>
    public static void Rebuild()
    {
        if (!s_built) return;
        Clear();
        s_built = true;
        SpawnLevelCrates();
    }

    private static void Clear()
    {
        s_built = false;
        // Clear also resets the Effects and Texts caches.
        Effects.ResetCache();   
        Texts.ResetCache();

        foreach (var c in s_crates.Values)
        {
            // Each crate is unhooked before its root object is destroyed.
            c.Unhook();
            if (c.Root != null) UnityEngine.Object.Destroy(c.Root);
        }
        s_crates.Clear();
        s_byFilter.Clear();
        s_earlyStates.Clear();
    }

    /// <summary>
    /// Removes an entry only when the stored value is this exact instance, so tearing down an old
    /// crate never drops a newer one registered under the same id or filter.
    /// </summary>
    public static void Unregister(CrateInstance crate)
    {
        if (crate == null) return;

        if (s_crates.TryGetValue(crate.Id, out var v) && v == crate) s_crates.Remove(crate.Id);
        // A null filter is looked up as the empty string.
        if (s_byFilter.TryGetValue(crate.Filter ?? "", out v) && v == crate) s_byFilter.Remove(crate.Filter);

        crate.Unhook();
    }

    private static void SpawnLevelCrates()
    {
        s_built = true;
        uint layout = CurrentLayout;

        // Only level entries whose MainLevelLayout equals the current layout are used.
        foreach (var lc in Plugin.Config.Levels)
        {
            if (lc == null || lc.MainLevelLayout != layout || lc.Crates == null) continue;
            foreach (var def in lc.Crates)
            {
                if (def == null) continue;
                // Each definition is spawned inside its own try, so one failing crate only logs an
                // error and the rest still spawn.
                try { Spawn(def, layout); }
                catch (Exception ex) { Plugin.L.LogError($"Spawn crate '{def.WorldEventObjectFilter}' failed: {ex}"); }
            }
        }
    }

    private static void Spawn(CrateDefinition def, uint layout)
    {
        if (string.IsNullOrWhiteSpace(def.WorldEventObjectFilter))
        {
            Plugin.L.LogError("Crate without WorldEventObjectFilter skipped");
            return;
        }

        if (s_byFilter.ContainsKey(def.WorldEventObjectFilter))
        {
            Plugin.L.LogError($"WorldEventObjectFilter '{def.WorldEventObjectFilter}' is already used");
            return;
        }

        string prefab = Plugin.Config.Prefab;
        var assetGo = string.IsNullOrEmpty(prefab) ? null : GTFO.API.AssetAPI.GetLoadedAsset<GameObject>(prefab);
        if (assetGo == null)
        {
            Plugin.L.LogError($"Crate '{def.WorldEventObjectFilter}': prefab '{prefab}' not loaded");
            return;
        }

        var go = UnityEngine.Object.Instantiate(assetGo);
        go.transform.SetPositionAndRotation(def.Position, def.Rotation.ToQuaternion());

        // Prefers an Interact_Timed under the "Interaction" child and falls back to any in the
        // instance, inactive ones included.
        var interactionTr = go.transform.Find(INTERACTION_CHILD);
        var interact = interactionTr != null ? interactionTr.GetComponentInChildren<Interact_Timed>(true) : null;
        interact ??= go.GetComponentInChildren<Interact_Timed>(true);

        if (interact == null)
        {
            Plugin.L.LogError($"Crate '{def.WorldEventObjectFilter}': no Interact_Timed in '{prefab}'");
            // The instance is destroyed so a crate that cannot be interacted with is not left in
            // the level.
            UnityEngine.Object.Destroy(go);
            return;
        }

        SetupTerminalItem(go, def);

        // For layout 12 and filter "CrateA" this hashes "12:cratea"; lowercasing matches the
        // case-insensitive filter lookup.
        int id = StableHash($"{layout}:{def.WorldEventObjectFilter.ToLowerInvariant()}");
        var crate = new CrateInstance(id, def, go, interact);

        s_crates[id] = crate;
        s_byFilter[def.WorldEventObjectFilter] = crate;

        interact.gameObject.AddComponent<CrateBinder>().Attach(crate);

        // Applies and discards any state the host sent before this crate existed.
        if (s_earlyStates.Remove(id, out var early))
            ApplyState(crate, early);

        Plugin.Debug($"Crate '{def.WorldEventObjectFilter}' ({def.Category}) spawned, id={id}");
    }

    /// <summary>
    /// Returns without a warning when the prefab has no LG_GenericTerminalItem or the definition
    /// has no TerminalItemKey; it warns when the zone is missing or AreaIndex is outside its areas.
    /// </summary>
    private static void SetupTerminalItem(GameObject go, CrateDefinition def)
    {
        var item = go.GetComponentInChildren<LevelGeneration.LG_GenericTerminalItem>(true);
        if (item == null || string.IsNullOrEmpty(def.TerminalItemKey)) return;

        if (!LevelGeneration.Builder.CurrentFloor.TryGetZoneByLocalIndex(def.DimensionIndex, def.Layer, def.LocalIndex, out var zone)
            || zone == null || def.AreaIndex < 0 || def.AreaIndex >= zone.m_areas.Count)
        {
            Plugin.L.LogWarning($"Crate '{def.WorldEventObjectFilter}': zone/area not found, terminal item skipped");
            return;
        }

        // A unique serial is appended so several crates can share one TerminalItemKey.
        item.Setup($"{def.TerminalItemKey}_{SerialGenerator.GetUniqueSerialNo()}", zone.m_areas[def.AreaIndex].m_courseNode);
        item.FloorItemLocation = zone.NavInfo.GetFormattedText(LevelGeneration.LG_NavInfoFormat.Sentence_NoPrefix);
        item.FloorItemStatus = LevelGeneration.eFloorInventoryObjectStatus.Default;
    }

    private static void SetCrateStatus(GameData.WardenObjectiveEventData e)
    {
        string filter = e.WorldEventObjectFilter;

        if (string.IsNullOrEmpty(filter) || !s_byFilter.TryGetValue(filter, out var crate))
        {
            Plugin.L.LogError($"SetCrateStatus: crate '{filter}' not found");
            return;
        }

        // Slot index 1 means Count names a profile Index to switch to; with any other slot only
        // the enabled flag changes.
        if (e.SustainedEventSlotIndex == 1)
        {
            int pos = crate.FindProfilePos(e.Count);
            if (pos < 0)
                Plugin.L.LogError($"SetCrateStatus: crate '{filter}' has no profile with Index {e.Count}");
            else
                crate.ApplyProfile(pos);
        }

        crate.SetEnabled(e.Enabled);

        Plugin.Debug($"SetCrateStatus '{filter}': enabled={e.Enabled} slot={e.SustainedEventSlotIndex} count={e.Count}");

        // Only the host broadcasts.
        if (SNet.IsMaster) BroadcastState(crate);
    }

    public static void RequestUse(CrateInstance crate, Player.PlayerAgent agent)
    {
        if (SNet.IsMaster)
        {
            if (MasterHandle(crate))
                crate.Execute(agent);
            return;
        }

        // Without a host the crate is not marked pending and no request is sent.
        if (SNet.Master == null) return;

        crate.Pending = true;
        crate.PendingSince = Clock.Time;

        GTFO.API.NetworkAPI.InvokeEvent(EV_REQ, new pUseRequest() { CrateId = crate.Id }, SNet.Master, SNet_ChannelType.GameReceiveCriticalNoDelay);
    }

    /// <summary>
    /// Host-only check and consume; returns false without broadcasting when the crate is not
    /// usable.
    /// </summary>
    private static bool MasterHandle(CrateInstance crate)
    {
        if (!crate.Usable) return false;

        crate.Consume();
        BroadcastState(crate);
        return true;
    }

    /// <summary>
    /// A refused request for a known crate first sends that client the host's current state, then a
    /// grant of 0; an unknown id gets only the grant of 0.
    /// </summary>
    private static void OnReceiveRequest(ulong sender, pUseRequest req)
    {
        if (!SNet.IsMaster || !SNet.TryGetPlayer(sender, out var player) || player == null) return;

        bool ok = s_crates.TryGetValue(req.CrateId, out var crate) && MasterHandle(crate);

        if (!ok && crate != null)
            SendState(crate, player);

        GTFO.API.NetworkAPI.InvokeEvent(EV_GRANT, new pUseGrant() { CrateId = req.CrateId, Granted = (byte)(ok ? 1 : 0) }, player, SNet_ChannelType.GameReceiveCriticalNoDelay);
    }

    private static bool IsFromMaster(ulong sender)
        => SNet.Master != null && SNet.Master.Lookup == sender;

    /// <summary>
    /// Replies from anyone but the host are ignored; a grant clears Pending and runs the crate for
    /// the local player agent.
    /// </summary>
    private static void OnReceiveGrant(ulong sender, pUseGrant g)
    {
        if (!IsFromMaster(sender)) return;
        if (!s_crates.TryGetValue(g.CrateId, out var crate)) return;

        crate.Pending = false;

        var agent = Player.PlayerManager.GetLocalPlayerAgent();
        if (g.Granted != 0 && agent != null) crate.Execute(agent);
    }

    private static pCrateState MakeState(CrateInstance c) => new()
    {
        CrateId = c.Id,
        Enabled = (byte)(c.Enabled ? 1 : 0),
        ProfilePos = c.ProfilePos,
        Remaining = c.Remaining
    };

    private static void BroadcastState(CrateInstance c)
        => GTFO.API.NetworkAPI.InvokeEvent(EV_STATE, MakeState(c), SNet_ChannelType.GameReceiveCriticalNoDelay);

    private static void SendState(CrateInstance c, SNet_Player to)
        => GTFO.API.NetworkAPI.InvokeEvent(EV_STATE, MakeState(c), to, SNet_ChannelType.GameReceiveCriticalNoDelay);

    private static readonly Dictionary<int, pCrateState> s_earlyStates = [];

    /// <summary>
    /// A newer state for the same unknown id replaces the held one.
    /// </summary>
    private static void OnReceiveState(ulong sender, pCrateState st)
    {
        if (SNet.IsMaster || !IsFromMaster(sender)) return;

        if (s_crates.TryGetValue(st.CrateId, out var c))
            ApplyState(c, st);
        else
            s_earlyStates[st.CrateId] = st; 
    }

    private static void ApplyState(CrateInstance c, pCrateState st)
        => c.ApplyState(st.Enabled != 0, st.ProfilePos, st.Remaining);

    /// <summary>
    /// Blittable sequential payloads; the field layout must be the same on every peer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct pUseRequest { public int CrateId; }

    [StructLayout(LayoutKind.Sequential)]
    public struct pUseGrant { public int CrateId; public byte Granted; }

    [StructLayout(LayoutKind.Sequential)]
    public struct pCrateState
    {
        public int CrateId;
        public byte Enabled;
        public int ProfilePos;
        public int Remaining;
    }

    /// <summary>
    /// Clears Pending once more than PENDING_TIMEOUT seconds have passed, e.g. a request at 10.0 is
    /// cleared on the first call after 13.0; a grant arriving later still runs Execute because
    /// OnReceiveGrant does not check Pending.
    /// </summary>
    public static void TickPending(CrateInstance c)
    {
        if (c.Pending && Clock.Time - c.PendingSince > PENDING_TIMEOUT)
        {
            c.Pending = false;
            Plugin.L.LogWarning($"Crate '{c.Filter}': no response from host");
        }
    }

    private const float PENDING_TIMEOUT = 3f;
}
