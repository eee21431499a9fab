using System.Text.Json;
using CodeWalker.GameFiles;
using SpEngine.Pack;
using static SpEngine.Tests.Engine;

namespace SpEngine.Tests;

/// <summary>The pack jobs through the engine's stdin and stdout, on a stand-in game folder.</summary>
public class PackJobTests : StandInGameTest
{
    /// <summary>Which streams of a bank differ between the game folder and the pack.</summary>
    string[] Changed(string pack, string rpf, string awc)
    {
        var before = Bank(Path.Combine(Sfx, rpf), awc);
        var after = Bank(Path.Combine(pack, rpf), awc);
        // Both sides must hold the same stream names, so a job may change streams but not add or
        // drop any.
        Assert.Equal(before.Keys, after.Keys);
        return before.Keys.Where(k => !AwcStreamPicker.SafeWav(before[k])!.SequenceEqual(AwcStreamPicker.SafeWav(after[k])!)).Order().ToArray();
    }

    static JsonElement Data(JsonElement reply)
    {
        // Printing the whole reply on failure shows the engine's error text.
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("data");
    }

    [Fact]
    public void Generate_puts_each_slotsClip_into_the_loudest_stream_of_its_bank()
    {
        var pack = Path.Combine(Dir, "pack");
        // 0.05 s at 22050 Hz is 1102 frames, and targetChannels 2 keeps the file stereo through
        // the pipeline.
        var stereo = WriteWav(Path.Combine(Dir, "stereo.wav"), 22050, 2, Tone(22050, 2, 0.05, 0.5));   // 1102 frames, kept stereo
        var r = Run(Request("g", "generate", new
        {
            outputFolder = pack, gtaFolder = Gta,
            slots = new object[] { new { slot = "PistolSound", sourcePath = Ogg, edit = new { } }, new { slot = "MicroSmg", sourcePath = stereo, edit = new { targetChannels = 2 } } },
        }));

        Assert.Equal(2, Data(r["g"]).GetProperty("slotsWritten").GetInt32());
        Assert.Equal(["ptl_pistol_shot"], Changed(pack, "WEAPONS_PLAYER.rpf", "ptl_pistol.awc"));
        Assert.Equal(["smg_micro_shot"], Changed(pack, "WEAPONS_PLAYER.rpf", "smg_micro.awc"));
        // Banks with no slot in the request are left as they were.
        Assert.Empty(Changed(pack, "WEAPONS_PLAYER.rpf", "snp_rifle.awc"));
        Assert.Empty(Changed(pack, "RESIDENT.rpf", "frontend.awc"));
        // The pistol stream now holds the 13230 samples made from tone.ogg.
        Assert.Equal(13230, Bank(Path.Combine(pack, "WEAPONS_PLAYER.rpf"), "ptl_pistol.awc")["ptl_pistol_shot"].SampleCount);

        // The clip is shorter than the stream's loop: the loop and play points are clamped into it.
        var smg = Bank(Path.Combine(pack, "WEAPONS_PLAYER.rpf"), "smg_micro.awc")["smg_micro_shot"].FormatChunk!;
        // The 1102-sample clip is shorter than the stream's loop. The loop point and loop start
        // land on the last index, 1101, and the loop and play ends land on the length, 1102. The
        // headroom field reads -100.
        Assert.Equal((1102u, 1101, (ushort)1101, (ushort)1102, (ushort)1102, (short)-100),
            (smg.Samples, smg.LoopPoint, smg.LoopBegin, smg.LoopEnd, smg.PlayEnd, smg.Headroom));
        Assert.NotNull(smg.Peak);
    }

    [Fact]
    public void Weapons_lists_the_banks_with_playable_streams_by_friendly_name()
    {
        // A single request to the engine, which lists the banks by friendly name, sorted by that
        // name.
        var weapons = Data(Run(Request("w", "weapons", new { gtaFolder = Gta }))["w"]).GetProperty("weapons");

        Assert.Equal(["Combat Pistol", "Lmg Heavy", "Micro SMG", "Pistol", "Sniper Rifle"],
            weapons.EnumerateArray().Select(w => w.GetProperty("friendlyName").GetString()));
        // In that sorted order, index 3 is "Pistol".
        var pistol = weapons[3];
        Assert.Equal("ptl_pistol.awc", pistol.GetProperty("awcName").GetString());
        // Each stream is reported as its hash in "0x" plus eight upper-case hex digits, a 22050 Hz
        // rate and 2205 samples (0.1 s). ptl_pistol_unused is not listed.
        Assert.Equal([$"0x{Joaat.Hash("ptl_pistol_tail"):X8}:22050:2205", $"0x{Joaat.Hash("ptl_pistol_shot"):X8}:22050:2205"],
            pistol.GetProperty("streams").EnumerateArray().Select(s =>
                $"{s.GetProperty("hash").GetString()}:{s.GetProperty("sampleRate").GetInt32()}:{s.GetProperty("sampleCount").GetInt32()}"));
    }

