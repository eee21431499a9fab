using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeWalker.GameFiles;

namespace SpEngine.Pack;

/// <summary>
/// Sounds that are not single clips: kill effects, footsteps and reloads are
/// multi-sound containers. This resolves them to their leaf streams so the
/// extractor and the build stage work off actual audio.
/// </summary>
public static class SpecialSounds
{
	/// <summary>
	/// Marker strings naming the special slots, as distinct from per-weapon sounds.
	/// </summary>
	public const string KillMarker = "__kill__";
	public const string ReloadMarker = "__reload__";
	public const string FootstepsMarker = "__footsteps__";

	/// <summary>The AWC holding the kill-effect streams.</summary>
	public const string KillAwc = "frontend.awc";

	/// <summary>The AWCs holding the footstep streams.</summary>
	public static readonly string[] FootstepsAwcs = { "feet_materials.awc", "feet_resident.awc" };

	public const string ReloadAwc = "weapons.awc";

	/// <summary>
	/// Reload stream hashes, resolved once. The reload streams are reached through
	/// dat151 weapon settings down to dat54 simple sounds, so this walks that chain:
	/// every weapon's ReloadSounds on its way to a dat54's FileName.
	/// </summary>
	private static uint[]? _reloadStreams;

	private static readonly object Lock = new object();

	/// <summary>
	/// Scans RESIDENT.rpf under x64/audio/sfx and every .rel in audio_rel.rpf on the first call.
	/// The result is cached for the process and later calls ignore gtaFolder. The lock stops
	/// concurrent first calls from scanning twice.
	/// </summary>
	public static uint[] ReloadStreamHashes(string gtaFolder)
	{
		lock (Lock)
		{
			if (_reloadStreams != null)
			{
				return _reloadStreams;
			}

			KeyProvider.EnsureLoaded(gtaFolder);

			RpfFile resident = new RpfFile(Path.Combine(Path.Combine(gtaFolder, "x64", "audio", "sfx"), "RESIDENT.rpf"), "RESIDENT.rpf");
			resident.ScanStructure(null, null);

			// First throws if weapons.awc is absent, so missing game files surface as an exception
			// here.
			RpfFileEntry weaponsEntry = resident.AllEntries
				.OfType<RpfFileEntry>()
				.First(e => e.NameLower == ReloadAwc);

			AwcFile weapons = new AwcFile();
			weapons.Load(resident.ExtractFile(weaponsEntry), weaponsEntry);

			// Stream hashes as they appear in dat54 FileName.
			Dictionary<uint, uint> streamByHash = new Dictionary<uint, uint>();
			foreach (AwcStream s in weapons.Streams ?? System.Array.Empty<AwcStream>())
			{
				// Both the plain and the adjusted hash map to the plain hash. That is the value
				// the extractor's reload filter compares against.
				streamByHash[s.Hash.Hash] = s.Hash.Hash;
				streamByHash[s.HashAdjusted.Hash] = s.Hash.Hash;
			}

			// Every dat is indexed by NameHash so the chain can be followed.
			Dictionary<uint, RelData> datByHash = new Dictionary<uint, RelData>();
			List<Dat151WeaponAudioSettings> weapons2 = new List<Dat151WeaponAudioSettings>();

			RpfFile audio = new RpfFile(Path.Combine(gtaFolder, "x64", "audio", "audio_rel.rpf"), "audio_rel.rpf");
			audio.ScanStructure(null, null);

			foreach (RpfFileEntry relEntry in audio.AllEntries.OfType<RpfFileEntry>().Where(e => e.NameLower.EndsWith(".rel")))
			{
				RelFile rel = new RelFile(relEntry);
				rel.Load(audio.ExtractFile(relEntry), relEntry);

				foreach (RelData d in rel.RelDatas ?? System.Array.Empty<RelData>())
				{
					// When NameHashes collide, a later dat replaces an earlier one.
					datByHash[d.NameHash.Hash] = d;
					if (d is Dat151WeaponAudioSettings w)
					{
						weapons2.Add(w);
					}
				}
			}

			HashSet<uint> result = new HashSet<uint>();

			// Only the ReloadSounds field counts.
			foreach (Dat151WeaponAudioSettings w in weapons2)
			{
				// A hash of zero means the weapon has no reload sound.
				if (w.ReloadSounds.Hash == 0)
				{
					continue;
				}

				foreach (Dat54SimpleSound leaf in Leaves(datByHash, w.ReloadSounds.Hash))
				{
					// Leaves whose FileName is not a stream in weapons.awc are dropped.
					if (streamByHash.TryGetValue(leaf.FileName.Hash, out uint stream))
					{
						result.Add(stream);
					}
				}
			}

			_reloadStreams = result.ToArray();
			return _reloadStreams;
		}
	}

	/// <summary>Walks a relation network down to its dat54 leaves.</summary>
	private static IEnumerable<Dat54SimpleSound> Leaves(IReadOnlyDictionary<uint, RelData> byHash, uint start)
	{
		// The seen set stops cycles and shared sub-sounds from being walked twice. An unknown hash
		// is a dead end.
		HashSet<uint> seen = new HashSet<uint>();
		Stack<uint> stack = new Stack<uint>();
		stack.Push(start);

		while (stack.Count > 0)
		{
			uint hash = stack.Pop();
			if (!seen.Add(hash) || !byHash.TryGetValue(hash, out RelData? d))
			{
				continue;
			}

			if (d is Dat54SimpleSound leaf)
			{
				yield return leaf;
				continue;
			}

			// Every property of every dat is walked rather than trying to remember
			// which field of which type holds a nested reference.
			foreach (uint child in Children(d))
			{
				stack.Push(child);
			}
		}
	}

	private static IEnumerable<uint> Children(RelData d)
	{
		// Any public MetaHash or MetaHash[] property is treated as a possible child reference.
		// Non-reference hashes simply fail the later lookup.
		foreach (var prop in ((object)d).GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
		{
			object? value;
			try
			{
				// A property whose getter throws is skipped rather than ending the walk.
				value = prop.GetValue(d);
			}
			catch
			{
				continue;
			}

			switch (value)
			{
				case MetaHash h:
					yield return h.Hash;
					break;

				case MetaHash[] hs:
					foreach (MetaHash h in hs)
					{
						yield return h.Hash;
					}
					break;
			}
		}
	}
}
