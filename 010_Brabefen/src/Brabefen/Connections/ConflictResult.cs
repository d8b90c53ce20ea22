namespace Brabefen.Connections
{
    /// <summary>
    /// Outcome of a conflict check on a replicated event.
    /// </summary>
    public enum ConflictResult
    {
        Unspecified,
        None,
        NO_CONFLICT,
        Ok,
        Skip,
        GenerateConflict,
        ApplyEvent,
        SkipEvent,
        SourceWins,
        TargetWins,
        SourceIgnored,
        TargetIgnored,
        SourceError,
        ConflictingSkipped,
        ConflictingIgnored,
        ConflictingAborted,
        Resolved,
        Resubmitted
    }
}
