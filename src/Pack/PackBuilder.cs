/*
 * Rebuilds two of the game's stock sound archives with user audio swapped into chosen AWC banks. A
 * per-slot spec is first turned into AWC replacements through SlotMap, and special routing names
 * are expanded into real bank names. Then each stock archive in the game's sfx folder is scanned,
 * and matching banks are rebuilt from decoded, edited source audio. Every file entry is copied
 * into a new archive in a temp folder, and both archives are then copied to the output folder.
 * Game keys must be loaded before any archive is opened.
 */
using CodeWalker.GameFiles;
using SpEngine.Audio;
using SpEngine.Models;

namespace SpEngine.Pack;

/// <summary>Result of a pack build: the folder the pack was written to and the number of replaced AWC banks.</summary>
public sealed record GenerateResult(string OutputFolder, int SlotsWritten);

/// <summary>Builds the replacement pack: reads the game's stock audio archives and rewrites the
/// targeted AWCs, writing the rebuilt archives to an output folder.</summary>
public sealed class PackBuilder
{
    /// <summary>
    /// These helpers are created once per builder and reused for every replacement in each build.
    /// </summary>
    private readonly AudioDecoder _decoder = new();
    private readonly AudioPipeline _pipeline = new();
    private readonly AwcBuilder _awc = new();

    /// <summary>Generates the pack from a per-slot spec: every used slot's audio goes into its
    /// game sound's AWC (loudest variant, per <see cref="SlotMap"/>), in one folder.</summary>
    public GenerateResult Generate(PackSpec spec)
    {
        // Slots without a SlotMap entry fail the whole build before any work starts, and Distinct
        // lists each missing slot only once.
        var unmapped = spec.Slots.Select(s => s.Slot).Distinct()
            .Where(s => !SlotMap.Map.ContainsKey(s)).ToList();
        if (unmapped.Count > 0)
            throw new InvalidOperationException(
                $"no AWC target mapped yet for slot(s): {string.Join(", ", unmapped)} (see docs/pack-anatomy.md §6)");

        // Each slot becomes a replacement for its mapped AWC bank, carrying the slot's source path
        // and edit settings.
        var replacements = spec.Slots
            .Select(s => new AwcReplacement(SlotMap.Map[s.Slot].AwcName, s.SourcePath, s.Edit)).ToList();
        return Generate(spec.OutputFolder, spec.GtaFolder, replacements);
    }

    /// <summary>Generates a pack at an explicit output folder from resolved AWC replacements.</summary>
    public GenerateResult Generate(string outputFolder, string gtaFolder, IReadOnlyList<AwcReplacement> replacements)
    {
        // Resolve the game's keys from the chosen game folder BEFORE reading any protected RPF.
        KeyProvider.EnsureLoaded(gtaFolder);

        var gtaPath = Path.Combine(gtaFolder, "x64", "audio", "sfx");

        // "__kill__" routes to frontend.awc as a whole-bank replacement.
        // "__reload__" routes to weapons.awc, replacing only the reload streams.
        // "__footsteps__" replaces every footsteps bank whole, the same sound for every surface.
        replacements = replacements.SelectMany(r => r.AwcName switch
        {
            "__kill__" => [r with { AwcName = "frontend.awc", WholeBank = true }],
            "__reload__" => [r with { AwcName = "weapons.awc", StreamHashes = SpecialSounds.ReloadStreamHashes(gtaFolder) }],
            "__footsteps__" => SpecialSounds.FootstepsAwcs
                .Select(awc => r with { AwcName = awc, WholeBank = true }),
            _ => [r]
        }).ToList();

        // Names are normalized to lower case with an ".awc" suffix, so "PTL_Pistol" becomes
        // "ptl_pistol.awc" and matches the archive's NameLower values. ToDictionary throws if two
        // replacements resolve to the same bank, such as two slots sharing one AWC.
        var byAwc = replacements.ToDictionary(
            r => (r.AwcName.EndsWith(".awc", StringComparison.OrdinalIgnoreCase) ? r.AwcName : r.AwcName + ".awc").ToLowerInvariant(),
            r => r,
            StringComparer.OrdinalIgnoreCase);

        // Archives are built in a unique temp folder, so the output folder only receives them
        // after both builds succeed. The finally block removes the temp folder on success or
        // failure.
        var tempDir = Path.Combine(Path.GetTempPath(), "sp_gen_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        int written;
        try
        {
            written = BuildRpfs(gtaPath, tempDir, byAwc);
            Directory.CreateDirectory(outputFolder);
            foreach (var rpf in new[] { "RESIDENT.rpf", "WEAPONS_PLAYER.rpf" })
                File.Copy(Path.Combine(tempDir, rpf), Path.Combine(outputFolder, rpf), overwrite: true);
        }
        finally
        {
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true);
        }

        // The count is replaced banks, not slots, so one footsteps replacement adds one for each
        // footsteps bank it covers.
        return new GenerateResult(outputFolder, written);
    }

