// Stand-in for NAudio.Vorbis.VorbisWaveReader: the NAudio.Vorbis package is not served by the
// registry here. Only what SpEngine's AudioDecoder calls; the decoding is NVorbis's.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

/// <summary>An Ogg Vorbis file as 32-bit IEEE float PCM at the file's own rate and channel count.</summary>
public sealed class VorbisWaveReader : IWaveProvider, IDisposable
{
    private readonly VorbisReader _reader;
    private float[] _floats = Array.Empty<float>();

    public VorbisWaveReader(string path)
    {
        _reader = new VorbisReader(path);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>Fills the buffer with whole float samples; 0 at the end of the stream.</summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        // NVorbis reads whole frames, so the request is rounded down to a multiple of the channels.
        int wanted = count / sizeof(float) / _reader.Channels * _reader.Channels;
        if (_floats.Length < wanted) _floats = new float[wanted];
        int read = _reader.ReadSamples(_floats, 0, wanted);
        Buffer.BlockCopy(_floats, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }

    public void Dispose() => _reader.Dispose();
}
