// Stand-in for UnityEngine.Color and Color32: colour values with the engine's HSV conversions.
using System.Globalization;

namespace UnityEngine;

public struct Color : IEquatable<Color>
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1) { }

    public static Color black => new(0, 0, 0, 1);
    public static Color white => new(1, 1, 1, 1);

    public static Color Lerp(Color x, Color y, float t)
    {
        t = Mathf.Clamp01(t);
        return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }

    public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
    {
        var max = MathF.Max(MathF.Max(rgb.r, rgb.g), rgb.b);
        var min = MathF.Min(MathF.Min(rgb.r, rgb.g), rgb.b);
        V = max;
        var delta = max - min;
        if (max <= 0 || delta <= 0) { H = 0; S = 0; return; }
        S = delta / max;
        float h;
        if (rgb.r >= max) h = (rgb.g - rgb.b) / delta;
        else if (rgb.g >= max) h = 2 + (rgb.b - rgb.r) / delta;
        else h = 4 + (rgb.r - rgb.g) / delta;
        h /= 6;
        H = h < 0 ? h + 1 : h;
    }

    public static Color HSVToRGB(float H, float S, float V) => HSVToRGB(H, S, V, true);

    public static Color HSVToRGB(float H, float S, float V, bool hdr)
    {
        if (S == 0) return Clamp(new Color(V, V, V), hdr);
        var h = (H - MathF.Floor(H)) * 6;
        var i = (int)MathF.Floor(h);
        var f = h - i;
        var p = V * (1 - S);
        var q = V * (1 - S * f);
        var t = V * (1 - S * (1 - f));
        var c = i switch
        {
            0 => new Color(V, t, p),
            1 => new Color(q, V, p),
            2 => new Color(p, V, t),
            3 => new Color(p, q, V),
            4 => new Color(t, p, V),
            _ => new Color(V, p, q),
        };
        return Clamp(c, hdr);
    }

    private static Color Clamp(Color c, bool hdr) =>
        hdr ? c : new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), c.a);

    public static Color operator *(Color x, float d) => new(x.r * d, x.g * d, x.b * d, x.a * d);
    public static bool operator ==(Color x, Color y) => (Vector4)x == (Vector4)y;
    public static bool operator !=(Color x, Color y) => !(x == y);
    public static implicit operator Color(Vector4 v) => new(v.x, v.y, v.z, v.w);
    public static implicit operator Vector4(Color c) => new(c.r, c.g, c.b, c.a);

    public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
    public override bool Equals(object? o) => o is Color c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

    public static implicit operator Color32(Color c) => new(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));

    private static byte Byte(float v) => (byte)MathF.Round(Mathf.Clamp01(v) * 255f);
}
