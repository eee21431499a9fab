// Stand-in for the RPF archive classes of CodeWalker.GameFiles, which no registry here serves.
// Written from SpEngine's calls, on a simple format of its own: an archive is a plain zip file
// (System.IO.Compression) holding one entry per file, unencrypted. It cannot read a real game install.
using System.IO.Compression;

namespace CodeWalker.GameFiles;

/// <summary>A 32-bit name hash.</summary>
public struct MetaHash
{
    public uint Hash;
    public MetaHash(uint hash) { Hash = hash; }
}

public enum RpfEncryption { NG }

public abstract class RpfEntry
{
    public RpfFile File { get; internal set; }
    public string Name { get; internal set; }
    public string NameLower => Name.ToLowerInvariant();
}

public sealed class RpfDirectoryEntry : RpfEntry { }

public sealed class RpfFileEntry : RpfEntry { }

public sealed class RpfFile
{
    public RpfFile(string fpath, string name)
    {
        FilePath = fpath;
        Name = name;
        Root = new RpfDirectoryEntry { File = this, Name = "" };
    }

    public string FilePath { get; }
    public string Name { get; }
    public RpfDirectoryEntry Root { get; }
    /// <summary>The root followed by one entry per file; filled by ScanStructure.</summary>
    public List<RpfEntry> AllEntries { get; } = new();

    public void ScanStructure(Action<string> updateStatus, Action<string> errorLog)
    {
        using var zip = ZipFile.OpenRead(FilePath);
        AllEntries.Clear();
        AllEntries.Add(Root);
        AllEntries.AddRange(zip.Entries.Select(e => new RpfFileEntry { File = this, Name = e.FullName }));
    }

    public byte[] ExtractFile(RpfFileEntry entry)
    {
        using var zip = ZipFile.OpenRead(FilePath);
        var found = zip.GetEntry(entry.Name) ?? throw new FileNotFoundException($"{entry.Name} not in {Name}");
        using var src = found.Open();
        using var ms = new MemoryStream();
        src.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Writes an empty archive at folder/name, replacing any file there.</summary>
    public static RpfFile CreateNew(string folder, string name, RpfEncryption encryption)
    {
        var path = Path.Combine(folder, name);
        using (new ZipArchive(System.IO.File.Create(path), ZipArchiveMode.Create)) { }
        var rpf = new RpfFile(path, name);
        rpf.AllEntries.Add(rpf.Root);
        return rpf;
    }

    /// <summary>Adds a file to the archive on disk; a file of that name is replaced only when overwrite is set.</summary>
    public static RpfFileEntry CreateFile(RpfDirectoryEntry dir, string name, byte[] data, bool overwrite)
    {
        var rpf = dir.File;
        using (var zip = ZipFile.Open(rpf.FilePath, ZipArchiveMode.Update))
        {
            if (zip.GetEntry(name) is { } old)
            {
                if (!overwrite) throw new IOException($"{name} already exists in {rpf.Name}");
                old.Delete();
            }
            using var dst = zip.CreateEntry(name).Open();
            dst.Write(data);
        }
        rpf.AllEntries.RemoveAll(e => e is RpfFileEntry && e.Name == name);
        var entry = new RpfFileEntry { File = rpf, Name = name };
        rpf.AllEntries.Add(entry);
        return entry;
    }
}
