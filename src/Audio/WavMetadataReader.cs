/*
 * Declares records for a WAV file's header fields, its measured quality figures, and issues tagged
 * with a severity level.
 */
namespace SpEngine.Audio;

public sealed record WavHeader(int FormatCode, int Channels, int SampleRate, int BitsPerSample, int DataBytes, int Samples);

public sealed record WavQuality(double PeakDbfs, int ConsecutiveClippedSamples, double DcOffsetRatio);

public enum WavSeverity { Info, Warning, Critical }

public sealed record WavIssue(WavSeverity Severity, string Code, string Message);
