using System.Text;

namespace SpEngine.Audio;

/// <summary>
/// What a WAV check found: the header as read (null when there is no usable one), the measured
/// quality (null unless asked for and the data is PCM16) and the issues.
/// </summary>
public sealed record WavValidation(WavHeader? Header, WavQuality? Quality, IReadOnlyList<WavIssue> Issues);

/// <summary>Reads a WAV's RIFF/fmt/data header and reports whether the clip can be played and how clean it is.</summary>
public static class WavValidator
{
    const double DcOffsetLimit = 0.01;   // a mean beyond 1% of full scale counts as a DC offset
    const int ClipRunLimit = 3;          // this many full-scale samples in a row count as clipping
    const double SilenceDbfs = -96;      // the peak reported for all-zero data (16-bit floor)

    public static WavValidation Validate(byte[] wav, bool measureQuality)
    {
        var issues = new List<WavIssue>();
        WavValidation Critical(string code, string message)
        {
            issues.Add(new WavIssue(WavSeverity.Critical, code, message));
            return new WavValidation(null, null, issues);
        }

        if (wav.Length < 12 || Tag(wav, 0) != "RIFF" || Tag(wav, 8) != "WAVE")
            return Critical("not_riff", "not a RIFF/WAVE file");

        // Chunks after the 12-byte header; odd sizes are followed by a pad byte.
        int fmt = -1, data = -1, dataBytes = 0;
        for (int i = 12; i + 8 <= wav.Length;)
        {
            int size = BitConverter.ToInt32(wav, i + 4);
            if (Tag(wav, i) == "fmt " && size >= 16) fmt = i + 8;
            if (Tag(wav, i) == "data") { data = i + 8; dataBytes = size; break; }
            if (size < 0) break;
            i += 8 + size + (size & 1);
        }
        if (fmt < 0 || fmt + 16 > wav.Length) return Critical("no_fmt", "no fmt chunk");
        if (data < 0) return Critical("no_data", "no data chunk");

        int format = BitConverter.ToInt16(wav, fmt), channels = BitConverter.ToInt16(wav, fmt + 2);
        int rate = BitConverter.ToInt32(wav, fmt + 4), bits = BitConverter.ToInt16(wav, fmt + 14);
        int present = Math.Min(dataBytes, wav.Length - data);
        int frameBytes = Math.Max(1, channels) * Math.Max(1, bits / 8);
        var header = new WavHeader(format, channels, rate, bits, dataBytes, present / frameBytes);

        if (header.Samples == 0)
            issues.Add(new WavIssue(WavSeverity.Critical, "no_samples", "the data chunk holds no samples"));
        if (dataBytes > present)
            issues.Add(new WavIssue(WavSeverity.Warning, "data_truncated",
                $"the data chunk claims {dataBytes} bytes but {present} are present"));

        WavQuality? quality = null;
        if (measureQuality && format == 1 && bits == 16 && present >= 2)
        {
            quality = Measure(wav, data, present / 2);
            if (quality.ConsecutiveClippedSamples >= ClipRunLimit)
                issues.Add(new WavIssue(WavSeverity.Warning, "clipping",
                    $"{quality.ConsecutiveClippedSamples} consecutive samples at full scale"));
            if (Math.Abs(quality.DcOffsetRatio) > DcOffsetLimit)
                issues.Add(new WavIssue(WavSeverity.Warning, "dc_offset",
                    $"DC offset of {quality.DcOffsetRatio:P1} of full scale"));
        }
        return new WavValidation(header, quality, issues);
    }

    static WavQuality Measure(byte[] wav, int offset, int count)
    {
        int peak = 0, run = 0, longestRun = 0;
        long sum = 0;
        for (int n = 0; n < count; n++)
        {
            int v = BitConverter.ToInt16(wav, offset + n * 2);
            peak = Math.Max(peak, Math.Abs(v));
            sum += v;
            run = v >= short.MaxValue || v <= short.MinValue ? run + 1 : 0;
            longestRun = Math.Max(longestRun, run);
        }
        double peakDbfs = peak > 0 ? 20 * Math.Log10(peak / 32768.0) : SilenceDbfs;
        return new WavQuality(peakDbfs, longestRun, (double)sum / count / 32768.0);
    }

    static string Tag(byte[] b, int at) => Encoding.ASCII.GetString(b, at, 4);
}
