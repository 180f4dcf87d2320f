/*
 * Immutable snapshot of one background task; value equality lets callers skip unchanged snapshots.
 */
namespace Ixvidor.BackgroundTasks;

/// <summary>
/// Snapshot of a background task: id, name, last progress, cancellation requested, work ended.
/// </summary>
public sealed record BackgroundTaskInfo(
    Guid Id, string Name, double Progress, bool IsCancellationRequested, bool IsCompleted);
