// Stand-in for the REL audio data classes of CodeWalker.GameFiles, which no registry here serves.
// Written from SpEngine's calls, on a small binary layout of typed records of its own
// (little-endian): "REL ", record count, then per record its type byte, its name hash and its
// fields. It cannot read a real game's audio data.
namespace CodeWalker.GameFiles;

public class RelData
{
    public MetaHash NameHash { get; set; }
}

/// <summary>A weapon's audio settings; ReloadSounds names the sound played on reload (0: none).</summary>
public sealed class Dat151WeaponAudioSettings : RelData
{
    public MetaHash ReloadSounds { get; set; }
}

/// <summary>A leaf sound: FileName is the hash of the stream it plays.</summary>
public sealed class Dat54SimpleSound : RelData
{
    public MetaHash FileName { get; set; }
}

/// <summary>A sound that plays its child sounds together.</summary>
public sealed class Dat54MultitrackSound : RelData
{
    public MetaHash[] ChildSounds { get; set; } = [];
}

public sealed class RelFile
{
    const uint Magic = 0x204C4552; // "REL "

    public RelFile(RpfFileEntry entry) { }

    public RelData[] RelDatas { get; set; } = [];

    public void Load(byte[] data, RpfFileEntry entry)
    {
        using var r = new BinaryReader(new MemoryStream(data));
        if (data.Length < 8 || r.ReadUInt32() != Magic) throw new InvalidDataException($"{entry?.Name} is not a REL file");
        RelDatas = new RelData[r.ReadInt32()];
        for (int i = 0; i < RelDatas.Length; i++)
        {
            byte type = r.ReadByte();
            var name = new MetaHash(r.ReadUInt32());
            RelDatas[i] = type switch
            {
                0 => new Dat151WeaponAudioSettings { NameHash = name, ReloadSounds = new MetaHash(r.ReadUInt32()) },
                1 => new Dat54SimpleSound { NameHash = name, FileName = new MetaHash(r.ReadUInt32()) },
                2 => new Dat54MultitrackSound
                {
                    NameHash = name,
                    ChildSounds = Enumerable.Range(0, r.ReadInt32()).Select(_ => new MetaHash(r.ReadUInt32())).ToArray(),
                },
                _ => throw new InvalidDataException($"unknown REL record type {type}"),
            };
        }
    }

    public byte[] Save()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Magic); w.Write(RelDatas.Length);
        foreach (var d in RelDatas)
        {
            switch (d)
            {
                case Dat151WeaponAudioSettings s: w.Write((byte)0); w.Write(d.NameHash.Hash); w.Write(s.ReloadSounds.Hash); break;
                case Dat54SimpleSound s: w.Write((byte)1); w.Write(d.NameHash.Hash); w.Write(s.FileName.Hash); break;
                case Dat54MultitrackSound s:
                    w.Write((byte)2); w.Write(d.NameHash.Hash); w.Write(s.ChildSounds.Length);
                    foreach (var c in s.ChildSounds) w.Write(c.Hash);
                    break;
            }
        }
        return ms.ToArray();
    }
}
