using System;
using System.IO;
using System.Text.Json;

namespace MacClipper.Win;

/// <summary>
/// The app's own settings, in settings.json in "Mac Clipper" under the user's application data.
/// Each read goes to the file, so a value saved once holds across restarts; a missing or
/// unreadable file gives the defaults.
/// </summary>
public static class WinSettings
{
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Mac Clipper");

    static string FilePath => Path.Combine(Folder, "settings.json");

    public static int Fps => Load().Fps;
    public static bool PermissionsDone => Load().PermissionsDone;

    public static void SetFps(int fps) => Save(Load() with { Fps = fps });
    public static void MarkPermissionsDone() => Save(Load() with { PermissionsDone = true });

    record Data(int Fps = 60, bool PermissionsDone = false);

    static Data Load()
    {
        try { return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception) { return new(); }
    }

    static void Save(Data data)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(data));
    }
}
