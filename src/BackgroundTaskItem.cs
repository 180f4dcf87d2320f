/*
 * Wraps one task snapshot for data binding. The list hands in newer snapshots through Update,
 * which raises a change notification for Info and, only when cancel availability flips, the
 * command's CanExecuteChanged. The nested command asks the manager to cancel the task by id while
 * it is neither completed nor already cancelling.
 */
using System.ComponentModel;
using System.Windows.Input;
using Ixvidor.BackgroundTasks;

namespace Ixvidor.Avalonia.BackgroundTasks;

/// <summary>
/// Observable view model for a single background task.
/// </summary>
public sealed class BackgroundTaskItem : INotifyPropertyChanged
{
    private readonly CancelTaskCommand _cancel;

    internal BackgroundTaskItem(BackgroundTaskInfo info, IBackgroundTaskManager manager)
    {
        Info = info;
        _cancel = new CancelTaskCommand(this, manager);
    }

    /// <summary>
    /// Gets the current immutable task snapshot.
    /// </summary>
    public BackgroundTaskInfo Info { get; private set; }

    /// <summary>
    /// Gets the command used to request cancellation.
    /// </summary>
    public ICommand CancelCommand => _cancel;

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Update(BackgroundTaskInfo info)
    {
        if (Info == info)
            return;

        // Availability is read before the swap so a flip can be detected: a task moving from
        // running to cancellation-requested turns CanExecute from true to false and notifies once,
        // while a progress-only change notifies nothing for the command.
        var canCancel = _cancel.CanExecute(null);
        Info = info;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Info)));

        if (canCancel != _cancel.CanExecute(null))
            _cancel.NotifyChanged();
    }

    private sealed class CancelTaskCommand(BackgroundTaskItem item, IBackgroundTaskManager manager)
        : ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
            => !item.Info.IsCompleted && !item.Info.IsCancellationRequested;

        /// <summary>
        /// Declared async void because ICommand.Execute returns void; swallowing failures keeps
        /// them inside this method, and the command state only changes when a later snapshot
        /// arrives through Update.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter))
                return;

            try
            {
                await manager.CancelAsync(item.Info.Id);
            }
            catch (Exception)
            {
                // The manager snapshot remains the source of truth.
            }
        }

        public void NotifyChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
