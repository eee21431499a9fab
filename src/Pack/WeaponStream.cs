namespace SpEngine.Pack;

/// <summary>
/// One streamed weapon clip: its hash, sample rate and sample count.
/// </summary>
public sealed record WeaponStream(string Hash, int SampleRate, int SampleCount);
