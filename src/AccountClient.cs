/*
 * Keeps the signed-in account's state by talking to the account server through one shared
 * HttpClient with a 20-second timeout. BeginSignIn asks the server for a code and a sign-in page,
 * opens the page in the browser, then polls with the code until the server hands back a token. The
 * token goes into the token file in the settings folder, and Refresh sends it as a bearer token to
 * /api/me to fill Name, ClipperCode, IsPro and SignedIn. SignOut deletes that file, so the file is
 * the only record of a sign-in that outlasts the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace MacClipper.Win;

/// <summary>
/// The Mac Clipper account, from the server named by MACCLIPPER_SERVER (by default the site the
/// window names). Signing in happens in the browser; the token it yields is kept beside the settings.
/// </summary>
public sealed class AccountClient
{
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Read again on every request, so changing the environment variable redirects the next call.
    /// The trailing slash is trimmed so that appending "/api/me" never yields a double slash.
    /// </summary>
    internal static string Server =>
        Environment.GetEnvironmentVariable("MACCLIPPER_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') : "https://clips.example";

    static string TokenFile => Path.Combine(WinSettings.Folder, "token");

    public bool SignedIn { get; private set; }
    public string? Name { get; private set; }
    public bool IsPro { get; private set; }
    public string? ClipperCode { get; private set; }

    record Me(string? Name, string? ClipperCode, bool Pro);
    record SignInStart(string Code, string Url);
    record SignInDone(string Token);

    /// <summary>Never throws: a refused token signs out, an unreachable server changes nothing.</summary>
    public async Task Refresh()
    {
        // With no token file there is nothing to send, so the state is cleared without a network
        // call.
        if (!File.Exists(TokenFile)) { Clear(); return; }
        try
        {
            using var ask = new HttpRequestMessage(HttpMethod.Get, Server + "/api/me");
            ask.Headers.Authorization = new AuthenticationHeaderValue("Bearer", File.ReadAllText(TokenFile).Trim());
            using var answer = await Http.SendAsync(ask);
            // A 401 deletes the token through SignOut. Any other failure status throws from
            // EnsureSuccessStatusCode into the empty catch and leaves the current state as it was.
            if (answer.StatusCode == HttpStatusCode.Unauthorized) { SignOut(); return; }
            var me = await answer.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Me>();
            // A null body also keeps the previous state.
            if (me == null) return;
            (Name, ClipperCode, IsPro, SignedIn) = (me.Name, me.ClipperCode, me.Pro, true);
        }
        catch (Exception) { }
    }

    /// <summary>Null once signed in; a message when the browser sign-in was never finished.</summary>
    public async Task<string?> BeginSignIn()
    {
        using var begun = await Http.PostAsync(Server + "/api/signin", null);
        var start = await begun.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<SignInStart>()
            ?? throw new InvalidOperationException("The server gave no sign-in page.");
        Process.Start(new ProcessStartInfo { FileName = start.Url, UseShellExecute = true });
        // Deadline loop that waits two seconds before each poll, so there are at most about 150
        // polls before the timeout message is returned.
        for (var giveUp = DateTime.UtcNow.AddMinutes(5); DateTime.UtcNow < giveUp;)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            using var poll = await Http.GetAsync($"{Server}/api/signin/{Uri.EscapeDataString(start.Code)}");
            // 202 means the browser step is not finished yet. Any other non-success status, such
            // as 404 for an unknown code, throws out of BeginSignIn.
            if (poll.StatusCode == HttpStatusCode.Accepted) continue;
            var done = await poll.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<SignInDone>()
                ?? throw new InvalidOperationException("The server gave no token.");
            // The settings folder may not exist yet on a first sign-in.
            Directory.CreateDirectory(WinSettings.Folder);
            File.WriteAllText(TokenFile, done.Token);
            // The null return follows the token being saved. If Refresh cannot reach /api/me,
            // SignedIn can still be false afterwards.
            await Refresh();
            return null;
        }
        return "Sign-in wasn’t finished within 5 minutes. Press Sign in to try again.";
    }

    public void SignOut()
    {
        File.Delete(TokenFile);
        Clear();
    }

    void Clear() => (Name, ClipperCode, IsPro, SignedIn) = (null, null, false, false);
}
