/*
 * Harmony patches into ExtraObjectiveSetup. A prefix on EOSTerminalUtils.GetUniqueCommandEvents
 * answers with the terminal's own native event list for a command when that list contains a
 * MELDARIA timed terminal sequence event, and otherwise leaves the result to EOS. A postfix on
 * AddEventDefinition forwards every event registration, with its success flag, to
 * MELDARIAEventLog. A prefix on the string overload of EOSLogger.Debug lets MELDARIAEventLog take
 * over debug lines.
 */
using System;
using System.Collections.Generic;
using ExtraObjectiveSetup.ExtendedWardenEvents;
using ExtraObjectiveSetup.Utils;
using GameData;
using HarmonyLib;
using LevelGeneration;

namespace AldeTor
{
    [HarmonyPatch(typeof(EOSTerminalUtils), nameof(EOSTerminalUtils.GetUniqueCommandEvents))]
    internal static class TOAEOSCommandEventsPatch
    {
        /// <summary>
        /// Setting __result and returning false replaces EOS's answer; any exception is logged and
        /// the original method runs instead.
        /// </summary>
        private static bool Prefix(LG_ComputerTerminal terminal, string command, ref List<WardenObjectiveEventData> __result)
        {
            try
            {
                if (TryGetMeldariaTimedTerminalCommandEvents(terminal, command, out var events))
                {
                    __result = events;
                    return false;
                }
            }
            catch (Exception ex)
            {
                MELDARIARuntime.LogThrottled($"MELDARIA EOS command event compatibility patch failed for '{command}': {ex.Message}");
            }

            return true;
        }

        private static bool TryGetMeldariaTimedTerminalCommandEvents(LG_ComputerTerminal terminal, string command, out List<WardenObjectiveEventData> events)
        {
            events = new List<WardenObjectiveEventData>();
            if (terminal == null || string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            // Lookup uses the trimmed, lower-cased command, so " START " is looked up as "start".
            var normalizedCommand = command.Trim().ToLowerInvariant();
            if (!terminal.m_command.m_commandsPerString.ContainsKey(normalizedCommand))
            {
                return false;
            }

            TERM_Command termCommand = terminal.m_command.m_commandsPerString[normalizedCommand];
            if (!terminal.m_command.m_commandEventMap.ContainsKey(termCommand))
            {
                return false;
            }

            Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> nativeEvents = terminal.m_command.m_commandEventMap[termCommand];
            if (nativeEvents == null || nativeEvents.Count <= 0)
            {
                return false;
            }

            var hasRunTimedCommand = false;
            // Every native event is copied, not just the timed one, so the replacement keeps the
            // command's full list in its original order.
            for (var i = 0; i < nativeEvents.Count; i++)
            {
                var eventData = nativeEvents[i];
                events.Add(eventData);
                // Compared as ints because the custom event type is a separate enum from the
                // game's event type.
                if ((int)eventData.Type == (int)MELDARIACustomEventType.MELDARIA_TimedTerminalSequenceCommand)
                {
                    hasRunTimedCommand = true;
                }
            }

            if (hasRunTimedCommand)
            {
                return true;
            }

            // Emptied so the out list is empty on every false return.
            events.Clear();
            return false;
        }
    }

    [HarmonyPatch(typeof(EOSWardenEventManager), nameof(EOSWardenEventManager.AddEventDefinition))]
    internal static class MELDARIAEventLogRegistrationPatch
    {
        private static void Postfix(bool __result, uint eventID, Action<WardenObjectiveEventData> definition)
        {
            MELDARIAEventLog.TrackRegistration(__result, eventID, definition);
        }
    }

    [HarmonyPatch(typeof(EOSLogger), nameof(EOSLogger.Debug), new Type[] { typeof(string) })]
    internal static class MELDARIAEventLogDebugPatch
    {
        private static bool Prefix(string str)
        {
            // Returning false suppresses EOS's own debug line whenever MELDARIAEventLog reports it
            // handled the message.
            return !MELDARIAEventLog.RouteDebug(str);
        }
    }
}
