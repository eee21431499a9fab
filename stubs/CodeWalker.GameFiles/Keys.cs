// Plain stand-in for the key handling of CodeWalker.GameFiles, which no registry here serves.
// The stand-in archives are not encrypted, so nothing is ever decrypted with these tables:
// LoadFromPath fills the decrypt tables from gta5.exe's bytes, and Solve and BuildLUTs2 return
// tables of the shapes KeyProvider stores, copied from their input. No real key is derived.
namespace CodeWalker.GameFiles;

public static class GTA5Keys
{
    /// <summary>17 tables of 16 × 256 values.</summary>
    public static uint[][][] PC_NG_DECRYPT_TABLES { get; set; }
    public static uint[][][] PC_NG_ENCRYPT_TABLES { get; set; }
    public static GTA5NGLUT[][] PC_NG_ENCRYPT_LUTs { get; set; }

    public static void LoadFromPath(string path)
    {
        var exe = File.ReadAllBytes(Path.Combine(path, "gta5.exe"));
        int next = 0;
        uint NextByte() => exe.Length == 0 ? 0u : exe[next++ % exe.Length];
        PC_NG_DECRYPT_TABLES = Fill(17, () => Fill(16, () => Fill(256, NextByte)));
    }

    internal static T[] Fill<T>(int count, Func<T> make) => Enumerable.Range(0, count).Select(_ => make()).ToArray();
}

public sealed class GTA5NGLUT
{
    public uint[] LUT { get; set; } = new uint[256];
}

public static class RandomGauss
{
    public static uint[][] Solve(uint[][] tables) => tables.Select(t => (uint[])t.Clone()).ToArray();
}

public static class LookUpTableGenerator
{
    public static GTA5NGLUT[] BuildLUTs2(uint[][] tables) => tables.Select(t => new GTA5NGLUT { LUT = (uint[])t.Clone() }).ToArray();
}
