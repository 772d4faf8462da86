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
        public override string ToString() => $"{NickName} ({Lookup})";
    }

    public static class SNet
    {
        private static readonly List<SNet_Player> s_players = new();
        private static bool s_isMaster = true;
        private static int s_masterSlot;

        public static bool IsMaster => s_isMaster;
        public static bool IsInLobby => s_players.Count > 0;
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
}
