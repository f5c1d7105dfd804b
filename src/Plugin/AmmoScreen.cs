using System;
using System.Collections.Generic;
using System.Globalization;
using ForgeSkin.Format;
using Player;
using UnityEngine;

namespace ForgeSkin.Plugin;

/// <summary>
/// Draws the built-in counters a screen asks for - ammo in the clip, reserves or both, kills, damage dealt or taken
/// or dealt by every player, shot accuracy, or the wearer's health or infection - as a row of digits built from
/// the glyph meshes the skin ships, or as a bar that fills with the value when the screen asks for one.
///
/// Kills, damage, shots and hits are read from the weapon
/// (<see cref="SkinnedGear.Kills"/>, <see cref="SkinnedGear.Damage"/>, <see cref="SkinnedGear.Shots"/>,
/// <see cref="SkinnedGear.ShotHits"/>).
/// </summary>
internal sealed class AmmoScreen
{
    /// <summary>
    /// Indices into the glyph order "0123456789 -%": 10 is the space, 12 the percent sign.
    /// </summary>
    const int Blank = 10;
    const int Percent = 12;
    /// <summary>
    /// Depth step towards the camera: panel at 0, border at -Step, text and bar at -2 * Step, so
    /// the layers draw in that order without fighting.
    /// </summary>
    const float Step = 0.0002f;

    static readonly int[] Pow10 = [1, 10, 100, 1000, 10000, 100000, 1000000];
    readonly ScreenSource _source;
    readonly bool _pad;
    readonly MeshFilter[] _cells;
    readonly Mesh[] _glyphs = new Mesh["0123456789 -%".Length];
    readonly int _digits;
    readonly Transform _bar;
    readonly float _barWidth;
    readonly Material _text, _border;
    readonly Material _template;
    readonly Hologram? _hologram;
    readonly float[] _textColor, _lowColor;
    readonly float _gain, _lowFraction;
    readonly bool _gradient;
    readonly float _gradientStart;
    readonly bool _hasLow;
    readonly SkinnedGear _gear;
    PlayerAmmoStorage? _storage;
    AmmoType _ammoType;
    int _clipSize;
    /// <summary>
    /// No real value is int.MinValue, so the first Update always draws and is logged as the first.
    /// </summary>
    int _value = int.MinValue;
    readonly string _label;
    bool _low;
    float _mix;
    readonly bool _grow;
    readonly float _cellWidth;
    int _shown;
    readonly float[] _mixed = new float[3];

    /// <summary>The screen's panel and border materials; the text's own is kept out.</summary>
    public readonly List<Material> Surfaces = [];

