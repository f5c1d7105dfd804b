// Stand-in for UnityEngine.Matrix4x4: a 4x4 matrix kept as the engine keeps it (m<row><column>,
// indexed column by column), with TRS, products, inverse and point/vector transforms.
namespace UnityEngine;

public struct Matrix4x4 : IEquatable<Matrix4x4>
{
    public float m00, m10, m20, m30;
    public float m01, m11, m21, m31;
    public float m02, m12, m22, m32;
    public float m03, m13, m23, m33;

    public Matrix4x4(Vector4 c0, Vector4 c1, Vector4 c2, Vector4 c3)
    {
        m00 = c0.x; m10 = c0.y; m20 = c0.z; m30 = c0.w;
        m01 = c1.x; m11 = c1.y; m21 = c1.z; m31 = c1.w;
        m02 = c2.x; m12 = c2.y; m22 = c2.z; m32 = c2.w;
        m03 = c3.x; m13 = c3.y; m23 = c3.z; m33 = c3.w;
    }

    public static Matrix4x4 identity => new(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));
    public static Matrix4x4 zero => default;

    public float this[int row, int column]
    {
        get => this[row + column * 4];
        set => this[row + column * 4] = value;
    }

    public float this[int index]
    {
        get => index switch
        {
            0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
            8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33,
            _ => throw new IndexOutOfRangeException("Invalid matrix index!"),
        };
        set
        {
            switch (index)
            {
                case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                default: throw new IndexOutOfRangeException("Invalid matrix index!");
            }
        }
    }

    public Vector4 GetColumn(int i) => new(this[0, i], this[1, i], this[2, i], this[3, i]);

    public void SetColumn(int i, Vector4 c)
    {
        this[0, i] = c.x; this[1, i] = c.y; this[2, i] = c.z; this[3, i] = c.w;
    }

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        var r = new Matrix4x4();
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++)
                r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
        return r;
    }

    public Vector3 MultiplyPoint3x4(Vector3 p) => new(
        m00 * p.x + m01 * p.y + m02 * p.z + m03,
        m10 * p.x + m11 * p.y + m12 * p.z + m13,
        m20 * p.x + m21 * p.y + m22 * p.z + m23);

    public static Matrix4x4 Translate(Vector3 v)
    {
        var m = identity;
        m.m03 = v.x; m.m13 = v.y; m.m23 = v.z;
        return m;
    }

    public static Matrix4x4 Scale(Vector3 v)
    {
        var m = identity;
        m.m00 = v.x; m.m11 = v.y; m.m22 = v.z;
        return m;
    }

    public static Matrix4x4 Rotate(Quaternion q)
    {
        var m = identity;
        m.SetColumn(0, q * Vector3.right);
        m.SetColumn(1, q * Vector3.up);
        m.SetColumn(2, q * Vector3.forward);
        return m;
    }

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => Translate(pos) * Rotate(q) * Scale(s);

    /// <summary>The inverse by Gauss-Jordan elimination; zero when the matrix is singular.</summary>
    public Matrix4x4 inverse
    {
        get
        {
            var a = new float[4, 8];
            for (var i = 0; i < 4; i++)
            {
                for (var j = 0; j < 4; j++) a[i, j] = this[i, j];
                a[i, 4 + i] = 1;
            }
            for (var c = 0; c < 4; c++)
            {
                var pivot = c;
                for (var r = c + 1; r < 4; r++)
                    if (MathF.Abs(a[r, c]) > MathF.Abs(a[pivot, c])) pivot = r;
                if (MathF.Abs(a[pivot, c]) < 1e-12f) return zero;
                for (var j = 0; j < 8; j++) (a[c, j], a[pivot, j]) = (a[pivot, j], a[c, j]);
                var p = a[c, c];
                for (var j = 0; j < 8; j++) a[c, j] /= p;
                for (var r = 0; r < 4; r++)
                {
                    if (r == c || a[r, c] == 0) continue;
                    var f = a[r, c];
                    for (var j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                }
            }
            var inv = new Matrix4x4();
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                    inv[i, j] = a[i, 4 + j];
            return inv;
        }
    }

    /// <summary>
    /// Exact per-element comparison, as in Unity's Equals; this stub defines no == operator, while
    /// Unity's compares the columns approximately.
    /// </summary>
    public bool Equals(Matrix4x4 o)
    {
        for (var i = 0; i < 16; i++)
            if (!this[i].Equals(o[i])) return false;
        return true;
    }

    public override bool Equals(object? o) => o is Matrix4x4 m && Equals(m);
    public override int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));
}
