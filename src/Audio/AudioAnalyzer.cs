namespace SpEngine.Audio;

/// <summary>Reports a file's format info (sample rate, channels, duration, format).</summary>
public sealed class AudioAnalyzer
{
    /// <summary>
    /// Decodes the whole file to get its rate and channels, so it costs as much as a full decode;
    /// the format is just the lowercased extension without the dot.
    /// </summary>
    public AudioInfo Analyze(string path)
    {
        var buf = new AudioDecoder().Decode(path);
        var format = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return new AudioInfo(buf.SampleRate, buf.Channels, buf.DurationSeconds, format);
    }
}
