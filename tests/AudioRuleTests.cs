/*
 * Tests each step of AudioPipeline.Apply on tiny hand-made mono or stereo buffers, and checks that
 * PcmWavWriter turns floats into 16-bit samples. Every case starts from Plain, which sets only the
 * target sample rate to 48 kHz, and switches on one option with a `with` copy, so the expected
 * output can be worked out by hand.
 */
using SpEngine.Audio;
using SpEngine.Models;

namespace SpEngine.Tests;

/// <summary>The steps of AudioPipeline and the WAV writer's clamp.</summary>
public class AudioRuleTests
{
    static readonly AudioPipeline Pipeline = new();
    /// <summary>
    /// Matching the 48 kHz of Mono keeps resampling out of the way, and leaving TargetChannels
    /// unset makes stereo input come out mono.
    /// </summary>
    static readonly EditSettings Plain = new() { TargetSampleRate = 48000 };

    static SampleBuffer Mono(params float[] s) => new(s, 48000, 1);

    static double Rms(float[] s) => Math.Sqrt(s.Sum(x => (double)x * x) / s.Length);

    [Fact]
    public void Downmix_averages_the_channels_only_when_mono_is_wanted()
    {
        // The frames are (0.5, 0.1) and (-0.4, 0.2), so averaging gives (0.5+0.1)/2 = 0.3 and
        // (-0.4+0.2)/2 = -0.1.
        var stereo = new SampleBuffer(new[] { 0.5f, 0.1f, -0.4f, 0.2f }, 48000, 2);
        Assert.Equal(new[] { 0.3f, -0.1f }, Pipeline.Apply(stereo, Plain).Samples, new FloatEq());
        Assert.Equal(2, Pipeline.Apply(stereo, Plain with { TargetChannels = 2 }).Channels);
    }

    [Fact]
    public void Trim_cuts_quiet_edges_and_leaves_nothing_of_silence()
    {
        var trim = Plain with { TrimSilence = true };
        // The edge samples 0, 0.01, 0.019 and 0 count as quiet and are cut, but the inner 0.01
        // between two loud samples is kept.
        Assert.Equal(new[] { 0.5f, 0.01f, -0.5f }, Pipeline.Apply(Mono(0, 0.01f, 0.5f, 0.01f, -0.5f, 0.019f, 0), trim).Samples);
        Assert.Empty(Pipeline.Apply(Mono(0, 0.01f, -0.01f, 0), trim).Samples);
    }

    [Fact]
    public void Normalize_scales_peak_to_just_under_full_scale_and_rms_to_minus_14_dbfs()
    {
        var input = Mono(0.1f, -0.2f, 0.05f, 0.2f);
        // With no normalize mode the pipeline hands back the very same array, not a copy.
        Assert.Same(input.Samples, Pipeline.Apply(input, Plain).Samples);
        // The peak of 0.2 is scaled up to 0.999.
        Assert.Equal(0.999f, Pipeline.Apply(input, Plain with { Normalize = NormalizeMode.Peak }).Samples.Max(Math.Abs), 4);
        Assert.Equal(Math.Pow(10, -14 / 20.0), Rms(Pipeline.Apply(input, Plain with { Normalize = NormalizeMode.Rms }).Samples), 4);
        // A spiky clip would overshoot the RMS target: the overshoot is clamped, never wrapped.
        var spiky = new float[40];
        spiky[0] = 0.9f;
        // The RMS is 0.9/√40 ≈ 0.142 against a target of about 0.1995, so the gain is about 1.40
        // and 0.9 would become about 1.26. It ends at exactly 1.
        Assert.Equal(1f, Pipeline.Apply(Mono(spiky), Plain with { Normalize = NormalizeMode.Rms }).Samples[0]);
        // All-zero input stays at zero under peak normalizing instead of producing NaN or
        // infinity.
        Assert.Equal(0, Pipeline.Apply(Mono(0, 0), Plain with { Normalize = NormalizeMode.Peak }).Samples.Max());
    }

    [Fact]
    public void Gain_scales_by_decibels_and_clips_at_full_scale()
    {
        // +6.02 dB doubles each sample: 0.25 becomes 0.5, and -0.8 would become -1.6 but is
        // clipped to -1.
        var loud = Pipeline.Apply(Mono(0.25f, -0.8f), Plain with { GainDb = 20 * Math.Log10(2) });
        Assert.Equal(new[] { 0.5f, -1f }, loud.Samples, new FloatEq());
    }

    [Fact]
    public void Fade_takes_both_edges_to_zero_over_three_milliseconds()
    {
        var faded = Pipeline.Apply(Mono(Enumerable.Repeat(0.5f, 1000).ToArray()), Plain with { FadeEdges = true }).Samples;
        Assert.Equal(0f, faded[0]);
        Assert.Equal(0f, faded[^1]);
        Assert.Equal(0.25f, faded[72], 3);       // halfway through the 144-sample fade at 48 kHz
        // Sample 144 is the first one past the 3 ms ramp (0.003 × 48000), so it keeps its full
        // 0.5.
        Assert.Equal(0.5f, faded[144]);
        // A three-sample clip comes back with no fade at all.
        Assert.Equal(new[] { 0.5f, 0.5f, 0.5f }, Pipeline.Apply(Mono(0.5f, 0.5f, 0.5f), Plain with { FadeEdges = true }).Samples);
    }

    [Fact]
    public void Resample_only_lowers_the_rate()
    {
        // One second of a half-amplitude sine at 48 kHz.
        var second = Mono(Enumerable.Range(0, 48000).Select(i => (float)Math.Sin(i / 10.0) / 2).ToArray());
        var lower = Pipeline.Apply(second, Plain with { TargetSampleRate = 16000 });
        Assert.Equal(16000, lower.SampleRate);
        // A third of 48000 would be 16000 samples. The range allows the output to be up to 100
        // samples shorter.
        Assert.InRange(lower.Samples.Length, 15900, 16000);
        // Asking for a higher rate leaves both the rate and the data at 48 kHz.
        Assert.Equal(48000, Pipeline.Apply(second, Plain with { TargetSampleRate = 96000 }).SampleRate);
    }

    [Fact]
    public void Wav_writer_rounds_and_clamps_instead_of_wrapping()
    {
        // The samples sit after the 44-byte header. Scaling is by 32767: ±1.5 clamps to the ends
        // of the short range, -1 gives -32767, and 0.5 gives 16383.5, which rounds up to 16384.
        var wav = PcmWavWriter.ToMonoPcmWav(new SampleBuffer(new[] { 1.5f, -1.5f, 1f, -1f, 0.5f }, 8000, 1));
        var samples = Enumerable.Range(0, 5).Select(i => BitConverter.ToInt16(wav, 44 + i * 2));
        Assert.Equal(new short[] { 32767, -32768, 32767, -32767, 16384 }, samples);
        // The RIFF size field is 36 header bytes plus 5 × 2 data bytes.
        Assert.Equal(36 + 10, BitConverter.ToInt32(wav, 4));
    }

    /// <summary>
    /// Compares floats with a tolerance of 1e-5. GetHashCode returns the same value for every
    /// float, so equal-within-tolerance values can never land in different hash buckets.
    /// </summary>
    sealed class FloatEq : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-5;
        public int GetHashCode(float f) => 0;
    }
}
