// Stand-in for the game's chained puzzles (bio scans): an instance is created from its
// ChainedPuzzleDataBlock at a position, activated by an interaction (again after a solve, for a
// new scan), and solved when the host says the players finished the scan; then OnPuzzleSolved
// runs.
using GameData;
using LevelGeneration;
using UnityEngine;

namespace ChainedPuzzles
{
    public enum eChainedPuzzleInteraction { Activate, Deactivate }

    public class ChainedPuzzleInstance : MonoBehaviour
    {
        public ChainedPuzzleDataBlock Data = null!;
        public LG_Area m_sourceArea = null!;
        public Il2CppSystem.Action? OnPuzzleSolved;
        public bool IsActive { get; private set; }
        public bool IsSolved { get; private set; }

        public void AttemptInteract(eChainedPuzzleInteraction interaction)
        {
            IsActive = interaction == eChainedPuzzleInteraction.Activate;
            if (IsActive) IsSolved = false;
            Console.WriteLine($"[Game] chained puzzle '{name}' {(IsActive ? "activated" : "deactivated")}{(IsActive && Data.TriggerAlarmOnActivate ? $" (alarm {Data.PublicAlarmName})" : "")}");
        }

        /// <summary>Host: the players finish the active scan.</summary>
        public bool Solve()
        {
            if (!IsActive) return false;
            IsActive = false;
            IsSolved = true;
            Console.WriteLine($"[Game] chained puzzle '{name}' solved");
            OnPuzzleSolved?.Invoke();
            return true;
        }
    }

    public static class ChainedPuzzleManager
    {
        public static ChainedPuzzleInstance CreatePuzzleInstance(ChainedPuzzleDataBlock data, LG_Area sourceArea, Vector3 scanPos, Transform parent)
        {
            var go = new GameObject($"ChainedPuzzle_{data.persistentID}_{data.name}");
            go.transform.SetParent(parent, false);
            go.transform.position = scanPos;
            var instance = go.AddComponent<ChainedPuzzleInstance>();
            instance.Data = data;
            instance.m_sourceArea = sourceArea;
            return instance;
        }
    }
}
