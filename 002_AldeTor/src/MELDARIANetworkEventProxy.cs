/*
 * Forwards custom MELDARIA events from clients to the session master and runs them there, and
 * broadcasts timed terminal sequence confirmations from the master to clients. Init registers two
 * GTFO-API network events, and TickRegistration or EnsureRegistered retry it until it succeeds. On
 * a client, EnsureHostExecution packs the event data into a request packet and sends it to the
 * master. On the master, OnReceiveEventRequest rebuilds the event data and calls the registry
 * while _executingHostRequest is set, so the same check lets the run proceed locally. Duplicate
 * requests are dropped through a key set that is cleared at level cleanup.
 */
using System;
using System.Collections.Generic;
using GameData;
using GTFO.API;
using Localization;
using SNetwork;
using UnityEngine;

namespace AldeTor
{
    internal static class MELDARIANetworkEventProxy
    {
        /// <summary>
        /// Both peers must use identical event names, because NetworkAPI matches handlers by these
        /// strings.
        /// </summary>
        private const string EventName = "MELDARIA.BrinoDor.EventRequest.v1";
        private const string TimedTerminalConfirmEventName = "MELDARIA.BrinoDor.TimedTerminalSequenceConfirm.v1";
        private static bool _registered;
        private static bool _timedTerminalConfirmRegistered;
        private static bool _executingHostRequest;
        private static bool _registrationFailed;
        /// <summary>
        /// Starts at the process tick count rather than zero, and is incremented atomically for
        /// each packet built.
        /// </summary>
        private static long _nextTriggerId = Environment.TickCount64;
        private static int _nextMessageId;
        /// <summary>
        /// Holds keys of the form "sender:messageId:triggerId" for requests already executed on the
        /// master, compared ordinally.
        /// </summary>
        private static readonly HashSet<string> ProcessedTriggerIds = new HashSet<string>(StringComparer.Ordinal);

        internal static void ResetProcessedTriggers()
        {
            ProcessedTriggerIds.Clear();
        }

        /// <summary>
        /// Returns ids from 1 to int.MaxValue - 1 and never 0, for example 1, 2, 3 and so on. When
        /// an increment reaches int.MaxValue, the counter is reset and 1 is returned.
        /// </summary>
        internal static int NextMessageId()
        {
            int id = System.Threading.Interlocked.Increment(ref _nextMessageId);
            if (id == int.MaxValue)
            {
                System.Threading.Interlocked.Exchange(ref _nextMessageId, 1);
                id = 1;
            }

            return id;
        }

