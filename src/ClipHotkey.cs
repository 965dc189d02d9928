using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MacClipper.Win;

/// <summary>
/// F9 anywhere on the desktop. Windows gets a low-level keyboard hook; elsewhere the X server,
/// which stands in for the Windows desktop, grabs F9 on its root window for this app.
/// </summary>
public static class ClipHotkey
{
    const int WH_KEYBOARD_LL = 13, VK_F9 = 0x78;
    const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
    const int KeyPress = 2, KeyRelease = 3, GrabModeAsync = 1;
    const uint AnyModifier = 1 << 15;
    const long XK_F9 = 0xFFC6;

    /// <summary>Raised once for each press of F9, on whatever thread saw it.</summary>
    public static event Action? Pressed;

    static bool _installed, _down;
    static HookProc? _hook;   // kept alive here: Windows calls it for as long as the app runs

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        if (OperatingSystem.IsWindows())
        {
            _hook = OnWindowsKey;
            SetWindowsHookEx(WH_KEYBOARD_LL, _hook, GetModuleHandle(null), 0);
            return;
        }
        try
        {
            var display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero) return;   // no display: no hotkey, the app still runs
            // A held key then repeats presses only, so the release ends one press.
            XkbSetDetectableAutoRepeat(display, true, IntPtr.Zero);
            XGrabKey(display, XKeysymToKeycode(display, (IntPtr)XK_F9), AnyModifier, XDefaultRootWindow(display),
                false, GrabModeAsync, GrabModeAsync);
            XSync(display, false);
            new Thread(() => ReadX11(display)) { IsBackground = true, Name = "F9 hotkey" }.Start();
        }
        catch (DllNotFoundException) { }
    }

    static void Key(bool down)
    {
        if (down && !_down) Pressed?.Invoke();
        _down = down;
    }

    static void ReadX11(IntPtr display)
    {
        var ev = Marshal.AllocHGlobal(192);   // sizeof(XEvent) on 64-bit
        while (true)
        {
            XNextEvent(display, ev);
            int type = Marshal.ReadInt32(ev);
            if (type == KeyPress || type == KeyRelease) Key(type == KeyPress);
        }
    }

    static IntPtr OnWindowsKey(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && Marshal.ReadInt32(lParam) == VK_F9)
            Key(wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN);
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr GetModuleHandle(string? lpModuleName);

    [DllImport("libX11.so.6")]
    static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")]
    static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")]
    static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport("libX11.so.6")]
    static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr grabWindow, bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport("libX11.so.6")]
    static extern bool XkbSetDetectableAutoRepeat(IntPtr display, bool detectable, IntPtr supported);
    [DllImport("libX11.so.6")]
    static extern int XSync(IntPtr display, bool discard);
    [DllImport("libX11.so.6")]
    static extern int XNextEvent(IntPtr display, IntPtr ev);
}
