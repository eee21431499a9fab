using NAudio.Vorbis;
using NAudio.Wave;

namespace SpEngine.Audio;

/// <summary>Decodes a .wav or .ogg file into float PCM using NAudio (Foundation + Vorbis provider).</summary>
public sealed class AudioDecoder
{
    public SampleBuffer Decode(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("audio file not found: " + path, path);
        var ext = Path.GetExtension(path).ToLowerInvariant();

        // Pick a reader that exposes an ISampleProvider regardless of in/out format: AudioFileReader
        // does this for WAV; the Vorbis one is IWaveProvider so convert it via ToSampleProvider().
        ISampleProvider provider;
        IDisposable owner;
        // Any extension other than .ogg goes to AudioFileReader, which also decides what it can
        // open.
        if (ext == ".ogg")
        {
            var vorbis = new VorbisWaveReader(path);
            owner = vorbis;
            provider = ((IWaveProvider)vorbis).ToSampleProvider();
        }
        else
        {
            var afr = new AudioFileReader(path);
            owner = afr;
            provider = afr;
        }

        // The reader is disposed even when reading throws, so the file handle is always released.
        try
        {
            var fmt = provider.WaveFormat;
            var samples = new List<float>();
            // One second of interleaved samples per read; Math.Max keeps the chunk non-empty if
            // Channels reports zero.
            var chunk = new float[fmt.SampleRate * Math.Max(1, fmt.Channels)];
            int readCount;
            while ((readCount = provider.Read(chunk, 0, chunk.Length)) > 0)
                samples.AddRange(chunk.AsSpan(0, readCount).ToArray());
            // Samples stay interleaved at the decoder's output rate and channel count;
            // AudioFileReader yields floats whatever the source bit depth.
            return new SampleBuffer(samples.ToArray(), fmt.SampleRate, fmt.Channels);
        }
        finally { owner.Dispose(); }
    }
}
