/*
 * Checks that the loudness engine's live readings match ffmpeg's own ebur128 pass and return to
 * their idle values after Stop. It also reads one real ebur128 log line through the engine's
 * private patterns.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using MediaMetricSharp.Services;
using Xunit;

namespace MediaMetricSharp.Tests;

public class LoudnessEngineTests
{
    [Fact]
    public async Task MetersTheToneLiveAndResetsOnStop()
    {
        var path = TestMedia.Av.Value;
        var (_, _, log) = await Native.RunAsync(Native.Ffmpeg, ["-nostdin", "-i", path, "-af", "ebur128", "-f", "null", "-"]);
        // The last I: match is the summary's integrated value. It is parsed with invariant culture
        // for the decimal point.
        double tone = double.Parse(Regex.Matches(log, @"I:\s+(-?\d+\.\d)").Last().Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        var loud = new LoudnessEngine();
        loud.Start(path, 0);
        try
        {
            Assert.True(TestMedia.Within(8, () =>
            {
                var (m, _, i, _, tp) = loud.Snapshot();
                // The test passes once momentary and integrated loudness are each within 1 LU of
                // the reference and a true peak has been read.
                return Math.Abs(m - tone) < 1 && Math.Abs(i - tone) < 1 && tp > -99;
            }), $"snapshot {loud.Snapshot()}, tone {tone}");
        }
        finally { TestMedia.StopMidLine(loud, loud.Stop); }
        // After Stop, the snapshot holds the idle defaults: -70 LUFS for M, S and I, 0 LRA and -99
        // true peak.
        Assert.Equal((-70.0, -70.0, -70.0, 0.0, -99.0), loud.Snapshot());
    }

    [Fact]
    public void ReadsEachValueOfARealLogLine()
    {
        const string line = "[Parsed_ebur128_0 @ 0x5589] t: 0.500249   TARGET:-23 LUFS    M: -18.4 S:-120.7     I: -18.5 LUFS       LRA:   0.3 LU  FTPK: -17.8 -17.9 dBFS  TPK: -14.5 -16.6 dBFS";
        static Regex Rx(string field) =>
            (Regex)typeof(LoudnessEngine).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // S keeps its raw -120.7, and TPK takes the first of its two channel values.
        Assert.Equal([-18.4, -120.7, -18.5, 0.3, -14.5],
            new[] { "RxM", "RxS", "RxI", "RxLRA", "RxTPK" }.Select(f => LoudnessEngine.ReadValue(Rx(f), line, double.NaN)));
        // A matched -inf reads as -70 rather than the fallback, while a line with no match gives
        // the fallback.
        Assert.Equal(-70, LoudnessEngine.ReadValue(Rx("RxM"), "M: -inf S: -inf", 5));
        Assert.Equal(5, LoudnessEngine.ReadValue(Rx("RxM"), "Summary:", 5));
    }
}
