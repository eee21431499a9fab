using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeWalker.GameFiles;
using SpEngine.Audio;

namespace SpEngine.Pack;

internal static class KillHashes
{
	/// <summary>
	/// Stream names that count as a kill sound. A stream matches on either its Hash or its
	/// HashAdjusted.
	/// </summary>
	public static readonly HashSet<uint> Set = new HashSet<uint>(Joaat.Hashes(
		"head_shot", "headshot", "head_shot_stereo", "kill", "hs_success", "head_shot_notification"));
}

/// <summary>
/// Decodes every weapon .awc found in the pack folder, plus the kill, reload and
/// footstep sounds, to WAV so the player can hear them before replacing them.
/// Entries that are absent, or whose stream cannot be decoded, are reported
/// rather than guessed.
/// </summary>
public sealed class SoundExtractor
{
	/// <summary>
	/// Writes WAVs into outFolder, creating it if needed. With dumpAllStreams, every candidate
	/// stream is written instead of one file per slot.
	/// </summary>
	public ExtractResult Extract(
		string packFolder,
		string gtaFolder,
		string outFolder,
		bool dumpAllStreams = false)
	{
		// Archive keys must be loaded before any RPF is scanned or extracted.
		KeyProvider.EnsureLoaded(gtaFolder);

		Directory.CreateDirectory(outFolder);

		List<ExtractedSound> extracted = new List<ExtractedSound>();
		List<ExtractSkipped> skipped = new List<ExtractSkipped>();

		// Archive names compare case-insensitively, so each archive is opened and scanned at most
		// once per run.
		Dictionary<string, RpfFile> rpfCache = new Dictionary<string, RpfFile>(StringComparer.OrdinalIgnoreCase);

		RpfFile? Rpf(string name)
		{
			if (rpfCache.TryGetValue(name, out RpfFile? existing))
			{
				return existing;
			}

			string path = Path.Combine(packFolder, name);
			RpfFile? loaded = null;
			if (File.Exists(path))
			{
				loaded = new RpfFile(path, name);
				loaded.ScanStructure(null, null);
			}
			// A missing archive is cached as null too, so later lookups skip the file check and
			// report it as absent.
			rpfCache[name] = loaded;
			return loaded;
		}

		void Extract(string rpfName, string[] awcNames, string label, Func<AwcStream, bool>? pick = null, bool loudest = false)
		{
			// Candidates can be spread across several .awc files. Gathering them all
			// lets a lightweight stream in one file stand in for a pool whose decodable
			// members live in another.
			List<(string awc, AwcStream stream)> candidates = new List<(string, AwcStream)>();

			foreach (string awcName in awcNames)
			{
				// The archive is looked up per .awc so that each name gets its own skipped entry
				// when the archive is absent.
				RpfFile? rpf = Rpf(rpfName);
				if (rpf == null)
				{
					skipped.Add(new ExtractSkipped(awcName, $"rpf not present in pack folder"));
					continue;
				}

				RpfFileEntry? entry = rpf.AllEntries
					.OfType<RpfFileEntry>()
					.FirstOrDefault(e => e.NameLower == awcName);
				if (entry == null)
				{
					skipped.Add(new ExtractSkipped(awcName, "awc not in rpf"));
					continue;
				}

				AwcFile awc = new AwcFile();
				try
				{
					awc.Load(rpf.ExtractFile(entry), entry);
				}
				catch (Exception ex)
				{
					skipped.Add(new ExtractSkipped(awcName, $"awc load failed: {ex.Message}"));
					continue;
				}

				// Streams with no samples or no format chunk cannot be decoded, so they never
				// become candidates.
				foreach (AwcStream stream in (awc.Streams ?? System.Array.Empty<AwcStream>())
					.Where(s => s.SampleCount > 0 && s.FormatChunk != null)
					.Where(s => pick == null || pick(s) || pick(s)))
				{
					candidates.Add((awcName, stream));
				}
			}

			if (candidates.Count == 0)
			{
				// A skip already recorded for one of these .awc files explains the empty result,
				// so a second reason is not added.
				if (!skipped.Any(x => awcNames.Contains(x.Awc, StringComparer.OrdinalIgnoreCase)))
				{
					skipped.Add(new ExtractSkipped(string.Join("+", awcNames), "no streams matched the filter"));
				}
				return;
			}

			// Debug mode: write every candidate stream from every file, so it can be
			// auditioned. Label is the slot, stream name and hash so the files sort together.
			if (dumpAllStreams)
			{
				int wrote = 0;
				foreach ((string awcName, AwcStream stream) in candidates)
				{
					byte[]? wav = AwcStreamPicker.SafeWav(stream);
					if (wav == null)
					{
						skipped.Add(new ExtractSkipped(awcName, $"stream 0x{stream.Hash.Hash:X8} decode failed"));
						continue;
					}

					string baseName = Path.GetFileNameWithoutExtension(awcName);
					// For example, label "Footsteps", file feet_resident.awc and hash 0x0000ABCD
					// give "Footsteps__feet_resident__0x0000ABCD.wav".
					string fileName = $"{Sanitize(label)}__{Sanitize(baseName)}__0x{stream.Hash.Hash:X8}.wav";
					string outPath = Path.Combine(outFolder, fileName);
					File.WriteAllBytes(outPath, wav);

					extracted.Add(new ExtractedSound(
						$"{label} · {baseName} · 0x{stream.Hash.Hash:X8}",
						outPath,
						WavValidator.Validate(wav, true)
					));
					wrote++;
				}

				if (wrote == 0)
				{
					skipped.Add(new ExtractSkipped(awcNames[0], "every stream failed to decode"));
				}
				return;
			}

			// If no loudest stream is returned, the first candidate is used.
			AwcStream chosenStream = loudest
				? (AwcStreamPicker.PickLoudest(candidates.Select(c => c.stream)) ?? candidates.First().stream)
				: candidates.First().stream;

			// The chosen one goes first; an unusable one falls through to the next.
			List<AwcStream> ordered = new List<AwcStream> { chosenStream };
			// The remaining candidates keep their gathering order after the chosen stream, and the
			// chosen stream is not repeated.
			foreach ((string, AwcStream s) c in candidates)
			{
				if (c.s != chosenStream)
				{
					ordered.Add(c.s);
				}
			}

			foreach (AwcStream stream in ordered)
			{
				byte[]? wav = AwcStreamPicker.SafeWav(stream);
				if (wav == null)
				{
					continue;
				}

				// Each slot writes one file named after its label, so a later write for the same
				// label overwrites it.
				string outPath = Path.Combine(outFolder, $"{Sanitize(label)}.wav");
				File.WriteAllBytes(outPath, wav);

				extracted.Add(new ExtractedSound(label, outPath, WavValidator.Validate(wav, true)));
				// Only the first stream that decodes is kept for the slot.
				return;
			}

			skipped.Add(new ExtractSkipped(awcNames[0], "every candidate stream failed to decode"));
		}

		// ---- weapons: every .awc in WEAPONS_PLAYER.rpf -----------------------------

		RpfFile? weaponsRpf = Rpf("WEAPONS_PLAYER.rpf");
		if (weaponsRpf != null)
		{
			// Each weapon .awc becomes its own slot, labelled with a friendly name, and its
			// loudest stream is kept.
			foreach (RpfFileEntry awcEntry in weaponsRpf.AllEntries
				.OfType<RpfFileEntry>()
				.Where(e => e.NameLower.EndsWith(".awc")))
			{
				Extract(
					"WEAPONS_PLAYER.rpf",
					new[] { awcEntry.NameLower },
					WeaponAudioMap.FriendlyNameFor(awcEntry.NameLower),
					loudest: true
				);
			}
		}

		// ---- kill headshot: frontend.awc ------------------------------------------

		Extract(
			"RESIDENT.rpf",
			new[] { "frontend.awc" },
			"Kill Headshot Sound",
			s => KillHashes.Set.Contains(s.Hash.Hash) || KillHashes.Set.Contains(s.HashAdjusted.Hash),
			loudest: true
		);

		// If no named stream was extracted, take the loudest stream in the file instead. Dump mode
		// labels each file "Kill Headshot Sound · awc · hash", so the label is matched as a prefix.
		if (extracted.All(x => !x.Slot.StartsWith("Kill Headshot Sound")))
		{
			// Runs only when the filtered pass produced nothing. Any skip entries from the first
			// pass stay in the result.
			Extract("RESIDENT.rpf", new[] { "frontend.awc" }, "Kill Headshot Sound", loudest: true);
		}

		// ---- reload: the weapon-specific streams, not dat151/dat54 wrappers -------

		HashSet<uint> reload = new HashSet<uint>(SpecialSounds.ReloadStreamHashes(gtaFolder));
		Extract(
			"RESIDENT.rpf",
			new[] { "weapons.awc" },
			"Reload Sound",
			s => reload.Contains(s.Hash.Hash),
			loudest: true
		);

		// ---- footsteps: the loudest stream across the footstep files --------------

		Extract(
			"RESIDENT.rpf",
			SpecialSounds.FootstepsAwcs,
			"Footsteps",
			loudest: true
		);

		// The extracted list follows slot order: weapons, kill, reload, footsteps.
		return new ExtractResult(outFolder, extracted, skipped);
	}

	/// <summary>The file-system-safe base of a name, with the extension kept by the caller.</summary>
	private static string Sanitize(string name)
	{
		foreach (char c in Path.GetInvalidFileNameChars())
		{
			name = name.Replace(c, '_');
		}

		return name.Replace('/', '_').Trim();
	}
}
