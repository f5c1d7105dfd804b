// Stand-in for ForgeVisual's chain solver (ChainSpec, ChainLimit, ChainShape, ChainState): the
// framework mod cannot be had here. A small position-based verlet rope: nodes fall under gravity,
// are damped, pulled toward their rest direction by the stiffness, kept at their segment lengths,
// held within their limits and pushed out of the boxes added to them. Matrices are double[16],
// column-major, translation at [12..14]; positions are world space.
using System.Numerics;

namespace ForgeVisual;

/// <summary>How a chain weighs and swings.</summary>
public sealed class ChainSpec
{
    /// <summary>Scales every node's mass: heavier nodes give less to the stiffness.</summary>
    public double Weight { get; set; } = 1;

    /// <summary>The share of speed lost each 1/60 s, 0 to 1.</summary>
    public double Damping { get; set; } = 0.2;

    /// <summary>The spring back to the rest direction, 0 to 1 (1: 400/s² on a node of mass 1).</summary>
    public double Stiffness { get; set; } = 0.2;

    /// <summary>Times the standard 9.81 m/s².</summary>
    public double Gravity { get; set; } = 1;

    /// <summary>A node's collision radius where its shape gives none, in metres before Scale.</summary>
    public double Radius { get; set; } = 0.02;

    /// <summary>Whether nodes are kept out of the added boxes.</summary>
    public bool Collide { get; set; } = true;

    /// <summary>Scales lengths and radii.</summary>
    public double Scale { get; set; } = 1;

    public static ChainSpec ShortHair() => new() { Weight = 0.5, Damping = 0.3, Stiffness = 0.4, Gravity = 0.3, Radius = 0.02 };
    public static ChainSpec LongHair() => new() { Weight = 0.8, Damping = 0.2, Stiffness = 0.15, Gravity = 0.6, Radius = 0.02 };
    public static ChainSpec Skirt() => new() { Weight = 1, Damping = 0.25, Stiffness = 0.3, Gravity = 0.8, Radius = 0.04 };
    public static ChainSpec Tail() => new() { Weight = 1.2, Damping = 0.15, Stiffness = 0.35, Gravity = 0.5, Radius = 0.03 };
    public static ChainSpec Charm() => new() { Weight = 1, Damping = 0.1, Stiffness = 0.05, Gravity = 1, Radius = 0.002, Collide = false };
}

public enum ChainLimitKind { Cone, Spherical, Hinge }

/// <summary>Where a node may lie from its parent, in the anchor's frame. Angles are degrees; a
/// zero centre means the node's rest direction.</summary>
public sealed class ChainLimit
{
    public ChainLimitKind Kind { get; private init; }
    public float Angle { get; private init; }
    public float Yaw { get; private init; }
    public Vector3 Centre { get; private init; }
    public Vector3 Axis { get; private init; }

    /// <summary>Within <paramref name="angle"/> of the centre.</summary>
    public static ChainLimit Cone(float angle, double cx, double cy, double cz) =>
        new() { Kind = ChainLimitKind.Cone, Angle = angle, Centre = V(cx, cy, cz) };

    /// <summary>Turned about the axis by up to <paramref name="yaw"/> either way, and tilted
    /// toward the axis by up to <paramref name="angle"/>.</summary>
    public static ChainLimit Spherical(float angle, float yaw, double cx, double cy, double cz, double ax, double ay, double az) =>
        new() { Kind = ChainLimitKind.Spherical, Angle = angle, Yaw = yaw, Centre = V(cx, cy, cz), Axis = V(ax, ay, az) };

    /// <summary>Swung from the centre toward the axis only, by up to <paramref name="angle"/>.</summary>
    public static ChainLimit Hinge(float angle, double cx, double cy, double cz, double ax, double ay, double az) =>
        new() { Kind = ChainLimitKind.Hinge, Angle = angle, Centre = V(cx, cy, cz), Axis = V(ax, ay, az) };

    static Vector3 V(double x, double y, double z) => new((float)x, (float)y, (float)z);

