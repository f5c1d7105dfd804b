using System;
using ForgeVisual;
using UnityEngine;

namespace ForgeSkin.Plugin;

// A copy of the model mesh drawn over it with a code effect's look,
// evaluated on the GPU each frame.
//
// The shell's renderer is on only while the effect is on, the shell is held
// and the model's own renderer is enabled.
internal sealed class FxShell
{
    public const float Lift = 1.01f;

    private readonly CodeFx _fx;
    private readonly Renderer _model;
    private readonly Renderer _renderer;
    private readonly Material _material;

    // Which ProceduralLook.Version the material carries, so parameters are
    // only applied when one has changed rather than on every frame.
    private int _applied = -1;

    public FxShell(CodeFx fx, Renderer model, Renderer renderer, Material material)
    {
        _fx = fx;
        _model = model;
        _renderer = renderer;
        _material = material;
    }

    public void Update(float time, bool held)
    {
        var on = held && _fx.On(time) && _model.enabled;
        // Written only when it differs, so a steady state leaves the renderer untouched each
        // frame.
        if (_renderer.enabled != on) _renderer.enabled = on;
        // While off, the material is left alone; a look changed meanwhile still differs by version
        // and is applied whole when the shell comes back on.
        if (!on) return;

        // Pure time is the shown clock; anything else counts from when the
        // effect began.
        var clock = _fx.Clock(time);

        // A changed look is applied whole; otherwise only the time moves on.
        if (_applied != _fx.Look.Version)
        {
            _fx.Look.Apply(_material, clock);
            _applied = _fx.Look.Version;
        }
        else Procedural.SetTime(_material, clock);
    }
}
