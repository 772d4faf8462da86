// Stand-in for the AdvancedWardenObjective mod (assembly AWO): its objective countdown and its pocket
// items, each started by a warden event of its own type in level data (registered with
// ExtraObjectiveSetup):
//   20001 AWO_StartCountdown: counts down Duration seconds.
//   20002 AWO_SetPocketItem: puts the pocket item of index Count into PocketItemsMap, tagged with
//         WorldEventObjectFilter (the name of the player who carries it).
// The countdown's time left is computed each frame from its start time, TimerMods.SpeedModifier and
// TimerMods.TimeModifier, and written as "mm:ss" to the objective timer on the player HUD; setting
// Coroutines.CountdownStarted from outside ends the running countdown.
using System.Collections;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ExtraObjectiveSetup.ExtendedWardenEvents;
using GameData;
using GTFO.API;
using GTFO.API.Utilities;
using UnityEngine;

namespace AWO
{
    [BepInPlugin("GTFO.AWO", "AWO", "1.0.0")]
    [BepInDependency("Inas.ExtraObjectiveSetup")]
    public sealed class EntryPoint : BasePlugin
    {
        public const uint StartCountdownEventType = 20001;
        public const uint SetPocketItemEventType = 20002;

        internal static ManualLogSource L = null!;

        public override void Load()
        {
            L = Log;
            EOSWardenEventManager.Current.AddEventDefinition("AWO_StartCountdown", StartCountdownEventType, e => Coroutines.StartCountdown(e.Duration));
            EOSWardenEventManager.Current.AddEventDefinition("AWO_SetPocketItem", SetPocketItemEventType, Modules.WEE.Events.SetPocketItemEvent.Execute);
            LevelAPI.OnLevelCleanup += Coroutines.StopCountdown;
            LevelAPI.OnLevelCleanup += Modules.WEE.Events.SetPocketItemEvent.PocketItemsMap.Clear;
            Log.LogInfo("AWO stand-in ready");
        }

        public static class TimerMods
        {
            private static float s_speed = 1f;

            /// <summary>Seconds left out of the countdown's elapsed time.</summary>
            public static float TimeModifier { get; set; }

            /// <summary>How fast the countdown runs; a new speed runs on from the time shown now.</summary>
            public static float SpeedModifier
            {
                get => s_speed;
                set { Coroutines.Rebase(value); s_speed = value; }
            }

            internal static void Reset() { s_speed = 1f; TimeModifier = 0f; }
        }

        public static class Coroutines
        {
            private static float s_left;
            private static bool s_running;
            private static int s_generation;

            private static float s_started;

            /// <summary>
            /// The real time from which the countdown's elapsed time counts. A running countdown
            /// belongs to its start time: set from outside, it ends (the timer text stays as it was).
            /// </summary>
            public static float CountdownStarted
            {
                get => s_started;
                set { s_started = value; StopCountdown(); }
            }

            /// <summary>Seconds left: those left at CountdownStarted less the elapsed time since, at the speed.</summary>
            private static float Remaining => s_left - (Time.realtimeSinceStartup - CountdownStarted - TimerMods.TimeModifier) * TimerMods.SpeedModifier;

            /// <summary>Before the speed changes: the time shown now becomes the start of the rest.</summary>
            internal static void Rebase(float newSpeed)
            {
                if (!s_running || newSpeed == TimerMods.SpeedModifier) return;
                s_left = Remaining - TimerMods.TimeModifier * newSpeed;
                s_started = Time.realtimeSinceStartup;
            }

            internal static void StartCountdown(float duration)
            {
                TimerMods.Reset();
                s_left = duration;
                s_started = Time.realtimeSinceStartup;
                s_running = true;
                GuiManager.PlayerLayer.m_objectiveTimer.SetTimerActive(true, true);
                GuiManager.PlayerLayer.m_objectiveTimer.SetTimerTextEnabled(true);
                L.LogInfo($"countdown of {duration:0.##} s started");
                CoroutineDispatcher.StartCoroutine(Countdown(++s_generation));
            }

            internal static void StopCountdown()
            {
                if (s_running) L.LogInfo("countdown stopped");
                s_running = false;
                s_generation++;
            }

            private static IEnumerator Countdown(int generation)
            {
                while (generation == s_generation)
                {
                    float left = Math.Max(Remaining, 0f);
                    // Rounded to the millisecond first, so float noise never shows one second more.
                    int seconds = (int)Math.Ceiling(Math.Round(left, 3));
                    string text = $"{seconds / 60:00}:{seconds % 60:00}";
                    GuiManager.PlayerLayer.m_objectiveTimer.SetTimerText(text);
                    if (left <= 0f)
                    {
                        s_running = false;
                        L.LogInfo("countdown done");
                        yield break;
                    }
                    yield return null;
                }
            }
        }
    }
}

namespace AWO.Modules.WEE.Events
{
    public sealed class PocketItem
    {
        public int Index { get; set; }
        public string Tag { get; set; } = "";
    }

    public static class SetPocketItemEvent
    {
        /// <summary>The level's pocket items by index.</summary>
        public static readonly Dictionary<int, PocketItem> PocketItemsMap = new();

        internal static void Execute(WardenObjectiveEventData e)
        {
            PocketItemsMap[e.Count] = new PocketItem { Index = e.Count, Tag = e.WorldEventObjectFilter };
            EntryPoint.L.LogInfo($"pocket item {e.Count} tagged '{e.WorldEventObjectFilter}'");
        }
    }
}
