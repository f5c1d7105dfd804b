using System.Numerics;

namespace ForgeSkin.Format;

/// <summary>One key of a cast — a pose, a recorded turn, or a rest.</summary>
public readonly record struct InspectGunKey(
    float Time,
    bool Rest,
    // ----- the pose's target (used when not Rest) -----
    float Turn,
    float Tilt,
    float Roll,
    Vector2 At,                // nudge off the carry (metres): sideways, up(+)/down(-), along bore(-)
    float Fill,                // fraction of the hold position (0–1) — how near, not whether
    float Spin = 0f,           // what is given back to it — about the bore, from what was done (radians)
    float Flip = 0f,           // barrel up/down (`y`) — from its bumps
    float Rise  = 0f,           // fall + rise (`fall`, metres, positive up) — from `f.fall`
    bool  Through = false,      // `. short` — carried through the taking of it, never settled back
    InspectGrip Hold = InspectGrip.Grip, // what the other hand does through it — either end
    // ----- the physics (used when not Rest) -----
    float Toss = 0f,           // what this stroke's start hands the carry it left
    float Windup = 0f,          // where it gathers before it throws (0 to drop straight)
    float Settle = 0f,         // where it comes to rest
    float Gravity = 9.8f,       // pull toward `Down`, the floor taking a human load back
    bool Hit = false,           // it took a blow here — the body rings with it
    string Cue = null,          // spoken when the time is reached
    bool Palm = false);         // take it from the operator's free hand — palm down, cupped over
                           //   the weapon.
