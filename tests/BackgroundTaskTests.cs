/*
 * One test per job, through the real classes joined by AddAvaloniaBackgroundTasks.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Ixvidor.BackgroundTasks;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixvidor.Avalonia.BackgroundTasks.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own provider, manager and
/// _release gate.
/// </summary>
public sealed class BackgroundTaskTests : IDisposable
{
    private readonly ServiceProvider _provider = new ServiceCollection().AddAvaloniaBackgroundTasks().BuildServiceProvider();
    /// <summary>
    /// Holds open any work that awaits it until the test or Dispose releases it.
    /// </summary>
    private readonly TaskCompletionSource _release = new();

    private IBackgroundTaskManager Manager => _provider.GetRequiredService<IBackgroundTaskManager>();

    public void Dispose()
    {
        // TrySetResult lets held work finish before the provider goes away, and it tolerates a
        // test that has already released the gate.
        _release.TrySetResult();
        _provider.Dispose();
    }

    [AvaloniaFact]
    public void Registration_GivesScopedListOverManager_AndKeepsExistingList()
    {
        using var scope = _provider.CreateScope();
        var list = scope.ServiceProvider.GetRequiredService<BackgroundTaskList>();
        Assert.Same(list, scope.ServiceProvider.GetRequiredService<BackgroundTaskList>());
        Assert.IsType<BackgroundTaskManager>(Manager);
        Assert.Throws<ArgumentNullException>(() => BackgroundTaskExtensions.AddAvaloniaBackgroundTasks(null!));

        // A list registered beforehand keeps its transient lifetime, and no second registration is
        // added, as Assert.Single checks.
        var services = new ServiceCollection().AddTransient<BackgroundTaskList>().AddAvaloniaBackgroundTasks();
        Assert.Equal(ServiceLifetime.Transient, Assert.Single(services, d => d.ServiceType == typeof(BackgroundTaskList)).Lifetime);
    }

    [AvaloniaFact]
    public async Task Manager_ShowsProgress_AndCompletesWorkThatEndsOrThrows()
    {
        var changes = 0;
        // Changed fires on thread-pool threads, hence the interlocked count.
        Manager.Changed += (_, _) => Interlocked.Increment(ref changes);
        var reported = new TaskCompletionSource();
        Manager.Start("copy", async (progress, _) =>
        {
            progress.Report(0.5);
            reported.SetResult();
            await _release.Task;
        });
        // This delegate throws synchronously, yet the manager still records a start and an end for
        // it.
        Manager.Start("fail", (_, _) => throw new InvalidOperationException());
        await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Index 0 is "copy" because snapshots keep start order.
        Assert.Equal(0.5, Manager.GetSnapshot()[0].Progress);
        Assert.False(Manager.GetSnapshot()[0].IsCompleted);

        _release.SetResult();
        // Start, progress and end of "copy"; start and end of "fail".
        await WaitUntil(() => changes == 5);
        Assert.All(Manager.GetSnapshot(), info => Assert.True(info.IsCompleted));
    }

    [AvaloniaFact]
    public async Task List_MirrorsSnapshotInOrder_UntilDisposed()
    {
        var list = CreateList();
        Manager.Start("a", (_, _) => _release.Task);
        Manager.Start("b", (_, _) => _release.Task);
        // List updates reach Items through the UI dispatcher, which WaitUntil pumps.
        await WaitUntil(() => list.Items.Select(item => item.Info.Name).SequenceEqual(["a", "b"]));

        list.Dispose();
        Manager.Start("c", (_, _) => _release.Task);
        // Flushes any queued UI work so that a late update would show. The disposed list stays at
        // two items.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, list.Items.Count);
    }

    [AvaloniaFact]
    public async Task Item_NotifiesInfo_AndCancelCommandCancelsWork_FlippingCanExecuteOnce()
    {
        var list = CreateList();
        IProgress<double>? reporter = null;
        Manager.Start("a", (progress, token) =>
        {
            reporter = progress;
            // This delay ends only when its token is cancelled, which then lets the task complete.
            return Task.Delay(Timeout.Infinite, token);
        });
        await WaitUntil(() => list.Items.Count == 1 && reporter is not null);
        var item = list.Items[0];
        var (infoChanges, canExecuteChanges) = (0, 0);
        item.PropertyChanged += (_, args) => infoChanges += args.PropertyName == nameof(item.Info) ? 1 : 0;
        item.CancelCommand.CanExecuteChanged += (_, _) => canExecuteChanges++;

        reporter!.Report(0.3);
        Dispatcher.UIThread.RunJobs();
        // A progress report replaces Info once and leaves the command's executability unchanged.
        Assert.Equal((1, 0), (infoChanges, canExecuteChanges));

        // The work only ends when its token is cancelled.
        item.CancelCommand.Execute(null);
        await WaitUntil(() => item.Info.IsCompleted);
        Assert.True(item.Info.IsCancellationRequested);
        // Requesting cancellation and then completing together produce a single CanExecuteChanged.
        Assert.Equal(1, canExecuteChanges);
    }

    [AvaloniaFact]
    public async Task ClearCompletedCommand_RemovesCompleted_KeepsRunning()
    {
        var list = CreateList();
        Manager.Start("done", (_, _) => Task.CompletedTask);
        Manager.Start("running", (_, _) => _release.Task);
        // "done" completes at once, so this wait reaches the point where one item is completed and
        // one is still running.
        await WaitUntil(() => list.Items.Count == 2 && list.Items[0].Info.IsCompleted);

        list.ClearCompletedCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("running", Assert.Single(list.Items).Info.Name);
    }

    /// <summary>
    /// Each call opens a new scope and so gets a fresh list over the shared manager.
    /// </summary>
    private BackgroundTaskList CreateList() => _provider.CreateScope().ServiceProvider.GetRequiredService<BackgroundTaskList>();

    /// <summary>
    /// Polls every 10 ms, runs queued UI jobs before each check, and fails the test after 10
    /// seconds.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition())
                return;
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for background work.");
            await Task.Delay(10);
        }
    }
}
