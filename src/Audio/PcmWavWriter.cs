namespace SpEngine.Audio;

public static class PcmWavWriter
{
    /// <summary>Writes a mono PCM16 WAV to memory (44-byte canonical header). Multichannel input is downmixed to mono first.</summary>
    public static byte[] ToMonoPcmWav(SampleBuffer buf)
    {
        if (buf.Channels > 1) buf = AudioPipeline.DownmixToMono(buf);
        // This is a sample count, and it equals the frame count because the buffer is now mono.
        int frames = buf.Samples.Length;
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        int dataSize = frames * 2;
        int sr = buf.SampleRate;
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size is the file length minus 8: the 36 header bytes after it plus the data.
        bw.Write(36 + dataSize);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        // fmt chunk: size 16, PCM format 1, one channel, the rate, bytes per second = rate * 2,
        // block align 2, 16 bits.
        bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(sr); bw.Write(sr * 2); bw.Write((short)2); bw.Write((short)16);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data")); bw.Write(dataSize);

        foreach (var s in buf.Samples)
        {
            // Round (not truncate), and clamp the +1.0 FP edge to 32767 so it can't overflow into wrap.
            int v = (int)Math.Round(s * 32767f);
            // Samples are clamped to [-1, 1] when scaled but not when decoded, so the clamp also
            // stops decoded values above full scale from wrapping around.
            bw.Write((short)Math.Clamp(v, short.MinValue, short.MaxValue));
        }
        bw.Flush();
        // ToArray is called after Flush and while the stream is still open, so every written byte
        // is returned.
        return ms.ToArray();
    }
}
