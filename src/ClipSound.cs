using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MacClipper.Win;

/// <summary>
/// The save and error sounds, played off the UI thread. Windows plays its own system sounds;
/// elsewhere the console bell stands in for the speaker, once for a clip and twice for an error.
/// </summary>
public static class ClipSound
{
    const uint MB_OK = 0x0, MB_ICONHAND = 0x10;

    public static void PlayClip() => Play(MB_OK, 1);
    public static void PlayError() => Play(MB_ICONHAND, 2);

    static void Play(uint windowsSound, int bells) => Task.Run(() =>
    {
        if (OperatingSystem.IsWindows()) { MessageBeep(windowsSound); return; }
        for (int i = 0; i < bells; i++)
        {
            Console.Beep();
            Thread.Sleep(150);
        }
    });

    [DllImport("user32.dll")]
    static extern bool MessageBeep(uint uType);
}
