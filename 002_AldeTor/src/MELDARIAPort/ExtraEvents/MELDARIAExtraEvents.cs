using GameData;
using LevelGeneration;
using AldeTor.MELDARIAPort.MELDARIAOverride.DummyVisual;
using AldeTor.MELDARIAPort.MELDARIAOverride.ExpeditionSuccessPage;
using AldeTor.MELDARIAPort.Utils;

namespace AldeTor.MELDARIAPort.ExtraEvents;

internal static class MELDARIAExtraEvents
{
    private static void ToggleDummyVisual(WardenObjectiveEventData e)
    {
        string name = e.WorldEventObjectFilter;
        // The slot index is reused as the animation type's integer value.
        // Same mapping as MELDARIAEventAdapters: the slot index integer is read as a
        // VisualAnimationType.
        VisualGOAnimation.VisualAnimationType type = (VisualGOAnimation.VisualAnimationType)e.SustainedEventSlotIndex;

        VisualManager.Current.ToggleVisualAnimationType(name, type);

    }
}
