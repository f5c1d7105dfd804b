using System;
using System.Linq;
using ForgeVisual;

namespace ForgeSkin.Format;

// A charm's tether: one ForgeCore chain from the anchor down to the pendant, meshed each frame as a cord tube, a run of links or a run of beads.
public sealed class CharmRope
{
    public const double PendantMass = 4;
    public const double PendantBend = 0.5;
    public const int CordSides = 6;
    public const int CordSub = 3;
    public const int LinkRing = 8;
    public const int LinkTube = 4;
    public const int BeadLat = 4;
    public const int BeadLon = 6;
    public const double LinkLength = 1.7;
    public const double LinkWire = 0.17;
    public const double LinkPitch = 1.1;
    public const double BeadPitch = 1.2;
    private readonly ChainState _chain;
    private readonly int _segments;
    private readonly int _style;                   // 0 Cord, 1 Chain, 2 Beads
    private readonly int _elements;                // drawn links or beads; 0 for the cord
    private readonly int _curvePoints;
    private readonly int _template;                // vertices per element; 0 for the cord
    private readonly double _radius, _thickness;
    private readonly double[] _p;                  // chain nodes
    private readonly double[] _curve;              // smoothed centreline
    private readonly double[] _arc;                // and its length at each point
    private readonly double[] _frame;              // and one frame about it
    private readonly double[] _tplPos, _tplNrm;
    private readonly double[] _t = new double[16]; // scratch: rotations in Pendant, the 3x3 inverse in Mesh
    /// <summary>
    /// There are six entries, one per cord side; CordSides, Triangles and the six-vertex rings in
    /// Mesh must agree with it.
    /// </summary>
    private static readonly double[] SideCos = Enumerable.Range(0, CordSides).Select(s => Math.Cos(2 * Math.PI * s / CordSides)).ToArray();
    private static readonly double[] SideSin = Enumerable.Range(0, CordSides).Select(s => Math.Sin(2 * Math.PI * s / CordSides)).ToArray();

    public static double Metallic(CharmStyle s) => s switch { CharmStyle.Chain => 0.9, CharmStyle.Cord => 0, _ => 0.8 };
    public static double Smoothness(CharmStyle s) => s switch { CharmStyle.Chain => 0.65, CharmStyle.Cord => 0.2, _ => 0.7 };

    // The charm defaults of the chain solver, with the charm's own stiffness, damping, weight, radius and collision.
    public static ChainSpec Spec(Charm c)
    {
        var spec = ChainSpec.Charm();
        spec.Stiffness = c.Stiffness;
        spec.Damping = c.Damping;
        spec.Weight = c.Weight;
        // The collision radius equals the drawn cord radius, half the thickness.
        spec.Radius = c.Thickness * 0.5;
        spec.Collide = c.Collide;
        return spec;
    }

    public CharmRope(Charm c, double pendantArm)
    {
        double length = c.Length, t = c.Thickness;
        // Segments are capped so none is shorter than 0.005, and at least one exists even for a
        // zero or negative length or Segments. For example, length 1 with Segments 300 gives 200.
        _segments = Math.Max(Math.Min(c.Segments, (int)Math.Floor(length / 0.005)), 1);
        var shape = new ChainShape();
        int root = shape.AddRoot(0, 0, 0);
        // Nodes are the root, _segments segment ends and the pendant, so node _segments is the chain's end and
        // node _segments + 1 the pendant. Pendant and Curve index on that.
        for (int i = 0; i < _segments; i++)
            root = shape.Add(root, length / _segments, 0, -1, 0, 1.0, 1.0, -1, false);
        // The pendant hangs from the end of the last segment.
        shape.Add(root, pendantArm, 0, -1, 0, PendantMass, PendantBend, pendantArm * 0.8, true);
        _chain = new ChainState(shape, Spec(c));
        _p = _chain.Nodes;
        _thickness = t; _radius = t * 0.5;
        _style = (int)c.Style;
        // Three curve points per segment plus the final node: 4 segments give 13.
        _curvePoints = _segments * 3 + 1;
        // Each point has six frame values: the normal, then the binormal.
        _curve = new double[_curvePoints * 3]; _arc = new double[_curvePoints]; _frame = new double[_curvePoints * 6];
        double pitch = t * (c.Style == CharmStyle.Chain ? CharmRope.LinkPitch : CharmRope.BeadPitch);
        // Math.Round rounds half to even, with at least one element. For example, thickness 0.01,
        // chain pitch 0.011 and length 0.1 give 9 links. The cord draws none.
        _elements = _style == 0 ? 0 : Math.Max((int)Math.Round(length / pitch), 1);
        // A link is 8 rings of 4 and a bead 5 rings of 6; the template loops and Triangles must
        // use the same counts.
        _template = c.Style == CharmStyle.Chain ? 32 : (c.Style == CharmStyle.Beads ? 30 : 0);
        _tplPos = new double[_template * 3]; _tplNrm = new double[_template * 3];
        if (c.Style == CharmStyle.Chain) LinkTemplate();
        else if (c.Style == CharmStyle.Beads) BeadTemplate();
    }

