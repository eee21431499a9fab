using System;
using System.Collections.Generic;
using System.Linq;
using CodeWalker.GameFiles;

namespace SpEngine.Pack;

/// <summary>
/// The picker behind <see cref="SoundExtractor.DefaultPicks"/>, kept separate so its rules are
/// testable without a GTA install.
/// </summary>
public static class AwcStreamPicker
{
    /// <summary>
    /// Returns the candidate with the highest RMS, skipping streams that are silent or cannot be
    /// read; null when none qualifies.
    /// </summary>
    public static AwcStream PickLoudest(IEnumerable<AwcStream> candidates) =>
        candidates.Select(s => (s, rms: Rms(s)))
            .Where(x => x.rms > 0)          // an all-zero stream is not a recording
            .OrderByDescending(x => x.rms)
            .Select(x => x.s)
            .FirstOrDefault();

    /// <summary>WAV bytes of a stream, or null if CodeWalker cannot materialise its data.</summary>
    public static byte[] SafeWav(AwcStream s)
    {
        try { return s.GetWavFile(); } catch { return null; }
    }

    /// <summary>RMS of the data chunk as signed 16-bit PCM; 0 when it has no data.</summary>
    public static double Rms(AwcStream s)
    {
        var wav = SafeWav(s);
        if (wav == null) return 0;
        var (offset, length) = FindDataChunk(wav);
        if (length <= 1) return 0;
        long sum = 0;
        int n = 0;
        // The bounds check against wav.Length guards a data size that claims more bytes than the
        // file holds.
        for (int i = offset; i + 1 < offset + length && i + 1 < wav.Length; i += 2)
        {
            int v = (short)(wav[i] | (wav[i + 1] << 8));
            sum += (long)v * v;
            n++;
        }
        return n == 0 ? 0 : Math.Sqrt((double)sum / n);
    }

    /// <summary>
    /// Walks RIFF chunks after the 12-byte header; sizes are little-endian and odd sizes are
    /// followed by a pad byte.
    /// </summary>
    static (int offset, int length) FindDataChunk(byte[] wav)
    {
        // Under 44 bytes cannot hold a minimal WAV header, so the caller gets length 0 and RMS 0.
        if (wav.Length < 44) return (0, 0);
        int i = 12;
        while (i + 8 <= wav.Length)
        {
            bool isData = wav[i] == 'd' && wav[i + 1] == 'a' && wav[i + 2] == 't' && wav[i + 3] == 'a';
            int size = wav[i + 4] | (wav[i + 5] << 8) | (wav[i + 6] << 16) | (wav[i + 7] << 24);
            if (isData) return (i + 8, size);
            i += 8 + size + (size & 1);
        }
        // With no data chunk found, everything after a standard 44-byte header is read as samples.
        return (44, wav.Length - 44);
    }
}
