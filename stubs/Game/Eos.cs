// Stand-in for the ExtraObjectiveSetup mod: extended warden event definitions by event type (run
// through its Handle coroutine after the event's Delay), replicator ids, its JSON options, logger
// and expedition definition shape.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GameData;
using UnityEngine;

namespace ExtraObjectiveSetup
{
    [BepInPlugin("Inas.ExtraObjectiveSetup", "ExtraObjectiveSetup", "1.6.0")]
    [BepInDependency("dev.gtfomodding.gtfo-api")]
    public sealed class EntryPoint : BasePlugin
    {
        /// <summary>
        /// Load here only writes a log line; the mod's own Load applies its Harmony patches.
        /// </summary>
        public override void Load() => Log.LogInfo("ExtraObjectiveSetup stand-in ready");
    }

    public static class EOSNetworking
    {
        public const uint INVALID_ID = 0u;
        private static uint s_next = 1u;

        /// <summary>Hands out replicator ids, one per call, never 0.</summary>
        public static uint AllotReplicatorID() => s_next++;

        /// <summary>An id for a replicator that outlives levels; from the same sequence, so ids never clash.</summary>
        public static uint AllotForeverReplicatorID() => s_next++;
    }
}

namespace ExtraObjectiveSetup.ExtendedWardenEvents
{
    public sealed class EOSWardenEventManager
    {
        public static EOSWardenEventManager Current { get; } = new();

        private readonly Dictionary<uint, (string Name, Action<WardenObjectiveEventData> Definition)> m_definitions = new();

        /// <summary>False when the id or the name is already taken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddEventDefinition(string eventName, uint eventID, Action<WardenObjectiveEventData> definition)
        {
            if (m_definitions.ContainsKey(eventID) || m_definitions.Values.Any(d => d.Name == eventName))
            {
                Utils.EOSLogger.Error($"AddEventDefinition: duplicate event '{eventName}' ({eventID})");
                return false;
            }
            m_definitions[eventID] = (eventName, definition);
            Utils.EOSLogger.Debug($"EOSWardenEventManager: added event definition '{eventName}' with id {eventID}");
            return true;
        }

        public bool HasEventDefinition(uint eventID) => m_definitions.ContainsKey(eventID);

        /// <summary>Starts the event's Handle coroutine; false when no definition has that type.</summary>
        internal bool TryExecute(WardenObjectiveEventData e, float currentDuration)
        {
            if (!HasEventDefinition((uint)e.Type)) return false;
            StandIn.Frames.Start(Handle(e, currentDuration));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator Handle(WardenObjectiveEventData e, float currentDuration)
        {
            float delay = Math.Max(e.Delay - currentDuration, 0f);
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (!m_definitions.TryGetValue((uint)e.Type, out var d)) yield break;
            Utils.EOSLogger.Debug($"Executing event '{d.Name}' ({(uint)e.Type})");
            d.Definition(e);
        }
    }
}

namespace ExtraObjectiveSetup.Utils
{
    public static class EOSLogger
    {
        private static readonly ManualLogSource s_log = BepInEx.Logging.Logger.CreateLogSource("ExtraObjectiveSetup");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Debug(string str) => s_log.LogDebug(str);
        public static void Log(string str) => s_log.LogMessage(str);
        public static void Warning(string str) => s_log.LogWarning(str);
        public static void Error(string str) => s_log.LogError(str);
    }
}

namespace ExtraObjectiveSetup.JSON
{
    public static class EOSJson
    {
        private static readonly JsonSerializerOptions s_options = new()
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            IncludeFields = false,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(), new GTFO.API.JSON.Converters.LocalizedTextConverter() },
        };

        static EOSJson()
        {
            foreach (var c in GameDataLoader.Options.Converters.Where(c => c.CanConvert(typeof(Vector3)))) s_options.Converters.Add(c);
        }

        public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, s_options)!;

        public static object Deserialize(Type type, string json) => JsonSerializer.Deserialize(json, type, s_options)!;

        public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, s_options);
    }
}

namespace ExtraObjectiveSetup.BaseClasses
{
    public class GenericExpeditionDefinition<T>
    {
        public uint MainLevelLayout { get; set; }
        public List<T> Definitions { get; set; } = new();
    }
}
