/*
 * Starts, cancels and lists background tasks; Changed may be raised from any thread.
 */
namespace Ixvidor.BackgroundTasks;

/// <summary>
/// Runs background tasks and exposes their snapshots.
/// </summary>
public interface IBackgroundTaskManager
{
    /// <summary>
    /// Raised after any change of the snapshot, on any thread.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Starts named work, which reports progress and honours its token, off the calling thread.
    /// </summary>
    /// <returns>The new task's id.</returns>
    Guid Start(string name, Func<IProgress<double>, CancellationToken, Task> work);

    /// <summary>
    /// Gets the tasks in start order.
    /// </summary>
    IReadOnlyList<BackgroundTaskInfo> GetSnapshot();

    /// <summary>
    /// Requests cancellation of a task; completes once its work has stopped.
    /// </summary>
    /// <param name="id">Id of the task.</param>
    Task CancelAsync(Guid id);

    /// <summary>
    /// Removes all completed tasks.
    /// </summary>
    void ClearCompleted();
}
