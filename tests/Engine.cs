using System.Diagnostics;
using System.Text.Json;
using CodeWalker.GameFiles;
using SpEngine.Pack;

namespace SpEngine.Tests;

/// <summary>Starts the built engine as a child process, as the desktop host does, and speaks its line protocol.</summary>
static class Engine
{
    public static readonly string Ogg = Path.Combine(AppContext.BaseDirectory, "data", "tone.ogg");

    /// <summary>Writes the lines to the engine's stdin, closes it and returns the replies by id.</summary>
    public static Dictionary<string, JsonElement> Run(params string[] lines)
    {
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SpEngine.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        foreach (var line in lines) p.StandardInput.WriteLine(line);
        p.StandardInput.Close();
        var replies = new Dictionary<string, JsonElement>();
        string? reply;
        while ((reply = p.StandardOutput.ReadLine()) != null)
        {
            var root = JsonDocument.Parse(reply).RootElement;
            replies[root.GetProperty("id").GetString()!] = root;
        }
        Assert.True(p.WaitForExit(120_000), "engine did not exit");
        Assert.Equal("", stderr.Result);
        return replies;
    }

    public static string Request(string id, string method, object prms) =>
        JsonSerializer.Serialize(new { id, method, @params = prms });

    /// <summary>A PCM16 WAV of interleaved samples.</summary>
    public static string WriteWav(string path, int rate, int channels, short[] samples)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels);
        w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        return path;
    }

    /// <summary>A sine of the given amplitude (0..1), optionally framed by silence, as interleaved samples.</summary>
    public static short[] Tone(int rate, int channels, double seconds, double amplitude, double silence = 0)
    {
        int frames = (int)(rate * seconds), pad = (int)(rate * silence);
        var s = new short[(frames + 2 * pad) * channels];
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < channels; c++)
                s[(pad + f) * channels + c] = (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * 440 * f / rate));
        return s;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sp_test_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>Each test gets a fresh stand-in game folder of its own, and a clip to put in a pack.</summary>
public abstract class StandInGameTest
{
    protected readonly string Dir = Engine.TempDir();
    protected readonly string Gta, Sfx, Clip;

    protected StandInGameTest()
    {
        Gta = Path.Combine(Dir, "gta");
        StandInGame.Write(Gta);
        Sfx = Path.Combine(Gta, "x64", "audio", "sfx");
        Clip = Engine.WriteWav(Path.Combine(Dir, "clip.wav"), 22050, 1, Engine.Tone(22050, 1, 0.05, 0.5));   // 1102 samples
    }

    /// <summary>The streams of a bank in an archive, by the stand-in's stream name.</summary>
    protected static Dictionary<string, AwcStream> Bank(string rpfPath, string awcName)
    {
        var rpf = new RpfFile(rpfPath, Path.GetFileName(rpfPath));
        rpf.ScanStructure(null, null);
        var entry = rpf.AllEntries.OfType<RpfFileEntry>().First(e => e.NameLower == awcName);
        var awc = new AwcFile();
        awc.Load(rpf.ExtractFile(entry), entry);
        return awc.Streams.ToDictionary(s => Name(s.Hash.Hash));
    }

    static readonly string[] Names = ["ptl_pistol_tail", "ptl_pistol_shot", "ptl_pistol_unused", "ptl_combat_tail", "ptl_combat_shot",
        "smg_micro_tail", "smg_micro_shot", "snp_rifle_tail", "snp_rifle_shot", "menu_select", "head_shot", "menu_back",
        "bullet_whizz", "reload_pistol", "reload_smg_in", "reload_smg_out", "feet_concrete", "feet_grass", "feet_stairs"];
    static string Name(uint hash) => Names.FirstOrDefault(n => Joaat.Hash(n) == hash) ?? hash.ToString("X8");

    /// <summary>A pack folder whose two archives are plain text, enough for the installer.</summary>
    protected string Pack()
    {
        var pack = Path.Combine(Dir, "newpack");
        Directory.CreateDirectory(pack);
        foreach (var f in new[] { "RESIDENT.rpf", "WEAPONS_PLAYER.rpf" }) File.WriteAllText(Path.Combine(pack, f), "new " + f);
        return pack;
    }
}
