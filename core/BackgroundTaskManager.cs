/*
 * Thread-safe manager: tasks run on the thread pool, snapshots change under a lock and each change
 * raises Changed outside it. Work that ends in any way leaves a completed task.
 */
namespace Ixvidor.BackgroundTasks;

/// <summary>
/// Default <see cref="IBackgroundTaskManager"/>.
/// </summary>
public sealed class BackgroundTaskManager : IBackgroundTaskManager
{
    /// <summary>
    /// Guards _entries and every swap of Entry.Info. Changed is raised only after the lock is
    /// released, so handlers never run while holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keeps start order, which GetSnapshot copies as is. Entries stay until ClearCompleted removes
    /// the completed ones.
    /// </summary>
    private readonly List<Entry> _entries = [];

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public Guid Start(string name, Func<IProgress<double>, CancellationToken, Task> work)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(work);
        var entry = new Entry { Info = new BackgroundTaskInfo(Guid.NewGuid(), name, 0, false, false) };
        lock (_gate)
        {
            _entries.Add(entry);
            // Run is assigned under the same lock as Add, so a CancelAsync that finds the entry
            // under _gate sees the real task and not the completed placeholder.
            entry.Run = Task.Run(() => RunAsync(entry, work));
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return entry.Info.Id;
    }

    /// <inheritdoc />
    public IReadOnlyList<BackgroundTaskInfo> GetSnapshot()
    {
        lock (_gate)
            return _entries.Select(entry => entry.Info).ToArray();
    }

    /// <inheritdoc />
    public Task CancelAsync(Guid id)
    {
        Entry? entry;
        lock (_gate)
            entry = _entries.Find(candidate => candidate.Info.Id == id);
        if (entry is null)
            return Task.CompletedTask;

        // The flag is set before the token is cancelled, so the cancelling state shows first. For
        // a task that has already completed, Update ignores it. The returned Run finishes only
        // after RunAsync's finally has marked the task completed.
        Update(entry, info => info with { IsCancellationRequested = true });
        entry.Cancellation.Cancel();
        return entry.Run;
    }

    /// <inheritdoc />
    public void ClearCompleted()
    {
        int removed;
        lock (_gate)
            removed = _entries.RemoveAll(entry => entry.Info.IsCompleted);
        if (removed > 0)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task RunAsync(Entry entry, Func<IProgress<double>, CancellationToken, Task> work)
    {
        try
        {
            // The work delegate is called inside the try, so even a synchronous throw is caught
            // and the task still ends completed.
            await work(new ProgressReporter(this, entry), entry.Cancellation.Token);
        }
        catch (Exception)
        {
            // A failed or cancelled task simply ends completed.
        }
        finally
        {
            Update(entry, info => info with { IsCompleted = true });
        }
    }

    private void Update(Entry entry, Func<BackgroundTaskInfo, BackgroundTaskInfo> change)
    {
        lock (_gate)
        {
            // A completed task's snapshot is final.
            if (entry.Info.IsCompleted)
                return;
            var info = change(entry.Info);
            // Record value equality makes a repeated value a no-op: reporting 0.5 twice raises
            // Changed once.
            if (info == entry.Info)
                return;
            entry.Info = info;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Entry
    {
        public required BackgroundTaskInfo Info { get; set; }

        public CancellationTokenSource Cancellation { get; } = new();

        public Task Run { get; set; } = Task.CompletedTask;
    }

    /// <summary>
    /// Reports may come from any thread. Each goes through Update, so progress reported after
    /// completion is dropped.
    /// </summary>
    private sealed class ProgressReporter(BackgroundTaskManager manager, Entry entry) : IProgress<double>
    {
        public void Report(double value)
            => manager.Update(entry, info => info with { Progress = value });
    }
}
