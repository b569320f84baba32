/*
 * Tests the ffprobe layer against ffmpeg-generated files and hand-built streams. They cover the
 * report text, rejecting non-media files, and keeping a cover picture out of the video section.
 * They also check the frame-rate fallback, the unit formatters and where bundled assets are found.
 */
using System.Text.Json;
using MediaMetricSharp.Services;
using Xunit;

namespace MediaMetricSharp.Tests;

public class FfprobeTests
{
    [Fact]
    public async Task DescribesContainerVideoAndEachAudioTrack()
    {
        var m = await Ffprobe.ProbeAsync(TestMedia.Av.Value);
        var r = Ffprobe.Describe(m!, TestMedia.Av.Value);
        Assert.Contains("FORMATO         Matroska / WebM", r);
        Assert.Contains("RESOLUÇÃO       160x120", r);
        Assert.Contains("FPS             25", r);
        Assert.Contains("ÁUDIO · 2 FAIXA(S)", r);
        // Track 0 is the stereo merge of two tones, and track 1 is the mono tone.
        Assert.Matches(@"FAIXA 0\s+CODEC .*\s+CANAIS +2\s", r);
        Assert.Matches(@"FAIXA 1\s+CODEC .*\s+CANAIS +1\s", r);
    }

    [Fact]
    public async Task FileThatIsNotMediaGivesNull()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "não é mídia");
        // A temp file holding plain text must probe as null, which the window reports as
        // unrecognised.
        Assert.Null(await Ffprobe.ProbeAsync(path));
    }

    [Fact]
    public async Task CoverPictureIsNoVideo()
    {
        var path = TestMedia.Make("cover.mp3", "-f", "lavfi", "-i", "sine=d=1", "-f", "lavfi", "-i", "color=s=64x64:d=1",
            "-frames:v", "1", "-map", "0", "-map", "1", "-c:v", "mjpeg", "-disposition:v", "attached_pic");
        var m = (await Ffprobe.ProbeAsync(path))!;
        Assert.DoesNotContain("VÍDEO", Ffprobe.Describe(m, path));
        // The attached picture is left out of the report's video section, while Fps still reads
        // 29.97.
        Assert.Equal(29.97, m.Fps);
    }

    [Fact]
    public void ZeroAverageFrameRateTakesRealFrameRate()
    {
        var m = new MediaInfo();
        // An average rate of 0/0 falls back to the real rate 30000/1001 = 29.97002…, compared to
        // two decimals.
        m.Streams.Add(JsonDocument.Parse("""{"codec_type":"video","avg_frame_rate":"0/0","r_frame_rate":"30000/1001"}""").RootElement);
        Assert.Equal(29.97, m.Fps, 2);
    }

    [Fact]
    public void HumanUnits()
    {
        // Bitrates scale by 1000 and sizes by 1024, so 1572864 = 1.5 × 1048576 gives 1.5 MB.
        Assert.Equal("320 kb/s", Ffprobe.HumanBitrate("320000"));
        Assert.Equal("2.50 Mb/s", Ffprobe.HumanBitrate("2500000"));
        Assert.Equal("N/A", Ffprobe.HumanBitrate("N/A"));
        Assert.Equal("1.5 MB", Ffprobe.HumanSize("1572864"));
        // With 2^50 bytes, TB is still the largest unit, so the result is 2^50 / 2^40 = 1024.0 TB.
        Assert.Equal("1024.0 TB", Ffprobe.HumanSize((1L << 50).ToString()));
        Assert.Equal("N/A", Ffprobe.HumanSize(""));
        // Durations are in seconds, and hours do not wrap at 24: 90000 s is 25 hours. Zero gives
        // N/A.
        Assert.Equal("25:00:00", Ffprobe.HumanDur(90000));
        Assert.Equal("N/A", Ffprobe.HumanDur(0));
    }

    [Fact]
    public void AssetIsFoundBesideTheExecutableElseLeftToPath()
    {
        var dll = Path.GetFileName(typeof(FfprobeTests).Assembly.Location);
        // An asset present in the base directory resolves to its full path there; otherwise the
        // bare name comes back unchanged.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, dll), Native.Asset(dll));
        Assert.Equal("no-such-asset.bin", Native.Asset("no-such-asset.bin"));
    }
}
