// Stand-in for the Mac Clipper server (clips.example), state in memory. It stands in for the
// account service with Google's sign-in page, for billing (every account is on the free plan; only a
// test's own call, POST /test/pro, makes one Pro) and for the Windows build on offer with its
// installer (a small placeholder file).
// Start: dotnet run --project stubs/ClipsServer --urls http://127.0.0.1:5080 [--latest 1.0.1]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.CreateBuilder(args).Build();
var latest = app.Configuration["latest"] ?? "1.0.0";
var signIns = new ConcurrentDictionary<string, string>();   // sign-in code -> token, "" while waiting
var accounts = new ConcurrentDictionary<string, Account>(); // token -> account

string Here(HttpRequest r) => $"{r.Scheme}://{r.Host}";
Account? Caller(HttpRequest r) =>
    r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && accounts.TryGetValue(h[7..], out var a) ? a : null;

app.MapPost("/api/signin", (HttpRequest r) =>
{
    var code = RandomNumberGenerator.GetHexString(16, lowercase: true);
    signIns[code] = "";
    return Results.Json(new { code, url = $"{Here(r)}/signin?code={code}" });
});

// Stands in for Google's sign-in page: opening it signs the code in to a new account.
app.MapGet("/signin", (string code, string? name) =>
{
    if (!signIns.ContainsKey(code)) return Results.NotFound();
    var token = RandomNumberGenerator.GetHexString(32, lowercase: true);
    var account = new Account(name ?? "", "CLIP-" + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 6));
    accounts[token] = account;
    signIns[code] = token;
    return Results.Content($"<p>Signed in to Mac Clipper as {WebUtility.HtmlEncode(account.Name)} ({account.ClipperCode}). You can close this page.</p>", "text/html");
});

app.MapGet("/api/signin/{code}", (string code) =>
    !signIns.TryGetValue(code, out var token) ? Results.NotFound()
    : token == "" ? Results.StatusCode(StatusCodes.Status202Accepted)
    : Results.Json(new { token }));

app.MapGet("/api/me", (HttpRequest r) => Caller(r) is { } a
    ? Results.Json(new { name = a.Name, clipperCode = a.ClipperCode, pro = a.Pro })
    : Results.Unauthorized());

app.MapPost("/test/pro", (HttpRequest r) =>
{
    if (Caller(r) is not { } a) return Results.Unauthorized();
    a.Pro = true;
    return Results.NoContent();
});

app.MapGet("/api/windows/latest", (HttpRequest r) => Results.Json(new
{
    version = latest,
    notes = $"Mac Clipper {latest} for Windows.",
    url = $"{Here(r)}/download/MacClipperSetup.exe",
}));

app.MapGet("/download/MacClipperSetup.exe", () =>
    Results.File(Encoding.UTF8.GetBytes($"Placeholder installer for Mac Clipper {latest}\n"), "application/octet-stream"));

app.Run();

class Account(string name, string clipperCode)
{
    public string Name { get; } = name;
    public string ClipperCode { get; } = clipperCode;
    public bool Pro { get; set; }
}
