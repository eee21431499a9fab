namespace SpEngine.Models;

/// <summary>A staged AWC replacement: the source bank plus the stream(s) inside it to replace.</summary>
public sealed record AwcReplacement(string AwcName, string SourcePath, EditSettings Edit)
{
    /// <summary>Stream hashes to replace within this bank.</summary>
    public uint[] StreamHashes { get; init; }

    /// <summary>True when every stream in the bank is replaced.</summary>
    public bool WholeBank { get; init; }
}

/// <summary>Options for the mastering chain.</summary>
public sealed record EditSettings
{
    public bool TrimSilence { get; init; }
    public bool FadeEdges { get; init; }
    /// <summary>
    /// No normalization is applied unless a mode is chosen.
    /// </summary>
    public NormalizeMode Normalize { get; init; } = NormalizeMode.None;
    public double GainDb { get; init; }
    /// <summary>
    /// Output is resampled to 44100 Hz unless another rate is set.
    /// </summary>
    public int TargetSampleRate { get; init; } = 44100;
    /// <summary>
    /// Only 1 (mono) and 2 (stereo) are meaningful here.
    /// </summary>
    public int TargetChannels { get; init; } = 1;      // 1 = mono, 2 = stereo
}

public sealed record PackSpec(
    string OutputFolder,
    string GtaFolder,
    IReadOnlyList<SlotSpec> Slots);

/// <summary>Result envelope returned by every engine operation.</summary>
public sealed record EngineResult(bool Ok, object? Data = null, string? Error = null, string? Detail = null)
{
    /// <summary>
    /// Ok is always true here, and Error and Detail stay null.
    /// </summary>
    public static EngineResult Success(object? data) => new(true, Data: data);
    /// <summary>
    /// Ok is always false here, and Data is always null.
    /// </summary>
    public static EngineResult Fail(string error, string? detail = null) => new(false, Error: error, Detail: detail);
}

/// <summary>How the mastering chain levels the clip.</summary>
public enum NormalizeMode { None, Peak, Rms }

/// <summary>The game sound slots a clip can be assigned to (see SlotMap).</summary>
public enum WeaponSlot { PistolSound, CombatSound, MicroSmg, SniperRifle }

/// <summary>The archive holding a slot's bank.</summary>
public enum TargetRpf { Weapons }
