/*
 * Loads the SupplyCrate plug-in. It keeps the loader's log for static use, registers CrateBinder
 * with IL2CPP and reads SupplyCrate.json from the BepInEx config folder into the static Config. It
 * then applies every Harmony patch in the assembly and starts CrateManager. One patch on
 * Interact_Timed.PlayerCheckInput lets CrateManager refuse input on its crates.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System;
using System.IO;

namespace SupplyCrate;

[BepInPlugin("Peldevio.SupplyCrate", "SupplyCrate", "1.0.0")]
[BepInDependency("dev.gtfomodding.gtfo-api")]
[BepInDependency(Json.PDATA_GUID, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public static ManualLogSource L;
    /// <summary>
    /// This hides BasePlugin.Config, the loader's ConfigFile, and holds the crate config instead;
    /// it is empty until Load has read the file.
    /// </summary>
    public static new SupplyCrateConfig Config { get; private set; } = new();

    public static void Debug(string msg) => L.LogDebug(msg);

    public override void Load()
    {
        // Debug dereferences L, so calling it before this line throws.
        L = Log;
        ClassInjector.RegisterTypeInIl2Cpp<CrateBinder>();
        var path = Path.Combine(Paths.ConfigPath, "SupplyCrate.json");
        try
        {
            Config = Json.Deserialize<SupplyCrateConfig>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e)
        {
            // A missing or malformed file is only logged, and the plug-in still patches and starts
            // with no crates.
            L.LogError($"Config '{path}' not read, no crates: {e.Message}");
            Config = new();
        }
        new Harmony("Peldevio.SupplyCrate").PatchAll(typeof(Plugin).Assembly);
        CrateManager.Init();
    }
}

/// <summary>A weapon crate whose swap is invalid cannot be held.</summary>
[HarmonyPatch(typeof(Interact_Timed), nameof(Interact_Timed.PlayerCheckInput))]
internal static class Interact_Timed_PlayerCheckInput_Patch
{
    private static bool Prefix(Interact_Timed __instance, Player.PlayerAgent agent, ref bool __result)
    {
        // Returning true lets the game's own check run. Returning false skips it and reports
        // false, which happens only for a crate CrateManager knows whose BlockInput holds for this
        // agent.
        if (!CrateManager.TryGet(__instance.Pointer, out var crate) || !crate.BlockInput(agent)) return true;
        __result = false;
        return false;
    }
}
