/*
 * Maps each custom event type to a handler delegate and registers it with the
 * EOSWardenEventManager under the enum's name and numeric value. Each registered callback routes
 * back through Execute, which looks the handler up in Handlers when the event fires. Class-based
 * events are set up first and kept in EventInstances. RegisterDefaults is guarded by a static
 * flag, so only its first completed call registers anything.
 */
using System;
using System.Collections.Generic;
using GameData;

namespace AldeTor;

internal static class MELDARIACustomEventRegistry
{
    /// <summary>
    /// Keyed by event type; a later Register for the same type replaces the earlier handler, and
    /// Execute picks up the replacement.
    /// </summary>
    private static readonly Dictionary<MELDARIACustomEventType, MELDARIACustomEventHandler> Handlers = new();
    /// <summary>
    /// Keeps each class-based event object referenced by its event type after its Trigger method
    /// has been registered as the handler.
    /// </summary>
    private static readonly Dictionary<MELDARIACustomEventType, MELDARIABaseWardenEvent> EventInstances = new();

    /// <summary>
    /// Set only after every registration has run, so if one call throws partway, a later call
    /// repeats all of them.
    /// </summary>
    private static bool _registered;

    internal static void RegisterDefaults()
    {
        if (_registered)
        {
            return;
        }

        Register(MELDARIACustomEventType.MELDARIA_PauseAWOTimer, TOAAWOTimerEvents.Pause);
        Register(MELDARIACustomEventType.MELDARIA_ResumeAWOTimer, TOAAWOTimerEvents.Resume);
        Register(MELDARIACustomEventType.MELDARIA_StopAWOTimer, TOAAWOTimerEvents.Stop);
        RegisterEventClass(new MELDARIACheckPocketItemCarrierInScopeEvent());
        Register(MELDARIACustomEventType.MELDARIA_AddPlayersToDeathEventGroup, MELDARIADeathEventGroupEvents.AddPlayersToDeathEventGroup);
        Register(MELDARIACustomEventType.MELDARIA_AddPlayersToAllDownEventGroup, MELDARIAAllDownEventGroupEvents.AddPlayersToAllDownEventGroup);
        Register(MELDARIACustomEventType.MELDARIA_AddPlayersToReviveEventGroup, MELDARIAReviveEventGroupEvents.Register);
        Register(MELDARIACustomEventType.MELDARIA_AddPlayersToAllRevivedEventGroup, MELDARIAReviveEventGroupEvents.Register);
        Register(MELDARIACustomEventType.MELDARIA_EnableLoadoutReturnTrigger, MELDARIALoadoutCustody.EnableTrigger);
        // A method group on Current binds to whatever instance Current returns at this moment, so
        // these handlers keep calling that instance even if Current is replaced later.
        Register(MELDARIACustomEventType.MELDARIA_ToggleTimedTerminalSequence, MELDARIATimedTerminalSequenceManager.Current.ToggleFromEvent);
        Register(MELDARIACustomEventType.MELDARIA_ResetTimedTerminalSequenceRound, MELDARIATimedTerminalSequenceManager.Current.ResetRoundFromEvent);
        Register(MELDARIACustomEventType.MELDARIA_CompleteTimedTerminalSequence, MELDARIATimedTerminalSequenceManager.Current.CompleteFromEvent);
        Register(MELDARIACustomEventType.MELDARIA_TimedTerminalSequenceCommand, MELDARIATimedTerminalSequenceManager.Current.ExecuteCommandEvent);
        Register(MELDARIACustomEventType.MELDARIA_AdjustTimedTerminalSequenceTimer, MELDARIATimedTerminalSequenceManager.Current.AdjustActiveTimerFromEvent);
        Register(MELDARIACustomEventType.MELDARIA_TimedTerminalSequenceCustomValidation, MELDARIATimedTerminalSequenceManager.Current.ExecuteCustomValidationEvent);
        Register(MELDARIACustomEventType.ToggleLaserRoom, MELDARIALaserRoomEvents.ToggleLaserRoom);
        Register(MELDARIACustomEventType.FF_ToggleFFCheck, MELDARIAForceFailEvents.ToggleCheck);
        Register(MELDARIACustomEventType.FF_AddPlayersInRangeToCheck, MELDARIAForceFailEvents.AddPlayersInRangeToCheck);
        Register(MELDARIACustomEventType.FF_AddPlayersOutOfRangeToCheck, MELDARIAForceFailEvents.AddPlayersOutOfRangeToCheck);
        Register(MELDARIACustomEventType.FF_ToggleCheckOnGroup, MELDARIAForceFailEvents.ToggleCheckOnGroup);
        Register(MELDARIACustomEventType.FF_Reset, MELDARIAForceFailEvents.Reset);
        Register(MELDARIACustomEventType.FF_ResetGroup, MELDARIAForceFailEvents.ResetGroup);
        Register(MELDARIACustomEventType.FF_SetExpeditionFailedText, MELDARIAForceFailEvents.SetExpeditionFailedText);
        Register(MELDARIACustomEventType.FF_ResetExpeditionFailedText, MELDARIAForceFailEvents.ResetExpeditionFailedText);
        Register(MELDARIACustomEventType.ToggleEventScanState, MELDARIAEventScanEvents.ToggleEventScanState);
        Register(MELDARIACustomEventType.ToggleDummyVisual, MELDARIAPort.MELDARIAEventAdapters.ToggleDummyVisual);
        Register(MELDARIACustomEventType.SetSuccessPageCustomization, MELDARIAPort.MELDARIAEventAdapters.SetSuccessPageCustomization);

        _registered = true;
        MELDARIARuntime.Log?.LogMessage("MELDARIA custom event registry initialized with AWO timer Type 2000-2002, PocketItem carrier scope check Type 2003, DeathEventGroup Type 2004, AllDownEventGroup Type 2005, ReviveEventGroup Type 2013-2014, TimedTerminalSequence Type 2006-2009 and 2011-2012, FF Type 210-217, EventScan Type 270 and LaserRoom Type 2010 events.");
    }

