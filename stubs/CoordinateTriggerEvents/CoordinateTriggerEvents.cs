// Stand-in for the CoordinateTriggerEvents mod: a player's HUD interaction trigger sends a request to
// the master, which runs the warden events of that trigger stage. The stages come from
// <BepInEx config>/CoordinateTriggerEvents.json, a JSON array of { "StageKind": n, "Events": [ warden
// events ] }. Another peer's request arrives as the network event "CTE_HudInteractTriggerRequest"
// (the host injects it with a JSON packet { "PlayerSlot": n, "StageKind": n }).
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameData;
using GTFO.API;

namespace CoordinateTriggerEvents
{
    [BepInPlugin("CoordinateTriggerEvents", "CoordinateTriggerEvents", "1.0.0")]
    [BepInDependency("dev.gtfomodding.gtfo-api")]
    public sealed class EntryPoint : BasePlugin
    {
        public override void Load()
        {
            HudInteractTriggerManager.Init();
            Log.LogInfo($"CoordinateTriggerEvents stand-in ready: {HudInteractTriggerManager.StageCount} HUD trigger stage(s)");
        }
    }

    public struct HudInteractTriggerRequestPacket
    {
        public int PlayerSlot;
        public byte StageKind;
    }

    public sealed class HudInteractTriggerStage
    {
        public byte StageKind { get; set; }
        public List<WardenObjectiveEventData> Events { get; set; } = new();
    }

    public static class HudInteractTriggerManager
    {
        public const string RequestEvent = "CTE_HudInteractTriggerRequest";

        private static readonly BepInEx.Logging.ManualLogSource s_log = BepInEx.Logging.Logger.CreateLogSource("CoordinateTriggerEvents");
        private static List<HudInteractTriggerStage> s_stages = new();

        internal static int StageCount => s_stages.Count;

        internal static void Init()
        {
            var file = Path.Combine(Paths.ConfigPath, "CoordinateTriggerEvents.json");
            if (File.Exists(file)) s_stages = JsonSerializer.Deserialize<List<HudInteractTriggerStage>>(File.ReadAllText(file), GameDataLoader.Options) ?? new();
            NetworkAPI.RegisterEvent<HudInteractTriggerRequestPacket>(RequestEvent, OnReceiveRequest);
        }

        /// <summary>A player's request: runs the events of every trigger stage of that kind.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnReceiveRequest(ulong sender, HudInteractTriggerRequestPacket packet)
        {
            s_log.LogInfo($"HUD request from {sender}: player slot {packet.PlayerSlot}, stage {packet.StageKind}");
            foreach (var stage in s_stages.Where(s => s.StageKind == packet.StageKind))
                foreach (var e in stage.Events)
                    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(e, eWardenObjectiveEventTrigger.None, true);
        }
    }
}
