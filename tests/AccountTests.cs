using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Xunit;

namespace MacClipper.Win.Tests;

/// <summary>Sign-in pages open through the shell; tests/run sets BROWSER=curl so xdg-open fetches them.</summary>
public class AccountTests
{
    static readonly string TokenFile = Path.Combine(WinSettings.Folder, "token");

    [AvaloniaFact]
    public async Task Sign_in_shows_the_account_copies_the_ID_shows_Pro_and_signs_out()
    {
        // An earlier test may have switched the server, and Server is read on every request, so
        // this takes effect at once.
        Setup.UseServer(Setup.Server);
        var w = new MainWindow();
        w.Show();
        w.Click("SignBtn");
        Assert.Equal("Finish signing in with Google in your browser.", w.Find<TextBlock>("SignMessage").Text);
        // Waits for the browser fetch and the app's polling to complete, up to the default 20
        // seconds of Until.
        await Setup.Until(() => w.Find<TextBlock>("AccountName").Text == "Clipper");
        var id = w.Find<TextBlock>("IdLabel").Text!;
        Assert.Matches("^CLIP-[A-Z0-9]{6}$", id);
        Assert.Equal("Free · 15 clips", w.Find<TextBlock>("PlanLabel").Text);
        Assert.Equal("Account page", w.Find<Button>("SignBtn").Content);

        w.Click("CopyIdBtn");
        await Setup.Until(() => w.Clipboard!.TryGetTextAsync().Result == id);

        // Uses the server's test-only route to make this account Pro, authenticating with the
        // token the app just saved.
        using var pro = new HttpRequestMessage(HttpMethod.Post, Setup.Server + "/test/pro");
        pro.Headers.Authorization = new("Bearer", File.ReadAllText(TokenFile));
        (await new HttpClient().SendAsync(pro)).EnsureSuccessStatusCode();
        // A second window is opened to pick up the Pro plan.
        var proWindow = new MainWindow();
        await Setup.Until(() => proWindow.Find<TextBlock>("PlanLabel").Text == "Pro");
        proWindow.Click("LibraryBtn");
        // On Pro, the library subtitle no longer carries the "of 15" free-clip count.
        Assert.DoesNotContain("of 15", proWindow.Find<TextBlock>("LibrarySub").Text);

        w.Click("SignOutBtn");
        Assert.Equal("Not signed in", w.Find<TextBlock>("AccountName").Text);
        Assert.False(File.Exists(TokenFile));
    }

    [Fact]
    public async Task A_token_the_server_refuses_is_forgotten()
    {
        Setup.UseServer(Setup.Server);
        Directory.CreateDirectory(WinSettings.Folder);
        // The server does not know this token, so /api/me answers 401 and Refresh signs out.
        File.WriteAllText(TokenFile, "unknown");
        var account = new AccountClient();
        await account.Refresh();
        Assert.False(account.SignedIn);
        Assert.False(File.Exists(TokenFile));
    }

    [Fact]
    public async Task With_the_server_down_the_token_stays_and_sign_in_throws()
    {
        // Nothing listens on port 9, so every request fails to connect.
        Setup.UseServer(Setup.DownServer);
        try
        {
            Directory.CreateDirectory(WinSettings.Folder);
            File.WriteAllText(TokenFile, "kept");
            var account = new AccountClient();
            await account.Refresh();
            // A new client starts signed out, and a network failure in Refresh changes nothing.
            Assert.False(account.SignedIn);
            Assert.True(File.Exists(TokenFile));
            // BeginSignIn has no catch, so the failed POST surfaces as HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(account.BeginSignIn);
        }
        finally
        {
            File.Delete(TokenFile);
            Setup.UseServer(Setup.Server);
        }
    }
}
