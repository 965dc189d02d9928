/*
 * Checks that one F9 sent with xdotool reaches ClipHotkey.Pressed within five seconds. The handler
 * is removed afterwards because the event is static and outlives the test.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace MacClipper.Win.Tests;

public class HotkeyTests
{
    [Fact]
    public async Task F9_sent_to_the_desktop_raises_Pressed()
    {
        ClipHotkey.Install();
        var pressed = new TaskCompletionSource();
        Action onPressed = () => pressed.TrySetResult();
        ClipHotkey.Pressed += onPressed;
        try
        {
            await Process.Start("xdotool", "key F9").WaitForExitAsync();
            // On timeout WhenAny returns the delay task, so Assert.Same fails.
            Assert.Same(pressed.Task, await Task.WhenAny(pressed.Task, Task.Delay(5000)));
        }
        finally { ClipHotkey.Pressed -= onPressed; }
    }
}
