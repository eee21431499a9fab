/*
 * Holds one extraction run's output folder, the sounds written there, and the entries skipped.
 */
using System.Collections.Generic;

namespace SpEngine.Pack;

public sealed record ExtractResult(
	string OutputFolder,
	IReadOnlyList<ExtractedSound> Extracted,
	IReadOnlyList<ExtractSkipped> Skipped
);
