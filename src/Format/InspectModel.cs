/*
 * Records describing keyframed inspect animation: hand keys and part keys placed in time, and
 * parts that tie their keys to a node, follow index, axis and rotational symmetry. Each part
 * resolves a turn angle per key when constructed and caches the result; Turns returns that cache
 * only while Keys and Symmetry are the same ones it came from.
 */
using System.Numerics;
using ForgeVisual;

namespace ForgeSkin.Format;

public readonly record struct InspectHandKey(
    float Time,
    InspectHold On,
    float Along,
    int Part = -1,
    System.Numerics.Vector3 Offset = default,
    FingerBend? Fingers = null,
    InspectFace Face = InspectFace.Left,
    float U = float.NaN,
    float V = 0.5f,
    string? Cue = null,
    bool Regrip = false,
    float Spin = 0f,
    bool Tips = false,
    bool Clasp = false,
    float Scale = 1f);

public readonly record struct InspectPartKey(
    float Time,
    System.Numerics.Vector3 Move,
    float Out,
    float Turn,
    float Show,
    bool Rest = false,
    InspectEase Ease = InspectEase.Smooth,
    float Bounce = 0f,
    InspectCarry? Carry = null,
    string? Cue = null,
    float Clear = 0f);

public sealed record InspectPart(
    string Node,
    int Follow,
    System.Numerics.Vector3 Axis,
    InspectPartKey[] Keys,
    bool Optional = false,
    string[]? Names = null,
    float Symmetry = 360f,
    bool Carrier = false) {
    public const string Magazine = "@mag";
    public const string Round = "@round";

    private readonly float[] resolvedTurns = Resolve(Keys, Symmetry);
    // A with-expression copies resolvedTurns too, so they hold only while Keys and Symmetry are the ones they came from.
    private readonly (InspectPartKey[], float) resolvedFrom = (Keys, Symmetry);

    /// <summary>
    /// A non-null Names replaces Node entirely rather than adding to it.
    /// </summary>
    public string[] Nodes => Names ?? new[] { Node };

    /// <summary>
    /// The tuple comparison checks the Keys array by reference, so editing its elements in place
    /// still returns the cached turns.
    /// </summary>
    public float[] Turns => resolvedFrom == (Keys, Symmetry) ? resolvedTurns : Resolve(Keys, Symmetry);

    static float[] Resolve(InspectPartKey[] keys, float symmetry) {
        var turns = new float[keys.Length];
        for (int i = 0; i < keys.Length; i++) {
            // A Rest key after the first snaps the previous turn to the nearest multiple of
            // symmetry, for example 400 with symmetry 360 rounds 1.11 to 1 and gives 360. A Rest
            // first key keeps its own Turn.
            turns[i] = keys[i].Rest && i > 0
                ? System.MathF.Round(turns[i - 1] / symmetry) * symmetry
                : keys[i].Turn;
        }
        return turns;
    }
}
