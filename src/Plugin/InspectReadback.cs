using UnityEngine;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace ForgeSkin.Plugin;

/// <summary>
/// A gun's rest as the look tools read it, as flat numbers: the item view, the gun in it, its bounds, the arms that
/// hold it, the parts a motion names and the meshes it is measured by. Places are in the view, in metres; turns are
/// quaternions x y z w; numbers use the invariant culture.
/// </summary>
internal static class InspectReadback
{
    /// <summary>One arm: its joints and its hand's key in the view, its bone lengths and the key's distance from the shoulder.</summary>
    public static string Limb(Vector3 shoulder, Vector3 elbow, Vector3 hand, Vector3 target, Quaternion targetTurn) =>
        $"shoulder {P(shoulder)} elbow {P(elbow)} hand {P(hand)} key {P(target)} keyTurn {R(targetTurn)} " +
        $"lengths {F(Vector3.Distance(shoulder, elbow))} {F(Vector3.Distance(elbow, hand))} reach {F(Vector3.Distance(shoulder, target))}";

    /// <summary>The whole reading, one line per item.</summary>
    public static string Gun(string name, uint gear, string kind, Camera cam, string gripLimb, string offLimb, Transform item,
        List<(Renderer renderer, Vector3 min, Vector3 max)> meshes, (string, Transform)[] anchors, Animator arms)
    {
        var view = cam.transform;
        var toView = Quaternion.Inverse(Q(view.rotation));
        var lines = new List<string>
        {
            $"gun {name} gear {gear} kind {kind ?? "unlisted"}",
            $"view tanHalf {F(MathF.Tan(cam.fieldOfView * MathF.PI / 360f))} aspect {F(cam.aspect)} near {F(cam.nearClipPlane)}",
            $"at {P(N(view.InverseTransformPoint(item.position)))} turn {R(Quaternion.Normalize(toView * Q(item.rotation)))}",
        };
        if (meshes.Count > 0)
        {
            var min = meshes.Select(m => m.min).Aggregate(Vector3.Min);
            var max = meshes.Select(m => m.max).Aggregate(Vector3.Max);
            lines.Add($"bounds {P(min)} {P(max)} centre {P((min + max) / 2f)}");
        }
        lines.Add("grip " + gripLimb);
        lines.Add("off " + offLimb);
        // Parts are placed in the gun's own space.
        foreach (var (part, at) in anchors)
            lines.Add(at == null ? $"part {part} none"
                : $"part {part} {P(N(item.InverseTransformPoint(at.position)))} {R(Quaternion.Normalize(Quaternion.Inverse(Q(item.rotation)) * Q(at.rotation)))}");
        foreach (var (renderer, min, max) in meshes)
            lines.Add($"mesh {renderer.name} {P(min)} {P(max)}");
        lines.Add(arms == null ? "arms none" : $"arms {arms.name} human {(arms.isHuman ? 1 : 0)}");
        return string.Join("\n", lines);
    }

    private static string F(float v) => v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
    private static string P(Vector3 v) => $"{F(v.X)} {F(v.Y)} {F(v.Z)}";
    private static string R(Quaternion q) => $"{F(q.X)} {F(q.Y)} {F(q.Z)} {F(q.W)}";
    private static Vector3 N(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);
    private static Quaternion Q(UnityEngine.Quaternion q) => new(q.x, q.y, q.z, q.w);
}
