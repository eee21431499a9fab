using System.IO;

namespace SpEngine.Pack;

/// <summary>
/// Loads GTA V's keys from the game install and builds the PC NG encrypt tables from the
/// decrypt tables, so archives can be both read and written. Done once per process.
/// </summary>
public static class KeyProvider
{
    static readonly object Lock = new();
    static bool _loaded;

    public static void EnsureLoaded(string gtaFolder)
    {
        lock (Lock)
        {
            // Refuse a folder that is not a GTA V install before any keys are loaded.
            if (string.IsNullOrWhiteSpace(gtaFolder) || !File.Exists(Path.Combine(gtaFolder, "gta5.exe")))
                throw new FileNotFoundException(
                    $"gta5.exe not found in '{gtaFolder}'. A GTA V install is required to build packs.");
            // The lock makes the one-time load safe when several requests run at once.
            if (_loaded) return;

            CodeWalker.GameFiles.GTA5Keys.LoadFromPath(gtaFolder);

            // Encrypt tables are derived from the decrypt tables: tables 0, 1 and 16 are solved
            // directly, tables 2..15 become lookup tables.
            var dec = CodeWalker.GameFiles.GTA5Keys.PC_NG_DECRYPT_TABLES;
            // Placeholder tables fill every slot, so indices not solved below hold empty tables
            // rather than null.
            var enc = new uint[17][][];
            var encLut = new CodeWalker.GameFiles.GTA5NGLUT[17][];
            for (int i = 0; i < 17; i++)
            {
                enc[i] = new uint[16][];
                encLut[i] = new CodeWalker.GameFiles.GTA5NGLUT[16];
                for (int j = 0; j < 16; j++)
                {
                    enc[i][j] = new uint[256];
                    encLut[i][j] = new CodeWalker.GameFiles.GTA5NGLUT();
                }
            }
            enc[0]  = CodeWalker.GameFiles.RandomGauss.Solve(dec[0]);
            enc[1]  = CodeWalker.GameFiles.RandomGauss.Solve(dec[1]);
            for (int i = 2; i <= 15; i++) encLut[i] = CodeWalker.GameFiles.LookUpTableGenerator.BuildLUTs2(dec[i]);
            enc[16] = CodeWalker.GameFiles.RandomGauss.Solve(dec[16]);
            CodeWalker.GameFiles.GTA5Keys.PC_NG_ENCRYPT_TABLES = enc;
            CodeWalker.GameFiles.GTA5Keys.PC_NG_ENCRYPT_LUTs = encLut;
            // Set only after both tables are published; if any step throws, the next call tries
            // the whole load again.
            _loaded = true;
        }
    }
}
