using GameData;
using AldeTor.MELDARIAPort.MELDARIAOverride.DummyVisual;
using AldeTor.MELDARIAPort.MELDARIAOverride.ExpeditionSuccessPage;

namespace AldeTor.MELDARIAPort;

internal static class MELDARIAEventAdapters
{
    internal static void ToggleDummyVisual(WardenObjectiveEventData eventData)
    {
        // SustainedEventSlotIndex is reused as the animation type, and its integer is cast
        // straight to VisualAnimationType.
        VisualManager.Current.ToggleVisualAnimationType(
            eventData.WorldEventObjectFilter,
            (VisualGOAnimation.VisualAnimationType)eventData.SustainedEventSlotIndex);
    }

    internal static void SetSuccessPageCustomization(WardenObjectiveEventData eventData)
    {
        // The event's WorldEventObjectFilter is passed through as the customization key.
        SuccessPageCustomizationManager.Current.ApplyCustomization(eventData.WorldEventObjectFilter);
    }
}