        internal static void Init()
        {
            // Returns at once if the request event is registered, so repeated calls from
            // TickRegistration, EnsureRegistered and EnsureHostExecution cost nothing.
            if (_registered)
            {
                return;
            }

            try
            {
                if (!NetworkAPI.IsEventRegistered(EventName))
                {
                    NetworkAPI.RegisterEvent<MELDARIAEventRequestPacket>(EventName, OnReceiveEventRequest);
                    MELDARIARuntime.Log?.LogMessage("MELDARIA network event proxy registered.");
                }
                else
                {
                    // An event that is already registered is still treated as usable, and both
                    // flags below are set true.
                    MELDARIARuntime.Log?.LogWarning($"MELDARIA network event proxy event '{EventName}' is already registered.");
                }

                if (!NetworkAPI.IsEventRegistered(TimedTerminalConfirmEventName))
                {
                    NetworkAPI.RegisterEvent<MELDARIATimedTerminalSequenceConfirmPacket>(TimedTerminalConfirmEventName, OnReceiveTimedTerminalConfirm);
                    MELDARIARuntime.Log?.LogMessage("MELDARIA TimedTerminalSequence confirm event registered.");
                }

                _registered = true;
                _timedTerminalConfirmRegistered = true;
                _registrationFailed = false;

                // Removing the handler before adding it keeps repeated Init runs from subscribing
                // ResetProcessedTriggers more than once.
                LevelAPI.OnLevelCleanup -= ResetProcessedTriggers;
                LevelAPI.OnLevelCleanup += ResetProcessedTriggers;
            }
            catch (Exception ex)
            {
                // _registrationFailed only changes the wording of the warning in
                // EnsureHostExecution; later calls still retry Init.
                _registered = false;
                _registrationFailed = true;
                MELDARIARuntime.Log?.LogWarning($"MELDARIA network event proxy disabled because GTFO-API NetworkAPI is not ready or unavailable: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Polled retry that attempts registration only once an SNet lobby or master exists.
        /// Exceptions are swallowed so that polling keeps running.
        /// </summary>
        internal static void TickRegistration()
        {
            if (_registered && _timedTerminalConfirmRegistered)
            {
                return;
            }

            try
            {
                if (SNet.HasMaster || SNet.IsMaster || SNet.IsInLobby)
                {
                    Init();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sent to every peer on the non-critical channel. The packet carries the master's current
        /// clock time and the deadline, so receivers can relate the deadline to the master's clock.
        /// </summary>
        internal static void BroadcastTimedTerminalSequenceConfirm(int runtimeIndex, int round, byte actionKind, float hostDeadline)
        {
            if (!EnsureRegistered() || !_timedTerminalConfirmRegistered)
            {
                MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence confirm skipped because NetworkAPI registration is unavailable. Index={runtimeIndex}, Round={round}, Action={actionKind}.");
                return;
            }

            try
            {
                var packet = new MELDARIATimedTerminalSequenceConfirmPacket
                {
                    RuntimeIndex = runtimeIndex,
                    Round = round,
                    ActionKind = actionKind,
                    MessageId = Environment.TickCount,
                    HostClockTime = Clock.Time,
                    HostDeadline = hostDeadline
                };

                NetworkAPI.InvokeEvent(TimedTerminalConfirmEventName, packet, SNet_ChannelType.GameNonCritical);
                MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence confirm broadcast. Index={runtimeIndex}, Round={round}, Action={actionKind}.");
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence confirm broadcast failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Lazily runs Init and reports whether both events ended up registered.
        /// </summary>
        private static bool EnsureRegistered()
        {
            if (_registered && _timedTerminalConfirmRegistered)
            {
                return true;
            }

            Init();
            return _registered && _timedTerminalConfirmRegistered;
        }

        private static void OnReceiveTimedTerminalConfirm(ulong sender, MELDARIATimedTerminalSequenceConfirmPacket packet)
        {
            // The master sends this broadcast and ignores its own copy; only clients hand it to
            // the timed terminal sequence manager.
            if (SNet.IsMaster)
            {
                return;
            }

            MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence confirm received. Index={packet.RuntimeIndex}, Round={packet.Round}, Action={packet.ActionKind}, Sender={sender}.");
            MELDARIATimedTerminalSequenceManager.Current.ReceiveClientConfirm(packet.RuntimeIndex, packet.Round, packet.ActionKind, packet.MessageId, packet.HostClockTime, packet.HostDeadline);
        }

        /// <summary>
        /// Returns true when the caller should run the event locally, which happens on the master
        /// or while the master is executing a forwarded request. On a client it forwards the event
        /// and returns false, so the client never runs it itself. It also returns false for revive
        /// or death replays and when forwarding is impossible.
        /// </summary>
        internal static bool EnsureHostExecution(MELDARIACustomEventType eventType, WardenObjectiveEventData eventData)
        {
            if (MELDARIAReviveEventSync.IsClientReplay(eventData) || MELDARIADeathEventSync.IsClientReplay(eventData))
            {
                return false;
            }

            if (!_registered || !_timedTerminalConfirmRegistered)
            {
                Init();
            }

            if (_executingHostRequest || SNet.IsMaster)
            {
                return true;
            }

            if (!SNet.HasMaster || SNet.Master == null)
            {
                MELDARIARuntime.Log?.LogWarning($"MELDARIA event '{eventType}' ignored on client because no SNet master is available.");
                return false;
            }

            if (!EnsureRegistered())
            {
                var reason = _registrationFailed ? "network proxy registration is unavailable" : "network proxy is not registered";
                MELDARIARuntime.Log?.LogWarning($"MELDARIA event '{eventType}' was not forwarded to host because {reason}.");
                return false;
            }

            try
            {
                var packet = BuildPacket(eventType, eventData);
                NetworkAPI.InvokeEvent(EventName, packet, SNet.Master, SNet_ChannelType.GameOrderCritical);
                // Only the log line is skipped for these two revive group event types; they are
                // forwarded like any other event.
                if (eventType != MELDARIACustomEventType.MELDARIA_AddPlayersToReviveEventGroup
                    && eventType != MELDARIACustomEventType.MELDARIA_AddPlayersToAllRevivedEventGroup)
                {
                    MELDARIARuntime.Log?.LogMessage($"MELDARIA event '{eventType}' forwarded to host for authoritative execution.");
                }
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogError($"MELDARIA event '{eventType}' host-forward failed: {ex.GetType().Name}: {ex.Message}");
            }

            // A send failure also returns false, so the event is dropped rather than run on the
            // client.
            return false;
        }

        /// <summary>
        /// Computes a 32-bit FNV-1a hash over upper-cased characters, so "a" and "A" hash alike.
        /// Null or whitespace gives 0, and a real hash of 0 is mapped to 1. A value of 0 therefore
        /// always means "no filter" to BuildEventData.
        /// </summary>
        internal static int StableHash(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            unchecked
            {
                int hash = (int)2166136261;
                for (int i = 0; i < text.Length; i++)
                {
                    hash ^= char.ToUpperInvariant(text[i]);
                    hash *= 16777619;
                }

                return hash == 0 ? 1 : hash;
            }
        }

        private static MELDARIAEventRequestPacket BuildPacket(MELDARIACustomEventType eventType, WardenObjectiveEventData eventData)
        {
            var position = eventData.Position;
            uint customSubObjectiveId = 0U;
            // Any exception while reading the sub-objective id leaves it at 0, which the receiver
            // treats as "none".
            try { customSubObjectiveId = eventData.CustomSubObjective.Id; } catch { }

            return new MELDARIAEventRequestPacket
            {
                MessageId = NextMessageId(),
                TriggerId = (ulong)System.Threading.Interlocked.Increment(ref _nextTriggerId),
                EventType = (int)eventType,
                Enabled = (byte)(eventData.Enabled ? 1 : 0),
                Count = eventData.Count,
                Duration = eventData.Duration,
                FogTransitionDuration = eventData.FogTransitionDuration,
                PosX = position.x,
                PosY = position.y,
                PosZ = position.z,
                WorldEventObjectFilterHash = StableHash(eventData.WorldEventObjectFilter),
                CustomSubObjectiveId = customSubObjectiveId
            };
        }

        private static void OnReceiveEventRequest(ulong sender, MELDARIAEventRequestPacket packet)
        {
            if (!SNet.IsMaster)
            {
                return;
            }

            // Rejects event type numbers outside MELDARIACustomEventType before the value is cast.
            if (!Enum.IsDefined(typeof(MELDARIACustomEventType), packet.EventType))
            {
                MELDARIARuntime.Log?.LogWarning($"MELDARIA network event proxy ignored unknown event type {packet.EventType} from sender {sender}.");
                return;
            }

            var eventType = (MELDARIACustomEventType)packet.EventType;
            var uniqueKey = $"{sender}:{packet.MessageId}:{packet.TriggerId}";
            // HashSet.Add returns false for a key already seen, so a resent packet with the same
            // sender, message id and trigger id runs only once per level.
            if (!ProcessedTriggerIds.Add(uniqueKey))
            {
                MELDARIARuntime.Log?.LogWarning($"MELDARIA network event proxy ignored duplicate trigger. Event='{eventType}', Sender={sender}, MessageId={packet.MessageId}, TriggerId={packet.TriggerId}.");
                return;
            }

            try
            {
                // While this flag is set, EnsureHostExecution returns true, so the registry runs
                // the event here instead of forwarding it again. The finally block always clears
                // it.
                _executingHostRequest = true;
                var eventData = BuildEventData(packet);
                if (eventType != MELDARIACustomEventType.MELDARIA_AddPlayersToReviveEventGroup
                    && eventType != MELDARIACustomEventType.MELDARIA_AddPlayersToAllRevivedEventGroup)
                {
                    MELDARIARuntime.Log?.LogMessage($"MELDARIA network event proxy executing '{eventType}' on host. Sender={sender}.");
                }
                MELDARIACustomEventRegistry.Execute(eventType, eventData);
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogError($"MELDARIA network event proxy failed to execute '{eventType}': {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                _executingHostRequest = false;
            }
        }

        private static WardenObjectiveEventData BuildEventData(MELDARIAEventRequestPacket packet)
        {
            var eventData = new WardenObjectiveEventData
            {
                Type = (eWardenObjectiveEventType)packet.EventType,
                Enabled = packet.Enabled != 0,
                Count = packet.Count,
                Duration = packet.Duration,
                FogTransitionDuration = packet.FogTransitionDuration,
                Position = new Vector3(packet.PosX, packet.PosY, packet.PosZ)
            };

            // The hash is looked up first in the event scan manager and then in the timed terminal
            // sequence manager. If neither knows it, the filter stays unset.
            if (packet.WorldEventObjectFilterHash != 0
                && MELDARIAEventScanManager.Current.TryGetWorldEventObjectFilterByHash(packet.WorldEventObjectFilterHash, out var filter))
            {
                eventData.WorldEventObjectFilter = filter;
            }
            else if (packet.WorldEventObjectFilterHash != 0
                && MELDARIATimedTerminalSequenceManager.Current.TryGetWorldEventObjectFilterByHash(packet.WorldEventObjectFilterHash, out filter))
            {
                eventData.WorldEventObjectFilter = filter;
            }

            if (packet.CustomSubObjectiveId != 0U)
            {
                try
                {
                    eventData.CustomSubObjective = new LocalizedText { Id = packet.CustomSubObjectiveId };
                }
                catch (Exception ex)
                {
                    MELDARIARuntime.Log?.LogWarning($"MELDARIA network event proxy could not rebuild CustomSubObjective id={packet.CustomSubObjectiveId}: {ex.GetType().Name}: {ex.Message}");
                }
            }

            return eventData;
        }
    }
}
