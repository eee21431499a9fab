/*
 * Turns an audio file into in-memory mono 16-bit WAV bytes, either after the decode-and-edit
 * pipeline or straight from decoding with no edits. Both renders share the one decoder and
 * pipeline instance held by the service.
 */
using SpEngine.Models;

namespace SpEngine.Audio;

/// <summary>Produces the exact in-memory WAV bytes the UI previews, plus a separate Original render.</summary>
public sealed class PreviewService
{
    private readonly AudioDecoder _decoder = new();
    private readonly AudioPipeline _pipeline = new();

    public byte[] RenderWav(string path, EditSettings edit)
        => PcmWavWriter.ToMonoPcmWav(_pipeline.Apply(_decoder.Decode(path), edit));

    public byte[] RenderOriginalWav(string path)
    {
        var buf = _decoder.Decode(path);
        if (buf.Channels > 1) buf = DownmixToMono(buf);
        return PcmWavWriter.ToMonoPcmWav(buf);
    }

    /// <summary>
    /// Averages each frame's channels, so a stereo frame of (0.5, -0.1) becomes 0.2; FrameCount's
    /// integer division drops any trailing partial frame.
    /// </summary>
    static SampleBuffer DownmixToMono(SampleBuffer b)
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
}
