using SpEngine.Audio;

namespace SpEngine.Pack;

/// <summary>One slot's extracted output file, with its optional validation result.</summary>
public sealed record ExtractedSound(string Slot, string File, WavValidation? Validation = null);

/// <summary>A game AWC that was skipped, with the reason.</summary>
public sealed record ExtractSkipped(string Awc, string Reason);
