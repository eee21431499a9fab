using SpEngine.Models;

namespace SpEngine.Pack;

/// <summary>Where a game sound slot lives: the archive it's in, and the AWC bank inside
/// it holding its replaceable audio.</summary>
public sealed record AwcTarget(TargetRpf Rpf, string AwcName);

/// <summary>The game sound slot → AWC target mapping.</summary>
public static class SlotMap
{
    /// <summary>Slots that currently resolve to a target AWC.</summary>
    public static readonly IReadOnlyDictionary<WeaponSlot, AwcTarget> Map = new Dictionary<WeaponSlot, AwcTarget>
    {
        [WeaponSlot.PistolSound] = new(TargetRpf.Weapons, "ptl_pistol.awc"),
        [WeaponSlot.CombatSound] = new(TargetRpf.Weapons, "ptl_combat.awc"),
        [WeaponSlot.MicroSmg] = new(TargetRpf.Weapons, "smg_micro.awc"),
        [WeaponSlot.SniperRifle] = new(TargetRpf.Weapons, "snp_rifle.awc"),
    };
}