    /// <summary>The unit direction <paramref name="d"/> brought within the limit.</summary>
    public Vector3 Hold(Vector3 d, Vector3 rest)
    {
        var c = Vector3.Normalize(Centre.LengthSquared() > 1e-12f ? Centre : rest);
        var a = Axis - c * Vector3.Dot(Axis, c);
        var deg = MathF.PI / 180;
        if (Kind == ChainLimitKind.Cone || a.LengthSquared() < 1e-12f)
        {
            var cos = Vector3.Dot(d, c);
            if (cos >= MathF.Cos(Angle * deg)) return d;
            var side = d - c * cos;
            if (side.LengthSquared() < 1e-12f) side = MathF.Abs(c.X) < 0.9f ? Vector3.Cross(c, Vector3.UnitX) : Vector3.Cross(c, Vector3.UnitY);
            return c * MathF.Cos(Angle * deg) + Vector3.Normalize(side) * MathF.Sin(Angle * deg);
        }
        a = Vector3.Normalize(a);
        if (Kind == ChainLimitKind.Hinge)
        {
            var turn = Math.Clamp(MathF.Atan2(Vector3.Dot(d, a), Vector3.Dot(d, c)), 0, Angle * deg);
            return c * MathF.Cos(turn) + a * MathF.Sin(turn);
        }
        // Spherical: the yaw is the turn about Axis, the tilt the lean toward it.
        var axis = Vector3.Normalize(Axis);
        var front = Vector3.Normalize(c - axis * Vector3.Dot(c, axis));
        var across = Vector3.Cross(axis, front);
        var yaw = Math.Clamp(MathF.Atan2(Vector3.Dot(d, across), Vector3.Dot(d, front)), -Yaw * deg, Yaw * deg);
        var tilt = Math.Clamp(MathF.Asin(Math.Clamp(Vector3.Dot(d, axis), -1, 1)), -Angle * deg, Angle * deg);
        return (front * MathF.Cos(yaw) + across * MathF.Sin(yaw)) * MathF.Cos(tilt) + axis * MathF.Sin(tilt);
    }
}

/// <summary>The nodes of one or more chains: roots held by the anchor, and nodes hanging from a
/// parent at a length along a rest direction given in the anchor's frame.</summary>
public sealed class ChainShape
{
    internal readonly List<int> Parent = [];
    internal readonly List<double> Length = [], Mass = [], Bend = [], Radius = [];
    internal readonly List<double[]> Rest = []; // a root's offset, or a node's unit rest direction
    internal readonly List<bool> Pendant = [];
    internal readonly List<ChainLimit?> Limit = [];

    public int Count => Parent.Count;

    /// <summary>A node held at a point in the anchor's frame.</summary>
    public int AddRoot(double x, double y, double z) => Push(-1, 0, [x, y, z], 0, 0, 0, false, null);

    /// <summary>A node hanging from <paramref name="parent"/>; a radius below 0 takes the spec's.</summary>
    public int Add(int parent, double length, double dx, double dy, double dz, double mass, double bend, double radius, bool pendant, ChainLimit? limit = null)
    {
        if (parent < 0 || parent >= Count) throw new ArgumentOutOfRangeException(nameof(parent));
        var l = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        double[] dir = l > 1e-12 ? [dx / l, dy / l, dz / l] : [0, -1, 0];
        return Push(parent, Math.Max(length, 0), dir, Math.Max(mass, 1e-6), bend, radius, pendant, limit);
    }

    int Push(int parent, double length, double[] rest, double mass, double bend, double radius, bool pendant, ChainLimit? limit)
    {
        Parent.Add(parent); Length.Add(length); Rest.Add(rest); Mass.Add(mass); Bend.Add(bend);
        Radius.Add(radius); Pendant.Add(pendant); Limit.Add(limit);
        return Count - 1;
    }
}

/// <summary>A chain shape moving in the world.</summary>
public sealed class ChainState
{
    const double Step = 1.0 / 120, MaxFrame = 0.1, G = 9.81, Spring = 400; // Spring: 1/s² at stiffness 1
    const int Iterations = 4;

    readonly ChainShape _shape;
    readonly ChainSpec _spec;
    readonly double[] _prev;
    readonly double[] _m = new double[16];
    readonly double[] _inv = new double[16];
    readonly double[] _w = new double[16];
    readonly double[] _v = new double[3];
    readonly List<(double[] Local, double[] Min, double[] Max)> _boxes = [];
    readonly double[] _body = new double[3];
    bool _hasBody;
    double _time = double.NaN;

    public ChainState(ChainShape shape, ChainSpec spec)
    {
        _shape = shape;
        _spec = spec;
        Nodes = new double[shape.Count * 3];
        _prev = new double[shape.Count * 3];
        Identity(_m);
        Rest(_m);
    }

