// Stand-in for the FloLib mod's state replicators, in one process: the master's SetState changes
// the state, fires OnStateChanged and prints what it sends; a client's SetState prints its request
// to the master. What another peer sends is injected by the host (ReplicatorHandshake.InjectState).
// Level-lifetime replicators go at level cleanup; states are saved at a checkpoint and recalled
// (isRecall) when it is reloaded.
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using SNetwork;

namespace FloLib
{
    [BepInPlugin("GTFO.FloLib", "FloLib", "1.0.0")]
    [BepInDependency("dev.gtfomodding.gtfo-api")]
    public sealed class EntryPoint : BasePlugin
    {
        public override void Load() => Log.LogInfo("FloLib stand-in ready");
    }
}

namespace FloLib.Networks.Replications
{
    public enum LifeTimeType { Level, Forever, Session }

    internal interface IReplicator
    {
        LifeTimeType LifeTime { get; }
        void Receive(string json);
        void Unload();
        void SaveCheckpoint();
        void RecallCheckpoint();
    }

    /// <summary>One per state type: the replicators by id, and the destroy notices sent to the other peers.</summary>
    public sealed class ReplicatorHandshake
    {
        private static readonly List<ReplicatorHandshake> s_all = new();
        internal readonly Dictionary<uint, IReplicator> Replicators = new();
        private readonly string m_stateName;

        static ReplicatorHandshake()
        {
            LevelAPI.OnLevelCleanup += () => ForAll(r => r.LifeTime == LifeTimeType.Level, r => r.Unload());
            EventAPI.OnCheckpointReached += () => ForAll(_ => true, r => r.SaveCheckpoint());
            EventAPI.OnCheckpointReloaded += () => ForAll(_ => true, r => r.RecallCheckpoint());
        }

        internal ReplicatorHandshake(string stateName)
        {
            m_stateName = stateName;
            s_all.Add(this);
        }

        private static void ForAll(Func<IReplicator, bool> which, Action<IReplicator> action)
        {
            foreach (var r in s_all.SelectMany(h => h.Replicators.Values).Where(which).ToList()) action(r);
        }

        internal void Remove(uint id)
        {
            Replicators.Remove(id);
            UpdateDestroyed(id);
        }

        /// <summary>Tells the other peers that the replicator with this id is gone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateDestroyed(uint id) => Console.WriteLine($"[Net] send FloLib destroyed {m_stateName} #{id}");

        /// <summary>
        /// Host: the state (JSON of the state struct) that another peer sent for a replicator id. On a
        /// client it is the master's new state; on the master it is a client's request, applied and sent.
        /// </summary>
        public static void InjectState(uint id, string json)
        {
            var r = s_all.Select(h => h.Replicators.GetValueOrDefault(id)).FirstOrDefault(x => x != null)
                ?? throw new KeyNotFoundException($"no FloLib replicator {id}");
            r.Receive(json);
        }

        /// <summary>Host: as above, for the newest replicator of the state type with that name.</summary>
        public static void InjectState(string stateName, string json)
        {
            var id = s_all.Where(h => h.m_stateName == stateName).SelectMany(h => h.Replicators.Keys).DefaultIfEmpty(0u).Max();
            InjectState(id, json);
        }
    }

    public sealed class StateReplicator<S> : IReplicator where S : struct
    {
        private static readonly ReplicatorHandshake _Handshake = new(typeof(S).Name);
        private static readonly JsonSerializerOptions s_json = new() { IncludeFields = true };

        private S? m_checkpoint;
        private bool m_unloaded;

        public uint ID { get; }
        public LifeTimeType LifeTime { get; }
        public S State { get; private set; }
        public event Action<S, S, bool>? OnStateChanged;

        private StateReplicator(uint id, S startState, LifeTimeType lifeTime)
        {
            ID = id;
            State = startState;
            LifeTime = lifeTime;
        }

        /// <summary>Null when the id is 0 or already taken by a replicator of this state type.</summary>
        public static StateReplicator<S>? Create(uint replicatorID, S startState, LifeTimeType lifeTime)
        {
            if (replicatorID == 0 || _Handshake.Replicators.ContainsKey(replicatorID)) return null;
            var r = new StateReplicator<S>(replicatorID, startState, lifeTime);
            _Handshake.Replicators[replicatorID] = r;
            return r;
        }

        public void SetState(S state)
        {
            if (m_unloaded) return;
            if (SNet.IsMaster)
            {
                ChangeState(state, false);
                Console.WriteLine($"[Net] send FloLib state {typeof(S).Name} #{ID} to all: {JsonSerializer.Serialize(state, s_json)}");
            }
            else
                Console.WriteLine($"[Net] send FloLib state request {typeof(S).Name} #{ID} to master: {JsonSerializer.Serialize(state, s_json)}");
        }

        /// <summary>Changes the local state only: no event, nothing sent.</summary>
        public void SetStateUnsynced(S state)
        {
            if (!m_unloaded) State = state;
        }

        private void ChangeState(S state, bool isRecall)
        {
            var old = State;
            State = state;
            OnStateChanged?.Invoke(old, state, isRecall);
        }

        void IReplicator.Receive(string json)
        {
            var state = JsonSerializer.Deserialize<S>(json, s_json);
            if (SNet.IsMaster) SetState(state);
            else ChangeState(state, false);
        }

        void IReplicator.Unload()
        {
            if (m_unloaded) return;
            m_unloaded = true;
            _Handshake.Remove(ID);
        }

        void IReplicator.SaveCheckpoint() => m_checkpoint = State;

        void IReplicator.RecallCheckpoint()
        {
            if (m_checkpoint is { } saved) ChangeState(saved, true);
        }
    }
}
