using GameData;

namespace AldeTor;

/// <summary>
/// Base class for MELDARIA custom Warden events.
/// New events can keep using plain Action/function delegates, or inherit from this class when they need per-event instance state.
/// </summary>
internal abstract class MELDARIABaseWardenEvent
{
    protected MELDARIABaseWardenEvent()
    {
    }

    public abstract MELDARIACustomEventType EventType { get; }

    /// <summary>
    /// Stays empty until Setup, which assigns it before OnSetup so overrides can read it.
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    internal void Setup()
    {
        Name = GetType().Name;
        OnSetup();
    }

    internal void Trigger(WardenObjectiveEventData eventData)
    {
        TriggerCommon(eventData);
    }

    protected virtual void OnSetup()
    {
    }

    protected abstract void TriggerCommon(WardenObjectiveEventData eventData);
}
