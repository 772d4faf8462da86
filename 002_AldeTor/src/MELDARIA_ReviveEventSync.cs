/*
 * Keeps scripted revive events in step between the host and clients, and tracks when a group's
 * downed members are revived. On the host, Dispatch runs the event list locally and, once an
 * expedition has started, broadcasts a packet carrying a per-level session, a rising sequence
 * number, the event type, the group index and the definition identity. On clients, Receive accepts
 * only packets from the current master that match a locally registered definition. It pins the
 * host's session, filters sequences through a replay window, and replays that definition's own
 * events. Level build and cleanup call Reset, which retires the pinned session and rolls a fresh
 * one. MELDARIAReviveGroupState uses bitmasks over up to four player slots to decide when a revive
 * should fire, and MELDARIAReviveSignature compares event settings after rounding to thousandths.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using GameData;
using GTFO.API;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AldeTor
{
    internal static class MELDARIAReviveEventSync
    {
        /// <summary>
        /// All peers register under this key, so hosts and clients must use the same string for
        /// packets to arrive.
        /// </summary>
        private const string EventName = "MELDARIA.BrinoDor.ReviveTrigger.v1";

        private static bool _initialized;
        private static bool _registered;
        private static bool _accepting;
        /// <summary>
        /// Host session id for the current level; Reset rolls it and forces it odd, so it is never
        /// zero.
        /// </summary>
        private static ulong _session;
        private static ulong _sequence;
        /// <summary>
        /// Host session this client has accepted packets from; zero means none is pinned yet.
        /// </summary>
        private static ulong _remoteSession;
        private static MELDARIAReviveReplayWindow _received;
        private static readonly Dictionary<MELDARIAReviveDefinitionId, MELDARIAReviveEventData> Definitions = new();
        /// <summary>
        /// Keyed by the event's native pointer so IsClientReplay can recognise the objects that
        /// Execute submitted during a client replay.
        /// </summary>
        private static readonly Dictionary<nint, WardenObjectiveEventData> ClientCopies = new();
        /// <summary>
        /// Sessions already left behind by Reset, so late packets from a previous level are
        /// dropped.
        /// </summary>
        private static readonly HashSet<ulong> RetiredSessions = new();

        internal static void Init()
        {
            // Guards against subscribing Reset and StartExpedition to the level callbacks more
            // than once.
            if (_initialized) return;
            _initialized = true;
            LevelAPI.OnBuildStart += Reset;
            LevelAPI.OnLevelCleanup += Reset;
            EventAPI.OnExpeditionStarted += StartExpedition;
            Reset();
            EnsureRegistered();
        }

        private static bool EnsureRegistered()
        {
            if (_registered) return true;
            try
            {
                // A name that is already taken when the network is ready is treated as a conflict:
                // no handler is attached, and later calls retry the check.
                if (NetworkAPI.Status.Ready && NetworkAPI.IsEventRegistered(EventName))
                {
                    MELDARIAReviveEventGroupManager.Current.WarnOnce("sync-registration",
                        "MELDARIA revive sync event name is already registered; revive broadcast is disabled.");
                    return false;
                }
                // _registered is set only after this succeeds, so a throw leaves later calls free
                // to try again.
                NetworkAPI.RegisterEvent<MELDARIAReviveTriggerPacket>(EventName, Receive);
                _registered = true;
                return true;
            }
            catch (Exception ex)
            {
                MELDARIAReviveEventGroupManager.Current.WarnOnce("sync-registration",
                    $"MELDARIA revive sync registration failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        internal static void RegisterDefinition(MELDARIAReviveEventData data)
        {
            // The id is rebuilt from the key and the entry is overwritten, so re-registering the
            // same key replaces the earlier data.
            data.DefinitionId = new MELDARIAReviveDefinitionId(data.DefinitionKey);
            Definitions[data.DefinitionId] = data;
        }

        /// <summary>
        /// On the host this is always false, because only clients store replay copies.
        /// </summary>
        internal static bool IsClientReplay(WardenObjectiveEventData eventData) =>
            !SNetwork.SNet.IsMaster && ClientCopies.ContainsKey(eventData.Pointer);

        internal static void Dispatch(int eventType, int groupIndex, MELDARIAReviveDefinitionId definition,
            List<WardenObjectiveEventData> events)
        {
            // Clients never dispatch; they only replay what the host sends through Receive.
            if (!SNetwork.SNet.IsMaster || events.Count == 0)
            {
                MELDARIARuntime.Log?.LogMessage(
                    $"MELDARIA revive dispatch skipped: Type={eventType}, Count={groupIndex}, IsMaster={SNetwork.SNet.IsMaster}, Events={events.Count}.");
                return;
            }
            // Before StartExpedition, or if registration fails, the broadcast is skipped but local
            // execution below still runs.
            if (_accepting && EnsureRegistered())
            {
                try
                {
                    if (!Definitions.ContainsKey(definition))
                        MELDARIAReviveEventGroupManager.Current.WarnOnce("sync-definition",
                            "MELDARIA revive broadcast skipped because the active group has no matching definition identity.");
                    else
                    {
                        // The sequence is pre-incremented, so the first packet after Reset carries
                        // 1; Receive rejects 0.
                        var packet = new MELDARIAReviveTriggerPacket
                        {
                            Session = _session, Sequence = ++_sequence,
                            EventType = eventType, GroupIndex = groupIndex, Definition = definition
                        };
                        NetworkAPI.InvokeEvent(EventName, packet, SNetwork.SNet_ChannelType.GameOrderCritical);
                    }
                }
                catch (Exception ex)
                {
                    MELDARIAReviveEventGroupManager.Current.WarnOnce("sync-send",
                        $"MELDARIA revive broadcast failed; host events will still execute: {ex.GetType().Name}: {ex.Message}");
                }
            }
            // The host runs its own list whether or not the packet was sent.
            Execute(events, false);
        }

        private static void Receive(ulong sender, MELDARIAReviveTriggerPacket packet)
        {
            // Drops packets before the expedition starts, on the host, and from any sender other
            // than the current master.
            if (!_accepting || SNetwork.SNet.IsMaster || !SNetwork.SNet.HasMaster ||
                SNetwork.SNet.Master == null || sender != SNetwork.SNet.Master.Lookup)
                return;
            // Structural checks: zero ids, retired or foreign sessions, event types other than
            // 2004, 2013 and 2014, and group indexes outside MaxGroups are all ignored.
            if (packet.Session == 0 || packet.Sequence == 0 || RetiredSessions.Contains(packet.Session) ||
                (_remoteSession != 0 && _remoteSession != packet.Session) ||
                (packet.EventType is not 2004 and not 2013 and not 2014) || packet.GroupIndex is < 0 or >= MELDARIAReviveEventGroupManager.MaxGroups)
                return;
            // The client replays its own registered events, not data from the packet, so the
            // definition's type and Count must agree with the packet's type and group index.
            if (!Definitions.TryGetValue(packet.Definition, out var data) ||
                data.EventType != packet.EventType || data.Count != packet.GroupIndex)
            {
                MELDARIAReviveEventGroupManager.Current.WarnOnce("sync-config-mismatch",
                    "MELDARIA revive client trigger skipped: definition differs from the host or is missing. All peers must use identical revive JSON and plugin versions.");
                return;
            }
            // The session is pinned before the replay check, so every later packet this level must
            // carry it.
            _remoteSession = packet.Session;
            if (!_received.TryAccept(packet.Sequence)) return;
            Execute(data.Events, true);
        }

        private static void Execute(List<WardenObjectiveEventData> events, bool clientReplay)
        {
            foreach (var data in events)
            {
                try
                {
                    // The copy is recorded before submission, so IsClientReplay already sees it if
                    // submitting the event triggers a check.
                    if (clientReplay)
                        ClientCopies[data.Pointer] = data;
                    // Each event is submitted on its own inside try, so one failure does not stop
                    // the rest of the list.
                    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(data,
                        eWardenObjectiveEventTrigger.None, true, 0f);
                    MELDARIARuntime.Log?.LogMessage(
                        $"MELDARIA revive nested event submitted: Type={(int)data.Type}, Count={data.Count}, Delay={data.Delay}, ClientReplay={clientReplay}.");
                }
                catch (Exception ex)
                {
                    MELDARIAReviveEventGroupManager.Current.WarnOnce("sync-execute",
                        $"MELDARIA revive nested event failed; further failures suppressed this level: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        private static void StartExpedition()
        {
            // Registration is retried here in case the network was not ready when Init ran.
            _accepting = true;
            EnsureRegistered();
        }

        private static void Reset()
        {
            _accepting = false;
            // The old host session is retired, so its delayed packets cannot be replayed into the
            // next level.
            if (_remoteSession != 0) RetiredSessions.Add(_remoteSession);
            _remoteSession = 0;
            _received = default;
            ClientCopies.Clear();
            // Takes the first 8 bytes of a new GUID; OR-ing in 1 keeps the value non-zero for the
            // receiver's zero check.
            _session = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0) | 1;
            // Restarting at 0 means the next Dispatch sends sequence 1.
            _sequence = 0;
        }
    }

    /// <summary>
    /// Bit n of each mask stands for player slot n, 0 to 3.
    /// </summary>
    internal sealed class MELDARIAReviveGroupState
    {
        internal const int MaxPlayers = 4;
        private readonly bool _requireAllAlive;
        private int _members;
        private int _down;
        private bool _sawDown;
        private bool _triggered;

        internal bool Enabled { get; private set; }
        internal bool HasMembers => _members != 0;
        internal int MembersMask => _members;
        internal int DownMask => _down;
        internal string LastReviveResult { get; private set; } = "not-observed";

        internal MELDARIAReviveGroupState(bool requireAllAlive) => _requireAllAlive = requireAllAlive;

        internal bool Contains(int slot) => slot >= 0 && slot < MaxPlayers && (_members & (1 << slot)) != 0;

        /// <summary>
        /// Adds the slot to the group and sets its down bit to match the given flag; slots out of
        /// range are ignored.
        /// </summary>
        internal void SetMember(int slot, bool down)
        {
            if (slot < 0 || slot >= MaxPlayers) return;
            int bit = 1 << slot;
            _members |= bit;
            _down = down ? _down | bit : _down & ~bit;
        }

        internal void Rearm()
        {
            LastReviveResult = "not-observed";
            Enabled = true;
            _triggered = false;
            // Members already down at re-arm count as an observed down, so reviving them can still
            // complete the group.
            _sawDown = _down != 0;
        }

        internal void OnDown(int slot)
        {
            if (!Enabled || !Contains(slot)) return;
            // In all-alive mode, the first down after everyone was up starts a new cycle and
            // allows another trigger.
            if (_requireAllAlive && _down == 0) _triggered = false;
            _down |= 1 << slot;
            _sawDown = true;
        }

        /// <summary>
        /// Returns true when a revive should fire. With members 0b101 both down, reviving slot 0
        /// leaves 0b100 and reports waiting; reviving slot 2 clears it and returns true once.
        /// </summary>
        internal bool OnRevived(int slot)
        {
            if (!Enabled || !Contains(slot))
            {
                LastReviveResult = "disabled-or-not-member";
                return false;
            }
            int bit = 1 << slot;
            if ((_down & bit) == 0)
            {
                LastReviveResult = "no-recorded-down-or-duplicate";
                return false;
            }
            _down &= ~bit;
            // Without the all-alive rule, every revive of a recorded-down member fires.
            if (!_requireAllAlive)
            {
                LastReviveResult = "member-revived";
                return true;
            }
            // In all-alive mode, a revive fires only once per cycle, only after a down was seen,
            // and only when no member is still down.
            if (_triggered || !_sawDown || _down != 0)
            {
                LastReviveResult = _triggered ? "already-triggered-rearm-required"
                    : !_sawDown ? "no-down-observed" : "waiting-for-other-members";
                return false;
            }
            _triggered = true;
            LastReviveResult = "all-members-revived";
            return true;
        }

        /// <summary>
        /// Unlike Rearm, this also drops membership and leaves the group disabled.
        /// </summary>
        internal void Clear()
        {
            LastReviveResult = "not-observed";
            Enabled = false;
            _members = 0;
            _down = 0;
            _sawDown = false;
            _triggered = false;
        }
    }

    internal sealed class MELDARIAReviveEventData
    {
        internal int EventType { get; set; } = 2013;
        internal string DefinitionKey { get; set; } = string.Empty;
        /// <summary>
        /// Filled in by RegisterDefinition from DefinitionKey, and used as the lookup key for
        /// packets.
        /// </summary>
        internal MELDARIAReviveDefinitionId DefinitionId { get; set; }
        internal bool Enabled { get; set; } = true;
        internal List<WardenObjectiveEventData> Events { get; set; } = new();

        /// <summary>
        /// Receive matches this value against the packet's group index.
        /// </summary>
        internal int Count { get; set; }
        internal bool HasEnabled { get; set; }
        internal Vector3 Position { get; set; }
        internal bool HasPosition { get; set; }
        internal float FogTransitionDuration { get; set; }
        internal bool HasFogTransitionDuration { get; set; }
    }

    /// <summary>
    /// Floats are stored as thousandths, so settings that round to the same integers compare equal.
    /// </summary>
    internal readonly struct MELDARIAReviveSignature : IEquatable<MELDARIAReviveSignature>
    {
        private readonly int _eventType;
        private readonly int _count;
        private readonly bool _enabled;
        private readonly int _radius1000;
        private readonly int _x1000;
        private readonly int _y1000;
        private readonly int _z1000;

        internal MELDARIAReviveSignature(int count, bool enabled, float radius,
            Vector3 position, int eventType = 2013)
        {
            _eventType = eventType;
            _count = count;
            _enabled = enabled;
            _radius1000 = Quantize(radius);
            _x1000 = Quantize(position.x);
            _y1000 = Quantize(position.y);
            _z1000 = Quantize(position.z);
        }

        /// <summary>
        /// The event's FogTransitionDuration goes into the radius slot.
        /// </summary>
        internal static MELDARIAReviveSignature FromEvent(WardenObjectiveEventData eventData) =>
            new(eventData.Count, eventData.Enabled, eventData.FogTransitionDuration,
                eventData.Position, (int)eventData.Type);

        public bool Equals(MELDARIAReviveSignature other) =>
            _eventType == other._eventType && _count == other._count && _enabled == other._enabled &&
            _radius1000 == other._radius1000 && _x1000 == other._x1000 &&
            _y1000 == other._y1000 && _z1000 == other._z1000;

        public override bool Equals(object? obj) => obj is MELDARIAReviveSignature other && Equals(other);

        public override int GetHashCode() =>
            HashCode.Combine(_eventType, _count, _enabled, _radius1000, _x1000, _y1000, _z1000);

        /// <summary>
        /// Scales by 1000 and rounds; 2.5 becomes 2500, and 0.0004 becomes 0 like 0 itself. NaN and
        /// infinities become 0.
        /// </summary>
        private static int Quantize(float value) =>
            float.IsNaN(value) || float.IsInfinity(value)
                ? 0 : (int)Math.Round(value * 1000f);
    }
}
