// Stand-in for the game's computer terminals: a terminal per TerminalPlacements entry of a zone,
// with a command interpreter. Typed lines are dispatched to commands; output lines are printed;
// a unique command's warden events run through WardenObjectiveManager after its events are looked
// up with ExtraObjectiveSetup's EOSTerminalUtils (ExtraObjectiveSetup takes over unique-command
// events in the game; the stand-in asks it directly). Hidden commands are not accepted.
using System.Runtime.CompilerServices;
using ExtraObjectiveSetup.Utils;
using GameData;
using Localization;
using SNetwork;
using UnityEngine;

namespace LevelGeneration
{
    public enum TERM_Command { None, Help, Commands, Cls, Exit, UniqueCommand1, UniqueCommand2, UniqueCommand3, UniqueCommand4, UniqueCommand5 }

    public enum TERM_CommandRule { Normal, OnlyOnce, OnlyOnceDelete }

    /// <summary>The terminal's replicated state: which commands are hidden.</summary>
    public struct pComputerTerminalState
    {
        public ulong hiddenCommands;

        public bool TryShowCommand(TERM_Command cmd) => Set(cmd, false);
        public bool TryHideCommand(TERM_Command cmd) => Set(cmd, true);
        public bool IsHidden(TERM_Command cmd) => (hiddenCommands & (1UL << (int)cmd)) != 0;

        private bool Set(TERM_Command cmd, bool hidden)
        {
            if (IsHidden(cmd) == hidden) return false;
            hiddenCommands ^= 1UL << (int)cmd;
            return true;
        }
    }

    /// <summary>The uplink puzzle of a terminal (the stand-in level builds none).</summary>
    public class TerminalUplinkPuzzle
    {
        public TerminalUplinkPuzzleRound CurrentRound { get; set; } = new();
        public bool Connected { get; set; }
        public bool Solved { get; set; }
    }

    public class TerminalUplinkPuzzleRound
    {
        public bool ShowGui { get; set; }
    }

    /// <summary>The timed sequence puzzle of a terminal (the stand-in level builds none).</summary>
    public class TerminalTimedSequencePuzzle
    {
        public TerminalUplinkPuzzleRound? CurrentRound { get; set; }
        public bool Connected { get; set; }
    }

    public class LG_ComputerTerminal : MonoBehaviour
    {
        public string PublicName => m_terminalItem.TerminalItemKey;
        public AIGraph.AIG_CourseNode SpawnNode { get; internal set; } = null!;
        public LG_GenericTerminalItem m_terminalItem = null!;
        public Transform m_wardenObjectiveSecurityScanAlign = null!;
        public LG_ComputerTerminalCommandInterpreter m_command = null!;
        public SNet_StateReplicator<pComputerTerminalState> m_stateReplicator = new();
        public TerminalUplinkPuzzle? UplinkPuzzle { get; internal set; }
        public TerminalTimedSequencePuzzle? TimedSequencePuzzle { get; internal set; }

        internal static LG_ComputerTerminal Spawn(LG_Zone zone, LG_Area area, TerminalPlacementData placement)
        {
            var go = new GameObject("LG_ComputerTerminal");
            go.transform.SetParent(area.gameObject.transform, false);
            var terminal = go.AddComponent<LG_ComputerTerminal>();
            terminal.SpawnNode = area.m_courseNode;
            terminal.m_terminalItem = go.AddComponent<LG_GenericTerminalItem>();
            terminal.m_terminalItem.Setup($"TERMINAL_{SerialGenerator.GetUniqueSerialNo()}", area.m_courseNode);
            var align = new GameObject("SecurityScanAlign");
            align.transform.SetParent(go.transform, false);
            align.transform.localPosition = new Vector3(0, 0, 1.5f);
            terminal.m_wardenObjectiveSecurityScanAlign = align.transform;
            terminal.m_command = new LG_ComputerTerminalCommandInterpreter(terminal);
            var slot = TERM_Command.None;
            foreach (var cmd in placement.UniqueCommands)
                if (terminal.m_command.TryGetUniqueCommandSlot(ref slot))
                    terminal.m_command.AddCommand(slot, cmd.Command, cmd.CommandDesc, cmd.SpecialCommandRule, new(cmd.CommandEvents), new(cmd.PostCommandOutputs));
            zone.TerminalsSpawnedInZone.Add(terminal);
            return terminal;
        }