    public AmmoScreen(SkinnedGear gear, Skin skin, ForgeSkin.Format.Screen s, Material template, GameObject root, Hologram? hologram)
    {
        _hologram = hologram;
        _source = s.Source;
        _gear = gear;
        _label = gear.Label;
        _pad = s.PadZero;
        _template = template;
        // Glow 5 gives gain 1.0 on a hologram and 0.05 otherwise; 0 when the glow is not meant for
        // the game.
        _gain = s.GlowInGame ? s.Glow * (hologram != null ? Holograms.PerGlow : 0.01f) : 0f;
        _textColor = s.TextColor;
        // The border is at most half the smaller side, so the inner panel is never negative: a 0.4
        // × 0.2 screen with border 0.3 gets 0.1 and a 0.2 × 0 panel.
        float w = s.Size[0], h = s.Size[1], bw = Math.Min(s.BorderWidth, Math.Min(w, h) * 0.5f);
        Mesh? border = s.BorderColor[3] > 0.01f && s.BorderMesh != null ? skin.Mesh(s.BorderMesh) : null;
        if (border != null)
            gear.Child(root, "border", border, _border = Surface(gear, s.BorderColor, _gain), -Step).transform.localScale = new(h, h, 1);
        else if (s.BorderColor[3] > 0.01f && bw > 0)
            gear.Child(root, "border", gear.Own(Frame(w, h, bw)), _border = Surface(gear, s.BorderColor, _gain), -Step);
        if (s.PanelColor[3] > 0.01f)
            gear.Child(root, "panel", gear.Own(border == null ? Quad(w - 2 * bw, h - 2 * bw) : Inset(border, w, h, bw, gear.Label) ?? Quad(w - 2 * bw, h - 2 * bw)),
                Surface(gear, s.PanelColor, s.GlowInGame ? 0.01f : 0f), 0);
        _text = Surface(gear, s.TextColor, _gain);
        // The text is not one of the shared surfaces; it keeps its own colour, which the low-ammo tint changes.
        // The tint is set up only where it is asked for, and only on ammo counters.
        Surfaces.Remove(_text);
        _hasLow = s.LowAmmoColor != null && ScreenSources.IsAmmo(s.Source);
        _lowColor = _hasLow ? s.LowAmmoColor : null;
        _lowFraction = s.LowAmmoFraction;
        _gradient = s.LowAmmoGradient;
        _gradientStart = s.LowAmmoGradientStart;
        float inner = (w - 2 * bw) * 0.95f;
        float th = h * s.TextScale;
        _cells = [];
        if (s.Source == ScreenSource.Static)
        {
            if (s.TextMesh == null)
                return;
            th *= Math.Min(1f, inner / (th * s.TextAspect)); // never run off the panel
            gear.Child(root, "text", skin.Mesh(s.TextMesh), _text, -2 * Step).transform.localScale = new(th, th, 1);
            return;
        }
        if (ScreenSources.IsAmmo(s.Source))
            _storage = gear.Storage(out _ammoType, out _clipSize);
        if (s.Style == ScreenStyle.Bar && ScreenSources.Bounded(s.Source))
        {
            // The fill grows to the right from the left inner edge; Update scales it.
            _barWidth = w - 2 * bw;
            _bar = gear.Child(root, "bar", gear.Own(Quad(1, Math.Min(th, h - 2 * bw), fromLeft: true)), _text, -2 * Step).transform;
            // The quad starts at its own x = 0, so placing it at the left inner edge and scaling x
            // up to _barWidth fills the panel; scale 0 keeps it empty until the first Update.
            _bar.localPosition = new(-_barWidth * 0.5f, 0, -2 * Step);
            _bar.localScale = new(0, 1, 1);
            return;
        }
        if (s.GlyphMeshes == null)
            return;
        for (int i = 0; i < Math.Min(_glyphs.Length, s.GlyphMeshes.Length); i++)
            _glyphs[i] = s.GlyphMeshes[i] != null ? skin.Mesh(s.GlyphMeshes[i]) : null;
        _grow = s.Digits == 0 && !ScreenSources.Bounded(s.Source);
        // With no set count: growing counters get room for 4 or 6 digits, ammo counters the width
        // of their maximum (clip 30 + reserve 270 gives 3), others 3.
        _digits = s.Digits > 0 ? s.Digits : _grow ? (s.Source == ScreenSource.Kills ? 4 : 6) : _storage != null ? DigitCount(Max()) : 3;
        int slots = _digits + (ScreenSources.IsPercent(s.Source) && _glyphs[Percent] != null ? 1 : 0); // shot accuracy ends with the percent sign, and it fits in the same digit width
        _cellWidth = th * s.GlyphAspect;
        // Shrinks the glyphs when the row is too wide: th 0.3 and aspect 0.6 give 0.18 per cell, 4
        // cells 0.72, and a 0.6 inner width scales by 0.83.
        float scale = inner / (_cellWidth * slots);
        if (scale < 1)
        {
            _cellWidth *= scale;
            th *= scale;
        }
        _cells = new MeshFilter[slots];
        for (int i = 0; i < _cells.Length; i++)
        {
            _cells[i] = gear.Child(root, "digit" + i, i < _digits ? _glyphs[Blank] : _glyphs[Percent], _text, -2 * Step);
            _cells[i].transform.localScale = new(th, th, 1);
        }
        Place(slots);
    }

    /// <summary>The digits a number needs to be shown.</summary>
    static int DigitCount(int n)
    {
        int d = 1;
        n = Math.Max(0, n);
        // This counts base-ten digits: 1234 gives 4. The cap of 6 keeps
        // Pow10[_digits] inside the table.
        while (n >= 10)
        {
            d++;
            n /= 10;
        }
        return Math.Min(d, Pow10.Length - 1);
    }

