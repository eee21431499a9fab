/*
 * Checks WavValidator on WAVs made by PcmWavWriter and then cut or built to break a rule. A
 * missing RIFF, fmt chunk, data chunk or samples counts as critical, while clipping, DC offset and
 * a data chunk shorter than its header counts as a warning.
 */
using SpEngine.Audio;

namespace SpEngine.Tests;

public class WavValidatorTests
{
    /// <summary>
    /// Dividing by 32767 undoes the writer's scaling, so each short comes back out unchanged.
    /// </summary>
    static byte[] Wav(params short[] samples) =>
        PcmWavWriter.ToMonoPcmWav(new SampleBuffer(samples.Select(s => s / 32767f).ToArray(), 8000, 1));

    static string[] Codes(byte[] wav, WavSeverity severity) =>
        WavValidator.Validate(wav, true).Issues.Where(i => i.Severity == severity).Select(i => i.Code).ToArray();

    [Fact]
    public void A_clean_clip_reads_its_header_and_quality_without_issues()
    {
        var v = WavValidator.Validate(Wav(0, 16384, -16384, 0), true);
        Assert.Empty(v.Issues);
        Assert.Equal(new WavHeader(1, 1, 8000, 16, 8, 4), v.Header);
        // 16384/32767 is about 0.5, which is -6.02 dBFS.
        Assert.Equal(-6.02, v.Quality!.PeakDbfs, 2);
        // Passing false skips the quality analysis, so Quality is null.
        Assert.Null(WavValidator.Validate(Wav(0, 1), false).Quality);
    }

    [Fact]
    public void Unplayable_files_are_critical()
    {
        var wav = Wav(1, 2, 3);
        Assert.Equal(new[] { "not_riff" }, Codes(new byte[] { 1, 2, 3 }, WavSeverity.Critical));
        // Removing bytes 12 to 35 drops the 24-byte fmt chunk and keeps the data chunk.
        Assert.Equal(new[] { "no_fmt" }, Codes([.. wav[..12], .. wav[36..]], WavSeverity.Critical));
        Assert.Equal(new[] { "no_data" }, Codes(wav[..36], WavSeverity.Critical));
        Assert.Equal(new[] { "no_samples" }, Codes(Wav(), WavSeverity.Critical));
    }

    [Fact]
    public void Clipping_dc_offset_and_a_short_data_chunk_are_warnings()
    {
        // A run of three full-scale samples counts as clipping, but the runs of two in the next
        // line do not.
        Assert.Equal(new[] { "clipping" }, Codes(Wav(0, 32767, 32767, 32767, 0, -32767, -32767, -32767, 0), WavSeverity.Warning));
        Assert.Empty(Codes(Wav(0, 32767, 32767, 0, -32767, -32767, 0), WavSeverity.Warning));
        // The samples average 1000, a constant offset above zero.
        Assert.Equal(new[] { "dc_offset" }, Codes(Wav(1000, 1200, 800, 1000), WavSeverity.Warning));

        var cut = Wav(100, -100, 100, -100)[..^4];
        var v = WavValidator.Validate(cut, true);
        Assert.Equal(new[] { "data_truncated" }, v.Issues.Select(i => i.Code));
        // The header still declares 8 data bytes, but only 4 are present, which counts as 2
        // samples.
        Assert.Equal((8, 2), (v.Header!.DataBytes, v.Header.Samples));
    }
}
