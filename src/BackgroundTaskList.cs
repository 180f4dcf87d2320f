/*
 * Keeps an observable read-only list of task items matching the manager's snapshot. Change events
 * from any thread set a flag under a lock and post at most one pending refresh to the UI thread.
 * Refresh clears that flag, removes items whose ids are gone, inserts new ones and moves existing
 * ones into snapshot order. Disposal unsubscribes and stops further refreshes but keeps the
 * current items.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Threading;
using Ixvidor.BackgroundTasks;

namespace Ixvidor.Avalonia.BackgroundTasks;

/// <summary>
/// UI-thread list of background-task view models with automatic manager refresh.
/// </summary>
public sealed class BackgroundTaskList : IDisposable
{
    private readonly IBackgroundTaskManager _manager;
    private readonly ObservableCollection<BackgroundTaskItem> _items = [];
    private readonly object _gate = new();
    /// <summary>
    /// True from posting a refresh until that refresh starts, so a burst of Changed events yields
    /// one UI update.
    /// </summary>
    private bool _refreshQueued;
    private bool _disposed;

    /// <summary>
    /// Initializes the list and captures the current Avalonia UI context.
    /// </summary>
    /// <param name="manager">Background-task manager to track.</param>
    public BackgroundTaskList(IBackgroundTaskManager manager)
    {
        ArgumentNullException.ThrowIfNull(manager);
        Dispatcher.UIThread.VerifyAccess();
        _manager = manager;
        Items = new ReadOnlyObservableCollection<BackgroundTaskItem>(_items);
        ClearCompletedCommand = new ClearCommand(manager);
        _manager.Changed += OnChanged;
        Refresh();
    }

    /// <summary>
    /// Gets the UI-owned observable background-task items.
    /// </summary>
    public ReadOnlyObservableCollection<BackgroundTaskItem> Items { get; }

    /// <summary>
    /// Gets the command that removes all completed tasks from the manager snapshot.
    /// </summary>
    public ICommand ClearCompletedCommand { get; }

    private void OnChanged(object? sender, EventArgs args)
    {
        lock (_gate)
        {
            if (_disposed || _refreshQueued)
                return;
            _refreshQueued = true;
        }

        // Posted outside the lock; Background priority lets higher-priority dispatcher work run
        // first.
        Dispatcher.UIThread.Post(Refresh, DispatcherPriority.Background);
    }

    private void Refresh()
    {
        lock (_gate)
        {
            // Cleared first, so a Changed event during this pass queues a further refresh instead
            // of being dropped.
            _refreshQueued = false;
            if (_disposed)
                return;

            var snapshot = _manager.GetSnapshot();
            var activeIds = snapshot.Select(info => info.Id).ToHashSet();
            // Walks backwards so RemoveAt never shifts an index not yet visited.
            for (var index = _items.Count - 1; index >= 0 && !_disposed; index--)
            {
                if (!activeIds.Contains(_items[index].Info.Id))
                    _items.RemoveAt(index);
            }

            // Built after removals, so every remaining id is in the snapshot; ToDictionary throws
            // if two items share an id.
            var existing = _items.ToDictionary(item => item.Info.Id);
            for (var target = 0; target < snapshot.Count && !_disposed; target++)
            {
                var info = snapshot[target];
                if (!existing.TryGetValue(info.Id, out var item))
                {
                    // Positions before target already match the snapshot; with items [A,B] and
                    // snapshot [C,A,B], C goes in at 0 and A and B then sit at 1 and 2.
                    _items.Insert(target, new BackgroundTaskItem(info, _manager));
                    continue;
                }

                item.Update(info);
                // With items [A,B] and snapshot [B,A], at target 0 B is moved from 1 to 0, leaving
                // A already at 1.
                if (!_disposed && !ReferenceEquals(_items[target], item))
                    _items.Move(_items.IndexOf(item), target);
            }
        }
    }

    /// <summary>
    /// Stops manager refresh notifications and retains the last list state.
    /// </summary>
    public void Dispose()
    {
        // Shares the lock with Refresh and OnChanged, so once set no refresh is queued and a
        // pending one returns at its start.
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _manager.Changed -= OnChanged;
        }
    }

    private sealed class ClearCommand(IBackgroundTaskManager manager) : ICommand
    {
        /// <summary>
        /// CanExecute never changes, so handlers are simply discarded.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => manager.ClearCompleted();
    }
}