    /// <summary>Lays the right number of cells out, the number centred on the panel.</summary>
    void Place(int shown)
    {
        if (shown == _shown)
            return;
        _shown = shown;
        for (int i = 0; i < shown; i++)
            _cells[i].transform.localPosition = new(_cellWidth * (i + 0.5f - shown * 0.5f), 0, -2 * Step);
    }

    /// <summary>The most the counter can read - the clip, the reserve, and both together.</summary>
    int Max() => _source switch
    {
        ScreenSource.AmmoClip => _clipSize,
        ScreenSource.AmmoReserve => _storage!.GetBulletMaxCap(_ammoType),
        _ => _clipSize + _storage!.GetBulletMaxCap(_ammoType),
    };

    /// <summary>A surface of <paramref name="c"/>, lit by itself; the emission keeps it readable with no torch on.</summary>
    Material Surface(SkinnedGear gear, float[] c, float gain)
    {
        if (_hologram != null)
        {
            Material surface = Holograms.Surface(gear, _template, null, new(c[0], c[1], c[2]), (gain > 0 ? gain : .3f) * _hologram.Opacity);
            Surfaces.Add(surface);
            return surface;
        }
        Material m = gear.Own(new Material(_template) { name = "ForgeSkin screen" });
        Surfaces.Add(m);
        m.SetTexture(SkinnedGear.MetallicGlossMap, ForgeVisual.SolidTextures.Black);
        m.SetTexture(SkinnedGear.BumpMap, null);
        m.SetTexture(SkinnedGear.EmissiveMap, ForgeVisual.SolidTextures.White);
        // A 1 × 1 texture holds the colour; Paint rewrites that one pixel, so MainTex must stay
        // this texture.
        m.SetTexture(SkinnedGear.MainTex, gear.Own(new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "ForgeSkin screen colour" }));
        Paint(m, c, gain);
        return m;
    }

    /// <summary>Turns a surface the right colour, and lit by it.</summary>
    void Paint(Material m, float[] c, float gain)
    {
        var col = new Color(c[0], c[1], c[2]);
        if (Holograms.Is(m))
        {
            Holograms.Paint(m, col, (gain > 0 ? gain : .3f) * (_hologram?.Opacity ?? 1f));
            return;
        }
        var tex = m.GetTexture(SkinnedGear.MainTex).Cast<Texture2D>();
        tex.SetPixel(0, 0, col);
        // No mipmaps, and the texture stays readable, which DescribeSurface relies on to read the pixel back.
        tex.Apply(false, false);
        if (gain > 0)
            SkinnedGear.SetEmission(m, col, gain);
        else
        {
            ForgeVisual.Glow.SetColour(m, Color.black);
            SkinnedGear.SetEmissive(m, false);
        }
    }

    /// <summary>A flat quad in the XY plane facing the camera, <c>w</c> wide and <c>h</c> high.</summary>
    // From the left instead of the centre: the ammo bar grows its width towards the right.
    static Mesh Quad(float w, float h, bool fromLeft = false)
    {
        float x0 = fromLeft ? 0 : -w * 0.5f, x1 = x0 + w, y = h * 0.5f;
        var mesh = new Mesh
        {
            name = "ForgeSkin quad",
            vertices = new Vector3[] { new(x0, -y, 0), new(x1, -y, 0), new(x0, y, 0), new(x1, y, 0) },
            uv = new Vector2[] { new(0, 0), new(1, 0), new(0, 1), new(1, 1) },
            normals = new Vector3[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
            triangles = new int[] { 0, 2, 3, 0, 3, 1 },
        };
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// <paramref name="border"/>'s convex outline pulled in by <paramref name="bw"/> - a panel that follows the
    /// border's shape. Null when the outline will not do the job - unreadable, with fewer than three corners, or
    /// too thin for the border width - which leaves the panel rectangular.
    /// </summary>
    static Mesh? Inset(Mesh border, float w, float h, float bw, string label)
    {
        if (!border.isReadable)
        {
            ForgeSkinPlugin.Info($"{label}: screen border mesh {border.name} is not readable; panel kept rectangular");
            return null;
        }
        var vertices = border.vertices;
        var xy = new List<Vector2>(vertices.Length);
        for (int i = 0; i < vertices.Length; i++) // the border is drawn scaled by the height on both axes
            xy.Add(new(vertices[i].x * h, vertices[i].y * h));
        // The monotone chain needs the points sorted by x, then y.
        xy.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        // Cross is |u||v|·sin of the turn, so Turns asks for a left turn of more than about one
        // degree; dead-straight and nearly straight corners count as not turning and are dropped,
        // which leaves the hull counter-clockwise.
        float straight = Mathf.Sin(1 * Mathf.Deg2Rad); // a corner at least this far off a dead straight line turns the way
        bool Turns(Vector2 on, Vector2 a, Vector2 b) => Cross(on, a, b) > straight * (a - on).magnitude * (b - a).magnitude;
        var hull = new List<Vector2>(); // Andrew's monotone chain
        // Run 0 builds the lower chain left to right, run 1 the upper chain right to left; f keeps
        // the upper run from popping the lower chain, and each run's last point is removed because
        // it starts the other run.
        for (int run = 0; run < 2; run++)
        {
            int f = hull.Count;
            for (int i = 0; i < xy.Count; i++)
            {
                Vector2 p = xy[run == 0 ? i : xy.Count - 1 - i];
                while (hull.Count >= f + 2 && !Turns(hull[^2], hull[^1], p))
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        // The chain never checks the corners where the two runs join, so every corner is tested
        // again against its wrapped neighbours until one pass removes nothing.
        bool removed = true; // corners that do not turn are dropped
        while (removed && hull.Count >= 3)
        {
            removed = false;
            for (int i = 0; i < hull.Count && hull.Count >= 3; i++)
            {
                if (!Turns(hull[(i + hull.Count - 1) % hull.Count], hull[i], hull[(i + 1) % hull.Count]))
                {
                    hull.RemoveAt(i);
                    removed = true;
                    i--;
                }
            }
        }
        int n = hull.Count;
        if (n < 3)
        {
            ForgeSkinPlugin.Info($"{label}: screen border outline has {n} corners; panel kept rectangular");
            return null;
        }
        var dir = new Vector2[n]; // each hull edge's inward normal, and the edge's line moved in by the border width
        var off = new float[n];
        for (int i = 0; i < n; i++)
        {
            Vector2 e = (hull[(i + 1) % n] - hull[i]).normalized;
            // For a counter-clockwise hull the left normal points inward, so adding bw to the dot
            // product moves each edge's line in by the border width.
            dir[i] = new(-e.y, e.x);
            off[i] = Vector2.Dot(dir[i], hull[i]) + bw;
        }
        var inner = new Vector3[n]; // two neighbouring lines meet where the ring turns
        for (int i = 0; i < n; i++)
        {
            int p = (i + n - 1) % n;
            Vector2 a = dir[p], b = dir[i];
            float d = a.x * b.y - a.y * b.x;
            // Cramer's rule for the point on both moved lines (dir[p]·q = off[p], dir[i]·q =
            // off[i]); d is the cross of the two normals, so near-parallel edges give huge or
            // infinite corners, which the next check turns away.
            Vector2 q = new((off[p] * b.y - a.y * off[i]) / d, (a.x * off[i] - off[p] * b.x) / d);
            inner[i] = new(q.x, q.y, 0);
        }
        foreach (var v in inner)
        {
            if (!float.IsFinite(v.x) || !float.IsFinite(v.y) || !float.IsFinite(v.z))
            {
                ForgeSkinPlugin.Info($"{label}: screen border outline gives an inset corner that is not finite; panel kept rectangular");
                return null;
            }
        }
        for (int i = 0; i < n; i++)
        {
            // The inset ring must still turn left at every corner; a fold or a flipped corner
            // means the border is too thick for this outline.
            if (Cross(inner[i], inner[(i + 1) % n], inner[(i + 2) % n]) <= 0) // a border wider than its own outline folds the ring in
            {
                ForgeSkinPlugin.Info($"{label}: screen border too thick for its outline; panel kept rectangular");
                return null;
            }
        }
        var uv = new Vector2[n];
        var normals = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            uv[i] = new(inner[i].x / w + 0.5f, inner[i].y / h + 0.5f);
            normals[i] = Vector3.back;
        }
        // A fan is enough because the inset ring was just checked to be convex; (0, i+1, i)
        // reverses the counter-clockwise order so the front faces -z like Quad.
        var tris = new int[(n - 2) * 3]; // a fan from the first corner
        for (int i = 1; i < n - 1; i++)
        {
            (tris[(i - 1) * 3], tris[(i - 1) * 3 + 1], tris[(i - 1) * 3 + 2]) = (0, i + 1, i);
        }
        var mesh = new Mesh
        {
            name = "ForgeSkin panel",
            vertices = inner,
            uv = uv,
            normals = normals,
            triangles = tris
        };
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    static Mesh Frame(float w, float h, float bw)
    {
        float x = w * 0.5f, y = h * 0.5f, xi = x - bw, yi = y - bw;
        var v = new Vector3[]
        {
            new(-x, -y, 0), new(x, -y, 0), new(x, y, 0), new(-x, y, 0), new(-xi, -yi, 0), new(xi, -yi, 0), new(xi, yi, 0), new(-xi, yi, 0)
        };
        var uv = new Vector2[v.Length];
        var n = new Vector3[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            uv[i] = new(v[i].x / w + 0.5f, v[i].y / h + 0.5f);
            n[i] = Vector3.back;
        }
        var t = new int[24];
        for (int i = 0; i < 4; i++)
        {
            // outer a,b; inner is the outer loop shifted by four
            int a = i, b = (i + 1) % 4, c = 4 + i, d = 4 + (i + 1) % 4;
            (t[i * 6], t[i * 6 + 1], t[i * 6 + 2]) = (a, c, d);
            (t[i * 6 + 3], t[i * 6 + 4], t[i * 6 + 5]) = (a, d, b);
        }
        var mesh = new Mesh
        {
            name = "ForgeSkin frame",
            vertices = v,
            uv = uv,
            normals = n,
            triangles = t
        };
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>The surface colours the screen is drawn with, for the log line.</summary>
    public string Describe() =>
        $"emission gain {_gain}, text [{DescribeSurface(_text)}]{(_low ? " (low)" : "")}, border [{DescribeSurface(_border)}], " +
        $"template {_template.name} / {_template.shader.name} keywords [{string.Join(" ", _template.shaderKeywords)}]";

    /// <summary>Shows the counter's current value; <paramref name="clip"/> is the rounds in the clip.</summary>
    public void Update(int clip)
    {
        // && binds tighter than ||: returns when there is neither a cell nor a bar, or the screen
        // is static.
        if (_cells.Length == 0 && _bar == null || _source == ScreenSource.Static)
            return;
        int value, max;
        if (ScreenSources.IsAmmo(_source))
        {
            _storage ??= _gear.Storage(out _ammoType, out _clipSize);
            if (_storage == null)
                return;
            int reserve = _source == ScreenSource.AmmoClip ? 0 : _storage.GetBulletsInPack(_ammoType);
            value = _source switch
            {
                ScreenSource.AmmoClip => clip,
                ScreenSource.AmmoReserve => reserve,
                _ => clip + reserve,
            };
            max = Max();
        }
        else
        {
            // The other counters.
            value = _source switch
            {
                ScreenSource.Kills => _gear.Kills,
                ScreenSource.DamageDealt => (int)_gear.Damage,
                ScreenSource.DamageDealtAll => (int)SkinnedGear.DamageAll,
                ScreenSource.DamageTaken => (int)SkinnedGear.DamageTaken,
                ScreenSource.Accuracy => _gear.Shots > 0 ? _gear.ShotHits * 100 / _gear.Shots : 0,
                ScreenSource.Health => Mathf.RoundToInt(SkinnedGear.Health),
                _ => Mathf.RoundToInt(SkinnedGear.Infection),
            };
            // Health and infection are read against 100; the tint only runs on ammo counters, so
            // for these this ceiling feeds the bar.
            max = 100; // the percent form's ceiling
        }
        if (value == _value)
            return;
        bool first = _value == int.MinValue;
        if (first)
            ForgeSkinPlugin.Info($"{_label}: screen {_source} first value {value}");
        _value = value;
        if (_bar != null)
            _bar.localScale = new(max > 0 ? _barWidth * Mathf.Clamp01((float)value / max) : 0, 1, 1);
        else
            Show(value);
        if (_hasLow)
            SetMix(Tint(value, max), value, max, first);
    }

    /// <summary>Writes the value into the cells, blanking the leading zeroes unless the mod asked for them.</summary>
    void Show(int value)
    {
        // Clamped to 0 and to what the digits can hold: with 3 digits, 1234 shows 999.
        int v = Math.Min(Math.Max(0, value), Pow10[_digits] - 1);
        int shown = _grow ? DigitCount(v) : _digits;
        Place(_grow ? shown : _cells.Length);
        // The units digit lands in cell shown - 1 and higher places in lower indices; cells from
        // shown up to _digits are blanked, and the percent cell past _digits is never touched.
        for (int i = _digits - 1; i >= 0; i--)
        {
            if (i >= shown)
            {
                _cells[i].sharedMesh = _glyphs[Blank];
                continue;
            }
            int d = v % 10;
            v /= 10;
            // Leading zeroes are blanked from the left; the last shown cell always keeps its
            // digit, so zero reads "0".
            bool blank = !_pad && i != shown - 1 && d == 0 && v == 0;
            _cells[i].sharedMesh = _glyphs[blank ? Blank : d];
        }
    }

    /// <summary>
    /// How far to the low colour the screen is: 0 until the remaining ammo has fallen to the low fraction of
    /// the clip plus reserves, then 1 - or, with the gradient on, easing from it to 0 at the start fraction.
    /// </summary>
    float Tint(int value, int max)
    {
        if (max <= 0)
            return 0f;
        float f = Math.Min(1, (float)value / max);
        // A gradient start at or below the low fraction collapses to a hard switch. Low 0.2, start
        // 0.5, fill 0.35 gives (0.5 - 0.35) / 0.3 = 0.5.
        float start = _gradient ? Math.Max(_lowFraction, _gradientStart) : _lowFraction;
        if (start <= _lowFraction)
            return f <= _lowFraction ? 1f : 0f;
        return Mathf.Clamp01((start - f) / (start - _lowFraction));
    }

    /// <summary>
    /// Mixes the text between its normal and low colours; a mix that has not changed writes nothing.
    /// </summary>
    void SetMix(float mix, int value, int max, bool first)
    {
        // A first value above the tint leaves the text in the colour it was built with.
        if (first && mix == 0)
            return; // not yet below where the tint starts
        if (!first && mix == _mix)
            return;
        bool was = _low;
        bool moved = _mix > 0;
        _mix = mix;
        _low = mix >= 1;
        for (int i = 0; i < _mixed.Length; i++)
            _mixed[i] = Mathf.Lerp(_textColor[i], _lowColor![i], mix);
        Paint(_text, _mixed, _gain);
        if (was != _low)
            ForgeSkinPlugin.Info($"{_label}: screen {(_low ? "low" : "normal")} colour at {value}/{max} (tint {mix.ToString("0.00", CultureInfo.InvariantCulture)}): {Describe()}");
        else if (!moved && mix > 0)
            ForgeSkinPlugin.Info($"{_label}: screen low-ammo tint starts at {value}/{max}");
    }

    internal static string DescribeSurface(Material m) =>
        m == null ? "none" : $"albedo {m.GetTexture(SkinnedGear.MainTex)?.TryCast<Texture2D>()?.GetPixel(0, 0)}, " +
                             $"_EmissiveColor {(m.HasProperty(SkinnedGear.EmissiveColor) ? m.GetColor(SkinnedGear.EmissiveColor).ToString() : "-")}, " +
                             $"_EnableEmissive {(m.HasProperty(SkinnedGear.EnableEmissive) ? m.GetFloat(SkinnedGear.EnableEmissive) : -1)}, ENABLE_EMISSIVE {m.IsKeywordEnabled("ENABLE_EMISSIVE")}";

}
