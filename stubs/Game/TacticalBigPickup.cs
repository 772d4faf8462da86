// Plain stand-in for the EOSExt.TacticalBigPickup mod: only its three managers, whose Init() says
// that it started. A working copy of that library would outgrow its one caller (AldeTor's
// Plugin.Load), so nothing more stands here.
using BepInEx.Logging;

namespace EOSExt.TacticalBigPickup
{
    internal static class TacticalBigPickupLog
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("TacticalBigPickup");
    }
}

namespace EOSExt.TacticalBigPickup.Functions.FogBeacon.BigPickup
{
    public sealed class BigPickupFogBeaconSettingManager
    {
        public static BigPickupFogBeaconSettingManager Current { get; } = new();

        public void Init() => TacticalBigPickupLog.Log.LogInfo("BigPickupFogBeaconSettingManager started");
    }
}

namespace EOSExt.TacticalBigPickup.Functions.FogBeacon.LevelSpawned
{
    public sealed class LevelSpawnedFogBeaconSettingManager
    {
        public static LevelSpawnedFogBeaconSettingManager Current { get; } = new();

        public void Init() => TacticalBigPickupLog.Log.LogInfo("LevelSpawnedFogBeaconSettingManager started");
    }
}

namespace EOSExt.TacticalBigPickup.Functions.Generic.BigPickup
{
    public sealed class BigPickupCustomizationManager
    {
        public static BigPickupCustomizationManager Current { get; } = new();

        public void Init() => TacticalBigPickupLog.Log.LogInfo("BigPickupCustomizationManager started");
    }
}
