using System.Diagnostics;
using System.Text.Json;

namespace SpEngine.Tests;

/// <summary>Starts the built engine as a child process, as the desktop host does, and speaks its line protocol.</summary>
static class Engine
{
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

/// <summary>Each test gets a fresh stand-in game folder of its own.</summary>
public abstract class StandInGameTest
{
    protected readonly string Dir = Engine.TempDir();
    protected readonly string Gta, Sfx;

    protected StandInGameTest()
    {
        Gta = Path.Combine(Dir, "gta");
        StandInGame.Write(Gta);
        Sfx = Path.Combine(Gta, "x64", "audio", "sfx");
    }
}
