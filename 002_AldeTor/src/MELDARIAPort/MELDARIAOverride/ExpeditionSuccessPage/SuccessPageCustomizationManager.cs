using AldeTor.MELDARIAPort.Compatibility;
using AldeTor.MELDARIAPort.Utils;
using CellMenu;
using GTFO.API;
using HarmonyLib;

namespace AldeTor.MELDARIAPort.MELDARIAOverride.ExpeditionSuccessPage;

/// <summary>
/// A named customization: the title and text the success page shows.
/// </summary>
internal sealed class SuccessPageCustomization
{
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

internal sealed class SuccessPageCustomizationManager : MELDARIAExpeditionDefinitionManager<SuccessPageCustomization>
{
    public static SuccessPageCustomizationManager Current { get; } = new();

    protected override string DEFINITION_NAME => "ExpeditionSuccessPage";

    /// <summary>
    /// The customization chosen on this level; null leaves the page as the game has it.
    /// </summary>
    internal SuccessPageCustomization? Applied { get; private set; }

    private SuccessPageCustomizationManager() : base("ExpeditionSuccessPage")
    {
        LevelAPI.OnLevelCleanup += () => Applied = null;
    }

    /// <summary>
    /// Chooses the current layout's customization with that key. An unknown key is logged and
    /// changes nothing.
    /// </summary>
    public void ApplyCustomization(string key)
    {
        var customization = definitions.TryGetValue(CurrentMainLevelLayout, out var definition)
            ? definition.Definitions.Find(c => c.Key == key)
            : null;
        if (customization == null)
        {
            MELDARIALogger.Warning($"ExpeditionSuccessPage: no customization '{key}' for layout {CurrentMainLevelLayout}.");
            return;
        }

        Applied = customization;
    }
}

[HarmonyPatch(typeof(CM_PageExpeditionSuccess), nameof(CM_PageExpeditionSuccess.SetPageData))]
internal static class SuccessPageCustomizationPatch
{
    /// <summary>
    /// The page fills in its own texts when it is shown, so the chosen ones are written after.
    /// </summary>
    private static void Postfix(CM_PageExpeditionSuccess __instance)
    {
        var customization = SuccessPageCustomizationManager.Current.Applied;
        if (customization == null)
            return;

        __instance.m_header.SetText(customization.Title);
        __instance.m_text.SetText(customization.Text);
    }
}
