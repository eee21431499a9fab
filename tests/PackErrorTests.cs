using CodeWalker.GameFiles;
using SpEngine.Models;
using SpEngine.Pack;
using static SpEngine.Tests.Engine;

namespace SpEngine.Tests;

/// <summary>The error paths the pack jobs rest on, and the rules of the stream picker.</summary>
public class PackErrorTests : StandInGameTest
{
    readonly string _out;

    public PackErrorTests() { _out = Path.Combine(Dir, "out"); }

    [Fact]
    public void Generate_refuses_bad_specs_before_writing_anything()
    {
        // 2205 zero samples is 0.1 s of silence at 22050 Hz, so trimming it leaves nothing.
        var silent = WriteWav(Path.Combine(Dir, "silent.wav"), 22050, 1, new short[2205]);
        var builder = new PackBuilder();

        var unmapped = Assert.Throws<InvalidOperationException>(() => builder.Generate(
            new PackSpec(_out, Gta, [new SlotSpec(WeaponSlot.PistolSound, Clip, new()), new SlotSpec((WeaponSlot)99, Clip, new())])));
        // One valid slot next to the unknown slot 99 still fails, and the message names only 99.
        Assert.Contains("slot(s): 99", unmapped.Message);

        var empty = Assert.Throws<InvalidOperationException>(() => builder.Generate(_out, Gta,
            [new AwcReplacement("ptl_pistol", silent, new() { TrimSilence = true })]));
        Assert.Contains("processed audio is empty", empty.Message);

        var missing = Assert.Throws<InvalidOperationException>(() => builder.Generate(_out, Gta,
            [new AwcReplacement("ptl_pistol", Clip, new()), new AwcReplacement("nope.awc", Clip, new())]));
        // Bank names work with or without ".awc". Only the one that cannot be found is listed.
        Assert.Equal("target AWC(s) not found in either RPF: nope.awc", missing.Message);

        // Passing the temp folder instead of the game folder leaves no archives to read.
        Assert.Throws<FileNotFoundException>(() => builder.Generate(_out, Dir, [new AwcReplacement("ptl_pistol", Clip, new())]));
        // None of the four failed calls created the output folder.
        Assert.False(Directory.Exists(_out));
    }

    [Fact]
    public void Picker_takes_the_loudest_stream_and_never_a_silent_or_empty_one()
    {
        var streams = Bank(Path.Combine(Sfx, "WEAPONS_PLAYER.rpf"), "ptl_pistol.awc");
        Assert.Same(streams["ptl_pistol_shot"], AwcStreamPicker.PickLoudest(streams.Values));

        var silent = new AwcStream(new MetaHash(1));
        // A stream made from 100 zero samples, written as a mono WAV.
        silent.ParseWavFile(SpEngine.Audio.PcmWavWriter.ToMonoPcmWav(new(new float[100], 8000, 1)));
        // When no candidate qualifies, the picker returns null instead of picking one anyway.
        Assert.Null(AwcStreamPicker.PickLoudest([silent, streams["ptl_pistol_unused"]]));
    }

    [Fact]
    public void Install_is_refused_while_the_game_runs_or_holds_an_archive()
    {
        var original = File.ReadAllBytes(Path.Combine(Sfx, "RESIDENT.rpf"));
        // The installer is given a function that lists the running process names. Having "GTA5"
        // among them is enough to refuse.
        Assert.Throws<GameRunningException>(() => new Installer(() => ["bash", "GTA5"]).Install(Pack(), Gta));
        // Opening the archive with FileShare.Read stands in for the game holding it, and the
        // refusal message names that file.
        using (File.Open(Path.Combine(Sfx, "WEAPONS_PLAYER.rpf"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var held = Assert.Throws<GameRunningException>(() => new Installer(() => ["bash"]).Install(Pack(), Gta));
            Assert.Contains("WEAPONS_PLAYER.rpf", held.Message);
        }
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(Sfx, "RESIDENT.rpf")));
        // The refused installs left no backups or staged copies next to the two archives.
        Assert.Equal(2, Directory.GetFiles(Sfx).Length);
    }

    [Fact]
    public void An_interrupted_install_is_repaired_on_the_next_one()
    {
        // A killed install: backups taken, RESIDENT.rpf half swapped, a staged copy and the marker left.
        var original = File.ReadAllBytes(Path.Combine(Sfx, "RESIDENT.rpf"));
        // This recreates the leftovers of an interrupted install: .spbak backups, a half-written
        // archive, a .sptmp staged copy and the in-progress marker.
        foreach (var f in new[] { "RESIDENT.rpf", "WEAPONS_PLAYER.rpf" }) File.Copy(Path.Combine(Sfx, f), Path.Combine(Sfx, f + ".spbak"));
        File.WriteAllText(Path.Combine(Sfx, "RESIDENT.rpf"), "half written");
        File.WriteAllText(Path.Combine(Sfx, "WEAPONS_PLAYER.rpf.sptmp"), "staged");
        File.WriteAllText(Path.Combine(Sfx, ".sp-install-in-progress"), "");

        // The next install's pack lacks an archive, so it stops right after the repair.
        var pack = Pack();
        File.Delete(Path.Combine(pack, "WEAPONS_PLAYER.rpf"));
        // The repair runs first, and only then does the missing pack archive stop the install.
        Assert.Throws<FileNotFoundException>(() => new Installer(() => []).Install(pack, Gta));

        Assert.Equal(original, File.ReadAllBytes(Path.Combine(Sfx, "RESIDENT.rpf")));
        // The backups, the staged copy and the marker are all gone, and RESIDENT.rpf holds its
        // original bytes again.
        Assert.Equal(["RESIDENT.rpf", "WEAPONS_PLAYER.rpf"], Directory.GetFiles(Sfx).Select(Path.GetFileName).Order());
    }
}
