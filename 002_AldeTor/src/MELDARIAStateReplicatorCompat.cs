/*
 * Creates FloLib StateReplicator instances through reflection, and only when the network state
 * allows it. It records which replicator IDs it created under each state type's handshake, so
 * destroy notifications can be filtered. Init hooks manager, asset, expedition and level events.
 * Each new build clears the cleanup flag, drops level-lifetime IDs and warning keys, and raises
 * OnTransportReady at most once after NetworkAPI reports ready. Forever-lifetime IDs survive
 * builds until ShouldNotifyDestroyed removes them.
 */
using BepInEx.Logging;
using FloLib.Networks.Replications;
using GTFO.API;
using SNetwork;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AldeTor
{
    internal static class MELDARIAStateReplicatorCompat
    {
        /// <summary>
        /// Keyed by owner, not by message, so after one warning an owner's later, different
        /// warnings are suppressed until BeginBuild clears the set.
        /// </summary>
        private static readonly HashSet<string> Warnings = new(StringComparer.Ordinal);
        private static readonly Dictionary<ReplicatorHandshake, OwnedReplicatorSet> OwnedReplicators = new();
        private static bool _initialized;
        /// <summary>
        /// Limits OnTransportReady to one raise per build; BeginBuild resets it.
        /// </summary>
        private static bool _readyNotified;
        private static int _levelGeneration;

        /// <summary>
        /// True from level cleanup until the next build starts; while set, neither replicator
        /// creation nor the ready event happens.
        /// </summary>
        internal static bool IsCleaningUp { get; private set; }
        internal static event Action OnTransportReady;

        /// <summary>
        /// Repeated calls do nothing. The three event hooks plus the direct call catch whichever
        /// moment the network first reports ready, including when it already is.
        /// </summary>
        internal static void Init()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            EventAPI.OnManagersSetup += NotifyTransportReady;
            EventAPI.OnAssetsLoaded += NotifyTransportReady;
            EventAPI.OnExpeditionStarted += NotifyTransportReady;
            LevelAPI.OnBuildStart += BeginBuild;
            LevelAPI.OnLevelCleanup += BeginCleanup;
            NotifyTransportReady();
        }

        private static void BeginBuild()
        {
            // The flag is cleared before NotifyTransportReady runs, because that method returns
            // early during cleanup. _readyNotified is reset so subscribers hear the event again
            // for this level.
            IsCleaningUp = false;
            _levelGeneration++;
            PruneCompletedLevelOwnership();
            Warnings.Clear();
            _readyNotified = false;
            NotifyTransportReady();
        }

        private static void BeginCleanup()
        {
            IsCleaningUp = true;
        }

        private static void NotifyTransportReady()
        {
            if (IsCleaningUp || !NetworkAPI.Status.Ready)
            {
                return;
            }

            if (!_readyNotified)
            {
                _readyNotified = true;
                OnTransportReady?.Invoke();
            }
        }

        /// <summary>
        /// Returns null when creation is not allowed or no Create overload works; there is no local
        /// unsynced replicator. Each static method named Create whose parameters TryBuildArguments
        /// can fill is invoked in turn, and the first non-null result is tracked and returned.
        /// </summary>
        internal static StateReplicator<T> Create<T>(uint id, T initialState, LifeTimeType lifeTimeType, string owner) where T : struct
        {
            if (!CanCreateReplicator(owner, lifeTimeType: lifeTimeType))
            {
                return null;
            }

            Type replicatorType;
            try
            {
                replicatorType = typeof(StateReplicator<T>);
            }
            catch (Exception e)
            {
                MELDARIARuntime.Log?.LogError($"{owner}: StateReplicator generic type could not be constructed for state type {typeof(T).FullName}: {e.GetType().Name}: {e.Message}");
                return null;
            }

            var methods = replicatorType
                .GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                .Where(m => m.Name == "Create");

            foreach (var method in methods)
            {
                if (!TryBuildArguments(method, id, initialState, lifeTimeType, out var args))
                {
                    continue;
                }

                try
                {
                    var result = method.Invoke(null, args) as StateReplicator<T>;
                    if (result != null)
                    {
                        Track(result, lifeTimeType);
                        return result;
                    }
                }
                catch (TargetInvocationException e)
                {
                    // Reflection wraps exceptions thrown inside Create, so the inner exception's
                    // type and message are reported when present.
                    WarnOnce(owner, $"{owner}: StateReplicator.Create reflection call failed: {e.InnerException?.GetType().Name ?? e.GetType().Name}: {e.InnerException?.Message ?? e.Message}");
                }
                catch (Exception e)
                {
                    WarnOnce(owner, $"{owner}: StateReplicator.Create reflection call failed: {e.GetType().Name}: {e.Message}");
                }
            }

            WarnOnce(owner, owner + ": could not create a network-backed StateReplicator. Local unsynced fallback is disabled to prevent divergent client state.");
            return null;
        }

        /// <summary>
        /// The handshake comes from the private static _Handshake field of
        /// StateReplicator&lt;T&gt;; if it is null, the replicator is not tracked. Level-lifetime
        /// IDs go to LevelIds along with the current generation, and any other lifetime goes to
        /// ForeverIds. A missing field makes Transport&lt;T&gt;'s static initializer throw; that
        /// surfaces here as a TypeInitializationException and is logged once per state type.
        /// </summary>
        internal static void Track<T>(StateReplicator<T> replicator, LifeTimeType lifeTimeType) where T : struct
        {
            try
            {
                var handshake = Transport<T>.Handshake;
                if (handshake == null)
                {
                    return;
                }

                if (!OwnedReplicators.TryGetValue(handshake, out var owned))
                {
                    owned = new OwnedReplicatorSet();
                    OwnedReplicators.Add(handshake, owned);
                }

                if (lifeTimeType == LifeTimeType.Level)
                {
                    owned.LevelIds.Add(replicator.ID);
                    owned.LevelGeneration = _levelGeneration;
                }
                else
                {
                    owned.ForeverIds.Add(replicator.ID);
                }
            }
            catch (Exception e)
            {
                WarnOnce(typeof(T).FullName ?? typeof(T).Name, "MELDARIA replicator cleanup tracking unavailable: " + e.GetType().Name + ": " + e.Message);
            }
        }

        internal static bool CanCreateReplicator(string owner, bool logIfNotReady = true, LifeTimeType lifeTimeType = LifeTimeType.Level)
        {
            try
            {
                // Forever replicators need only NetworkAPI readiness, while level replicators need
                // SNet.IsInLobby. Neither kind is created during cleanup, and a query that throws
                // counts as not ready.
                if (!IsCleaningUp && (lifeTimeType == LifeTimeType.Forever ? NetworkAPI.Status.Ready : SNet.IsInLobby))
                {
                    return true;
                }

                if (logIfNotReady)
                {
                    WarnOnce(owner, $"{owner}: StateReplicator creation delayed/skipped because network level state is not ready. IsMaster={SNet.IsMaster}, InLobby={SNet.IsInLobby}, GameState={GameStateManager.CurrentStateName}.");
                }
                return false;
            }
            catch (Exception e)
            {
                if (logIfNotReady)
                {
                    WarnOnce(owner, $"{owner}: StateReplicator creation delayed/skipped because network level state could not be queried: {e.GetType().Name}: {e.Message}");
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true for handshakes or IDs this class never tracked, leaving them unfiltered. A
        /// tracked ID is removed from whichever set held it, and the handshake entry is dropped
        /// once both sets are empty. The answer then depends on SNet.IsInLobby.
        /// </summary>
        internal static bool ShouldNotifyDestroyed(ReplicatorHandshake handshake, uint id)
        {
            if (!OwnedReplicators.TryGetValue(handshake, out var owned))
            {
                return true;
            }
            if (!owned.LevelIds.Remove(id) && !owned.ForeverIds.Remove(id))
            {
                return true;
            }
            if (owned.IsEmpty)
            {
                OwnedReplicators.Remove(handshake);
            }
            return SNet.IsInLobby;
        }

        private static void PruneCompletedLevelOwnership()
        {
            // Empty handshakes are collected first and removed afterwards, because a Dictionary
            // cannot be modified while it is enumerated. Every level ID is discarded at each
            // build; forever IDs stay.
            var emptyHandshakes = new List<ReplicatorHandshake>();
            foreach (var entry in OwnedReplicators)
            {
                entry.Value.LevelIds.Clear();
                if (entry.Value.IsEmpty)
                {
                    emptyHandshakes.Add(entry.Key);
                }
            }
            foreach (var handshake in emptyHandshakes)
            {
                OwnedReplicators.Remove(handshake);
            }
        }

        private static class Transport<T> where T : struct
        {
            /// <summary>
            /// Resolved once per state type T when the nested class initializes; the field's value
            /// is read again on every Handshake access.
            /// </summary>
            private static readonly FieldInfo HandshakeField =
                typeof(StateReplicator<T>).GetField("_Handshake", BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingFieldException(typeof(StateReplicator<T>).FullName, "_Handshake");

            internal static ReplicatorHandshake Handshake => HandshakeField.GetValue(null) as ReplicatorHandshake;
        }

        private sealed class OwnedReplicatorSet
        {
            internal readonly HashSet<uint> LevelIds = new();
            internal readonly HashSet<uint> ForeverIds = new();
            internal int LevelGeneration;
            internal bool IsEmpty => LevelIds.Count == 0 && ForeverIds.Count == 0;
        }

        /// <summary>
        /// Fills each parameter by type, in this order: a uint gets the ID; an int whose name
        /// contains "id" gets the ID cast to int; a parameter typed T, or any type T converts to
        /// such as object, gets the state. After that, LifeTimeType gets the lifetime, bool gets
        /// false, other enums get their first declared value, then declared defaults apply, then
        /// reference types get null. Any other value type rejects the overload, as does one that
        /// never took the state. Example: (uint id, T state, LifeTimeType life, string tag) becomes
        /// [id, state, life, null].
        /// </summary>
        private static bool TryBuildArguments<T>(MethodInfo method, uint id, T initialState, LifeTimeType lifeTimeType, out object[] args) where T : struct
        {
            var parameters = method.GetParameters();
            args = new object[parameters.Length];
            var sawState = false;

            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                var type = parameter.ParameterType;

                if (type == typeof(uint))
                {
                    args[i] = id;
                    continue;
                }

                if (type == typeof(int) && (parameter.Name ?? string.Empty).IndexOf("id", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    args[i] = (int)id;
                    continue;
                }

                if (type == typeof(T) || type.IsAssignableFrom(typeof(T)))
                {
                    args[i] = initialState;
                    sawState = true;
                    continue;
                }

                if (type == typeof(LifeTimeType))
                {
                    args[i] = lifeTimeType;
                    continue;
                }

                if (type == typeof(bool))
                {
                    args[i] = false;
                    continue;
                }

                if (type.IsEnum)
                {
                    var values = Enum.GetValues(type);
                    // Activator.CreateInstance covers an enum type with no declared members by
                    // giving its zero value.
                    args[i] = values.Length > 0 ? values.GetValue(0) : Activator.CreateInstance(type);
                    continue;
                }

                if (parameter.HasDefaultValue)
                {
                    args[i] = parameter.DefaultValue;
                    continue;
                }

                if (!type.IsValueType)
                {
                    args[i] = null;
                    continue;
                }

                return false;
            }

            return sawState;
        }

        /// <summary>
        /// Logs only the first message per key; later calls with the same key stay silent.
        /// </summary>
        private static void WarnOnce(string key, string message)
        {
            if (Warnings.Add(key))
            {
                MELDARIARuntime.Log?.LogWarning(message);
            }
        }
    }
}
