/*
 * Hooks level lifecycle events so per-level caches are emptied both when a level build starts and
 * at level cleanup. Each event clears MELDARIALevelObjectTracker and then
 * MELDARIAVisualObjectPool, and afterwards records the boundary in the network audit log. Nothing
 * happens until Init is called, and repeated Init calls subscribe only once.
 */
using System;
using GTFO.API;

namespace AldeTor
{
    internal static class MELDARIAOptimizationManager
    {
        private static bool _initialized;

        internal static void Init()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            LevelAPI.OnBuildStart += OnBuildStart;
            LevelAPI.OnLevelCleanup += OnLevelCleanup;
            MELDARIARuntime.Log?.LogMessage("MELDARIA optimization manager initialized.");
        }

        private static void OnBuildStart()
        {
            SafeInvoke("BuildStart", MELDARIALevelObjectTracker.Current.Clear);
            SafeInvoke("BuildStart", MELDARIAVisualObjectPool.Current.Clear);
            MELDARIANetworkStateAudit.Current.OnLevelBoundary("BuildStart");
        }

        private static void OnLevelCleanup()
        {
            SafeInvoke("LevelCleanup", MELDARIALevelObjectTracker.Current.Clear);
            SafeInvoke("LevelCleanup", MELDARIAVisualObjectPool.Current.Clear);
            MELDARIANetworkStateAudit.Current.OnLevelBoundary("LevelCleanup");
        }

        /// <summary>
        /// Each clear is wrapped on its own, so a tracker failure is logged with its stage and
        /// exception type and the pool is still cleared afterwards.
        /// </summary>
        private static void SafeInvoke(string stage, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogError($"MELDARIA optimization {stage} failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