    private static void RegisterEventClass(MELDARIABaseWardenEvent eventInstance)
    {
        // Setup fills in Name and runs OnSetup before the event can fire.
        eventInstance.Setup();
        EventInstances[eventInstance.EventType] = eventInstance;
        Register(eventInstance.EventType, eventInstance.Trigger);
    }

    private static void Register(MELDARIACustomEventType eventType, MELDARIACustomEventHandler handler)
    {
        // Stored before the external registration, so the handler is kept even when
        // AddEventDefinition reports failure.
        Handlers[eventType] = handler;

        string eventName = eventType.ToString();
        uint eventTypeValue = (uint)eventType;

        // The lambda captures only eventType and looks up the handler at fire time through
        // Execute. It does not hold the handler delegate itself.
        bool registered = ExtraObjectiveSetup.ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            eventName,
            eventTypeValue,
            e => Execute(eventType, e));

        // A failed definition is only logged. Registration of the remaining events goes on.
        if (!registered)
        {
            MELDARIARuntime.Log?.LogWarning(
                $"MELDARIA custom event Type={eventTypeValue} Name={eventName} could not be registered. Another plugin may already own this event name or id.");
        }
    }

    /// <summary>
    /// An unknown type logs a warning and returns without throwing.
    /// </summary>
    internal static void Execute(MELDARIACustomEventType eventType, WardenObjectiveEventData eventData)
    {
        if (Handlers.TryGetValue(eventType, out MELDARIACustomEventHandler? handler))
        {
            handler(eventData);
            return;
        }

        MELDARIARuntime.Log?.LogWarning($"MELDARIA custom event '{eventType}' has no registered handler.");
    }
}
