// Stand-in for the AWC audio bank classes of CodeWalker.GameFiles, which no registry here serves.
// Written from SpEngine's calls, on a small binary layout of its own (little-endian):
//   "AWCS", stream count, chunk count,
//   stream infos  (hash uint, chunk count int, samples uint) per stream,
//   chunk indices (type byte, offset int, size int) per chunk, stream by stream,
//   then the chunks. Audio is PCM16 mono. It cannot read a real game bank.
namespace CodeWalker.GameFiles;

public abstract class AwcChunk
{
    internal abstract byte Type { get; }
    internal abstract byte[] ToBytes();

    internal static AwcChunk Read(byte type, byte[] bytes) => type switch
    {
        AwcFormatChunk.TypeId => AwcFormatChunk.FromBytes(bytes),
        AwcDataChunk.TypeId => new AwcDataChunk { Data = bytes },
        AwcPeakChunk.TypeId => new AwcPeakChunk { Data = Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToUInt16(bytes, i * 2)).ToArray() },
        _ => throw new InvalidDataException($"unknown AWC chunk type {type}"),
    };
}

public sealed class AwcFormatChunk : AwcChunk
{
    internal const byte TypeId = 0;
    public uint Samples { get; set; }
    public int LoopPoint { get; set; } = -1;
    public ushort SamplesPerSecond { get; set; }
    public short Headroom { get; set; }
    public ushort LoopBegin { get; set; }
    public ushort LoopEnd { get; set; }
    public byte PlayBegin { get; set; }
    public ushort PlayEnd { get; set; }
    public ushort? Peak { get; set; }

    internal override byte Type => TypeId;

    internal override byte[] ToBytes()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Samples); w.Write(LoopPoint); w.Write(SamplesPerSecond); w.Write(Headroom);
        w.Write(LoopBegin); w.Write(LoopEnd); w.Write(PlayBegin); w.Write(PlayEnd);
        w.Write(Peak.HasValue); w.Write(Peak ?? 0);
        return ms.ToArray();
    }

    internal static AwcFormatChunk FromBytes(byte[] bytes)
    {
        using var r = new BinaryReader(new MemoryStream(bytes));
        var f = new AwcFormatChunk
        {
            Samples = r.ReadUInt32(), LoopPoint = r.ReadInt32(), SamplesPerSecond = r.ReadUInt16(), Headroom = r.ReadInt16(),
            LoopBegin = r.ReadUInt16(), LoopEnd = r.ReadUInt16(), PlayBegin = r.ReadByte(), PlayEnd = r.ReadUInt16(),
        };
        bool hasPeak = r.ReadBoolean();
        ushort peak = r.ReadUInt16();
        f.Peak = hasPeak ? peak : null;
        return f;
    }
}

/// <summary>The stream's PCM16 mono samples.</summary>
public sealed class AwcDataChunk : AwcChunk
{
    internal const byte TypeId = 1;
    public byte[] Data { get; set; } = [];
    internal override byte Type => TypeId;
    internal override byte[] ToBytes() => Data;
}

/// <summary>The largest absolute sample of each block of <see cref="AwcFile.PeakBlock"/> samples.</summary>
public sealed class AwcPeakChunk : AwcChunk
{
    internal const byte TypeId = 2;
    public ushort[] Data { get; set; } = [];
    internal override byte Type => TypeId;
    internal override byte[] ToBytes() => Data.SelectMany(BitConverter.GetBytes).ToArray();
}

public sealed class AwcStream
{
    public AwcStream(MetaHash hash) { Hash = hash; }

    public MetaHash Hash { get; }
    /// <summary>The bank stores one hash per stream, so this is the same as Hash.</summary>
    public MetaHash HashAdjusted => Hash;
    public string Name => Hash.Hash.ToString("X8");
    public AwcChunk[] Chunks { get; set; } = [];
    public AwcFormatChunk? FormatChunk => Chunks.OfType<AwcFormatChunk>().FirstOrDefault();
    public AwcDataChunk? DataChunk => Chunks.OfType<AwcDataChunk>().FirstOrDefault();
    public AwcPeakChunk? PeakChunk
    {
        get => Chunks.OfType<AwcPeakChunk>().FirstOrDefault();
        set => Put(value);
    }
    public int SampleCount => (int)(FormatChunk?.Samples ?? 0);
    public int SamplesPerSecond => FormatChunk?.SamplesPerSecond ?? 0;

