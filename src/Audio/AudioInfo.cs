namespace SpEngine.Audio;

/// <summary>Format info of an audio file: sample rate, channels, duration and format.</summary>
public sealed record AudioInfo(int SampleRate, int Channels, double DurationSeconds, string Format);
