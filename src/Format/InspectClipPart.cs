using System.Numerics;

namespace ForgeSkin.Format;

public sealed record InspectClipPart(
    string Name,
    string[] Nodes,
    bool Optional,
    bool NodePivot,
    bool Carrier)
{
    public const string Magazine = "@mag";
    public const string Sight = "@sight";
    public const string Round = "@round";

    /// <summary>
    /// A part counts as a round only when its single node is the round marker; any extra node makes
    /// it an ordinary part.
    /// </summary>
    public bool IsRound => Nodes.Length == 1 && Nodes[0] == Round;
    public int Follow { get; init; } = -1;
}

/// <summary>Bind-pose vectors the clip is played against.</summary>
public sealed class InspectBind
{
    public Vector3 GripIn;
    public Vector3[] Pivot = [];
    /// <summary>The pivot carriers under the gun.</summary>
    public int[] Under = [];
}
