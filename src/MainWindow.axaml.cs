/*
 * Drives the main window of a replay clip recorder. It arms and stops a Replay buffer, saves clips
 * from a button, from F9 or from a global hotkey, lists the saved .mp4 files, and shows account
 * and update state. The constructor wires up a one-second timer, the hotkey and the window events,
 * then starts Boot. Boot refreshes the account, checks for updates, and then keeps polling every
 * 30 seconds. An available update outranks everything else: ForceUpdate stops recording, raises a
 * blocking gate and retries the install, and closing the window turns into an update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace MacClipper.Win;

public partial class MainWindow : Window
{
    /// <summary>
    /// Owns capture and clip saving; every button, the hotkey and the timer read its Armed and
    /// Status values to keep the UI in step.
    /// </summary>
    readonly Replay _replay = new();
    readonly Updater _updater = new();
    readonly AccountClient _account = new();
    /// <summary>
    /// Fires Tick once a second on the UI thread, which refreshes the status text and the
    /// latest-clip label.
    /// </summary>
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set only while SaveClip runs, so a second press from F9, the button or the hotkey during a
    /// save is ignored.
    /// </summary>
    bool _saving;
    /// <summary>
    /// Set when ForceUpdate starts; it blocks hotkey saves and makes the watch loop skip its checks
    /// while an install is under way.
    /// </summary>
    bool _updating;

    public MainWindow()
    {
        InitializeComponent();

        VersionLabel.Text = "Version " + Updater.Current;
        // Loads the stored frame rate into the replay before anything is armed, and mirrors it on
        // the FPS buttons.
        _replay.Fps = WinSettings.Fps;
        MarkFps();
        PaintAccount();

        _clock.Tick += (_, _) => Tick();
        _clock.Start();
        RefreshLibrary();

        Opened += OnOpened;
        // On close, the capture is released and the handler is removed from the static hotkey
        // event, so it no longer calls into this window.
        Closed += (_, _) =>
        {
            _replay.Dispose();
            ClipHotkey.Pressed -= OnHotkey;
        };
        ClipHotkey.Pressed += OnHotkey;
        ClipHotkey.Install();
        Closing += OnClosing;

        // Fire-and-forget, because a constructor cannot await; Boot's account and update calls run
        // after the window is built.
        _ = Boot();
    }

    /// <summary>
    /// If an update is pending, closing is cancelled and becomes a forced install; with no update,
    /// the window closes normally.
    /// </summary>
    void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!_updater.Available) return;
        e.Cancel = true;             // do not close on an update
        _ = ForceUpdate();           // just install it instead
    }

    async Task Boot()
    {
        // The constructor's earlier PaintAccount showed the state the client had when the window
        // was built; this refresh comes first so the second paint shows fresh state.
        await _account.Refresh();
        // Marshalled to the UI thread, since PaintAccount sets controls and the awaits above may
        // resume off it.
        await Dispatcher.UIThread.InvokeAsync(PaintAccount);
        await CheckUpdates();
        // Not awaited, so Boot completes while the polling loop keeps running.
        _ = WatchForUpdates();       // keep checking while the app runs
    }

    // A running app only updates at launch otherwise. Poll for the lifetime of
    // the window and pull a new build the moment one appears.
    async Task WatchForUpdates()
    {
        // The loop has no exit. A check is skipped while an install is running, and if ForceUpdate
        // ends without installing, the next tick checks again.
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(30));
            if (_updating) continue;
            await CheckUpdates();
        }
    }

    void OnOpened(object? sender, EventArgs e)
    {
        // Capture starts with Arm, not on open. Opening only hides this
        // window from its own clips and flags the permission as seen.
        Activate();
        // Passes the native handle so capture can leave this window out; IntPtr.Zero is passed
        // when no platform handle is available.
        _replay.ExcludeWindow(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero);
        if (!WinSettings.PermissionsDone) WinSettings.MarkPermissionsDone();
    }

    // The clip key is a global hotkey: like shadowplay and Outplayed, you don’t
    // need the window focused to save what just happened.
    void OnHotkey()
    {
        // Ignored while updating or when not armed; the save is posted to the UI thread because
        // SaveClip sets controls.
        if (_updating || !_replay.Armed) return;
        Dispatcher.UIThread.Post(() => SaveClip(null, new RoutedEventArgs()));
    }

    // ---- updates: forced ------------------------------------------------
    // No prompt, no "later". If the server's build is newer than this copy,
    // install it.

    async Task CheckUpdates()
    {
        await _updater.Refresh();
        if (!_updater.Available) return;
        await ForceUpdate();
    }

    /// <summary>
    /// Guarded by _updating, so the close handler and CheckUpdates cannot run two installs at once.
    /// </summary>
    async Task ForceUpdate()
    {
        if (_updating) return;
        _updating = true;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The same reset as the Stop branch of ToggleArm, done here so recording cannot go on
            // behind the gate.
            if (_replay.Armed) { _replay.Stop(); ArmBtn.Content = "Arm"; ArmBtn.Classes.Set("gold", true); SaveBtn.IsVisible = false; StateLabel.Text = "Idle"; RecDot.Fill = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)); }
            UpdateBtn.IsVisible = false;
            UpdateGate.IsVisible = true;
            UpdateGateTitle.Text = "Update required";
            // Falls back to the running version when no latest version string is known.
            UpdateGateBody.Text = "Version " + (_updater.Latest ?? Updater.Current) + " has to install before Mac Clipper can run. Downloading it now.";
        });

        // Retries every 8 seconds until an install returns without throwing or a refresh reports
        // no update. A successful install returns at once and leaves the gate up and _updating
        // set.
        while (_updater.Available)
        {
            try { await _updater.Install(); return; }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() => UpdateGateBody.Text =
                    "Couldn’t finish the update. Trying again. " + ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(8));
                await _updater.Refresh();
            }
        }

        // Nothing left to install: let the gate down instead of leaving the
        // app pinned.
        _updating = false;
        await Dispatcher.UIThread.InvokeAsync(() => UpdateGate.IsVisible = false);
    }

    void NavHome(object? sender, RoutedEventArgs e) => Show("home");
    void NavLibrary(object? sender, RoutedEventArgs e) => Show("library");
    void NavSettings(object? sender, RoutedEventArgs e) => Show("settings");
    /// <summary>
    /// The account controls live on the settings page, so the account entry opens that tab.
    /// </summary>
    void OpenAccount(object? sender, RoutedEventArgs e) => Show("settings");

    /// <summary>
    /// Each page and nav button is toggled by comparing it with the tab string, so an unknown
    /// string hides all three pages. Choosing the library tab reloads the list.
    /// </summary>
    void Show(string tab)
    {
        HomePage.IsVisible = tab == "home";
        LibraryPage.IsVisible = tab == "library";
        SettingsPage.IsVisible = tab == "settings";
        HomeBtn.Classes.Set("on", tab == "home");
        LibraryBtn.Classes.Set("on", tab == "library");
        SettingsBtn.Classes.Set("on", tab == "settings");
        if (tab == "library") RefreshLibrary();
    }

    void ToggleArm(object? sender, RoutedEventArgs e)
    {
        if (_replay.Armed)
        {
            _replay.Stop();
            ArmBtn.Content = "Arm";
            ArmBtn.Classes.Set("gold", true);
            SaveBtn.IsVisible = false;
            StateLabel.Text = "Idle";
            RecDot.Fill = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        }
        else
        {
            // Clips only get saved from here on. The last N seconds of a
            // buffer that wasn’t running before you pressed Arm don’t exist.
            _replay.Arm();
            ArmBtn.Content = "Stop";
            SaveBtn.IsVisible = true;
            StateLabel.Text = "Recording";
            RecDot.Fill = Brushes.Red;
        }
        StatusLabel.Text = _replay.Status;
    }

    void SetLength(object? sender, RoutedEventArgs e)
    {
        // Any sender other than L15, L60 or L120 falls through to 30, so L30 needs no test of its
        // own.
        int seconds = sender == L15 ? 15 : sender == L60 ? 60 : sender == L120 ? 120 : 30;
        _replay.LengthSeconds = seconds;
        // Clears every length button and then sets the sender, so exactly one is highlighted; the
        // cast expects the sender to be a Button.
        foreach (var b in new[] { L15, L30, L60, L120 }) b.Classes.Set("on", false);
        ((Button)sender!).Classes.Set("on", true);
        SaveBtn.Content = $"Save last {seconds}s  ·  F9";
    }

    void SetFps(object? sender, RoutedEventArgs e)
    {
        // Likewise, any sender other than F30 or F120 means 60.
        int fps = sender == F30 ? 30 : sender == F120 ? 120 : 60;
        // Saved first so that MarkFps, which reads WinSettings.Fps, highlights the new choice; the
        // value is also handed to the replay.
        WinSettings.SetFps(fps);
        _replay.ApplyFps(fps);
        MarkFps();
        // The status text is refreshed only when armed, matching Tick.
        if (_replay.Armed) StatusLabel.Text = _replay.Status;
    }
    void MarkFps()
    {
        F30.Classes.Set("on", WinSettings.Fps == 30);
        F60.Classes.Set("on", WinSettings.Fps == 60);
        F120.Classes.Set("on", WinSettings.Fps == 120);
    }

    /// <summary>
    /// async void because it is a click handler that is also called from F9 and from the hotkey.
    /// </summary>
    async void SaveClip(object? sender, RoutedEventArgs e)
    {
        // Both the window's flag and the replay's own Saving flag must be clear, so a save already
        // in progress is never started twice.
        if (!_replay.Armed || _saving || _replay.Saving) return;
        _saving = true;
        StatusLabel.Text = "Saving clip…";
        ClipSound.PlayClip();
        try
        {
            var path = await _replay.SaveClipAsync();
            StatusLabel.Text = _replay.Status;
            RefreshLibrary();
            // A null path counts as a failed save: the error sound plays and the library is not
            // shown.
            if (path != null) { LatestLabel.Text = "Latest · " + Path.GetFileName(path); Show("library"); }
            else ClipSound.PlayError();
        }
        catch (Exception ex) { ClipSound.PlayError(); StatusLabel.Text = ex.Message; }
        finally { _saving = false; }
    }

    void Tick()
    {
        // The status is left alone during a save so that "Saving clip…" stays visible until
        // SaveClip replaces it.
        if (_replay.Armed && !_saving) StatusLabel.Text = _replay.Status;
        // The file list is rebuilt every second only while the library is showing; otherwise only
        // the latest label is updated.
        if (LibraryPage.IsVisible) RefreshLibrary();
        else UpdateLatest();
    }

    void UpdateLatest()
    {
        var files = ClipFiles();
        if (files.Length > 0)
            LatestLabel.Text = "Latest · " + Path.GetFileName(files[0]);
    }

    /// <summary>
    /// Sorted newest first by last write time, so index 0 is the latest clip; a missing folder
    /// gives an empty array instead of throwing.
    /// </summary>
    static string[] ClipFiles() =>
        Directory.Exists(Replay.ClipsFolder)
            ? Directory.GetFiles(Replay.ClipsFolder, "*.mp4")
                .OrderByDescending(File.GetLastWriteTime).ToArray()
            : Array.Empty<string>();

    void RefreshLibrary()
    {
        var files = ClipFiles();
        UpdateLatest();
        // Free accounts see the count against 15, so 4 files show "4 of 15 free clips", while Pro
        // shows "4 clips".
        LibrarySub.Text = files.Length == 0 ? "No clips yet"
            : _account.IsPro ? $"{files.Length} clips" : $"{files.Length} of 15 free clips";
        // Rows are rebuilt from scratch on each call, so every Open and Delete handler refers to a
        // file found in this scan.
        ClipRows.Children.Clear();
        if (files.Length == 0)
        {
            ClipRows.Children.Add(new TextBlock
            {
                Text = "Arm recording, then press F9. Share from Settings after you sign in.",
                Foreground = new SolidColorBrush(Color.FromArgb(115, 255, 255, 255)),
                Margin = new Avalonia.Thickness(0, 20, 0, 0),
            });
            return;
        }
        foreach (var f in files) ClipRows.Children.Add(ClipRow(f));
    }

    /// <summary>
    /// Each row captures its own path for its Open and Delete handlers.
    /// </summary>
    Control ClipRow(string path)
    {
        string name = Path.GetFileName(path);
        string meta = PrettySize(path);
        var open = new Button { Content = "Open" };
        open.Classes.Add("link");
        open.Click += (_, _) => OpenPath(path);
        var delete = new Button { Content = "Delete" };
        delete.Classes.Add("danger");
        delete.Click += (_, _) => DeleteClip(path);
        // Actions stay in their own slot on the right.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        actions.Children.Add(open);
        actions.Children.Add(delete);
        DockPanel.SetDock(actions, Dock.Right);

        // The actions are added first and docked right, so the last child, the name and size
        // stack, fills the rest of the row.
        var row = new DockPanel();
        row.Children.Add(actions);
        row.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = "🎞  " + name, Foreground = Brushes.White },
                new TextBlock { Text = meta, FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)) },
            },
        });
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(11, 255, 255, 255)),
            CornerRadius = new CornerRadius(10),
            Padding = new Avalonia.Thickness(12),
            Child = row,
        };
    }

    /// <summary>
    /// Sizes under 1024 KB show whole KB, and larger ones show MB to one decimal: 3,670,016 bytes
    /// is 3584 KB, shown as "3.5 MB". Any error reading the file, such as deletion since the scan,
    /// gives an empty string.
    /// </summary>
    static string PrettySize(string path)
    {
        try
        {
            double kb = new FileInfo(path).Length / 1024.0;
            return kb < 1024 ? $"{kb:0} KB" : $"{kb / 1024.0:0.0} MB";
        }
        catch { return ""; }
    }

    void OpenPath(string path)
    {
        // Shell execute opens the clip in its default app; nothing happens if the file is gone
        // since the list was built.
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    void OpenFolder(object? sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo { FileName = Replay.ClipsFolder, UseShellExecute = true });

    void DeleteClip(string path)
    {
        // On failure the error is shown and the list is left as it was.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { StatusLabel.Text = ex.Message; return; }
        RefreshLibrary();
        StatusLabel.Text = "Deleted " + Path.GetFileName(path);
    }

    // ---- account ---------------------------------------------------------

    void PaintAccount()
    {
        // A signed-in account with a blank name shows "Clipper".
        AccountName.Text = _account.SignedIn
            ? (string.IsNullOrWhiteSpace(_account.Name) ? "Clipper" : _account.Name)
            : "Not signed in";
        PlanLabel.Text = _account.IsPro ? "Pro" : "Free · 15 clips";
        PlanDot.Fill = _account.IsPro
            ? new SolidColorBrush(Color.FromRgb(245, 197, 66))
            : new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));

        // The settings page copies the sidebar name so the two always match.
        SettingsName.Text = AccountName.Text;
        SettingsPlan.Text = _account.IsPro ? "Pro · no watermark" : "Free · 15 clips · small watermark · first month of Pro is free";
        IdLabel.Text = _account.ClipperCode;
        // The copy button shows only when there is a code to copy.
        CopyIdBtn.IsVisible = !string.IsNullOrWhiteSpace(_account.ClipperCode);
        SignBtn.Content = _account.SignedIn ? "Account page" : "Sign in";
        SignOutBtn.IsVisible = _account.SignedIn;
        SignMessage.Text = _account.SignedIn
            ? "Your Clipper ID is for tickets and Discord. Copy it from here or clips.example/account."
            : "Sign in with Google to get your CLIP- ID. Discord is optional.";
    }

    async void SignIn(object? sender, RoutedEventArgs e)
    {
        // Once signed in, the same button opens the account page in the browser instead.
        if (_account.SignedIn)
        {
            Process.Start(new ProcessStartInfo { FileName = "https://clips.example/account", UseShellExecute = true });
            return;
        }
        // The button stays disabled while sign-in is pending so it cannot start twice; finally
        // re-enables it on success or failure.
        SignBtn.IsEnabled = false;
        SignMessage.Text = "Finish signing in with Google in your browser.";
        // The message returned by BeginSignIn replaces the prompt, with null becoming empty, and
        // the account is then repainted.
        try { SignMessage.Text = await _account.BeginSignIn() ?? ""; PaintAccount(); }
        catch (Exception ex) { SignMessage.Text = ex.Message; }
        finally { SignBtn.IsEnabled = true; }
    }

    void SignOut(object? sender, RoutedEventArgs e) { _account.SignOut(); PaintAccount(); }

    async void CopyId(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_account.ClipperCode)) return;
        // The pattern match skips the copy when there is no top level or no clipboard.
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } cb) { await cb.SetTextAsync(_account.ClipperCode); SignMessage.Text = "Clipper ID copied."; }
    }

    async void OpenUpdate(object? sender, RoutedEventArgs e)
    {
        // A modal window centred over this one, with the same background.
        var popup = new Window
        {
            Title = "Update available",
            Width = 420,
            Height = 220,
            Background = Background,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = BuildUpdatePanel(),
        };
        await popup.ShowDialog(this);
    }

    Control BuildUpdatePanel()
    {
        var notes = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(_updater.Notes) ? "Bug fixes and improvements." : _updater.Notes,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 8, 0, 16),
        };
        var update = new Button();
        update.Classes.Add("gold");
        update.Content = "Update";
        // Installs directly. On failure the error replaces the notes, and the button is re-enabled
        // for another try.
        update.Click += async (_, _) =>
        {
            update.Content = "Updating…";
            update.IsEnabled = false;
            try { await _updater.Install(); }
            catch (Exception ex)
            {
                notes.Text = ex.Message;
                update.IsEnabled = true;
                update.Content = "Update";
            }
        };
        return new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Update available", FontSize = 20, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
                new TextBlock { Text = "Version " + (_updater.Latest ?? Updater.Current), Foreground = Brushes.Gray },
                notes,
                update,
            },
        };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // F9 saves only while this window has focus. Handled is set only when a save was
        // attempted, and the base handler still runs either way.
        if (e.Key == Key.F9 && _replay.Armed)
        {
            SaveClip(null, new RoutedEventArgs());
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
}