    /// <summary>Replaces the stream's format and data with a mono PCM16 WAV's; the new format does not loop.</summary>
    public void ParseWavFile(byte[] wav)
    {
        int rate = 0;
        byte[]? pcm = null;
        bool riff = wav.Length >= 12 && wav[0] == 'R' && wav[1] == 'I' && wav[2] == 'F' && wav[3] == 'F';
        for (int i = 12; riff && i + 8 <= wav.Length;)
        {
            string tag = System.Text.Encoding.ASCII.GetString(wav, i, 4);
            int size = BitConverter.ToInt32(wav, i + 4);
            if (tag == "fmt " && i + 24 <= wav.Length && BitConverter.ToInt16(wav, i + 8) == 1
                && BitConverter.ToInt16(wav, i + 10) == 1 && BitConverter.ToInt16(wav, i + 22) == 16)
                rate = BitConverter.ToInt32(wav, i + 12);
            if (tag == "data") { pcm = wav[(i + 8)..Math.Min(wav.Length, i + 8 + size)]; break; }
            i += 8 + size + (size & 1);
        }
        if (rate == 0 || pcm == null) throw new InvalidDataException("not a mono PCM16 WAV");
        Put(new AwcFormatChunk { Samples = (uint)(pcm.Length / 2), SamplesPerSecond = (ushort)rate });
        Put(new AwcDataChunk { Data = pcm });
    }

    /// <summary>The stream as a mono PCM16 WAV at its rate.</summary>
    public byte[] GetWavFile()
    {
        var fmt = FormatChunk;
        var data = DataChunk?.Data;
        if (fmt == null || data == null || data.Length == 0)
            throw new InvalidOperationException($"stream {Name} has no audio data");
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        int rate = fmt.SamplesPerSecond;
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        return ms.ToArray();
    }

    void Put<T>(T? chunk) where T : AwcChunk =>
        Chunks = Chunks.Where(c => c is not T).Concat(chunk == null ? Array.Empty<AwcChunk>() : new AwcChunk[] { chunk }).ToArray();
}

public sealed class AwcFile
{
    const uint Magic = 0x53435741; // "AWCS"
    internal const int PeakBlock = 4096;

    (uint hash, int chunks, uint samples)[] _streamInfos = [];
    (byte type, int offset, int size)[] _chunkIndices = [];

    public AwcStream[] Streams { get; set; } = [];

    public void Load(byte[] data, RpfFileEntry entry)
    {
        using var r = new BinaryReader(new MemoryStream(data));
        if (data.Length < 12 || r.ReadUInt32() != Magic) throw new InvalidDataException($"{entry?.Name} is not an AWC bank");
        int streamCount = r.ReadInt32(), chunkCount = r.ReadInt32();
        _streamInfos = Enumerable.Range(0, streamCount).Select(_ => (r.ReadUInt32(), r.ReadInt32(), r.ReadUInt32())).ToArray();
        _chunkIndices = Enumerable.Range(0, chunkCount).Select(_ => (r.ReadByte(), r.ReadInt32(), r.ReadInt32())).ToArray();
        int next = 0;
        Streams = new AwcStream[streamCount];
        for (int s = 0; s < streamCount; s++)
        {
            var (hash, chunks, _) = _streamInfos[s];
            Streams[s] = new AwcStream(new MetaHash(hash))
            {
                Chunks = _chunkIndices[next..(next + chunks)]
                    .Select(c => AwcChunk.Read(c.type, data[c.offset..(c.offset + c.size)])).ToArray(),
            };
            next += chunks;
        }
    }

    /// <summary>Writes the stream infos and chunk indices as last built or loaded, then every chunk.</summary>
    public byte[] Save()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Magic); w.Write(_streamInfos.Length); w.Write(_chunkIndices.Length);
        foreach (var (hash, chunks, samples) in _streamInfos) { w.Write(hash); w.Write(chunks); w.Write(samples); }
        foreach (var (type, offset, size) in _chunkIndices) { w.Write(type); w.Write(offset); w.Write(size); }
        foreach (var chunk in Streams.SelectMany(s => s.Chunks)) w.Write(chunk.ToBytes());
        return ms.ToArray();
    }

    /// <summary>Gives each stream with data a peak chunk and its format chunk's Peak.</summary>
    public void BuildPeakChunks()
    {
        foreach (var s in Streams)
        {
            var data = s.DataChunk?.Data;
            if (s.FormatChunk == null || data == null || data.Length < 2) continue;
            var peaks = new ushort[(data.Length / 2 + PeakBlock - 1) / PeakBlock];
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                int block = i / 2 / PeakBlock;
                peaks[block] = (ushort)Math.Max(peaks[block], Math.Abs((int)BitConverter.ToInt16(data, i)));
            }
            s.PeakChunk = new AwcPeakChunk { Data = peaks };
            s.FormatChunk.Peak = peaks.Max();
        }
    }

    /// <summary>Records where every chunk lands after the header.</summary>
    public void BuildChunkIndices()
    {
        var chunks = Streams.SelectMany(s => s.Chunks).ToList();
        int offset = 12 + Streams.Length * 12 + chunks.Count * 9;
        _chunkIndices = chunks.Select(c =>
        {
            int size = c.ToBytes().Length;
            offset += size;
            return (c.Type, offset - size, size);
        }).ToArray();
    }

    /// <summary>Records each stream's hash, chunk count and sample count.</summary>
    public void BuildStreamInfos() =>
        _streamInfos = Streams.Select(s => (s.Hash.Hash, s.Chunks.Length, (uint)s.SampleCount)).ToArray();
}