    // --------------------- runtime hooks ---------------------
    public double[] Nodes => _p;
    public int Boxes => _chain.Boxes;
    /// <summary>
    /// Mesh buffers need three floats per vertex; a 4-segment cord gives 13 × 6 = 78 vertices.
    /// </summary>
    public int VertexCount => _style == 0 ? _curvePoints * CordSides : _elements * _template;

    public void AddBox(double[] anchor, double[] gear, double[] min, double[] max) =>
        _chain.AddBox(anchor, gear, min, max);

    public void Rest(double[] anchor) => _chain.Rest(anchor);

    public void Update(double time, double[] anchor, double[] body) =>
        _chain.Update(time, anchor, body);

    // The pendant's pose: position at the chain's end, rotation the anchor's turned by the arc from its rest direction (anchor -y) onto the settled pendant segment.
    public void Pendant(double[] pose)
    {
        int end = _segments * 3, q = end + 3;
        double dx = _p[q] - _p[end], dy = _p[q + 1] - _p[end + 1], dz = _p[q + 2] - _p[end + 2];
        double l = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        double[] a = _chain.Anchor;
        // _t[0..2] receives the rest direction, the anchor's -y in world space.
        ChainState.Rotate(a[3], a[4], a[5], a[6], 0, -1, 0, _t, 0);
        double rx = 0, ry = 0, rz = 0, rw = 1;
        // A zero-length pendant segment keeps the identity turn, so the pendant takes the anchor's
        // rotation unchanged.
        if (l > 1e-9)
        {
            dx /= l; dy /= l; dz /= l;
            double k = _t[0] * dx + _t[1] * dy + _t[2] * dz;
            // Near-opposite directions make the cross product vanish, so a half turn about the
            // anchor's x axis is used instead (w is 0).
            if (k < -0.999999) { ChainState.Rotate(a[3], a[4], a[5], a[6], 1, 0, 0, _t, 3); rx = _t[3]; ry = _t[4]; rz = _t[5]; rw = 0; }
            else
            {
                // cross(rest, settled) and 1 + dot: the shorter arc.
                rx = _t[1] * dz - _t[2] * dy; ry = _t[2] * dx - _t[0] * dz; rz = _t[0] * dy - _t[1] * dx; rw = 1 + k;
                double m = Math.Sqrt(rx * rx + ry * ry + rz * rz + rw * rw); rx /= m; ry /= m; rz /= m; rw /= m;
            }
        }
        double ax = a[3], ay = a[4], az = a[5], aw = a[6]; // the anchor's rotation
        pose[0] = _p[end]; pose[1] = _p[end + 1]; pose[2] = _p[end + 2];
        // This is the turn multiplied by the anchor's rotation (x, y, z, w order), so the turn
        // acts in world space after the anchor's own rotation.
        pose[3] = rw * ax + rx * aw + ry * az - rz * ay;
        pose[4] = rw * ay - rx * az + ry * aw + rz * ax;
        pose[5] = rw * az + rx * ay - ry * ax + rz * aw;
        pose[6] = rw * aw - rx * ax - ry * ay - rz * az;
    }

    // ------- static mesh -------

    // Cord: an open tube of six sides; links: closed rings of four; beads: five open rings of six.
    public int[] Triangles()
    {
        if (_style == 0) return Grid(_curvePoints, CordSides, false, 1, 0);
        int rings = _style == 1 ? LinkRing : 5, sides = _style == 1 ? LinkTube : BeadLon;
        // Link rings close around the oval; bead rings run pole to pole and are left open.
        return Grid(rings, sides, _style == 1, _elements, _template);
    }

