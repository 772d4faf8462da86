/*
 * BepInEx IL2CPP entry point that wires up every MELDARIA feature in Load. It first shares the
 * plugin logger through MELDARIARuntime and applies this assembly's Harmony patches class by
 * class. It then subscribes the button hider and EventScan loader to GTFO-API asset events and
 * scans sidecar definitions from disk. After that it loads the JSON config and initialises the
 * feature managers in a fixed order, then hooks per-expedition setup to
 * EventAPI.OnExpeditionStarted.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using EOSExt.TacticalBigPickup.Functions.FogBeacon.BigPickup;
using EOSExt.TacticalBigPickup.Functions.FogBeacon.LevelSpawned;
using EOSExt.TacticalBigPickup.Functions.Generic.BigPickup;
using HarmonyLib;
using GTFO.API;
using AldeTor.MELDARIAPort.MELDARIAOverride.ExpeditionIntelNotification;
using AldeTor.MELDARIAPort.MELDARIAOverride.ExpeditionSuccessPage;
using AldeTor.MELDARIAPort.MELDARIAOverride.ResourceStations;
using AldeTor.MELDARIAPort.MELDARIAOverride.DummyVisual;

namespace AldeTor
{
    /// <summary>
    /// The plugin GUID is also used as the Harmony id below; the hard dependencies must be present
    /// for BepInEx to load this plugin, while PartialBlocks is optional.
    /// </summary>
    [BepInPlugin("meldaria.brinodor", "AldeTor", "2.5.8")]
    [BepInDependency("dev.gtfomodding.gtfo-api", "0.6.1")]
    [BepInDependency("GTFO.FloLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Inas.ExtraObjectiveSetup", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ScanPositionOverride", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("MTFO.Extension.PartialBlocks", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BasePlugin
    {
        private Harmony _harmony;
        private MELDARIAButtonYeeter _buttonYeeter;

        public override void Load()
        {
            // Set first so every later step, including patch failures and asset loading, logs
            // through the plugin's logger.
            MELDARIARuntime.Log = Log;
            _harmony = new Harmony("meldaria.brinodor");
            // Patching one class at a time means a class whose target cannot be patched is skipped
            // with a warning instead of stopping Load.
            SafePatchAll(_harmony, Log);
            MELDARIAStateReplicatorCompat.Init();

            _buttonYeeter = AddComponent<MELDARIAButtonYeeter>();
            _buttonYeeter.Log = Log;
            // Both run later, when GTFO-API reports startup assets or asset bundles loaded, rather
            // than during Load.
            AssetAPI.OnStartupAssetsLoaded += _buttonYeeter.Initialize;
            AssetAPI.OnAssetBundlesLoaded += MELDARIAAssets.Init;

            // Sidecar definitions are read from disk before the config is loaded and before any
            // manager is initialised.
            MELDARIAType2003SidecarStore.ScanDiskForDefinitions();
            MELDARIAType2004SidecarStore.ScanDiskForDefinitions();
            MELDARIAType2005SidecarStore.ScanDiskForDefinitions();
            MELDARIAReviveSidecarStore.ScanDiskForDefinitions();
            MELDARIAJsonConfig.LoadOrCreate(Log, init: true);
            MELDARIAJsonConfig.ApplyInstantReloadMode(Log);
            MELDARIAWatermark.Initialize();
            TONativeMapObjectManager.Current.Init();
            MELDARIACustomEventRegistry.RegisterDefaults();
            MELDARIAOptimizationManager.Init();
            MELDARIAForceFailManager.Current.Init();
            MELDARIADeathEventGroupManager.Current.Init();
            MELDARIAAllDownEventGroupManager.Current.Init();
            MELDARIAReviveEventGroupManager.Current.Init();
            MELDARIATimedTerminalSequenceManager.Current.Init();
            MELDARIAEventScanManager.Current.Init();
            MELDARIALaserRoomManager.Current.Init();
            // LoadoutCustody is the only initialisation guarded here: its exception is logged and
            // Load continues, while exceptions from the other Init calls propagate out of Load.
            try
            {
                MELDARIALoadoutCustody.Init();
            }
            catch (Exception ex)
            {
                Log.LogError($"LoadoutCustody initialization failed; other MELDARIA features remain available: {ex}");
            }
            MELDARIABigPickupCarryOnBackManager.Current.Init();
            // Reading and discarding Current forces each of these singletons to be created now.
            _ = VisualManager.Current;
            _ = ResourceStationManager.Current;
            _ = ExpeditionIntelNotifier.Current;
            _ = SuccessPageCustomizationManager.Current;
            BigPickupFogBeaconSettingManager.Current.Init();
            BigPickupCustomizationManager.Current.Init();
            LevelSpawnedFogBeaconSettingManager.Current.Init();
            // Both handlers run at each expedition start, in subscription order, so the network
            // proxy is set up before the runtime handler.
            EventAPI.OnExpeditionStarted += MELDARIANetworkEventProxy.Init;
            EventAPI.OnExpeditionStarted += MELDARIARuntime.OnExpeditionStarted;
        }

        private static void SafePatchAll(Harmony harmony, ManualLogSource log)
        {
            // Considers every type in this assembly and patches only those carrying a HarmonyPatch
            // attribute, inherited ones included.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (!type.GetCustomAttributes(typeof(HarmonyPatch), inherit: true).Any())
                    continue;

                try
                {
                    // Applies all patches declared on this one class; an exception is logged as a
                    // skipped optional patch and the loop moves on.
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    log.LogWarning($"Optional Harmony patch skipped: {type.FullName}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
    }
}
