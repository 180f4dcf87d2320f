/*
 * Example app: one window that starts, cancels and clears background tasks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Themes.Fluent;
using Ixvidor.BackgroundTasks;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Avalonia.BackgroundTasks.Example;

/// <summary>
/// Starts the example application.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
        => AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}

/// <summary>
/// Example application joining the library as a user would.
/// </summary>
internal sealed class App : Application
{
    /// <summary>
    /// Completion is checked before cancellation, so a cancelled task that has stopped reads
    /// "completed", while one still winding down reads "cancelling". A null value gives an empty
    /// string.
    /// </summary>
    private static readonly FuncValueConverter<BackgroundTaskInfo, string> State = new(info =>
        info is null ? "" : info.IsCompleted ? "completed" : info.IsCancellationRequested ? "cancelling" : "running");

    /// <inheritdoc />
    public override void Initialize() => Styles.Add(new FluentTheme());

    /// <inheritdoc />
    public override void OnFrameworkInitializationCompleted()
    {
        // The list comes from a scope, and within one scope it resolves to a single instance, as
        // the tests check.
        var provider = new ServiceCollection().AddAvaloniaBackgroundTasks().BuildServiceProvider();
        var scope = provider.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<IBackgroundTaskManager>();
        var list = scope.ServiceProvider.GetRequiredService<BackgroundTaskList>();

        // The click handler captures this counter, and the pre-increment names the first task
        // "Task 1".
        var count = 0;
        var start = new Button { Content = "Start task" };
        start.Click += (_, _) => manager.Start($"Task {++count}", WorkAsync);
        // StartWithClassicDesktopLifetime in Main sets up this lifetime, so the cast holds for
        // this app.
        var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
        // The scope is disposed before the provider that created it.
        desktop.Exit += (_, _) =>
        {
            scope.Dispose();
            provider.Dispose();
        };
        desktop.MainWindow = new Window
        {
            Title = "Background tasks",
            Width = 520,
            Height = 360,
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Spacing = 8,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { start, new Button { Content = "Clear completed", Command = list.ClearCompletedCommand } },
                    },
                    new ItemsControl { ItemsSource = list.Items, ItemTemplate = new FuncDataTemplate<BackgroundTaskItem>((_, _) => Row()) },
                },
            },
        };
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The third text binds to Info as a whole, so the State converter reruns whenever the item
    /// replaces its Info snapshot. Maximum 1 matches progress reported as fractions from 0 to 1.
    /// </summary>
    private static Control Row() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children =
        {
            new TextBlock { Width = 70, [!TextBlock.TextProperty] = new ReflectionBinding("Info.Name") },
            new ProgressBar { Width = 160, Maximum = 1, [!RangeBase.ValueProperty] = new ReflectionBinding("Info.Progress") },
            new TextBlock { Width = 80, [!TextBlock.TextProperty] = new ReflectionBinding("Info") { Converter = State } },
            new Button { Content = "Cancel", [!Button.CommandProperty] = new ReflectionBinding("CancelCommand") },
        },
    };

    /// <summary>
    /// Reports progress in twenty steps over five seconds.
    /// </summary>
    private static async Task WorkAsync(IProgress<double> progress, CancellationToken token)
    {
        // Twenty delays of 250 ms make five seconds. Step 20 reports 20 / 20.0 = 1.0, which fills
        // the bar.
        for (var step = 1; step <= 20; step++)
        {
            // Cancelling the token makes the delay throw, which ends the loop with no further
            // reports. The manager catches that exception and marks the task completed.
            await Task.Delay(250, token);
            progress.Report(step / 20.0);
        }
    }
}
