using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SpEngine.Models;

namespace SpEngine.Audio;

/// <summary>
/// Pure, I/O-free processing stage. Order: downmix → trim → normalize → gain → fade → resample.
/// All functions take/return a new SampleBuffer; nothing is destructive.
/// </summary>
public sealed class AudioPipeline
{
    private const float SilenceThreshold = 0.02f;   // amplitude below which a leading/trailing sample counts as silence

    /// <summary>
    /// The order matters: trimming before normalizing keeps silence out of the RMS average, and
    /// fading after gain keeps edges at zero whatever the gain.
    /// </summary>
    public SampleBuffer Apply(SampleBuffer input, EditSettings s)
    {
        var b = input;
        if (s.TargetChannels == 1 && b.Channels != 1) b = DownmixToMono(b);
        if (s.TrimSilence) b = Trim(b);
        b = Normalize(b, s.Normalize);
        if (s.GainDb != 0) b = ApplyGain(b, s.GainDb);
        if (s.FadeEdges) b = FadeEdges(b);
        // Resampling only lowers the rate; a source at or below the target keeps its own rate.
        if (b.SampleRate > s.TargetSampleRate) b = Resample(b, s.TargetSampleRate);
        return b;
    }

    public static SampleBuffer DownmixToMono(SampleBuffer b)
    {
        int ch = b.Channels, frames = b.FrameCount;
        var mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < ch; c++) sum += b.Samples[f * ch + c];
            mono[f] = sum / ch;
        }
        return new SampleBuffer(mono, b.SampleRate, 1);
    }

    /// <summary>
    /// Trim finds the first and last loud samples, then widens the cut to whole frames, so on
    /// multichannel input the channels keep their order and no partial frame remains.
    /// </summary>
    static SampleBuffer Trim(SampleBuffer b)
    {
        if (b.Samples.Length == 0) return b;
        int first = 0, last = b.Samples.Length - 1;
        while (first < b.Samples.Length && Math.Abs(b.Samples[first]) < SilenceThreshold) first++;
        while (last > first && Math.Abs(b.Samples[last]) < SilenceThreshold) last--;
        first -= first % b.Channels; last += b.Channels - 1 - last % b.Channels;
        // Degenerate (everything was silence): return an empty buffer of the same format.
        return first > last
            ? new SampleBuffer(Array.Empty<float>(), b.SampleRate, b.Channels)
            : new SampleBuffer(b.Samples[first..(last + 1)], b.SampleRate, b.Channels);
    }

    static SampleBuffer Normalize(SampleBuffer b, NormalizeMode mode)
    {
        if (mode == NormalizeMode.None || b.Samples.Length == 0) return b;
        float peak = 0;
        if (mode == NormalizeMode.Peak)
        {
            foreach (var s in b.Samples) peak = Math.Max(peak, Math.Abs(s));
            // Peak mode scales the loudest sample to 0.999, just under full scale; an all-zero
            // buffer is left at factor 1.
            return Scale(b, peak > 0 ? 0.999 / peak : 1.0);
        }
        // RMS: target ~ -14 dBFS rms.
        double sumSq = 0; foreach (var s in b.Samples) sumSq += (double)s * s;
        double rms = Math.Sqrt(sumSq / b.Samples.Length);
        // -14 dBFS as amplitude: 10^(-14/20) ≈ 0.1995.
        double targetRms = Math.Pow(10, -14.0 / 20.0);
        double factor = rms > 0 ? targetRms / rms : 1.0;
        return Scale(b, factor);                       // Scale clamps the overshoot
    }

    static SampleBuffer ApplyGain(SampleBuffer b, double db) => Scale(b, Math.Pow(10, db / 20.0));

    /// <summary>
    /// Always returns a new array, so the input buffer is never modified.
    /// </summary>
    static SampleBuffer Scale(SampleBuffer b, double factor)
    {
        var outSamples = new float[b.Samples.Length];
        for (int i = 0; i < outSamples.Length; i++)
            outSamples[i] = (float)Math.Clamp(b.Samples[i] * factor, -1.0, 1.0);   // hard clip guard, never wrap
        return new SampleBuffer(outSamples, b.SampleRate, b.Channels);
    }

    static SampleBuffer FadeEdges(SampleBuffer b)
    {
        if (b.FrameCount < 4) return b;   // too short to fade meaningfully
        var outSamples = (float[])b.Samples.Clone();
        // ~3ms linear fade in/out over the first and last frames of the buffer.
        int fadeFrames = Math.Min(Math.Max(1, (b.SampleRate / 1000) * 3), b.FrameCount / 2);
        for (int f = 0; f < fadeFrames; f++)
        {
            // Gain runs from 0 up to (n-1)/n, so the first and last frames become exactly zero.
            float g = (float)f / fadeFrames;
            // Every channel of a frame gets the same gain.
            for (int c = 0; c < b.Channels; c++)
            {
                outSamples[f * b.Channels + c] *= g;                                      // fade in
                outSamples[outSamples.Length - (f + 1) * b.Channels + c] *= g;            // fade out
            }
        }
        return new SampleBuffer(outSamples, b.SampleRate, b.Channels);
    }

    public static SampleBuffer Resample(SampleBuffer b, int targetRate)
    {
        // An empty buffer only gets its rate relabelled, because there is nothing to resample.
        if (b.Samples.Length == 0) return new SampleBuffer(b.Samples, targetRate, b.Channels);
        // Pure C# NAudio: feed our float PCM via a minimal ISampleProvider, then let
        // WdlResamplingSampleProvider drive it to the target rate and read it back out.
        var provider = new WdlResamplingSampleProvider(new SampleBufferProvider(b), targetRate);
        var outArr = new List<float>();
        // The chunk holds one second of output at the target rate.
        var chunk = new float[Math.Max(1, targetRate) * b.Channels];
        int readCount;
        while ((readCount = provider.Read(chunk, 0, chunk.Length)) > 0)
            outArr.AddRange(chunk.AsSpan(0, readCount).ToArray());
        return new SampleBuffer(outArr.ToArray(), targetRate, b.Channels);
    }

    /// <summary>Minimal ISampleProvider over a SampleBuffer's interleaved float data (for NAudio resampling).</summary>
    private sealed class SampleBufferProvider : ISampleProvider
    {
        private readonly SampleBuffer _buf;
        private int _pos;                               // in floats across all channels
        public SampleBufferProvider(SampleBuffer b) { _buf = b; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_buf.SampleRate, _buf.Channels); }
        public WaveFormat WaveFormat { get; }
        /// <summary>
        /// Returns 0 once the data is used up, which is what ends the resampler's read loop.
        /// </summary>
        public int Read(float[] dst, int offset, int count)
        {
            int toCopy = Math.Min(count, _buf.Samples.Length - _pos);
            if (toCopy <= 0) return 0;
            Array.Copy(_buf.Samples, _pos, dst, offset, toCopy);
            _pos += toCopy;
            return toCopy;
        }
    }
}
