/*
 * Defines the JSON data shapes for timed terminal sequences. A sequence definition locates its own
 * terminal through the four inherited location fields. It also holds receiver pools of terminals
 * located the same way, per-round overrides, event lists, command names and HUD text. Every list
 * and nested object is initialized, so a definition built in code, or read from JSON without those
 * keys, still has non-null members.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Agents;
using LevelGeneration;
using UnityEngine;
using GameData;

namespace AldeTor
{
    /// <summary>
    /// Plain float triple whose lowercase property names let JSON keys x, y and z bind under
    /// System.Text.Json's default case-sensitive matching; ToVector3 copies the three values into a
    /// Unity Vector3.
    /// </summary>
    public sealed class MELDARIAVec3
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }

        public Vector3 ToVector3()
        {
            return new Vector3(x, y, z);
        }
    }

    /// <summary>
    /// Locates one terminal by dimension, layer, zone index within that layer and instance index;
    /// receiver terminals and the sequence definition both reuse these four fields through
    /// inheritance.
    /// </summary>
    public class MELDARIATimedTerminalReference
    {
        public eDimensionIndex DimensionIndex { get; set; }
        public LG_LayerType LayerType { get; set; }
        public eLocalZoneIndex LocalIndex { get; set; }
        public int InstanceIndex { get; set; }
    }

    public sealed class MELDARIATimedTerminalReceiverTerminal : MELDARIATimedTerminalReference
    {
        public List<WardenObjectiveEventData> EventsOnSelected { get; set; } = new List<WardenObjectiveEventData>();
    }

    public sealed class MELDARIATimedTerminalReceiverPool
    {
        /// <summary>
        /// Round overrides refer to a pool through ReceiverTerminalPoolIndex matching this value; a
        /// pool built with no Index set has Index 0.
        /// </summary>
        public int Index { get; set; }
        public MELDARIATimedTerminalPickMode PickMode { get; set; }
        public List<MELDARIATimedTerminalReceiverTerminal> Terminals { get; set; } = new List<MELDARIATimedTerminalReceiverTerminal>();
    }

    public sealed class MELDARIATimedTerminalHudText
    {
        /// <summary>
        /// Each value is a template holding brace tokens or a [TIMER] token; these models store the
        /// text verbatim and perform no substitution themselves.
        /// </summary>
        public string RoundStarted { get; set; } = "在{ReceiverTerminal}上输入<color=orange>[{VerifyCommand}]</color>进行<color=orange>[定时验证]</color>";
        public string ConfirmationRequired { get; set; } = "返回{SourceTerminal}并输入<color=orange>[{ConfirmCommand}]</color>完成<color=orange>[定时验证]</color>";
        public string TimeRemaining { get; set; } = "剩余时间：[TIMER]";
        public string SequenceFailed { get; set; } = "<color=red>Sequence failed</color> - restart initialization sequence on source terminal.";
        public string SequenceComplete { get; set; } = "All timed terminal sequences completed.";
    }

    public sealed class MELDARIATimedTerminalCommandDesc
    {
        public string Start { get; set; } = "Start timed terminal sequence.";
        public string Confirm { get; set; } = "Confirm the current timed connection.";
        /// <summary>
        /// Only Verify carries a token, {Round}; Start and Confirm are fixed text.
        /// </summary>
        public string Verify { get; set; } = "Verify timed connection round {Round}.";
    }

    public sealed class MELDARIATimedTerminalRoundOverride
    {
        /// <summary>
        /// The numeric fields start at -1 and the pool index at 0 instead of copying the
        /// definition's values; nothing in this class falls back to the definition's TimePerRound
        /// or TimeForConfirmation.
        /// </summary>
        public int RoundIndex { get; set; } = -1;
        /// <summary>
        /// A free-form string with no validation here.
        /// </summary>
        public string VerificationType { get; set; } = "TerminalCommand";
        public float TimePerRound { get; set; } = -1f;
        public float TimeForConfirmation { get; set; } = -1f;
        /// <summary>
        /// 0 matches the Index of the single default pool that
        /// MELDARIATimedTerminalSequenceDefinition creates.
        /// </summary>
        public int ReceiverTerminalPoolIndex { get; set; } = 0;
        public uint ChainedPuzzleToEndRound { get; set; }
        public List<WardenObjectiveEventData> EventsOnSequenceStart { get; set; } = new List<WardenObjectiveEventData>();
        public List<WardenObjectiveEventData> EventsOnSequenceDone { get; set; } = new List<WardenObjectiveEventData>();
        public List<WardenObjectiveEventData> EventsOnSequenceFail { get; set; } = new List<WardenObjectiveEventData>();
    }

    public sealed class MELDARIATimedTerminalSequenceDefinition : MELDARIATimedTerminalReference
    {
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// JsonIgnore excludes RuntimeIndex from both serialization and deserialization, so every
        /// definition read from JSON starts at -1 and only code can change it.
        /// </summary>
        [JsonIgnore]
        public int RuntimeIndex { get; set; } = -1;
        public int NumberOfRounds { get; set; } = 4;
        public int NumberOfTerminals { get; set; } = 5;
        public float TimePerRound { get; set; } = 100f;
        public float TimeForConfirmation { get; set; } = 15f;
        public string StartCommand { get; set; } = "INIT_TIMED_SEQUENCE";
        public string ConfirmCommand { get; set; } = "CONFIRM_TIMED_CONNECTION";
        public string VerifyCommand { get; set; } = "VERIFY_TIMED_CONNECTION";
        public MELDARIATimedTerminalCommandDesc CommandDesc { get; set; } = new MELDARIATimedTerminalCommandDesc();
        public List<MELDARIATimedTerminalReceiverPool> ReceiverTerminalPools { get; set; } = new List<MELDARIATimedTerminalReceiverPool> { new MELDARIATimedTerminalReceiverPool() };
        public bool AllowRepeatReceiverTerminal { get; set; }
        public uint ChainedPuzzleToStart { get; set; }
        public List<MELDARIATimedTerminalRoundOverride> RoundOverrides { get; set; } = new List<MELDARIATimedTerminalRoundOverride>();
        public List<WardenObjectiveEventData> EventsOnSequenceStart { get; set; } = new List<WardenObjectiveEventData>();
        public List<WardenObjectiveEventData> EventsOnSequenceDone { get; set; } = new List<WardenObjectiveEventData>();
        public List<WardenObjectiveEventData> EventsOnSequenceFail { get; set; } = new List<WardenObjectiveEventData>();
        public MELDARIATimedTerminalHudText HudText { get; set; } = new MELDARIATimedTerminalHudText();
    }
}