    /// <summary>
    /// Rebuilds both stock archives into outputDir and returns how many banks were replaced. It
    /// throws if any requested bank exists in neither archive.
    /// </summary>
    private int BuildRpfs(string gtaPath, string outputDir, Dictionary<string, AwcReplacement> byAwc)
    {
        int replacedCount = 0;
        var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Both archives are rebuilt even when no replacement targets one of them. A bank name
        // found in both would be replaced and counted in each.
        foreach (var rpfName in new[] { "WEAPONS_PLAYER.rpf", "RESIDENT.rpf" })
        {
            var originalPath = Path.Combine(gtaPath, rpfName);
            if (!File.Exists(originalPath))
                throw new FileNotFoundException($"stock archive not found: {originalPath}", originalPath);

            var source = new RpfFile(originalPath, rpfName);
            source.ScanStructure(null, null);
            // These names let the loop skip replacements whose bank belongs to the other archive.
            var awcEntryNames = source.AllEntries.OfType<RpfFileEntry>()
                .Where(e => e.NameLower.EndsWith(".awc"))
                .Select(e => e.NameLower).ToHashSet();

            var replacedData = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var (awcName, rep) in byAwc)
            {
                if (!awcEntryNames.Contains(awcName)) continue;
                var itemCtx = $"{awcName} (source: {Path.GetFileName(rep.SourcePath)})";
                try
                {
                    if (!File.Exists(rep.SourcePath))
                        throw new FileNotFoundException($"source audio file not found: {rep.SourcePath}");
                    var entry = source.AllEntries.OfType<RpfFileEntry>().First(e => e.NameLower == awcName);
                    var awcFile = new AwcFile();
                    awcFile.Load(source.ExtractFile(entry), entry);

                    var decoded = _decoder.Decode(rep.SourcePath);
                    var buffer = _pipeline.Apply(decoded, rep.Edit);
                    // A clip whose samples are all removed by the pipeline is rejected here,
                    // before any stream is rewritten.
                    if (buffer.Samples.Length == 0)
                        throw new InvalidOperationException("the processed audio is empty — the file may be silent, " +
                            "or 'Trim silence' removed everything. Turn off Trim silence or use a longer/louder clip.");

                    // Streams to replace: the explicit set, every matching stream (alts), or the loudest one.
                    var audioStreams = awcFile.Streams.Where(s => s.SampleCount > 0 && s.FormatChunk != null).ToList();
                    // Explicit hashes take precedence, then WholeBank, then the single loudest
                    // stream. An empty hash array counts as no hashes, and only streams with
                    // samples and a format chunk are candidates.
                    var wanted = rep.StreamHashes is { Length: > 0 }
                        ? new HashSet<uint>(rep.StreamHashes)
                        : null;
                    var targets = wanted != null ? audioStreams.Where(s => wanted.Contains(s.Hash.Hash)).ToList()
                        : rep.WholeBank ? audioStreams
                        : AwcStreamPicker.PickLoudest(audioStreams) is { } one ? [one] : new List<AwcStream>();
                    if (targets.Count == 0)
                        throw new InvalidOperationException($"no matching streams found to replace in {awcName}");

                    // Each call gets the same awcFile, and its returned bytes overwrite data, so
                    // the stored bank is the result of the last call.
                    var data = awcFile.Save();
                    foreach (var target in targets)
                    {
                        try { data = _awc.ReplaceStreamAudioAndSave(awcFile, target, buffer); }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException(
                                $"failed writing stream 0x{target.Hash.Hash:X8} in {awcName}: {ex.Message}", ex);
                        }
                    }
                    replacedData[awcName] = data;
                    matched.Add(awcName);
                    replacedCount++;
                }
                catch (Exception ex) when (ex is not InvalidOperationException && ex is not FileNotFoundException)
                {
                    throw new InvalidOperationException($"error processing {itemCtx}: {ex.Message}", ex);
                }
            }

            var normalEntries = source.AllEntries.OfType<RpfFileEntry>().ToList();
            // The new archive uses NG encryption. Every file entry of the stock archive is written
            // in order, and rebuilt bytes are used where the lower-case name matches a replaced
            // bank.
            var newRpf = RpfFile.CreateNew(outputDir, rpfName, RpfEncryption.NG);
            foreach (var entry in normalEntries)
            {
                byte[] data;
                if (replacedData.TryGetValue(entry.NameLower, out var modified))
                    data = modified;
                else
                    data = source.ExtractFile(entry);
                RpfFile.CreateFile(newRpf.Root, entry.Name, data, true);
            }
        }

        // This check runs only after both archives are processed, because a bank missing from the
        // first archive may still be found in the second.
        var notFound = byAwc.Keys.Where(k => !matched.Contains(k)).ToList();
        if (notFound.Count > 0)
            throw new InvalidOperationException($"target AWC(s) not found in either RPF: {string.Join(", ", notFound)}");
        return replacedCount;
    }
}
