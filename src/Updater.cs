using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace MacClipper.Win;

/// <summary>The Windows build the server offers, and its installer.</summary>
public sealed class Updater
{
    public static string Current { get; } = typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    string? _url;

    public string? Latest { get; private set; }
    public string? Notes { get; private set; }

    public bool Available =>
        Version.TryParse(Latest, out var latest) && latest > Version.Parse(Current);

    record Build(string? Version, string? Notes, string? Url);

    /// <summary>Never throws: an unreachable server or a bad answer leaves the last answer as it was.</summary>
    public async Task Refresh()
    {
        try
        {
            var build = await AccountClient.Http.GetFromJsonAsync<Build>(AccountClient.Server + "/api/windows/latest");
            if (build?.Url == null || !Version.TryParse(build.Version, out _)) return;
            (Latest, Notes, _url) = (build.Version, build.Notes, build.Url);
        }
        catch (Exception) { }
    }

    /// <summary>Downloads the installer and starts it; the installer then replaces this app.</summary>
    public async Task Install()
    {
        var setup = Path.Combine(Path.GetTempPath(), $"MacClipperSetup-{Latest}.exe");
        await File.WriteAllBytesAsync(setup, await AccountClient.Http.GetByteArrayAsync(_url));
        Process.Start(new ProcessStartInfo { FileName = setup, UseShellExecute = true });
    }
}