    /// <summary>Node positions, three a node; the same array for the state's life.</summary>
    public double[] Nodes { get; }

    /// <summary>The anchor's position and rotation quaternion (x, y, z, w at [3..6]) of the last
    /// Rest or Update.</summary>
    public double[] Anchor { get; } = new double[7];

    public int Boxes => _boxes.Count;

    /// <summary>A box between <paramref name="min"/> and <paramref name="max"/> in the frame of
    /// <paramref name="gear"/>, carried with the anchor as it stands to it now.</summary>
    public void AddBox(double[] anchor, double[] gear, double[] min, double[] max)
    {
        var inverse = new double[16];
        Invert(anchor, inverse);
        var local = new double[16];
        Multiply(inverse, gear, local);
        _boxes.Add((local, (double[])min.Clone(), (double[])max.Clone()));
    }

    /// <summary>Every node laid out along its rest direction from the anchor, at rest.</summary>
    public void Rest(double[] anchor)
    {
        SetAnchor(anchor);
        for (var i = 0; i < _shape.Count; i++) Place(i, Nodes);
        Array.Copy(Nodes, _prev, Nodes.Length);
        _time = double.NaN;
        _hasBody = false;
    }

    /// <summary>Steps the chain to <paramref name="time"/> (seconds) with the anchor where it is now.
    /// The nodes are carried along by the body's move since the last update
    /// (<paramref name="body"/>: its world position), so only the anchor's motion against the body swings them.</summary>
    public void Update(double time, double[] anchor, double[] body)
    {
        SetAnchor(anchor);
        if (body is { Length: >= 3 })
        {
            if (_hasBody)
                for (var i = 0; i < Nodes.Length; i++)
                {
                    var d = body[i % 3] - _body[i % 3];
                    Nodes[i] += d;
                    _prev[i] += d;
                }
            Array.Copy(body, _body, 3);
            _hasBody = true;
        }
        var dt = double.IsNaN(_time) ? 0 : Math.Min(time - _time, MaxFrame);
        _time = time;
        if (!(dt > 0))
        {
            Solve();
            return;
        }
        var steps = (int)Math.Ceiling(dt / Step);
        var h = dt / steps;
        var keep = Math.Pow(1 - Math.Clamp(_spec.Damping, 0, 1), h * 60);
        var fall = -G * _spec.Gravity * h * h;
        for (var s = 0; s < steps; s++)
        {
            for (var i = 0; i < _shape.Count; i++)
            {
                if (_shape.Parent[i] < 0) continue;
                for (var k = 0; k < 3; k++)
                {
                    var at = i * 3 + k;
                    var v = (Nodes[at] - _prev[at]) * keep;
                    _prev[at] = Nodes[at];
                    Nodes[at] += v + (k == 1 ? fall : 0);
                }
                // A spring toward the rest direction, weaker on heavier nodes.
                var pull = Math.Min(Spring * Math.Clamp(_spec.Stiffness, 0, 1) * _shape.Bend[i] / (_shape.Mass[i] * Math.Max(_spec.Weight, 1e-3)) * h * h, 1);
                if (pull > 0)
                {
                    Place(i, _v, Nodes);
                    for (var k = 0; k < 3; k++) Nodes[i * 3 + k] += (_v[k] - Nodes[i * 3 + k]) * pull;
                }
            }
            Solve();
        }
    }

    /// <summary>Rotates (vx, vy, vz) by the quaternion into <paramref name="into"/>[at..at+2].</summary>
    public static void Rotate(double qx, double qy, double qz, double qw, double vx, double vy, double vz, double[] into, int at)
    {
        // t = 2 q × v; v' = v + w t + q × t
        double tx = 2 * (qy * vz - qz * vy), ty = 2 * (qz * vx - qx * vz), tz = 2 * (qx * vy - qy * vx);
        into[at] = vx + qw * tx + (qy * tz - qz * ty);
        into[at + 1] = vy + qw * ty + (qz * tx - qx * tz);
        into[at + 2] = vz + qw * tz + (qx * ty - qy * tx);
    }

