// Stand-in for a GTA V install, which is not on these machines: writes a folder in the formats of
// the CodeWalker.GameFiles stand-in (stubs/CodeWalker.GameFiles) holding what the engine's pack
// jobs look for, and nothing else of the game. Streams are short generated tones, hashed by name.
//   dotnet run --project stubs/GameFolder -- DIR
using CodeWalker.GameFiles;
using SpEngine.Audio;
using SpEngine.Pack;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/GameFolder -- DIR");
    return 2;
}
StandInGame.Write(args[0]);
Console.WriteLine($"stand-in game folder written to {Path.GetFullPath(args[0])}");
return 0;

public static class StandInGame
{
    const int Rate = 22050;

    public static void Write(string dir)
    {
        var sfx = Path.Combine(dir, "x64", "audio", "sfx");
        Directory.CreateDirectory(sfx);
        File.WriteAllText(Path.Combine(dir, "gta5.exe"), "stand-in game executable: read by the key stand-in, never run");

        // Every weapon bank has a quieter stream before its loudest one. smg_micro's loudest stream
        // loops past any short clip, lmg_heavy has no friendly name, wpn_broken nothing playable.
        var smgShot = Tone("smg_micro_shot", 0.8, 0.2);
        smgShot.FormatChunk!.LoopPoint = 4000;
        smgShot.FormatChunk.LoopBegin = 4000;
        smgShot.FormatChunk.LoopEnd = 4410;
        smgShot.FormatChunk.PlayEnd = 4410;
        smgShot.FormatChunk.Headroom = -100;
        Archive(sfx, "WEAPONS_PLAYER.rpf",
            ("ptl_pistol.awc", Bank(Tone("ptl_pistol_tail", 0.2), Tone("ptl_pistol_shot", 0.7), NoSamples("ptl_pistol_unused"))),
            ("ptl_combat.awc", Bank(Tone("ptl_combat_tail", 0.1), Tone("ptl_combat_shot", 0.6))),
            ("smg_micro.awc", Bank(Tone("smg_micro_tail", 0.3), smgShot)),
            ("snp_rifle.awc", Bank(Tone("snp_rifle_tail", 0.25), Tone("snp_rifle_shot", 0.9))),
            ("lmg_heavy.awc", Bank(Tone("lmg_heavy_tail", 0.15), Tone("lmg_heavy_shot", 0.5))),
            ("wpn_broken.awc", Bank(NoFormat("wpn_broken_shot"), NoSamples("wpn_broken_tail"))));

        // The kill sound is quieter than frontend.awc's other streams, so only its name finds it.
        Archive(sfx, "RESIDENT.rpf",
            ("frontend.awc", Bank(Tone("menu_select", 0.8), Tone("head_shot", 0.3), Tone("menu_back", 0.6))),
            ("weapons.awc", Bank(Tone("bullet_whizz", 0.9), Tone("reload_pistol", 0.4), Tone("reload_smg_in", 0.5), Tone("reload_smg_out", 0.35))),
            ("feet_materials.awc", Bank(Tone("feet_concrete", 0.4), Tone("feet_grass", 0.2))),
            ("feet_resident.awc", Bank(Tone("feet_stairs", 0.3))));

        // The reload chain: weapon settings → multitrack container → simple sounds → streams.
        // The unarmed weapon has no reload sound; the impact sound leads to a stream that is not a reload.
        static MetaHash H(string name) => new(Joaat.Hash(name));
        var rel = new RelFile(null)
        {
            RelDatas =
            [
                new Dat151WeaponAudioSettings { NameHash = H("weapon_pistol"), ReloadSounds = H("pistol_reload_ss") },
                new Dat151WeaponAudioSettings { NameHash = H("weapon_smg"), ReloadSounds = H("smg_reload_mt") },
                new Dat151WeaponAudioSettings { NameHash = H("weapon_unarmed"), ReloadSounds = new MetaHash(0) },
                new Dat54SimpleSound { NameHash = H("pistol_reload_ss"), FileName = H("reload_pistol") },
                new Dat54MultitrackSound { NameHash = H("smg_reload_mt"), ChildSounds = [H("smg_reload_in_ss"), H("smg_reload_out_ss")] },
                new Dat54SimpleSound { NameHash = H("smg_reload_in_ss"), FileName = H("reload_smg_in") },
                new Dat54SimpleSound { NameHash = H("smg_reload_out_ss"), FileName = H("reload_smg_out") },
                new Dat54SimpleSound { NameHash = H("bullet_impact_ss"), FileName = H("bullet_whizz") },
            ],
        };
        Archive(Path.Combine(dir, "x64", "audio"), "audio_rel.rpf", ("weapons.rel", rel.Save()));
    }

    static void Archive(string folder, string name, params (string file, byte[] data)[] files)
    {
        var rpf = RpfFile.CreateNew(folder, name, RpfEncryption.NG);
        foreach (var (file, data) in files) RpfFile.CreateFile(rpf.Root, file, data, true);
    }

    static byte[] Bank(params AwcStream[] streams)
    {
        var awc = new AwcFile { Streams = streams };
        awc.BuildPeakChunks();
        awc.BuildChunkIndices();
        awc.BuildStreamInfos();
        return awc.Save();
    }

    /// <summary>A sine at the given amplitude (0..1) whose pitch follows the name.</summary>
    static AwcStream Tone(string name, double amplitude, double seconds = 0.1)
    {
        double hz = 200 + Joaat.Hash(name) % 800;
        var samples = Enumerable.Range(0, (int)(Rate * seconds))
            .Select(i => (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / Rate))).ToArray();
        var stream = new AwcStream(new MetaHash(Joaat.Hash(name)));
        stream.ParseWavFile(PcmWavWriter.ToMonoPcmWav(new SampleBuffer(samples, Rate, 1)));
        return stream;
    }

    static AwcStream NoSamples(string name) =>
        new(new MetaHash(Joaat.Hash(name))) { Chunks = [new AwcFormatChunk { SamplesPerSecond = Rate }] };

    static AwcStream NoFormat(string name) =>
        new(new MetaHash(Joaat.Hash(name))) { Chunks = [new AwcDataChunk { Data = new byte[400] }] };
}