    static int[] Grid(int rings, int sides, bool closed, int copies, int stride)
    {
        // This is the quad count per copy; closed grids add the band from the last ring back to
        // the first. A link gives 8 × 4 = 32 quads (192 indices), a bead 4 × 6 = 24 (144).
        int quads = (closed ? rings : rings - 1) * sides;
        var t = new int[copies * quads * 6];
        int k = 0;
        for (int g = 0; g < copies; g++) for (int i = 0; i < (closed ? rings : rings - 1); i++) for (int j = 0; j < sides; j++)
        {
            // stride must equal rings × sides so that each copy indexes its own template block.
            int a = g * stride + i * sides + j, b = g * stride + i * sides + (j + 1) % sides, c = g * stride + (i + 1) % rings * sides + j, d = g * stride + (i + 1) % rings * sides + (j + 1) % sides;
            t[k++] = a; t[k++] = b; t[k++] = c; t[k++] = b; t[k++] = d; t[k++] = c;
        }
        return t;
    }

    // The mesh in the anchor's local space: positions through the inverse of the anchor matrix's 3x3 part after taking off its translation, normals through the matrix itself.
    public void Mesh(double[] anchor, float[] vertices, float[] normals)
    {
        Curve();
        // These are the rows of the anchor's 3x3 part, with translation at 12 to 14. Their
        // cofactors give the inverse, stored row-major in _t.
        double ax = anchor[0], ay = anchor[4], az = anchor[8], bx = anchor[1], by = anchor[5], bz = anchor[9], cx = anchor[2], cy = anchor[6], cz = anchor[10];
        double c00 = by * cz - bz * cy, c10 = -(bx * cz - bz * cx), c20 = bx * cy - by * cx;
        double det = ax * c00 + ay * c10 + az * c20;
        // A singular matrix leaves vertices and normals with whatever they already held.
        if (Math.Abs(det) < 1e-18) return;
        double id = 1 / det;
        _t[0] = c00 * id; _t[1] = -(ay * cz - az * cy) * id;  _t[2] = (ay * bz - az * by) * id;  _t[3] = c10 * id;
        _t[4] = (ax * cz - az * cx) * id; _t[5] = -(ax * bz - az * bx) * id; _t[6] = c20 * id; _t[7] = -(ax * cy - ay * cx) * id;
        _t[8] = (ax * by - ay * bx) * id;
        double tx = anchor[12], ty = anchor[13], tz = anchor[14];
        int i = 0;
        // On the cord, each curve point gets a ring of six at the cord radius, with the unit
        // offset as its normal.
        if (_style == 0)
        {
            for (int n = 0; n < _curvePoints; n++) for (int s = 0; s < CordSides; s++)
            {
                double cs = SideCos[s], sn = SideSin[s];
                var b = n * 6;
                double ox = _frame[b] * cs + _frame[b + 3] * sn;
                double oy = _frame[b + 1] * cs + _frame[b + 4] * sn;
                double oz = _frame[b + 2] * cs + _frame[b + 5] * sn;
                Emit(vertices, normals, i++, _curve[n * 3] + ox * _radius, _curve[n * 3 + 1] + oy * _radius, _curve[n * 3 + 2] + oz * _radius, ox, oy, oz, tx, ty, tz, anchor);
            }
            return;
        }
        // Beads and links sit at equal spacing along the centreline, each one whole copy of its template; every second link is turned a quarter about the tangent.
        double total = _arc[_curvePoints - 1];
        int m = 0;
        for (int e = 0; e < _elements; e++)
        {
            // Element centres sit at equal shares of the arc: 4 elements on an arc of 1 sit at
            // 0.125, 0.375, 0.625 and 0.875.
            double at = (e + 0.5) / _elements * total;
            while (m < _curvePoints - 2 && _arc[m + 1] < at) m++;
            // A zero-length segment puts the element at its start.
            double seg = _arc[m + 1] - _arc[m], f = seg > 1e-12 ? (at - _arc[m]) / seg : 0;
            var x = m * 3;
            double rx = _curve[x] + (_curve[x + 3] - _curve[x]) * f;
            double ry = _curve[x + 1] + (_curve[x + 4] - _curve[x + 1]) * f;
            double rz = _curve[x + 2] + (_curve[x + 5] - _curve[x + 2]) * f;
            // The segment's own direction, with the centreline frame's normal made perpendicular to it.
            double tx2 = _curve[x + 3] - _curve[x], ty2 = _curve[x + 4] - _curve[x + 1], tz2 = _curve[x + 5] - _curve[x + 2];
            double tl = Math.Sqrt(tx2 * tx2 + ty2 * ty2 + tz2 * tz2);
            // A collapsed segment falls back to pointing straight down.
            if (tl < 1e-12) { tx2 = 0; ty2 = -1; tz2 = 0; }
            else { tx2 /= tl; ty2 /= tl; tz2 /= tl; }
            var f6 = m * 6;
            double ua = _frame[f6], ub = _frame[f6 + 1], uc = _frame[f6 + 2];
            double u = ua * tx2 + ub * ty2 + uc * tz2;
            ua -= tx2 * u; ub -= ty2 * u; uc -= tz2 * u;
            double ul = Math.Sqrt(ua * ua + ub * ub + uc * uc);
            ua /= ul; ub /= ul; uc /= ul;
            double vx = ty2 * uc - tz2 * ub, vy = tz2 * ua - tx2 * uc, vz = tx2 * ub - ty2 * ua;
            // On odd links u becomes v and v becomes -u, a quarter turn about the tangent, so
            // neighbouring links sit crosswise.
            if (_style == 1 && (e & 1) == 1) { var tua = ua; var tub = ub; var tuc = uc; ua = vx; ub = vy; uc = vz; vx = -tua; vy = -tub; vz = -tuc; }
            for (int vv = 0; vv < _template; vv++)
            {
                var b = vv * 3;
                double px = _tplPos[b], py = _tplPos[b + 1], pz = _tplPos[b + 2], nx = _tplNrm[b], ny = _tplNrm[b + 1], nz = _tplNrm[b + 2];
                // Template x runs along the tangent, y along u and z along v.
                Emit(vertices, normals, i++, rx + tx2 * px + ua * py + vx * pz, ry + ty2 * px + ub * py + vy * pz, rz + tz2 * px + uc * py + vz * pz,
                    tx2 * nx + ua * ny + vx * nz, ty2 * nx + ub * ny + vy * nz, tz2 * nx + uc * ny + vz * nz, tx, ty, tz, anchor);
            }
        }
    }

