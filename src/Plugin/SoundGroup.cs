using ForgeAudio;
using ForgeVisual;
using UnityEngine;

namespace ForgeSkin.Plugin;

/// <summary>Plays one of several weighted sounds, never the same one twice running.</summary>
/// <remarks>The pick and the play happen at <see cref="M:ForgeSkin.Plugin.SoundGroup.Start(System.Single)"/>, not every frame.</remarks>
internal sealed class SoundGroup : ITriggered
{
    private readonly AudioCue[] _cues;
    private readonly PlayOptions[] _options;
    private readonly float[] _weights;
    private readonly float _total;
    private readonly Transform? _at;
    private int _last = -1;

    public SoundGroup(IReadOnlyList<(AudioCue Cue, float Volume, float Weight)> sounds, Transform? at = null)
    {
        _at = at;
        _cues = new AudioCue[sounds.Count];
        _options = new PlayOptions[sounds.Count];
        _weights = new float[sounds.Count];
        for (var i = 0; i < sounds.Count; i++)
        {
            _cues[i] = sounds[i].Cue;
            _options[i] = new PlayOptions { Gain = Math.Clamp(sounds[i].Volume, 0f, 1f), IsSelf = at == null };
            _weights[i] = sounds[i].Weight;
            _total += _weights[i];
        }
    }

    public void Start(float time)
    {
        // With one sound there is nothing else to pick, so it may repeat.
        var avoid = _cues.Length > 1 ? _last : -1;
        // weights against the sounds that may play: picking inside the full
        // total then skipping the pick cost a clip its whole odds
        var drawn = UnityEngine.Random.value * (_total - (avoid >= 0 ? _weights[avoid] : 0));
        var picked = -1;
        for (var i = 0; i < _cues.Length; i++)
        {
            if (i == avoid) continue;
            picked = i;
            // Example: weights 1, 2 and 3 after sound 1 played give a draw from 0 to 4. A draw of
            // 0.5 picks sound 0 and 2.5 picks sound 2. If rounding never takes the draw below
            // zero, the last allowed sound stays picked.
            if ((drawn -= _weights[i]) < 0) break;
        }
        // Set before the readiness check, so a sound that was not ready is still avoided next
        // time.
        _last = picked;
        if (picked < 0 || !_cues[picked].IsReady) return;
        if (_at is null) _cues[picked].Play(_options[picked]);
        else if (_at != null) _cues[picked].Play(_at, _options[picked]);
    }

    public void Update(float time) { }
}
