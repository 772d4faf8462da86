namespace AldeTor;

/// <summary>
/// Disabled is also the "no snapshot" mark of the event-disable resume snapshot.
/// </summary>
internal enum MELDARIATimedTerminalSequenceStatus
{
    Waiting,
    InProgress,
    AwaitingConfirmation,
    Failed,
    Finished,
    Disabled,
}

internal enum MELDARIATimedTerminalVerificationType
{
    TerminalCommand,
    CustomEvent,
    CustomEventNotConfirm,
    CustomEventNotVerify,
}

/// <summary>
/// Any mode other than Sequential and RoundIndex picks with the session seed.
/// </summary>
public enum MELDARIATimedTerminalPickMode
{
    Sequential,
    RoundIndex,
    Random,
}

/// <summary>
/// Replicated state of one sequence. Deadline is in the host's clock, and 0 means no timer.
/// </summary>
internal struct MELDARIATimedTerminalSequenceSyncState
{
    public MELDARIATimedTerminalSequenceStatus Status;
    public int CurrentRound;
    public int ReceiverTerminalIndex;
    public float Deadline;
    public int PhaseId;
}
