using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace MacClipper.Win.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task Only_a_newer_build_is_offered_and_a_down_server_keeps_the_last_answer()
    {
        var updater = new Updater();
        try
        {
            Setup.UseServer(Setup.Server);
            await updater.Refresh();
            Assert.Equal("1.0.0", updater.Latest);
            // Available requires a strictly newer version, so 1.0.0 against 1.0.0 is false.
            Assert.False(updater.Available);

            Setup.UseServer(Setup.NewerServer);
            await updater.Refresh();
            Assert.Equal("1.0.1", updater.Latest);
            Assert.True(updater.Available);

            // Refresh swallows the connection failure, so Latest and Available keep the 1.0.1
            // answer.
            Setup.UseServer(Setup.DownServer);
            await updater.Refresh();
            Assert.Equal("1.0.1", updater.Latest);
            Assert.True(updater.Available);
        }
        finally { Setup.UseServer(Setup.Server); }
    }

    [Fact]
    public async Task Install_writes_the_served_installer_to_the_temp_folder()
    {
        var updater = new Updater();
        Setup.UseServer(Setup.NewerServer);
        try
        {
            await updater.Refresh();
            await updater.Install();
            var served = await new HttpClient().GetByteArrayAsync(Setup.NewerServer + "/download/MacClipperSetup.exe");
            // Install names the file after Latest, hence the 1.0.1 name. The expected bytes are
            // fetched separately for comparison.
            Assert.Equal(served, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "MacClipperSetup-1.0.1.exe")));
        }
        finally { Setup.UseServer(Setup.Server); }
    }

    [AvaloniaFact]
    public async Task A_newer_build_gates_the_window_at_start_and_closing_is_refused()
    {
        Setup.UseServer(Setup.NewerServer);
        try
        {
            var w = new MainWindow();
            w.Show();
            await Setup.Until(() => w.Find<Control>("UpdateGate").IsVisible);
            Assert.StartsWith("Version 1.0.1 has to install", w.Find<TextBlock>("UpdateGateBody").Text);
            // While the gate is shown, closing is refused and the window stays visible.
            w.Close();
            Assert.True(w.IsVisible);
        }
        finally { Setup.UseServer(Setup.Server); }
    }
}
