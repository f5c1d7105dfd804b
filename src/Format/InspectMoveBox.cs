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
