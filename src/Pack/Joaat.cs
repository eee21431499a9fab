using System.Collections.Generic;
using System.Linq;

namespace SpEngine.Pack;

/// <summary>
/// Jenkins one-at-a-time hash over the lower-cased name.
/// </summary>
public static class Joaat
{
    public static uint Hash(string s)
    {
        // Characters are added as UTF-16 code units, so non-ASCII names do not hash as their UTF-8
        // bytes would.
        uint h = 0;
        foreach (var c in s.ToLowerInvariant())
        {
            h += c;
            h += h << 10;
            h ^= h >> 6;
        }
        h += h << 3;
        h ^= h >> 11;
        h += h << 15;
        return h;
    }

    /// <summary>
    /// The distinct hashes of all given names.
    /// </summary>
    public static uint[] Hashes(params string[] names)
    {
        // Duplicates, and names that share a hash, yield one entry; result order is not
        // guaranteed.
        var set = new HashSet<uint>();
        foreach (var n in names) set.Add(Hash(n));
        return set.ToArray();
    }
}