    // Lengths by mass, then limits and boxes, then a last pass from the roots out that leaves
    // every segment at its length exactly.
    void Solve()
    {
        for (var i = 0; i < _shape.Count; i++)
            if (_shape.Parent[i] < 0) Place(i, Nodes);
        for (var n = 0; n < Iterations; n++)
            for (var i = 0; i < _shape.Count; i++)
            {
                var p = _shape.Parent[i];
                if (p < 0) continue;
                double wp = _shape.Parent[p] < 0 ? 0 : 1 / (_shape.Mass[p] * _spec.Weight), wi = 1 / (_shape.Mass[i] * _spec.Weight);
                double dx = Nodes[i * 3] - Nodes[p * 3], dy = Nodes[i * 3 + 1] - Nodes[p * 3 + 1], dz = Nodes[i * 3 + 2] - Nodes[p * 3 + 2];
                var l = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (l < 1e-12 || !(wp + wi > 0)) continue;
                var c = (l - _shape.Length[i] * _spec.Scale) / l / (wp + wi);
                Nodes[p * 3] += wp * c * dx; Nodes[p * 3 + 1] += wp * c * dy; Nodes[p * 3 + 2] += wp * c * dz;
                Nodes[i * 3] -= wi * c * dx; Nodes[i * 3 + 1] -= wi * c * dy; Nodes[i * 3 + 2] -= wi * c * dz;
            }
        if (_spec.Collide)
            foreach (var box in _boxes) Push(box.Local, box.Min, box.Max);
        for (var i = 0; i < _shape.Count; i++)
        {
            var p = _shape.Parent[i];
            if (p < 0) continue;
            double dx = Nodes[i * 3] - Nodes[p * 3], dy = Nodes[i * 3 + 1] - Nodes[p * 3 + 1], dz = Nodes[i * 3 + 2] - Nodes[p * 3 + 2];
            var l = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (l < 1e-12) { Place(i, _v, Nodes); dx = _v[0] - Nodes[p * 3]; dy = _v[1] - Nodes[p * 3 + 1]; dz = _v[2] - Nodes[p * 3 + 2]; l = Math.Max(_shape.Length[i] * _spec.Scale, 1e-12); }
            dx /= l; dy /= l; dz /= l;
            if (_shape.Limit[i] is { } limit)
            {
                double[] a = Anchor;
                var r = _shape.Rest[i];
                Rotate(-a[3], -a[4], -a[5], a[6], dx, dy, dz, _v, 0);
                var held = limit.Hold(Vector3.Normalize(new((float)_v[0], (float)_v[1], (float)_v[2])), new((float)r[0], (float)r[1], (float)r[2]));
                Rotate(a[3], a[4], a[5], a[6], held.X, held.Y, held.Z, _v, 0);
                (dx, dy, dz) = (_v[0], _v[1], _v[2]);
            }
            var len = _shape.Length[i] * _spec.Scale;
            Nodes[i * 3] = Nodes[p * 3] + dx * len; Nodes[i * 3 + 1] = Nodes[p * 3 + 1] + dy * len; Nodes[i * 3 + 2] = Nodes[p * 3 + 2] + dz * len;
        }
    }

    // Free nodes out of a box through its nearest face, the node's radius away.
    void Push(double[] local, double[] min, double[] max)
    {
        Multiply(_m, local, _w);
        Invert(_w, _inv);
        for (var i = 0; i < _shape.Count; i++)
        {
            if (_shape.Parent[i] < 0) continue;
            var radius = (_shape.Radius[i] < 0 ? _spec.Radius : _shape.Radius[i]) * _spec.Scale;
            Transform(_inv, Nodes, i * 3, _v);
            int axis = -1;
            double best = double.MaxValue, to = 0;
            for (var k = 0; k < 3; k++)
            {
                // The radius in the box's own units along this axis.
                var r = radius / Math.Sqrt(_w[k * 4] * _w[k * 4] + _w[k * 4 + 1] * _w[k * 4 + 1] + _w[k * 4 + 2] * _w[k * 4 + 2]);
                double lo = min[k] - r, hi = max[k] + r;
                if (!(_v[k] > lo && _v[k] < hi)) { axis = -1; break; }
                if (_v[k] - lo < best) (best, axis, to) = (_v[k] - lo, k, lo);
                if (hi - _v[k] < best) (best, axis, to) = (hi - _v[k], k, hi);
            }
            if (axis < 0) continue;
            _v[axis] = to;
            Transform(_w, _v, 0, Nodes, i * 3);
        }
    }