    void Emit(float[] vertices, float[] normals, int i, double x, double y, double z, double nx, double ny, double nz, double tx, double ty, double tz, double[] m)
    {
        // Translation comes off before the inverse 3x3 is applied.
        x -= tx; y -= ty; z -= tz;
        int b = i * 3;
        vertices[b] = (float)(_t[0] * x + _t[1] * y + _t[2] * z);
        vertices[b + 1] = (float)(_t[3] * x + _t[4] * y + _t[5] * z);
        vertices[b + 2] = (float)(_t[6] * x + _t[7] * y + _t[8] * z);
        // Normals take m[0..2], m[4..6] and m[8..10] as rows and are renormalised, so scale in the
        // matrix does not stretch them.
        double wx = m[0] * nx + m[1] * ny + m[2] * nz, wy = m[4] * nx + m[5] * ny + m[6] * nz, wz = m[8] * nx + m[9] * ny + m[10] * nz;
        double wl = Math.Sqrt(wx * wx + wy * wy + wz * wz);
        // A zero normal stays zero instead of dividing by zero.
        if (wl < 1e-12) wl = 1;
        normals[b] = (float)(wx / wl); normals[b + 1] = (float)(wy / wl); normals[b + 2] = (float)(wz / wl);
    }

    // The centreline through the nodes: Catmull-Rom, three points per segment plus the last node.
    void Curve()
    {
        int c = 0;
        for (int i = 0; i < _segments; i++)
        {
            // End control points are clamped to the first and last nodes; the pendant node is
            // never part of the curve.
            int p0 = Math.Max(i - 1, 0) * 3, p1 = i * 3, p2 = (i + 1) * 3, p3 = Math.Min(i + 2, _segments) * 3;
            for (int j = 0; j < 3; j++)
            {
                // t takes the values 0, 1/3 and 2/3. At t = 0 the point is exactly node i, so the
                // curve passes through every node.
                double t = j / 3.0, t2 = t * t, t3 = t2 * t;
                for (int n = 0; n < 3; n++) _curve[c * 3 + n] = 0.5 * (2 * _p[p1 + n] + (-_p[p0 + n] + _p[p2 + n]) * t + (2 * _p[p0 + n] - 5 * _p[p1 + n] + 4 * _p[p2 + n] - _p[p3 + n]) * t2 + (-_p[p0 + n] + 3 * _p[p1 + n] - 3 * _p[p2 + n] + _p[p3 + n]) * t3);
                c++;
            }
        }
        // The last point is exactly the chain's end node.
        for (int n = 0; n < 3; n++) _curve[c * 3 + n] = _p[_segments * 3 + n];
        // Tangents off the curve, a normal carried along it by projection, and the arc length at each point.
        _arc[0] = 0;
        double ba = 0, bb = 0, bc = 0;
        for (int q = 0; q < _curvePoints; q++)
        {
            // The tangent is a central difference inside and one-sided at the two ends.
            int p0 = Math.Max(q - 1, 0) * 3, p1 = Math.Min(q + 1, _curvePoints - 1) * 3, b = q * 6;
            double ta = _curve[p1] - _curve[p0], tb = _curve[p1 + 1] - _curve[p0 + 1], tc = _curve[p1 + 2] - _curve[p0 + 2];
            double len = Math.Sqrt(ta * ta + tb * tb + tc * tc);
            if (len < 1e-12) { ta = 0; tb = -1; tc = 0; } else { ta /= len; tb /= len; tc /= len; }
            if (q > 0)
            {
                double da = _curve[q * 3] - _curve[q * 3 - 3], db = _curve[q * 3 + 1] - _curve[q * 3 - 2], dc = _curve[q * 3 + 2] - _curve[q * 3 - 1];
                // Arc length is the running sum of chord lengths between curve points.
                _arc[q] = _arc[q - 1] + Math.Sqrt(da * da + db * db + dc * dc);
            }
            if (q == 0)
            {
                // A start normal perpendicular to the tangent, taken off the world axis the tangent leans away from.
                double hd = Math.Abs(ta) < 0.9 ? 1 : 0, vd = 1 - hd;
                ba = vd * tc; bb = -hd * tc; bc = hd * tb - vd * ta;
            }
            else { double k = ba * ta + bb * tb + bc * tc; ba -= ta * k; bb -= tb * k; bc -= tc * k; }
            double l = Math.Sqrt(ba * ba + bb * bb + bc * bc);
            if (l < 1e-12) // the carried normal collapsed onto the tangent; start it afresh
            {
                double ax = Math.Abs(ta) < 0.9 ? 1 : 0, ay = 1 - ax;
                ba = ay * tc; bb = -ax * tc; bc = ax * tb - ay * ta;
                l = Math.Sqrt(ba * ba + bb * bb + bc * bc);
            }
            ba /= l; bb /= l; bc /= l;
            _frame[b] = ba; _frame[b + 1] = bb; _frame[b + 2] = bc;
            // The binormal is tangent × normal, completing a right-handed frame.
            _frame[b + 3] = tb * bc - tc * bb; _frame[b + 4] = tc * ba - ta * bc; _frame[b + 5] = ta * bb - tb * ba;
        }
    }

