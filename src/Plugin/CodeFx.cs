using System.Collections.Generic;
using ForgeSkin.Format;
using ForgeVisual;
using UnityEngine;

namespace ForgeSkin.Plugin;

// One optional code effect resolved against a skin's colours, or against a
// mate's colours when one is given.
//
// An effect on a pure time trigger is always on; any other trigger turns it
// on when started and off again once its length runs out.
internal sealed class CodeFx : ITriggered
{
    public readonly CodeEffect Effect;
    public readonly ProceduralLook Look;

    // The skin this instance was built for.  The mate path carries its own
    // colours and never picks up a change to the skin's tweaks.
    private readonly string _skin;
    private readonly IReadOnlyDictionary<string, float[]> _mate;

    private readonly CodeEffectValues _values = new();
    private float _start;
    private bool _started;
    private int _tweaks = -1;

    public CodeFx(string skin, CodeEffect effect, IReadOnlyDictionary<string, float[]> mate)
    {
        _skin = skin;
        _mate = mate;
        Effect = effect;
        // Resolved once without colours only so that _values.Program exists to build Look from;
        // Read then resolves again with the real colours.
        CodeEffects.Resolve(effect, null, _values);
        Look = new(_values.Program);
        Read();
    }

    // A pure time effect is always on; any other trigger goes quiet again
    // once its length runs out.
    public bool On(float time) =>
        Effect.Trigger == Trigger.Steady || (_started && time - _start < Effect.Seconds);

    // The clock the look is evaluated by.  A pure time effect keeps the
    // given clock; anything else counts from the trigger.
    public float Clock(float time) => Effect.Trigger == Trigger.Steady ? time : time - _start;

    public void Start(float time)
    {
        // Starting again restarts the length: with Seconds 2 and a start at 10, On is true at 11.5
        // and false from 12.
        _start = time;
        _started = true;
    }

    public void Update(float time)
    {
        // Only this skin's tweaks, and only while no mate is overriding them,
        // are worth watching.
        if (_mate == null && _tweaks != Skins.TweakVersion) Read();
    }

    private void Read()
    {
        _tweaks = Skins.TweakVersion;
        CodeEffects.Resolve(Effect, _mate ?? Skins.ColoursOf(_skin), _values);
        // Params and Colors are read up to the program's counts, and each colour as four floats:
        // red, green, blue, alpha.
        for (var i = 0; i < _values.Program.Params.Count; i++) Look.Set(i, _values.Params[i]);
        for (var i = 0; i < _values.Program.Colours.Count; i++)
        {
            var c = _values.Colors[i];
            Look.SetColour(i, new Color(c[0], c[1], c[2], c[3]));
        }

        // Transform holds scale, rotation, spin and intensity, in that order.
        Look.Scale = _values.Transform[0];
        Look.Rotation = _values.Transform[1];
        Look.Spin = _values.Transform[2];
        Look.Intensity = _values.Transform[3];
    }
}
