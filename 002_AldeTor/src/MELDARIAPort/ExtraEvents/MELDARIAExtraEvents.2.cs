using GameData;
using Localization;
using AldeTor.MELDARIAPort.MELDARIAOverride.DummyVisual;
using AldeTor.MELDARIAPort.MELDARIAOverride.ExpeditionSuccessPage;
using static AldeTor.MELDARIAPort.MELDARIAOverride.DummyVisual.VisualGOAnimation;

namespace AldeTor.MELDARIAPort.ExtraEvents;

internal static class MELDARIAExtraEvents
{
    static void ToggleDummyVisual(WardenObjectiveEventData e)
    {
        string filter = e.WorldEventObjectFilter;
        // Same mapping as MELDARIAEventAdapters: the slot index integer is read as a
        // VisualAnimationType.
        VisualAnimationType type = (VisualAnimationType)e.SustainedEventSlotIndex;
        VisualManager.Current.ToggleVisualAnimationType(filter, type);
    }
}
