/*
 * Checks that the VU engine meters every channel of the given tracks and resets all slots to -120
 * on Stop. It also checks that tracks are taken in order only while their channels fit within
 * sixteen.
 */
using MediaMetricSharp.Services;
using Xunit;

namespace MediaMetricSharp.Tests;

public class VuEngineTests
{
    [Fact]
    public async Task MetersEachChannelOfTheTracksLiveAndResetsOnStop()
    {
        var path = TestMedia.Av.Value;
        var m = (await Ffprobe.ProbeAsync(path))!;
        var tracks = m.Audio.Select((a, i) => (i, int.Parse(MediaInfo.Str(a, "channels")))).ToList();

        var vu = new VuEngine();
        vu.Start(path, 0, tracks);
        try
        {
            // The stereo track plus the mono track make 3 active channels.
            Assert.Equal(3, vu.ActiveChannels);
            Assert.True(TestMedia.Within(8, () => vu.Snapshot().Take(3).All(v => v > VuEngine.Floor)), string.Join(" ", vu.Snapshot()));
            // Slots beyond the active channels stay at -120.
            Assert.All(vu.Snapshot().Skip(3), v => Assert.Equal(-120, v));
        }
        finally { TestMedia.StopMidLine(vu, vu.Stop); }
        Assert.All(vu.Snapshot(), v => Assert.Equal(-120, v));
    }

    [Fact]
    public void TakesTheFirstTracksThatFitInSixteenChannels()
    {
        var vu = new VuEngine();
        // Two plus sixteen would exceed sixteen, so only track 0 is taken, giving 2 channels. The
        // count survives Stop.
        vu.Start(TestMedia.Av.Value, 0, [(0, 2), (1, 16)]);
        vu.Stop();
        Assert.Equal(2, vu.ActiveChannels);
        // A single 18-channel track is capped at 16.
        vu.Start(TestMedia.Av.Value, 0, [(0, 18)]);
        vu.Stop();
        Assert.Equal(16, vu.ActiveChannels);
    }
}
