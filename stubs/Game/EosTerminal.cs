// Stand-in for ExtraObjectiveSetup's terminal helper: a unique command's events as the level data
// defines them (the zone's TerminalPlacements entry of that terminal), found by the command text.
using GameData;
using LevelGeneration;

namespace ExtraObjectiveSetup.Utils
{
    public static class EOSTerminalUtils
    {
        /// <summary>
        /// The CommandEvents of the terminal's level-data command with that text (case ignored);
        /// empty when the level data defines no such command on it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<WardenObjectiveEventData> GetUniqueCommandEvents(LG_ComputerTerminal terminal, string command)
        {
            var zone = terminal.SpawnNode.m_zone;
            int index = zone.TerminalsSpawnedInZone.IndexOf(terminal);
            if (index < 0 || index >= zone.m_settings.TerminalPlacements.Count) return new();
            var found = zone.m_settings.TerminalPlacements[index].UniqueCommands
                .FirstOrDefault(c => string.Equals(c.Command.Trim(), command.Trim(), StringComparison.OrdinalIgnoreCase));
            return found?.CommandEvents.ToList() ?? new();
        }
    }
}