    // A root at its offset through the anchor matrix, or a node along its rest direction from its parent.
    void Place(int i, double[] into, double[]? from = null)
    {
        var r = _shape.Rest[i];
        var p = _shape.Parent[i];
        var at = ReferenceEquals(into, _v) ? 0 : i * 3;
        if (p < 0)
        {
            Transform(_m, r, 0, into, at);
            return;
        }
        from ??= into;
        var a = Anchor;
        Rotate(a[3], a[4], a[5], a[6], r[0], r[1], r[2], _w, 0);
        var len = _shape.Length[i] * _spec.Scale;
        for (var k = 0; k < 3; k++) into[at + k] = from[p * 3 + k] + _w[k] * len;
    }

    void SetAnchor(double[] m)
    {
        Array.Copy(m, _m, 16);
        Anchor[0] = m[12]; Anchor[1] = m[13]; Anchor[2] = m[14];
        // The rotation of the matrix's unit columns.
        double sx = Len(m, 0), sy = Len(m, 4), sz = Len(m, 8);
        double m00 = m[0] / sx, m10 = m[1] / sx, m20 = m[2] / sx, m01 = m[4] / sy, m11 = m[5] / sy, m21 = m[6] / sy, m02 = m[8] / sz, m12 = m[9] / sz, m22 = m[10] / sz;
        double x, y, z, w, t = m00 + m11 + m22;
        if (t > 0) { var s = Math.Sqrt(t + 1) * 2; w = s / 4; x = (m21 - m12) / s; y = (m02 - m20) / s; z = (m10 - m01) / s; }
        else if (m00 > m11 && m00 > m22) { var s = Math.Sqrt(1 + m00 - m11 - m22) * 2; w = (m21 - m12) / s; x = s / 4; y = (m01 + m10) / s; z = (m02 + m20) / s; }
        else if (m11 > m22) { var s = Math.Sqrt(1 + m11 - m00 - m22) * 2; w = (m02 - m20) / s; x = (m01 + m10) / s; y = s / 4; z = (m12 + m21) / s; }
        else { var s = Math.Sqrt(1 + m22 - m00 - m11) * 2; w = (m10 - m01) / s; x = (m02 + m20) / s; y = (m12 + m21) / s; z = s / 4; }
        var n = Math.Sqrt(x * x + y * y + z * z + w * w);
        Anchor[3] = x / n; Anchor[4] = y / n; Anchor[5] = z / n; Anchor[6] = w / n;
    }

    static double Len(double[] m, int c) => Math.Max(Math.Sqrt(m[c] * m[c] + m[c + 1] * m[c + 1] + m[c + 2] * m[c + 2]), 1e-12);

    static void Identity(double[] m)
    {
        Array.Clear(m);
        m[0] = m[5] = m[10] = m[15] = 1;
    }

    static void Transform(double[] m, double[] p, int at, double[] into, int to = 0)
    {
        double x = p[at], y = p[at + 1], z = p[at + 2];
        into[to] = m[0] * x + m[4] * y + m[8] * z + m[12];
        into[to + 1] = m[1] * x + m[5] * y + m[9] * z + m[13];
        into[to + 2] = m[2] * x + m[6] * y + m[10] * z + m[14];
    }

    static void Multiply(double[] a, double[] b, double[] into)
    {
        for (var c = 0; c < 4; c++)
            for (var r = 0; r < 4; r++)
                into[c * 4 + r] = a[r] * b[c * 4] + a[4 + r] * b[c * 4 + 1] + a[8 + r] * b[c * 4 + 2] + a[12 + r] * b[c * 4 + 3];
    }

    // The inverse of an affine matrix; a singular one gives the identity.
    static void Invert(double[] m, double[] into)
    {
        double a = m[0], b = m[4], c = m[8], d = m[1], e = m[5], f = m[9], g = m[2], h = m[6], k = m[10];
        double A = e * k - f * h, B = f * g - d * k, C = d * h - e * g, det = a * A + b * B + c * C;
        if (Math.Abs(det) < 1e-18) { Identity(into); return; }
        var id = 1 / det;
        Identity(into);
        into[0] = A * id; into[4] = (c * h - b * k) * id; into[8] = (b * f - c * e) * id;
        into[1] = B * id; into[5] = (a * k - c * g) * id; into[9] = (c * d - a * f) * id;
        into[2] = C * id; into[6] = (b * g - a * h) * id; into[10] = (a * e - b * d) * id;
        for (var r = 0; r < 3; r++) into[12 + r] = -(into[r] * m[12] + into[4 + r] * m[13] + into[8 + r] * m[14]);
    }
}
