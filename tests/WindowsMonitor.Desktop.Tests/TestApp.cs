using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(WindowsMonitor.Desktop.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsMonitor.Desktop.Tests;

/// <summary>The real App on the headless platform; charts draw through Skia.</summary>
public static class TestApp
{
    /// <summary>
    /// UseHeadlessDrawing is false so charts really render through Skia; test parallelization is
    /// disabled because tests share the Application and the environment variables.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