    [Fact]
    public void GenerateByAwc_replaces_chosen_streams_whole_banks_and_the_special_sounds()
    {
        var pack = Path.Combine(Dir, "pack");
        // Builds one replacement entry. Without stream hashes or wholeBank, the entry's own name
        // decides what gets replaced.
        object Rep(string awcName, uint[] streamHashes = null, bool wholeBank = false) =>
            new { awcName, sourcePath = Clip, edit = new { }, streamHashes, wholeBank };
        var r = Run(Request("a", "generateByAwc", new
        {
            outputFolder = pack, gtaFolder = Gta,
            replacements = new[]
            {
                Rep("snp_rifle", [Joaat.Hash("snp_rifle_tail")]), Rep("ptl_combat.awc", wholeBank: true),
                Rep("__kill__"), Rep("__reload__"), Rep("__footsteps__"),
            },
        }));

        Assert.Equal(6, Data(r["a"]).GetProperty("slotsWritten").GetInt32());
        Assert.Equal(["snp_rifle_tail"], Changed(pack, "WEAPONS_PLAYER.rpf", "snp_rifle.awc"));
        Assert.Equal(["ptl_combat_shot", "ptl_combat_tail"], Changed(pack, "WEAPONS_PLAYER.rpf", "ptl_combat.awc"));
        // A bank nobody asked for is left alone, even though it sits in the same archive.
        Assert.Empty(Changed(pack, "WEAPONS_PLAYER.rpf", "ptl_pistol.awc"));
        // __kill__ changes these three streams of frontend.awc.
        Assert.Equal(["head_shot", "menu_back", "menu_select"], Changed(pack, "RESIDENT.rpf", "frontend.awc"));
        Assert.Equal(["reload_pistol", "reload_smg_in", "reload_smg_out"], Changed(pack, "RESIDENT.rpf", "weapons.awc"));
        // __footsteps__ reaches two banks: two streams in feet_materials.awc and one in
        // feet_resident.awc.
        Assert.Equal(["feet_concrete", "feet_grass"], Changed(pack, "RESIDENT.rpf", "feet_materials.awc"));
        Assert.Equal(["feet_stairs"], Changed(pack, "RESIDENT.rpf", "feet_resident.awc"));
    }

