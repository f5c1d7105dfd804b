using System.Collections.Generic;

namespace ForgeSkin.Format;

/// <summary>
/// A feedback motion: what a skin's lights do while the player performs
/// an action. <see cref="Speed"/> tunes the cadence; <see cref="Play"/>
/// says whether it loops.
/// </summary>
public sealed class Motion
{
    /// <summary>Which player action plays it.</summary>
    public Trigger Trigger { get; set; }

    public bool Hold { get; set; }

    /// <summary>Which motion this is.</summary>
    public MotionAction Action { get; set; }

    /// <summary>
    /// <see cref="MotionAction.Rotate"/> only: where the cycle starts, in
    /// degrees.
    /// </summary>
    public float StartAngle { get; set; }

    /// <summary>How fast it plays.</summary>
    public float Speed { get; set; } = 1f;

    /// <summary>
    /// Loops unless set otherwise.
    /// </summary>
    public MotionPlay Play { get; set; } = MotionPlay.Loop;

    /// <summary>Seconds to fade in.</summary>
    public float FadeIn { get; set; } = 0.15f;

    /// <summary>Seconds back to rest.</summary>
    public float FadeOut { get; set; } = 0.15f;

    public float LowAmmoFraction { get; set; } = 0.2f;

    /// <summary>What a Colour motion acts on.</summary>
    public MotionColourOf Of { get; set; }

    public string Target { get; set; } = "";

    public float Length { get; set; } = 1f;

    /// <summary>A keyframed Colour motion's keys.</summary>
    public List<ColourKey> Keys { get; set; } = [];

    /// <summary>
    /// Three components, defaulting to the unit Y axis.
    /// </summary>
    public float[] Axis { get; set; } = [0f, 1f, 0f];

    /// <summary>Degrees per second.</summary>
    public float Rate { get; set; } = 180f;

    public float Radius { get; set; } = 0.01f;
    public float Amplitude { get; set; } = 0.005f;

    /// <summary>Hertz.</summary>
    public float Frequency { get; set; } = 1f;

    public float Distance { get; set; } = 0.01f;
    public float Out { get; set; } = 0.15f;
    public float In { get; set; } = 0.25f;
}

/// <summary>
/// One key of a keyframed Colour motion: the colour at <see cref="At"/>
/// and how it is reached from the key before.
/// </summary>
public sealed class ColourKey
{
    public float At { get; set; }

    /// <summary>
    /// Three channels, each defaulting to one.
    /// </summary>
    public float[] Color { get; set; } = [1f, 1f, 1f];

    /// <summary>How this one is reached from the colour before it.</summary>
    public MotionEase Ease { get; set; }
}
