namespace SpEngine.Audio;

/// <summary>A decoded buffer of interleaved float PCM samples at a fixed sample rate and channel count.</summary>
public sealed class SampleBuffer
{
    public SampleBuffer(float[] samples, int sampleRate, int channels) { Samples = samples; SampleRate = sampleRate; Channels = channels; }
    public float[] Samples { get; set; }
    public int SampleRate { get; set; }
    public int Channels { get; init; }
    /// <summary>
    /// Integer division drops any trailing partial frame; zero channels gives zero frames instead
    /// of a divide-by-zero.
    /// </summary>
    public int FrameCount => Channels > 0 ? Samples.Length / Channels : 0;
    /// <summary>
    /// A non-positive rate reports a duration of zero.
    /// </summary>
    public double DurationSeconds => SampleRate > 0 ? (double)FrameCount / SampleRate : 0;
}
