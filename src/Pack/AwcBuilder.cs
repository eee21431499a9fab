using System;
using System.Collections.Generic;
using System.Linq;
using CodeWalker.GameFiles;
using SpEngine.Audio;

namespace SpEngine.Pack;

/// <summary>
/// Replaces the audio of an AwcStream in place, in memory, and writes the whole .awc back out.
///
/// It replaces one stream's sample data with ours without touching the stream's NAME hash,
/// so lookups by name keep resolving. We move the AUDIO, never the names.
///
/// FormatChunk.Samples is set to the new sample count, and the companion structures are rebuilt
/// after the data changes:
///   * ChunkIndices records where every chunk lands; replacing the data shifts everything after it.
///   * StreamInfos carries per-stream sizes and sample counts alongside each name.
///
/// The original loop and play metadata and the headroom are carried over from the stream's
/// previous FormatChunk, since the freshly parsed WAV does not provide them.
/// </summary>
public sealed class AwcBuilder
{
    /// <summary>
    /// Replaces the named stream's audio and returns the rebuilt .awc bytes.
    /// Callers decide where those bytes go (pack file vs. throwaway) — this never writes to disk,
    /// so it can be used for in-memory preview too.
    /// </summary>
    public byte[] ReplaceStreamAudioAndSave(AwcFile awc, AwcStream stream, SampleBuffer edited)
    {
        // Throws before anything is changed, so the AWC is left as it was.
        if (stream.FormatChunk == null)
            throw new NotSupportedException(
                $"stream '{stream.Name}' has no FormatChunk (multi-channel AWCs not supported yet).");

        // Capture the original metadata BEFORE the new WAV replaces it — the new format
        // chunk lacks loop points, so the loop would be lost on write-back.
        var origLoopPoint = stream.FormatChunk.LoopPoint;
        var origLoopBegin = stream.FormatChunk.LoopBegin;
        var origLoopEnd   = stream.FormatChunk.LoopEnd;
        var origPlayBegin = stream.FormatChunk.PlayBegin;
        var origPlayEnd   = stream.FormatChunk.PlayEnd;
        // Headroom is kept as well, so the rebuilt stream carries the original value.
        var origHeadroom = stream.FormatChunk.Headroom;

        // Samples are written out as mono PCM (multichannel input is downmixed), so the rebuilt
        // stream is always single-channel.
        var wavBytes = PcmWavWriter.ToMonoPcmWav(edited);
        stream.ParseWavFile(wavBytes);

        // Counts frames after the WAV is parsed, so a 48000-frame buffer gives Samples = 48000.
        var newSampleCount = (uint)edited.FrameCount;
        stream.FormatChunk.Samples = newSampleCount;
        stream.FormatChunk.Headroom = origHeadroom;
        // Restores loop metadata AND clamps it into bounds of the new sample count.
        RestoreLoopMetadata(stream.FormatChunk, newSampleCount, origLoopPoint, origLoopBegin,
                            origLoopEnd, origPlayBegin, origPlayEnd);
        // The old peak data describes the previous audio, so it is dropped before the peaks are
        // rebuilt.
        DropPeakChunk(stream);

        // A failed peak rebuild still saves the file, just without peaks.
        try { awc.BuildPeakChunks(); } catch { /* peaks are optional */ }
        // Order matters: chunk indices and stream infos must be rebuilt after all chunk data is
        // final, or offsets and sizes would describe the old layout.
        awc.BuildChunkIndices();
        awc.BuildStreamInfos();
        return awc.Save();
    }

    /// <summary>
    /// Rewrites the loop metadata onto the format chunk, clamped into bounds.
    /// Extracted from ReplaceStreamAudioAndSave so the arithmetic is testable.
    /// </summary>
    static void RestoreLoopMetadata(AwcFormatChunk fmt, uint newSampleCount, int loopPoint,
                                    ushort loopBegin, ushort loopEnd, byte playBegin, ushort playEnd)
    {
        // A negative point means "does not loop" and the other fields are then unused.
        if (loopPoint < 0)
        {
            fmt.LoopPoint = -1;
            return;
        }
        // Clamped to the last sample index; e.g. a loop point of 90000 with 48000 new samples
        // becomes 47999, and an empty stream gives 0.
        fmt.LoopPoint = (int)Math.Min((uint)loopPoint, newSampleCount == 0 ? 0u : newSampleCount - 1);
        // LoopBegin, LoopEnd and PlayEnd are 16-bit fields. LoopBegin is clamped to the last sample
        // index like LoopPoint, so it stays within the new length and before the clamped LoopEnd.
        fmt.LoopBegin = (ushort)Math.Min(loopBegin, newSampleCount == 0 ? 0u : Math.Min(newSampleCount - 1, ushort.MaxValue));
        // Zero is kept as zero; otherwise capped at the new length, e.g. LoopEnd 60000 with 48000
        // samples becomes 48000.
        fmt.LoopEnd   = loopEnd == 0
            ? (ushort)0
            : Math.Min(loopEnd, newSampleCount > ushort.MaxValue ? ushort.MaxValue : (ushort)newSampleCount);
        fmt.PlayBegin = playBegin;
        fmt.PlayEnd   = playEnd == 0
            ? (ushort)0
            : Math.Min(playEnd, newSampleCount > ushort.MaxValue ? ushort.MaxValue : (ushort)newSampleCount);
    }

    /// <summary>
    /// Clears the format chunk's peak value and removes the stream's Peak chunk, if any,
    /// without touching the other chunks.
    /// </summary>
    static void DropPeakChunk(AwcStream stream)
    {
        if (stream.FormatChunk != null) stream.FormatChunk.Peak = null;
        if (stream.PeakChunk != null)
        {
            // A null Chunks array is treated as empty, leaving Chunks as an empty array after
            // removal.
            var rest = (stream.Chunks ?? System.Array.Empty<AwcChunk>()).ToList();
            rest.Remove(stream.PeakChunk);
            stream.Chunks = rest.ToArray();
            stream.PeakChunk = null;
        }
    }
}
