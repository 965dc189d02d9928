/*
 * Drives MainWindow on the headless platform through the start page and version, page switching,
 * the length and fps chips, settings persistence, and a real save from an armed capture followed
 * by a delete.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;

namespace MacClipper.Win.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void Opens_on_Home_with_the_version_and_marks_the_permission_seen()
    {
        var w = new MainWindow();
        w.Show();
        Assert.True(w.Find<Control>("HomePage").IsVisible);
        Assert.Equal("Version 1.0.0", w.Find<TextBlock>("VersionLabel").Text);
        // Opening the window records in the settings file that permissions were handled.
        Assert.True(WinSettings.PermissionsDone);
        w.Close();
    }

    [AvaloniaFact]
    public void Nav_buttons_and_the_account_chip_switch_pages()
    {
        var w = new MainWindow();
        string[] pages = ["HomePage", "LibraryPage", "SettingsPage"];
        foreach (var (button, page) in new[] { ("LibraryBtn", "LibraryPage"), ("HomeBtn", "HomePage"), ("AccountChip", "SettingsPage"), ("SettingsBtn", "SettingsPage") })
        {
            w.Click(button);
            // After each click exactly one of the three pages is visible. AccountChip leads to
            // SettingsPage, as SettingsBtn does.
            Assert.Equal([page], pages.Where(p => w.Find<Control>(p).IsVisible));
        }
    }

    [AvaloniaFact]
    public void A_length_chip_names_its_length_on_the_save_button()
    {
        var w = new MainWindow();
        w.Click("L15");
        Assert.Equal("Save last 15s  ·  F9", w.Find<Button>("SaveBtn").Content);
        Assert.Contains("on", w.Find<Button>("L15").Classes);
        Assert.DoesNotContain("on", w.Find<Button>("L30").Classes);
    }

    [AvaloniaFact]
    public void The_fps_choice_is_marked_in_a_new_window_and_an_unreadable_file_means_60()
    {
        // The fps choice is written to settings.json, and the next window reads it back from
        // there.
        new MainWindow().Click("F30");
        var again = new MainWindow();
        Assert.Contains("on", again.Find<Button>("F30").Classes);
        Assert.DoesNotContain("on", again.Find<Button>("F60").Classes);

        // Broken JSON makes WinSettings fall back to its defaults, which means 60 FPS.
        File.WriteAllText(Path.Combine(WinSettings.Folder, "settings.json"), "{ not json");
        Assert.Contains("on", new MainWindow().Find<Button>("F60").Classes);
    }

    [AvaloniaFact]
    public async Task Armed_save_opens_the_Library_on_the_clip_and_Delete_removes_it()
    {
        var w = new MainWindow();
        w.Show();
        w.Click("ArmBtn");
        Assert.Equal("Recording", w.Find<TextBlock>("StateLabel").Text);
        // Gives the capture time to finish at least one segment besides the one still being
        // written.
        await Task.Delay(3500);
        w.Click("SaveBtn");
        await Setup.Until(() => w.Find<Control>("LibraryPage").IsVisible);

        var clips = Directory.GetFiles(Replay.ClipsFolder, "*.mp4");
        // The count includes every clip in the shared clips folder, earlier runs included.
        Assert.Equal($"{clips.Length} of 15 free clips", w.Find<TextBlock>("LibrarySub").Text);
        var newest = clips.OrderByDescending(File.GetLastWriteTime).First();
        Assert.EndsWith(Path.GetFileName(newest), w.Find<TextBlock>("LatestLabel").Text);

        var rows = w.Find<StackPanel>("ClipRows");
        // The first Delete button must belong to the newest clip for the checks below to pass.
        rows.GetLogicalDescendants().OfType<Button>().First(b => "Delete".Equals(b.Content)).RaiseEvent(new(Button.ClickEvent));
        Assert.False(File.Exists(newest));
        Assert.Equal("Deleted " + Path.GetFileName(newest), w.Find<TextBlock>("StatusLabel").Text);
        w.Close();
    }
}
