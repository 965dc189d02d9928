using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MacClipper.Win.Tests.Setup))]
// The tests share one settings folder, one clips folder and the server setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MacClipper.Win.Tests;

/// <summary>
/// The real App under Avalonia's headless platform. tests/run starts the stand-in server twice:
/// MACCLIPPER_SERVER offers the app's own version, MACCLIPPER_NEWER_SERVER a newer one.
/// </summary>
public static class Setup
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static readonly string Server = Environment.GetEnvironmentVariable("MACCLIPPER_SERVER")!;
    public static readonly string NewerServer = Environment.GetEnvironmentVariable("MACCLIPPER_NEWER_SERVER")!;
    public const string DownServer = "http://127.0.0.1:9";

    public static void UseServer(string url) => Environment.SetEnvironmentVariable("MACCLIPPER_SERVER", url);

    public static T Find<T>(this Window w, string name) where T : Control => w.FindControl<T>(name)!;

    public static void Click(this Window w, string name) => w.Find<Button>(name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end;) await Task.Delay(100);
        Assert.True(done());
    }
}