    void LinkTemplate()
    {
        // An oval ring LinkLength thicknesses long and one thickness wide, of wire LinkWire thicknesses across.
        double W = _thickness * CharmRope.LinkWire, a = _thickness * CharmRope.LinkLength / 2 - W, b = _thickness / 2 - W;
        for (int i = 0; i < LinkRing; i++)
        {
            double r = 2 * Math.PI * i / LinkRing, cr = Math.Cos(r), sr = Math.Sin(r);
            // This is the ellipse's outward normal (cos/a, sin/b), not the radial direction.
            double nx = cr / a, ny = sr / b, len = Math.Sqrt(nx * nx + ny * ny);
            nx /= len; ny /= len;
            for (int j = 0; j < LinkTube; j++)
            {
                double q = 2 * Math.PI * j / LinkTube, cq = Math.Cos(q), sq = Math.Sin(q);
                var k = (i * LinkTube + j) * 3;
                _tplNrm[k] = nx * cq; _tplNrm[k + 1] = ny * cq; _tplNrm[k + 2] = -sq;
                _tplPos[k] = a * cr + _tplNrm[k] * W; _tplPos[k + 1] = b * sr + _tplNrm[k + 1] * W; _tplPos[k + 2] = -sq * W;
            }
        }
    }

    void BeadTemplate()
    {
        // The bead is a sphere of diameter one thickness; with BeadPitch 1.2, neighbouring beads
        // leave a 0.2-thickness gap.
        double R = _thickness / 2;
        for (int i = 0; i <= BeadLat; i++)
        {
            // Latitude runs from the +x pole to -x, so the bead's axis follows the tangent; rings
            // 0 and 4 collapse to the poles.
            double a = Math.PI * i / BeadLat, ca = Math.Cos(a), sa = Math.Sin(a);
            for (int j = 0; j < BeadLon; j++)
            {
                double f = 2 * Math.PI * j / BeadLon;
                var k = (i * BeadLon + j) * 3;
                _tplNrm[k] = ca; _tplNrm[k + 1] = Math.Cos(f) * sa; _tplNrm[k + 2] = -Math.Sin(f) * sa;
                _tplPos[k] = ca * R; _tplPos[k + 1] = Math.Cos(f) * sa * R; _tplPos[k + 2] = -Math.Sin(f) * sa * R;
            }
        }
    }
}