        public bool IsCommandVisible(TERM_Command cmd) => !m_stateReplicator.State.IsHidden(cmd);

        public bool TrySyncSetCommandShow(TERM_Command cmd) => SyncSet(cmd, false);

        public bool TrySyncSetCommandHidden(TERM_Command cmd) => SyncSet(cmd, true);

        private bool SyncSet(TERM_Command cmd, bool hidden)
        {
            var state = m_stateReplicator.State;
            if (!(hidden ? state.TryHideCommand(cmd) : state.TryShowCommand(cmd))) return false;
            m_stateReplicator.SetState(state);
            return true;
        }

        /// <summary>The terminal screen's frame update (nothing is drawn here).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }

        public override string ToString() => PublicName;
    }

    public class LG_ComputerTerminalCommandInterpreter : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly LG_ComputerTerminal m_terminal;
        private readonly Dictionary<TERM_Command, (string Text, LocalizedText Help, TERM_CommandRule Rule, List<TerminalOutput> Outputs)> m_commands = new();
        public Il2CppSystem.Collections.Generic.Dictionary<string, TERM_Command> m_commandsPerString = new();
        public Il2CppSystem.Collections.Generic.Dictionary<TERM_Command, Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>> m_commandEventMap = new();

        public LG_ComputerTerminalCommandInterpreter(LG_ComputerTerminal terminal)
        {
            m_terminal = terminal;
            AddCommand(TERM_Command.Help, "HELP", new LocalizedText { UntranslatedText = "List the commands" });
            AddCommand(TERM_Command.Commands, "COMMANDS", new LocalizedText { UntranslatedText = "List the commands" });
        }

        /// <summary>The first unique command slot not in use; false when all are taken.</summary>
        public bool TryGetUniqueCommandSlot(ref TERM_Command slot)
        {
            for (var c = TERM_Command.UniqueCommand1; c <= TERM_Command.UniqueCommand5; c++)
                if (!m_commands.ContainsKey(c)) { slot = c; return true; }
            return false;
        }

        public void AddCommand(TERM_Command cmd, string command, LocalizedText helpText, TERM_CommandRule rule = TERM_CommandRule.Normal, Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>? events = null, Il2CppSystem.Collections.Generic.List<TerminalOutput>? postOutput = null)
        {
            m_commands[cmd] = (command, helpText, rule, postOutput?.ToList() ?? new());
            m_commandsPerString[command.ToLowerInvariant()] = cmd;
            if (events != null) m_commandEventMap[cmd] = events;
        }

        public void AddOutput(string line) => Console.WriteLine($"[Terminal {m_terminal.PublicName}] {line}");

        /// <summary>Host: a player types a line on the terminal.</summary>
        public void EvaluateInput(string inputLine)
        {
            Console.WriteLine($"[Terminal {m_terminal.PublicName}] > {inputLine}");
            var words = inputLine.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (!m_commandsPerString.TryGetValue(words[0].ToLowerInvariant(), out var cmd) || !m_terminal.IsCommandVisible(cmd))
            {
                AddOutput($"'{words[0]}' is not a valid command.");
                return;
            }
            ReceiveCommand(cmd, inputLine, words.Length > 1 ? words[1] : "", words.Length > 2 ? words[2] : "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveCommand(TERM_Command cmd, string inputLine, string param1, string param2)
        {
            var (text, _, rule, outputs) = m_commands[cmd];
            if (cmd is TERM_Command.Help or TERM_Command.Commands)
            {
                foreach (var (c, entry) in m_commands)
                    if (m_terminal.IsCommandVisible(c)) AddOutput($"{entry.Text,-20} {(string?)entry.Help ?? ""}");
                return;
            }
            foreach (var e in EOSTerminalUtils.GetUniqueCommandEvents(m_terminal, text))
                WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(e, eWardenObjectiveEventTrigger.None, true);
            foreach (var output in outputs) AddOutput(output.Output);
            if (rule != TERM_CommandRule.Normal) m_terminal.TrySyncSetCommandHidden(cmd);
        }
    }
}