    [Fact]
    public void Extract_writes_a_validated_wav_per_sound_and_reports_what_it_skipped()
    {
        var pack = Path.Combine(Dir, "pack");
        // A pistol pack made from Clip. Data makes the test stop here if generating it failed.
        Data(Run(Request("g", "generate", new
        {
            outputFolder = pack, gtaFolder = Gta, slots = new[] { new { slot = "PistolSound", sourcePath = Clip, edit = new { } } },
        }))["g"]);
        // This folder holds only WEAPONS_PLAYER.rpf, so every bank that lives in RESIDENT.rpf must
        // be reported as skipped.
        var half = Path.Combine(Dir, "half");
        Directory.CreateDirectory(half);
        File.Copy(Path.Combine(pack, "WEAPONS_PLAYER.rpf"), Path.Combine(half, "WEAPONS_PLAYER.rpf"));
        // The three extract requests run in one engine process and are told apart by their ids.
        var r = Run(
            Request("one", "extract", new { packFolder = pack, gtaFolder = Gta, outFolder = Path.Combine(Dir, "one") }),
            Request("all", "extract", new { packFolder = pack, gtaFolder = Gta, outFolder = Path.Combine(Dir, "all"), dumpAllStreams = true }),
            Request("half", "extract", new { packFolder = half, gtaFolder = Gta, outFolder = Path.Combine(Dir, "half_out") }));

        var one = Data(r["one"]);
        var sounds = one.GetProperty("extracted").EnumerateArray().ToDictionary(e => e.GetProperty("slot").GetString()!);
        Assert.Equal(["Combat Pistol", "Footsteps", "Kill Headshot Sound", "Lmg Heavy", "Micro SMG", "Pistol", "Reload Sound", "Sniper Rifle"],
            sounds.Keys.Order());
        foreach (var s in sounds.Values)
        {
            Assert.True(File.Exists(s.GetProperty("file").GetString()));
            // Each sound was written to disk and passed validation with no issues.
            Assert.Empty(s.GetProperty("validation").GetProperty("issues").EnumerateArray());
        }
        // The kill sound is found by name though frontend.awc has louder streams; reload and footsteps take their loudest.
        double Peak(string slot) => sounds[slot].GetProperty("validation").GetProperty("quality").GetProperty("peakDbfs").GetDouble();
        // The kill sound is chosen by its stream name, so its peak is 0.3 even though louder
        // streams exist in the same bank.
        Assert.Equal(20 * Math.Log10(0.3), Peak("Kill Headshot Sound"), 1);
        Assert.Equal(20 * Math.Log10(0.5), Peak("Reload Sound"), 1);
        Assert.Equal(20 * Math.Log10(0.4), Peak("Footsteps"), 1);
        // Extraction reads the pack's archive where it has one, so the peak is Clip's 0.5 and not
        // the 0.7 of the game's stream.
        Assert.Equal(20 * Math.Log10(0.5), Peak("Pistol"), 1);          // the pack's clip, not the game's 0.7 stream
        Assert.Equal(20 * Math.Log10(0.9), Peak("Sniper Rifle"), 1);
        // A bank with no playable stream gives no file, and it is reported as skipped together
        // with its reason.
        Assert.Equal("wpn_broken.awc: no streams matched the filter", Assert.Single(Skipped(one)));

        // With dumpAllStreams, each of the eight banks contributes its own count of streams, 17
        // files in all.
        Assert.Equal(2 + 2 + 2 + 2 + 2 + 1 + 3 + 3, Directory.GetFiles(Path.Combine(Dir, "all")).Length);
        // frontend.awc is reported twice, and each bank in the missing RESIDENT.rpf is skipped
        // with this reason.
        Assert.Equal(["wpn_broken.awc: no streams matched the filter", .. new[] { "frontend.awc", "frontend.awc", "weapons.awc", "feet_materials.awc", "feet_resident.awc" }
            .Select(a => a + ": rpf not present in pack folder")], Skipped(Data(r["half"])));
    }

    static string[] Skipped(JsonElement data) => data.GetProperty("skipped").EnumerateArray()
        .Select(s => $"{s.GetProperty("awc").GetString()}: {s.GetProperty("reason").GetString()}").ToArray();

    [Fact]
    public void Install_swaps_the_packs_archives_in_and_backs_up_the_originals()
    {
        var original = File.ReadAllBytes(Path.Combine(Sfx, "RESIDENT.rpf"));
        // The pack's two archives are plain text, which is enough because install only swaps files
        // and never parses them.
        Data(Run(Request("i", "install", new { packFolder = Pack(), gtaPath = Gta }))["i"]);

        Assert.Equal("new RESIDENT.rpf", File.ReadAllText(Path.Combine(Sfx, "RESIDENT.rpf")));
        Assert.Equal("new WEAPONS_PLAYER.rpf", File.ReadAllText(Path.Combine(Sfx, "WEAPONS_PLAYER.rpf")));
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(Sfx, "RESIDENT.rpf.spbak")));
        // One .spbak per archive, and no staged copy or marker is left behind.
        Assert.Equal(["RESIDENT.rpf", "RESIDENT.rpf.spbak", "WEAPONS_PLAYER.rpf", "WEAPONS_PLAYER.rpf.spbak"],
            Directory.GetFiles(Sfx).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Restore_puts_the_originals_back_and_removes_the_backups()
    {
        var original = File.ReadAllBytes(Path.Combine(Sfx, "WEAPONS_PLAYER.rpf"));
        // Installs in process with no running processes, so that the engine's restore has backups
        // to use.
        new Installer(() => []).Install(Pack(), Gta);
        Data(Run(Request("r", "restore", new { gtaPath = Gta }))["r"]);

        Assert.Equal(original, File.ReadAllBytes(Path.Combine(Sfx, "WEAPONS_PLAYER.rpf")));
        // Restoring moves the backups back and removes them, leaving only the two archives.
        Assert.Equal(["RESIDENT.rpf", "WEAPONS_PLAYER.rpf"], Directory.GetFiles(Sfx).Select(Path.GetFileName).Order());
    }
}
