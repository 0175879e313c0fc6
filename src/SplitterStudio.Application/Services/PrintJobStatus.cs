namespace SplitterStudio.Application.Services;

/// <summary>
/// Lifecycle state of a submitted print job.
/// </summary>
public enum PrintJobStatus
{
    /// <summary>
    /// Explicit values keep the numbers stable if statuses are persisted or compared as ints.
    /// </summary>
    NotSubmitted = 0,
    Submitted = 1,
    Spooling = 2,
    Printing = 3,
    Completed = 4,
    Failed = 5,
    Cancelled = 6,
    Unknown = 7,
}
