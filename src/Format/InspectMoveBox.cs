namespace ForgeSkin.Format;

#nullable enable
public struct InspectBox
{
    public System.Numerics.Vector3 Lo;
    public System.Numerics.Vector3 Hi;

    public int Part;
}

/// <summary>
/// Values are set explicitly, so reordering the members does not change their numbers.
/// </summary>
public enum InspectGrip : byte
{
    Grip = 0,
    Stock = 1,
}

public enum InspectEase : byte
{
    Smooth = 0,
    In = 1,
    Out = 2,
    Spring = 3,
}

public enum InspectFace : byte
{
    Left = 0,
    Right = 1,
    Top = 2,
    Bottom = 3,
}

/// <summary>
/// Where a hand key holds the gun. Read from lower-case names; Rest is the game's own hold,
/// the same value as Grip, so a track that starts and ends on grip starts and ends at rest.
/// </summary>
public enum InspectHold : byte
{
    Grip = 0,
    Rest = Grip,
    Away,
    Under,
    Side,
    Top,
    Muzzle,
    Mag,
    Node,
    Open,
    Free,
    Left,
    Right,
}
