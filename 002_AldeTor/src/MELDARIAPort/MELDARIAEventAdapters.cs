/*
 * Adapts warden objective event data into calls on the visual and success-page managers, reading
 * event fields as arguments.
 */
using GameData;
using AldeTor.MELDARIAPort.MELDARIAOverride.DummyVisual;
using AldeTor.MELDARIAPort.MELDARIAOverride.ExpeditionSuccessPage;

namespace AldeTor.MELDARIAPort;

internal static class MELDARIAEventAdapters
{
    /// <summary>
    /// WorldEventObjectFilter names the visual, and the slot index integer is cast directly to an
    /// animation type value.
    /// </summary>
    internal static void ToggleDummyVisual(WardenObjectiveEventData eventData)
    {
        VisualManager.Current.ToggleVisualAnimationType(
            eventData.WorldEventObjectFilter,
            (VisualGOAnimation.VisualAnimationType)eventData.SustainedEventSlotIndex);
    }

    internal static void SetSuccessPageCustomization(WardenObjectiveEventData eventData)
    {
        SuccessPageCustomizationManager.Current.ApplyCustomization(eventData.WorldEventObjectFilter);
    }
}
