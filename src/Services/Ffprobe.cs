/*
 * Runs ffprobe on a media file and turns its JSON report into a MediaInfo, then renders that into
 * a plain-text panel. ProbeAsync parses the format and streams output and clones every element so
 * it can be used after parsing. It returns null on a nonzero exit code, empty output or a parse
 * error. MediaInfo provides video streams (excluding attached pictures), audio streams, the frame
 * rate and the duration. Describe and the Human helpers turn its raw string fields into labelled
 * rows, showing "N/A" for values that are missing or not positive.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MediaMetricSharp.Services;

/// <summary>Saída do ffprobe (-print_format json) encapsulada.</summary>
public class MediaInfo
{
    public JsonElement Root { get; init; }
    public List<JsonElement> Streams { get; } = new();
    /// <summary>
    /// When there is no "format" key, this yields a default element whose kind is not Object, so
    /// Str on it returns "".
    /// </summary>
    public JsonElement Format => Root.TryGetProperty("format", out var f) ? f : default;

    public IEnumerable<JsonElement> Video =>
        Streams.Where(s => Str(s, "codec_type") == "video" && !IsAttachedPic(s));
    public IEnumerable<JsonElement> Audio =>
        Streams.Where(s => Str(s, "codec_type") == "audio");

    /// <summary>
    /// A stream whose disposition has attached_pic set to 1 is an embedded picture such as cover
    /// art, so it is kept out of Video.
    /// </summary>
    private static bool IsAttachedPic(JsonElement s) =>
        s.TryGetProperty("disposition", out var d) && d.TryGetProperty("attached_pic", out var a)
        && a.ValueKind == JsonValueKind.Number && a.GetInt32() == 1;

    /// <summary>
    /// Non-string values such as numeric width or channels come back through ToString, so 1920
    /// becomes "1920".
    /// </summary>
    public static string Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";

    public static double FracFps(string frac)
    {
        if (string.IsNullOrWhiteSpace(frac) || !frac.Contains('/')) return 0;
        var p = frac.Split('/');
        // "30000/1001" gives 29.97, while "0/0" hits the zero-denominator guard and gives 0, as
        // does any text without a slash.
        return double.TryParse(p[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var a)
            && double.TryParse(p[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var b) && b != 0 ? a / b : 0;
    }

    public double Fps
    {
        get
        {
            var v = Video.FirstOrDefault();
            if (v.ValueKind != JsonValueKind.Object) return 29.97;
            double r = FracFps(Str(v, "avg_frame_rate"));
            // avg_frame_rate can be "0/0", in which case r_frame_rate is used instead.
            if (r <= 0) r = FracFps(Str(v, "r_frame_rate"));
            // Falls back to 29.97 when there is no video stream or neither rate is usable.
            return r > 0 ? r : 29.97;
        }
    }

    public double DurationSec =>
        double.TryParse(Str(Format, "duration"), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
}

/// <summary>Roda o ffprobe e formata a análise no painel direito.</summary>
public static class Ffprobe
{
    public static async Task<MediaInfo?> ProbeAsync(string path)
    {
        var (code, stdout, _) = await Native.RunAsync(
            Native.Ffprobe,
            new[] { "-v", "quiet", "-print_format", "json", "-show_format", "-show_streams", path });
        if (code != 0 || string.IsNullOrWhiteSpace(stdout)) return null;
        try
        {
            var doc = JsonDocument.Parse(stdout);
            // Clone makes the root and each stream independent of the parsed document.
            var m = new MediaInfo { Root = doc.RootElement.Clone() };
            if (m.Root.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array)
                foreach (var s in streams.EnumerateArray()) m.Streams.Add(s.Clone());
            return m;
        }
        catch { return null; }
    }

    public static string HumanBitrate(string br)
    {
        if (long.TryParse(br, out var v) && v > 0)
            return v < 1_000_000 ? $"{v / 1000.0:0} kb/s" : $"{v / 1_000_000.0:0.00} Mb/s";
        return "N/A";
    }

    public static string HumanSize(string sz)
    {
        if (long.TryParse(sz, out var v) && v > 0)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double x = v; int i = 0;
            // Divides by 1024 until the value drops below 1024, stopping at TB; 1536 gives "1.5
            // KB".
            while (x >= 1024 && i < u.Length - 1) { x /= 1024; i++; }
            return $"{x:0.0} {u[i]}";
        }
        return "N/A";
    }

    public static string HumanDur(double sec)
    {
        if (sec <= 0) return "N/A";
        var t = TimeSpan.FromSeconds(sec);
        // Hours come from TotalHours, so they go past 24; 90000 s gives "25:00:00".
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
    }

    public static string Describe(MediaInfo m, string path)
    {
        var sb = new StringBuilder();
        // Sec writes a blank line and then a header indented by two spaces, and Row pads its label
        // to 15 characters.
        void Sec(string s) => sb.AppendLine().AppendLine($"  {s}");
        void Row(string w, string v) => sb.AppendLine($"    {w,-15} {v}");

        Sec("CONTAINER");
        Row("ARQUIVO", Path.GetFileName(path));
        Row("FORMATO", MediaInfo.Str(m.Format, "format_long_name"));
        Row("BITRATE", HumanBitrate(MediaInfo.Str(m.Format, "bit_rate")));
        Row("DURAÇÃO", HumanDur(m.DurationSec));
        Row("TAMANHO", HumanSize(MediaInfo.Str(m.Format, "size")));

        var v0 = m.Video.FirstOrDefault();
        // FirstOrDefault on this struct returns a default element when there is no video, so the
        // section is skipped.
        if (v0.ValueKind == JsonValueKind.Object)
        {
            Sec("VÍDEO");
            Row("CODEC", MediaInfo.Str(v0, "codec_long_name"));
            Row("PERFIL", MediaInfo.Str(v0, "profile"));
            Row("RESOLUÇÃO", MediaInfo.Str(v0, "width") + "x" + MediaInfo.Str(v0, "height"));
            Row("FPS", $"{m.Fps:0.###}");
            Row("BITRATE", HumanBitrate(MediaInfo.Str(v0, "bit_rate")));
            Row("PIXEL FMT", MediaInfo.Str(v0, "pix_fmt"));
            Row("CAMPOS", MediaInfo.Str(v0, "field_order"));
        }

        var audios = m.Audio.ToList();
        // The audio header is always written, even when the count is 0.
        Sec($"ÁUDIO · {audios.Count} FAIXA(S)");
        int fi = 0;
        foreach (var a in audios)
        {
            // Tracks are numbered from 0.
            sb.AppendLine($"    ▸ FAIXA {fi++}");
            Row("CODEC", MediaInfo.Str(a, "codec_long_name"));
            Row("CANAIS", MediaInfo.Str(a, "channels"));
            Row("SAMPLE RATE", MediaInfo.Str(a, "sample_rate") + " Hz");
        }
        return sb.ToString();
    }
}
