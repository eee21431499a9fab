/*
 * Each test sends JSON requests to the engine through Run and reads the replies, which are keyed
 * by request id. Analyze replies are checked field by field. Preview replies carry a base64 WAV:
 * Validate decodes it and runs WavValidator with quality measurement on, and Decode also requires
 * that no issues are found before returning the header.
 */
using System.Text.Json;
using SpEngine.Audio;
using static SpEngine.Tests.Engine;

namespace SpEngine.Tests;

/// <summary>The ping, analyze and preview jobs, through the engine's stdin and stdout.</summary>
public class AudioJobTests
{
    [Fact]
    public void Ping_answers_pong()
    {
        var r = Run("", """{"id":"1","method":"ping"}""", "   ");
        Assert.Single(r);                     // blank lines get no reply
        Assert.True(r["1"].GetProperty("ok").GetBoolean());
        Assert.True(r["1"].GetProperty("data").GetProperty("pong").GetBoolean());
    }

    [Fact]
    public void Analyze_reports_wav_and_ogg_formats_and_refuses_a_missing_file()
    {
        // A half-second stereo tone at 48 kHz, so the expected duration is exactly 0.5.
        var wav = WriteWav(Path.Combine(TempDir(), "st.wav"), 48000, 2, Tone(48000, 2, 0.5, 0.5));
        var r = Run(
            Request("wav", "analyze", new { path = wav }),
            Request("ogg", "analyze", new { path = Ogg }),
            Request("missing", "analyze", new { path = wav + ".gone" }));

        var w = r["wav"].GetProperty("data");
        Assert.Equal((48000, 2, 0.5, "wav"), (w.GetProperty("sampleRate").GetInt32(), w.GetProperty("channels").GetInt32(),
            w.GetProperty("durationSeconds").GetDouble(), w.GetProperty("format").GetString()));
        var o = r["ogg"].GetProperty("data");
        Assert.Equal((44100, 1, "ogg"), (o.GetProperty("sampleRate").GetInt32(), o.GetProperty("channels").GetInt32(), o.GetProperty("format").GetString()));
        Assert.InRange(o.GetProperty("durationSeconds").GetDouble(), 0.29, 0.31);
        Assert.False(r["missing"].GetProperty("ok").GetBoolean());
        Assert.Contains("not found", r["missing"].GetProperty("error").GetString());
    }

    [Fact]
    public void Preview_renders_the_edit_pipeline_or_the_original()
    {
        // 0.2 s of silence, 0.5 s of tone at half scale, 0.2 s of silence, stereo at 48 kHz.
        var wav = WriteWav(Path.Combine(TempDir(), "st.wav"), 48000, 2, Tone(48000, 2, 0.5, 0.5, silence: 0.2));
        var edit = new { trimSilence = true, normalize = "Peak", gainDb = -6.0, fadeEdges = true, targetSampleRate = 22050 };
        // Stereo frames (0,0) (0,0.5) (0.5,0.5) (0,0): the first loud sample is a right channel's.
        var lr = WriteWav(Path.Combine(TempDir(), "lr.wav"), 8000, 2, [0, 0, 0, 16384, 16384, 16384, 0, 0]);
        var r = Run(
            Request("edit", "preview", new { path = wav, edit }),
            Request("lr", "preview", new { path = lr, edit = new { trimSilence = true, targetChannels = 2, targetSampleRate = 8000 } }),
            Request("orig", "preview", new { path = wav, original = true }),
            Request("ogg", "preview", new { path = Ogg, edit = new { normalize = "Rms" } }));

        var edited = Decode(r["edit"]);
        Assert.Equal((22050, 1, 16), (edited.SampleRate, edited.Channels, edited.BitsPerSample));
        // The 0.5 s tone at 22050 Hz is at most 11025 samples; the lower bound leaves room for
        // trimming and fading at the edges.
        Assert.InRange(edited.Samples, 22050 * 0.48, 22050 * 0.5);           // silence trimmed, rate lowered
        Assert.InRange(Validate(r["edit"]).Quality!.PeakDbfs, -6.3, -5.7);    // peak-normalized then -6 dB

        // Kept stereo through the edits, trimmed to whole frames, then written as a mono WAV.
        var stereo = Convert.FromBase64String(r["lr"].GetProperty("data").GetProperty("wavBase64").GetString()!);
        // 48 bytes is the 44-byte header plus two 16-bit samples, so only the frames (0,0.5) and
        // (0.5,0.5) survive the trim.
        Assert.Equal(48, stereo.Length);
        // Offset 22 is the fmt chunk's channel count (1). Offsets 44 and 46 are the two data
        // samples: the frames mixed to mono give 0.25 and 0.5 of full scale, which are 8192 and
        // 16384.
        Assert.Equal(new short[] { 1, 8192, 16384 }, new[] { 22, 44, 46 }.Select(o => BitConverter.ToInt16(stereo, o)));

        var original = Decode(r["orig"]);
        // Without edits nothing is trimmed, so all 0.9 s survive: 43200 mono samples at 48 kHz.
        Assert.Equal((48000, 1, (int)(48000 * 0.9)), (original.SampleRate, original.Channels, original.Samples));

        var rms = Decode(r["ogg"]);
        Assert.Equal(44100, rms.SampleRate);
        Assert.InRange(Validate(r["ogg"]).Quality!.PeakDbfs, -12, -10.5);    // a sine at -14 dBFS rms peaks near -11 dBFS
    }

    static WavValidation Validate(JsonElement reply)
    {
        // The reply is the assertion message, so a failed job shows its error text.
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return WavValidator.Validate(Convert.FromBase64String(reply.GetProperty("data").GetProperty("wavBase64").GetString()!), true);
    }

    static WavHeader Decode(JsonElement reply)
    {
        var v = Validate(reply);
        // With quality measured, an empty list also rules out truncation, clipping and DC offset
        // in the rendered WAV.
        Assert.Empty(v.Issues);
        return v.Header!;
    }
}
