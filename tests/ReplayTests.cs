/*
 * Runs real ffmpeg captures through Replay: one save after several seconds of recording, checked
 * with ffprobe, and one save made straight after arming.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using Xunit;

namespace MacClipper.Win.Tests;

public class ReplayTests
{
    [Fact]
    public async Task A_save_is_an_h264_mp4_of_the_chosen_length_or_less()
    {
        using var replay = new Replay { Fps = 30, LengthSeconds = 2 };
        replay.Arm();
        // Five seconds leaves several complete one-second segments, more than the two the clip
        // asks for.
        await Task.Delay(5000);
        var path = await replay.SaveClipAsync();

        Assert.NotNull(path);
        var probe = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "stream=codec_name:format=duration", "-of", "default=nw=1:nk=1", path]) { RedirectStandardOutput = true })!;
        var lines = (await probe.StandardOutput.ReadToEndAsync()).Split('\n');
        Assert.Equal("h264", lines[0]);
        // Two segments of about a second each. The range allows for segment lengths that are not
        // exactly one second.
        Assert.InRange(double.Parse(lines[1], CultureInfo.InvariantCulture), 0.5, 2.5);
    }

    [Fact]
    public async Task A_save_before_a_full_second_is_buffered_writes_nothing_and_says_why()
    {
        using var replay = new Replay();
        replay.Arm();
        // Right after Arm no complete segment exists yet, so the save returns null and puts
        // "Nothing saved" into Status.
        Assert.Null(await replay.SaveClipAsync());
        Assert.Contains("Nothing saved", replay.Status);
    }
}
