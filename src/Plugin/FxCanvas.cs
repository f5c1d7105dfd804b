using System.Collections.Generic;
using ForgeCore;
using ForgeSkin.Format;
using ForgeVisual;
using UnityEngine;

namespace ForgeSkin.Plugin;

// The texture a skin's code effects are drawn into.
//
// A canvas becomes the texture the piece shows, built from the texture the
// material already has and redrawn wholesale.  Acquire sets up the copy and
// Release puts the original back; between the two it redraws only when
// something needs it.
internal sealed class FxCanvas
{
    private readonly Skin _skin;
    private readonly Material _material;
    private readonly TextureChannel _channel;
    private readonly int _property;
    private readonly bool _albedo;
    private readonly LayerTarget _layers;
    private readonly List<(Mesh Mesh, int Submesh)> _meshes;
    private readonly Renderer[] _renderers;

    // The texture the canvas is built from: the one the material holds when
    // the canvas is made.  It is read once, not looked up at draw time,
    // because by draw time the material shows the canvas itself.  Null when
    // the material had none.
    private Texture _source;
    private RenderTexture _out;
    private readonly List<(CodeFx Fx, FxBlend Blend)> _effects = new();
    private readonly List<ProceduralPainter> _painters = new();
    private bool _redraw;
    private bool _sourceLost;

    public FxCanvas(Skin skin, Material material, TextureChannel channel, LayerTarget layers,
        List<(Mesh Mesh, int Submesh)> meshes, Renderer[] renderers)
    {
        _skin = skin;
        _material = material;
        _channel = channel;
        _layers = layers;
        _meshes = meshes;
        _renderers = renderers;
        _property = SkinnedGear.Property(channel);
        _albedo = channel == TextureChannel.Albedo;
        _source = material.GetTexture(_property);
    }

    public Material Material => _material;
    public int Property => _property;
    public bool Live => _out != null;

    public void Add(CodeFx fx, FxBlend blend) => _effects.Add((fx, blend));

    // Picks up a texture swap the canvas was not part of: whatever the
    // material shows now becomes the new base, and the canvas is put back in
    // its place and redrawn.
    public void Rebase()
    {
        var now = _material.GetTexture(_property);
        if (_out != null && now == _out) return;
        _source = now;
        _sourceLost = false;
        // Before Acquire there is no canvas to put back, so the new base is only remembered.
        if (_out != null) _material.SetTexture(_property, _out);
        // Forces one full redraw on the next Update even when no effect is on.
        _redraw = true;
    }

    // Builds the canvas, filled with the base texture, with one painter per
    // effect and mesh.  Returns false and changes nothing when a painter
    // cannot be made.
    public bool Acquire(string label)
    {
        if (_out != null) return true;

        var source = _source;
        // Sized like the base, or 1024 square without one. Mips are not generated on their own, so
        // every draw ends with GenerateMips.
        var rt = new RenderTexture(
            source != null ? source.width : 1024,
            source != null ? source.height : 1024,
            0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            useMipMap = true, autoGenerateMips = false, name = _material.name + " code effects"
        };
        rt.Create();

        foreach (var (fx, blend) in _effects)
            foreach (var (mesh, submesh) in _meshes)
            {
                var painter = Procedural.Painter(mesh, submesh, rt, fx.Look,
                    label + " " + fx.Effect.Id, blend);
                if (painter == null)
                {
                    // Free disposes the painters made so far along with the texture; _out stays
                    // null, so the material keeps its own texture.
                    Free(rt);
                    return false;
                }

                // Painters are kept effect by effect, one per mesh each, and Update walks them in
                // the same order. With 3 meshes, effect 1's mesh 2 is painter 5.
                _painters.Add(painter);
            }

        _out = Assets.Keep(rt);

        // Filled before the material shows it, so the first frame shows the base.
        Fill();
        _material.SetTexture(_property, _out);
        _redraw = true;

        if (ForgeSkinPlugin.Logging)
            ForgeSkinPlugin.Info(
                $"{label}: code-effect canvas acquired on {_material.name} {_channel}: " +
                $"source {SourceState()}, seen {Seen()}, {rt.width} x {rt.height}");

        return true;
    }

    // Puts the material's own texture back before the canvas goes.
    public void Release()
    {
        if (_out == null) return;
        // Restores only while the canvas is what the material shows; a texture put there since is
        // left alone.
        if (_material != null && _material.GetTexture(_property) == _out)
            _material.SetTexture(_property, _source);
        Free(_out);
        _out = null;
    }

    private void Free(RenderTexture rt)
    {
        foreach (var painter in _painters) painter.Dispose();
        _painters.Clear();
        UnityEngine.Object.Destroy(rt);
    }

    // Redraws the canvas when a layer asked for it, while any effect is on,
    // and otherwise once when one goes quiet so the copy is the base texture
    // again rather than the last colours it drew.
    public void Update(float time)
    {
        if (_out == null) return;

        // A canvas can lose its contents on the GPU; it is made and filled
        // again.
        if (!_out.IsCreated())
        {
            if (!_lostSaid)
            {
                _lostSaid = true;
                ForgeSkinPlugin.Fail("skin-fx-canvas-lost",
                    $"the code-effect copy of {_material.name} {_channel} lost its contents on the GPU; " +
                    "it is made and drawn again");
            }

            _out.Create();
            Fill();
            _redraw = true;
        }

        var on = false;
        for (var i = 0; i < _effects.Count && !on; i++) on = _effects[i].Fx.On(time);

        // Nothing to do when no effect is on, no redraw is pending and no layer is dirty; null
        // layers count as not dirty.
        if (!on && !_redraw && _layers?.Dirty != true) return;

        // An effect holds off until this piece reaches the screen, so a
        // material nobody's camera meets draws nothing.
        if (on && !Seen()) return;

        // Each pass starts again from the base, so frames never pile up on one another.
        Graphics.Blit(Base(), _out);
        var painter = 0;
        foreach (var (fx, blend) in _effects)
        {
            var show = fx.On(time);
            var clock = fx.Clock(time);
            // The painter index moves on even for effects that are off, keeping it in step with
            // the order Acquire made them in.
            for (var i = 0; i < _meshes.Count; i++, painter++)
            {
                if (show) _painters[painter].Paint(clock);
            }
        }

        _out.GenerateMips();
        // Staying true while an effect is on makes the pass after it goes quiet redraw the plain
        // base once.
        _redraw = on;
    }

    private void Fill()
    {
        Graphics.Blit(Base(), _out);
        _out.GenerateMips();
    }

    // The image the canvas starts from and returns to: the texture the
    // material had, if it is still there.  Otherwise an albedo falls back to
    // white and any other channel to black; a base texture that was there and
    // has been destroyed asks once for the skin to be reloaded.
    private Texture Base()
    {
        if (_source != null) return _source;
        // Unity's == treats a destroyed texture as null while "is not null" checks the reference,
        // so this only passes for a base that existed and was destroyed.
        if (_source is not null && !_sourceLost)
        {
            _sourceLost = true;
            Skins.Reload(_skin, "a code-effect canvas's base texture",
                $"skin {_skin.Doc.Id}, {_material.name} {_channel}");
        }

        return _albedo ? SolidTextures.White : SolidTextures.Black;
    }

    private string SourceState() => _source is null
        ? "none"
        : _source == null ? "destroyed" : _source.name + " alive";

    private bool Seen()
    {
        for (var i = 0; i < _renderers.Length; i++)
            if (_renderers[i] != null && _renderers[i].isVisible) return true;
        return false;
    }

    // Set once any canvas has lost its contents on the GPU, so the note is
    // given only once.
    private static bool _lostSaid;
}
