// Stand-in for the game's network layer: one process is one peer. The host sets whether this peer
// is the master; players of other peers are listed so that injected messages have a sender.
namespace SNetwork
{
    public enum SNet_ChannelType { GameOrderCritical, GameReceiveCritical, GameReceiveCriticalNoDelay, GameNonCritical, SessionOrderCritical }

    public class SNet_Player : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public ulong Lookup { get; internal set; }
        public string NickName { get; set; } = "";
        public bool IsLocal { get; internal set; }
        public bool IsBot { get; set; }
        public int Slot { get; internal set; }
        public bool IsMaster => SNet.Master == this;
        public Player.PlayerAgent? PlayerAgent { get; internal set; }
        public bool HasPlayerAgent => PlayerAgent;
        public int PlayerSlotIndex() => Slot;
        public string GetName() => NickName;
        public override string ToString() => $"{NickName} ({Lookup})";
    }

    public static class SNet
    {
        private static readonly List<SNet_Player> s_players = new();
        private static bool s_isMaster = true;
        private static int s_masterSlot;

        public static bool IsMaster => s_isMaster;
        public static bool IsInLobby => s_players.Count > 0;
        public static bool HasMaster => Master != null;
        public static SNet_Player LocalPlayer => s_players.FirstOrDefault(p => p.IsLocal) ?? AddPlayer(0, "Player0", true);
        public static SNet_Player? Master => s_isMaster ? LocalPlayer : s_players.FirstOrDefault(p => p.Slot == s_masterSlot);
        public static IReadOnlyList<SNet_Player> Players => s_players;

        public static bool TryGetPlayer(ulong lookup, out SNet_Player player)
        {
            player = s_players.FirstOrDefault(p => p.Lookup == lookup)!;
            return player != null;
        }

        /// <summary>Host: makes this peer the master, or a client of the player in masterSlot.</summary>
        public static void SetMaster(bool isMaster, int masterSlot = 1)
        {
            s_isMaster = isMaster;
            s_masterSlot = isMaster ? LocalPlayer.Slot : masterSlot;
            if (!isMaster && !s_players.Any(p => p.Slot == masterSlot)) AddPlayer(masterSlot, $"Player{masterSlot}", false);
        }

        /// <summary>Host: the player of a slot (its lookup is derived from the slot).</summary>
        public static SNet_Player AddPlayer(int slot, string name, bool local)
        {
            var p = s_players.FirstOrDefault(x => x.Slot == slot);
            if (p != null) return p;
            p = new SNet_Player { Slot = slot, NickName = name, IsLocal = local, Lookup = 76561190000000000UL + (ulong)slot };
            s_players.Add(p);
            return p;
        }
    }

    public static class SNetStructs
    {
        public struct pPlayer
        {
            public ulong lookup;
            public bool TryGetPlayer(out SNet_Player player) => SNet.TryGetPlayer(lookup, out player);
        }
    }

    /// <summary>A game object's replicated state: the master's changes go to every peer.</summary>
    public class SNet_StateReplicator<TState> where TState : struct
    {
        public TState State { get; private set; }

        /// <summary>Changes the state here only.</summary>
        public void SetStateUnsynced(TState state) => State = state;

        public void SetState(TState state) => State = state;
    }

    /// <summary>A game packet type; sending one prints it.</summary>
    public class SNet_Packet<T> where T : struct
    {
        private readonly string m_name;
        public SNet_Packet(string name) => m_name = name;
        public void Send(T data) => Console.WriteLine($"[Net] game packet {m_name}: {System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions { IncludeFields = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } })}");
    }
}
