/*
 * Lists the sound banks inside WEAPONS_PLAYER.rpf and gives each a display name. Enumerate opens
 * the archive, parses every .awc file entry, keeps only banks with at least one stream that has
 * samples and a format chunk, and returns them sorted by FriendlyNameFor's result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeWalker.GameFiles;

namespace SpEngine.Pack;

/// <summary>
/// A weapon .awc bank from WEAPONS_PLAYER.rpf together with its playable streams.
/// </summary>
public sealed record WeaponEntry(
    string AwcName,        // "pistol_npc_normal.awc"
    string FriendlyName,   // "Pistol"
    string Rpf,            // "WEAPONS_PLAYER.rpf"
    IReadOnlyList<WeaponStream> Streams);

/// <summary>
/// Holds no instance state; the name table is static and shared.
/// </summary>
public sealed class WeaponAudioMap
{
    /// <summary>
    /// Friendly group names, keyed by the bank's file stem.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Friendly =
        new Dictionary<string, string>
        {
            ["ptl_pistol"]           = "Pistol",
            ["ptl_combat"]           = "Combat Pistol",
            ["ptl_50cal"]            = "Pistol .50",
            ["ptl_px4"]              = "SNS Pistol",
            ["ptl_rubber"]           = "Flare / Less-Lethal",
            ["smg_micro"]            = "Micro SMG",
            ["smg_smg"]              = "SMG",
            ["snp_rifle"]            = "Sniper Rifle",
            ["snp_heavy"]            = "Heavy Sniper",
            ["sht_pump"]             = "Pump Shotgun",
            ["sht_bullpup"]          = "Bullpup Shotgun",
            ["lmg_combat"]           = "Combat MG",
            ["lmg_mg_player"]        = "Machine Gun",
            ["spl_grenade_player"]   = "Grenade Launcher",
            ["spl_minigun_player"]   = "Minigun",
            ["spl_prog_ar_player"]   = "Programmable AR",
            ["spl_railgun"]          = "Railgun",
            ["spl_rpg_player"]       = "RPG",
            ["spl_tank_player"]      = "Tank Cannon",
        };

    /// <summary>
    /// Friendly name for a weapon bank file: the known map above, otherwise the stem split
    /// on "_"/space and title-cased.
    /// </summary>
    public static string FriendlyNameFor(string awcNameLower)
    {
        var stem = Path.GetFileNameWithoutExtension(awcNameLower);
        // The table lookup is case-sensitive, so only a lower-case stem can match it.
        if (Friendly.TryGetValue(stem, out var name)) return name;
        // Fallback example: "smg_assault.awc" gives stem "smg_assault", not in the table, so the
        // result is "Smg Assault"; empty parts from doubled separators are dropped.
        return string.Join(' ',
            stem.Split(new[] { '_', ' ' }).Where(p => p.Length > 0)
                .Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
    }

    /// <summary>
    /// Returns an empty list when the archive file is absent.
    /// </summary>
    public IReadOnlyList<WeaponEntry> Enumerate(string rpfFolder, string gtaFolder)
    {
        // Runs before the archive is opened.
        KeyProvider.EnsureLoaded(gtaFolder);
        var result = new List<WeaponEntry>();

        var rpfPath = Path.Combine(rpfFolder, "WEAPONS_PLAYER.rpf");
        if (!File.Exists(rpfPath)) return result;

        var rpf = new RpfFile(rpfPath, "WEAPONS_PLAYER.rpf");
        // The archive's entries are scanned here, before AllEntries is read below.
        rpf.ScanStructure(null, null);

        foreach (var entry in rpf.AllEntries.OfType<RpfFileEntry>()
                     .Where(e => e.NameLower.EndsWith(".awc")))
        {
            var awc = new AwcFile();
            // Each bank is extracted and parsed in full, one at a time.
            awc.Load(rpf.ExtractFile(entry), entry);

            // A null stream list counts as empty; a hash of 255 becomes "0x000000FF".
            var streams = (awc.Streams ?? Array.Empty<AwcStream>())
                .Where(s => s.SampleCount > 0 && s.FormatChunk != null)
                .Select(s => new WeaponStream($"0x{s.Hash.Hash:X8}", s.SamplesPerSecond, s.SampleCount))
                .ToList();

            // Banks without a playable stream are skipped.
            if (streams.Count == 0) continue;

            // AwcName keeps the entry's original casing, while the display name comes from the
            // lower-case name.
            result.Add(new WeaponEntry(
                AwcName: entry.Name,
                FriendlyName: FriendlyNameFor(entry.NameLower),
                Rpf: "WEAPONS_PLAYER.rpf",
                Streams: streams));
        }

        // Sorted case-insensitively; banks with equal display names keep archive order.
        return result.OrderBy(e => e.FriendlyName, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
