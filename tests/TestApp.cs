/*
 * Headless Avalonia host for the tests: each [AvaloniaFact] runs on its UI thread.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Ixvidor.Avalonia.BackgroundTasks.Tests.TestApp))]

namespace Ixvidor.Avalonia.BackgroundTasks.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
