namespace ForgeSkin.Format;

/// <summary>
/// A player action that drives a skin's layers, effects, motions and
/// sounds. Values run from zero without gaps: the runtime keeps one
/// handler list per value, indexed by the number.
/// </summary>
public enum Trigger
{
    /// <summary>No action: plays from the start, or is not wired.</summary>
    None,

    /// <summary>Always on while the gear is held.</summary>
    Steady,

    Fire,
    Kill,
    Hit,
    Miss,
    Equip,
    Unequip,
    Aim,
    AimEnd,
    Empty,
    LowAmmo,
    AmmoPickup,
    ReloadStart,
    ReloadEnd,
    DryFire,
    Downed,
    Revived,
}
