using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ForgeVisual;
namespace ForgeSkin.Format;

/// <summary>inspect look: the model derived from the payload to show in inspect view: every part of what is shown with its MotionBasis frame, the per-frame view rotation, and the hand's clasp resolved by IK against the shown gun. Built once (IL2CPP calls are main-thread only), then read per frame.</summary>
public sealed partial class InspectLook {
  /// <summary>the shown horizontal field of view the look is solved in (degrees).</summary>
  public const float WideDegrees = 75f;
  const float PalmSkin = 0.015f;
  readonly Vector3[] _gunAt;
  readonly Quaternion[] _gun;
  readonly Quaternion[] _wrist;
  readonly Vector3[] _handAt;
  readonly Quaternion[] _hand;
  readonly InspectArm _off;
  readonly InspectArm _arm;
  readonly Vector3 _gripAt;
  readonly Quaternion _grip;
  readonly Vector3[] _keyGripAt;
  Vector3 _heldGripAt;
  readonly Vector3 _centre;
  readonly Vector3 _trigger;
  public InspectMotion Motion { get; }
  public float[] View { get; }                 // per-frame view rotation, degrees
  public float[] Swivel { get; }               // follow-through bleeding the sway off, radians
  public float[] KeyHeldBack { get; }          // the payload's fingerBack per frame
  public float Slow { get; }                   // playback slow-down factor; 1 = authored pace

  /// <summary>seconds of shown look: the authored time at the playback slow-down.</summary>
  public float Seconds => Motion.Seconds * Slow;
  /// <summary>the look's time at playback time <paramref name="time"/>.</summary>
  public float MotionTime(float time) => time / Slow;
  /// <summary>the card's notes in playback time.</summary>
  public (float At, string Text)[] Cues { get; }
  readonly int _rank;                          // the clasp attempt this look is
  /// <summary>
  /// An infinite back rate is how Snug asks for fingers that close at once.
  /// </summary>
  bool _snap => float.IsPositiveInfinity(_backRate);   // the fingers close back at once

  (Vector3 At, Vector3 Turn, float Fit)?[] _round; // the grip: place, turn, local fit error
  (Vector3 At, Quaternion Turn, Vector3 Normal)?[] _own; // the off hand's wrist: at, turn, normal
  (Vector3 At, float Frac)[] _ball;            // the six radial directions of the least press that frees each

  /// <summary>the clasp solve's time step.</summary>
  const float ClaspStep = 0.004166667f;
  /// <summary>a looked-for part holds the hand off it by at least this.</summary>
  public const float TouchGap = 0.02f;

  /// <summary>the fingers take fingerBack this fast once the clasp is out of reach.</summary>
  public const float ClaspFingerRate = 0.008333334f;
  /// <summary>fingerBack's value at and beyond its range.</summary>
  public const float FingerBack = 1.5f;
  /// <summary>the hands' settle into a grip.</summary>
  public const float WeightSpeed = 8f;
  /// <summary>how far the fingers lead the claspless travel.</summary>
  public const float FingerAhead = 6f;

  /// <summary>a keyed hand's grip answers within this, so a game spline cut between clasps does not glide.</summary>
  public const float SmoothFor = 0.05f;
  public const float SmoothDeeper = 0.001f;
  public const float SteadyFor = 0.05f;        // the same window for the frame steps

  /// <summary>the hand's lag time-steps are on this grid, so the solved look's seams do not jump between the spline's key points.</summary>
  public const float ClipRate = 0.008333334f;
  const float Move = 0.3f;
  const float TossMove = 0.12f;
  const float HandRight = 0.2f;
  const float HandHigh = 0f;
  const float Deeper = 0.18f; // re-solved inside the offset cap
  const float Nearer = 0.08f; // more reach beyond that search
  const float PalmMost = 75f;                  // sideways / up-down the hand is driven
  const float Margin = 0.1f;                   // the screen edge the part stays inside
  const float OutOfReach = 40f;                // damping so a far part does not fight
  const float AtHeld = 1f;                     // framing priority: the held gun first
  const float AtFree = 0.05f;                  // a free hand does the framing

  readonly InspectRig _rig;
  readonly bool _clasp;
  readonly InspectFeel _feel;
  readonly float _backRate;                    // the rate the fingers close back at
  readonly InspectShot _game;
  readonly Vector3[] _bow;

  /// <summary>
  /// 1/60 s per step. ClaspStep, FollowStep and JumpRate are 1/240 s, ClipRate and ClaspFingerRate
  /// 1/120 s.
  /// </summary>
  const float Step = 0.016666668f;
  Vector3 _poseAt;
  float _poseView;

  const float TossRide = 0.07f;
  const float TossThrow = 0.14f;
  const float TossDip = 0.04f;
  const float TossCock = 12f;
  const float TossWhip = 10f;
  const float TossOver = 0.02f;
  const float TossFollowUp = 0.02f;
  const float TossFollow = 0.15f;
  const float TossMeet = 0.09f;
  const float TossRise = 0.015f;
  const float TossSinkHz = 3f;
  const float TossSinkZeta = 0.5f;
  const float TossSink = 0.5f;
  const float TossPress = 150f;
  const float TossKnee = 0.01f;
  const float TossAside = 0.05f;
  const float TossOpen = 0.04f;
  const float TossClose = 0.16f;
  const float TwirlOpen = 0.12f;
  const float TwirlClose = 0.14f;
  const float IndexTime = 0.25f;
  const float IndexGuard = 0.2f;
  public const float IndexGive = 0.08f;
  public const float IndexMost = 0.35f;
  float _indexShift;
  float _indexOff;
  const float TwirlDip = 4f;
  const float TwirlDrop = 0.006f;
  const float TwirlRadius = 0.02f;
  const float TwirlRock = 18f;
  const float StockBehind = 0.15f;
  const float StockShare = 0.55f;
  const float StockRaise = 0.02f;
  const float SwivelRate = 8f;
  const float SwivelCost = 0.02f;
  const float SunkCost = 2000f;
  const float ClaspSink = 0.002f;
  const float ClaspLift = 0.04f;

  Vector3 _palmFaces;                          // the off hand's palm face
  float _offForearmSunk, _offPalmSunk;         // how deep the off forearm and palm sink
  float _keyedPress, _keyedSunk;               // the keyed spline's press and the deepest sink under an open finger

  public const int ClaspTries = 12;            // clasp attempts per solve
  const float LiftPast = 0.0025f;
  const int LiftSearch = 8;
  const float SnugBy = 0.001f;                 // a millimetre: what counts as touching
  public const float WringStep = 15f;
  public const float WoundPast = 5f;

  const float AroundSide = 0.06f;
  const float AroundLow = 0.5f;
  bool _takingHold;
  bool _unlifted;
  Quaternion _carryLimited;
  Quaternion _carryWanted;
  Vector3 _carryPalm;
  float _carryHeld;
  const float CarryRollStep = 15f;
  const float RakedMagazine = 0.087f;
  const float MagKnuckles = 0.04f;
  const float MagThumb = 0.02f;
  const float MagYaw = 30f;
  const float MagSpan = 0.043f;
  const float MagThumbBend = 1f;
  const float MagThumbBack = 0.005f;
  const float TipBend = 0.1f;
  const float MagLeftFirst = 1.25f;
  const float ClaspPalm = 0.015f;
  const float ClaspPad = 0.006f;
  const float ClaspSquash = 0.002f;
  const float SupportReach = 0.045f;
  const float SupportFace = 0.03f;
  Vector3 _offAtGun;
  const float SettleMost = 0.05f;
  const float SectionAcross = 0.02f;
  Vector3[] _followAt;
  Quaternion[] _followTurn;
  const float FollowStep = 0.004166667f;
  const float FollowMost = 14f;
  const float FollowLast = 0.15f;
  const float WristOver = 0.9f;
  public const float LargeTurn = 45f;
  const float WindShare = 0.04f;
  const float WindBefore = 0.16f;
  const float WindAfter = 0.14f;
  const float SwayDegrees = 0.6f;
  const float SwayMetres = 0.0015f;
  const float SwayIn = 0.4f;
  const float SameKnock = 0.02f;
  public const float PoseTurn = 10f;
  public const float PoseAt = 0.1f;
  public const float PoseRise = 0.02f;
  public const float StillTurn = 25f;
  public const float StillMove = 0.06f;
  public const float StillFor = 0.4f;
  public const float PoseBefore = 0.3f;
  public const float ForearmRadius = 0.035f;
  public const float PalmRadius = 0.045f;
  public const float SinkSlack = 0.015f;
  public const float CentreBox = 0.3f;
  public const float ArmsShown = 0.3f;
  public const float HeldMost = 0.4f;
  public const float HeldNear = 0.3f;
  public const float SlipMost = 0.005f;
  const int Rays = 20;
  public const float WristPast = 2f;
  public const float KeyBack = 5f;
  public const float OffBack = 30f;
  public const float WristFold = 90f;
  public const float TurnAccel = 2600f;
  public const float MoveAccel = 10f;
  public const float TurnJerk = 67000f;
  public const float MoveJerk = 430f;
  public const float ReverseSpeed = 30f;
  public const float ReverseMove = 0.1f;
  public const float PartAccel = 15f;
  public const float PartJerk = 750f;
  public const float PartTurnAccel = 23000f;
  public const float KnockFor = 0.2f;
  public const float LeastLead = 0.005f;
  public const float FingersKept = 0.05f;
  public const float FingersClosed = 0.45f;
  public const float FingersOpen = 0.6f;
  public const float HandlingBefore = 0.1f;
  public const float HandlingAfter = 0.35f;
  public const float BackDown = 30f;
  public const float JerkSpeed = 150f;
  public const float ShownRate = 0.016666668f;
  public const float TwitchSpeed = 200f;
  public const float FingersMove = 15f;
  public const float TossSlack = 60f;
  public const float JumpMove = 2.5f;
  public const float JumpTurn = 1200f;
  public const float JumpFinger = 1500f;
  public const float JumpRate = 0.004166667f;
  public const float DriftMost = 0.02f;
  public const float HoldAcross = 45f;
  public const float HoldLong = 1.3f;
  const float HoldBreadth = 0.06f;
  const float HoldDepth = 0.08f;
  public const float HandNear = 0.2f;
  public const float HandCovers = 0.4f;

  public string Unplayable { get; private set; }  // why a look cannot play; null when it plays
  public string SupportNote { get; private set; }  // the support's solve notes, read in playback time; null when nothing needed a note
  bool PartClasped => Enumerable.Range(0, _held.Length).Any(h => _held[h].HasValue && !Support(Motion.Hand[h]));  // a key clasps a part rather than being a support

  /// <summary>the plain look: no clasp, the support keys kept plain.</summary>
  public static InspectLook Plain(InspectMotion motion, in InspectRig rig)
    => new(motion, rig, false, 0, SupportSlots(motion), FingerBack);

  /// <summary>the slots of the motion's support hand keys.</summary>
  static HashSet<int> SupportSlots(InspectMotion motion) {
    // Hand key i maps to slot Parts.Length + i. For example, with 3 parts and support keys 0 and 2
    // the slots are {3, 5}.
    return new HashSet<int>(Enumerable.Range(0, motion.Hand.Length).Where(i => Support(in motion.Hand[i])).Select(i => motion.Parts.Length + i));
  }
  public static InspectLook Solve(InspectMotion motion, in InspectRig rig) {
    var on = rig; // the rig the parallel attempts read
    var drop = new HashSet<int>(); // grown by each hold that falls back to its plain hold
    var notes = new List<string>(); // the search's notes, closed by Snug
    // A motion with no clasp key or magazine hold solves one clasp attempt plus the mount-off and
    // plain runs.
    int ranks = motion.Hand.Any(h => h.Clasp || h.On == InspectHold.Mag) ? ClaspTries : 1; // a look without a clasp grip cannot differ between attempts: it stops at one
    InspectLook plain = null; // the plain hold of the whole search
    InspectLook fall;
    while (true) {
      // Each pass's looks keep this copy as their drop set, so later growth of drop (by Calmer or
      // by lost holds) never reaches a look already built; Snug rebuilds twins from that same set.
      var dropped = new HashSet<int>(drop); // this pass's drop, fixed while its attempts run
      // every clasp attempt, the mount-off attempt and the plain look solve from the same immutable inputs at once
      var runs = new InspectLook[ranks + 2];
      string[] why = new string[ranks + 2];
      var holds = new Dictionary<int, string>[ranks + 2]; // each run's looked-for holds its skeleton sheds, in ascending part order
      // Each task writes only its own index of runs, why and holds, so the parallel attempts share
      // no mutable state.
      System.Threading.Tasks.Parallel.For(0, ranks + 2, r => {
        // The last run is the plain look. It ignores the drop set (Plain drops every support
        // slot), so after the first pass it is reused instead of being solved again.
        runs[r] = r == ranks + 1 ? plain ?? Plain(motion, on) : new InspectLook(motion, on, r < ranks, r, dropped, FingerBack);
        why[r] = runs[r].Settle(ranks + 2, r, dropped, $"holds { motion.PartHumanLabel(motion.Parts[r]) } apart, wider than any grip reaches", out holds[r]);
      });
      plain ??= runs[ranks + 1];
      InspectLook best = null;
      for (int r = 0; r < ranks && best == null; r++) {
        InspectLook solved = runs[r];
        // An attempt counts as clean only with no failure reason and no shed holds. Scanning in
        // rank order makes the lowest clean rank the starting pick.
        if (solved != null && why[r] == null && holds[r].Count == 0) best = solved;
      }
      if (best != null) {
        float least = best.WidestGap();
        // Other attempts are weighed only when the pick leaves a gap wider than a millimetre. A
        // rival must beat it by more than SnugBy, so near-ties keep the lower rank. For example,
        // at 3 mm a rival of 2.5 mm is passed over and one of 1.8 mm wins.
        if (least > SnugBy)
          for (int r = 0; r < ranks; r++) {
            InspectLook solved = runs[r];
            if (solved != null && solved != best && why[r] == null && holds[r].Count == 0) {
              float gap = solved.WidestGap();
              if (gap < least - SnugBy) { best = solved; least = gap; }
            }
          }
      }
      if (best != null) {
        if (best.Calmer(plain, drop, notes)) continue; // a hold twitches more than its plain hold: shed it and re-judge
        return Noted(Snug(Calmest(best, plain, notes), notes), notes);
      }
      fall = runs[ranks];
      // Holds shed by attempt 0 take precedence. Only when it shed none are the mount-off
      // attempt's (index ranks) holds used.
      var lost = runs[0] is { } first && holds[0].Count > 0 ? holds[0] : holds[ranks];
      if (lost != null && lost.Count > 0) {
        foreach (var (slot, hold) in lost) {
          drop.Add(slot);
          var key = motion.Hand[slot - fall.PartsLen];
          notes.Add($"the hand { key.On.ToString().ToLowerInvariant() } the gun at { key.Time:0.00} s keeps its plain hold (the clasp { hold })");
        }
        // Every pass that sheds holds adds their slots to drop, so the next pass solves with those
        // keys plain.
        continue; // re-solve with the lost holds plain, the other parts still looked for
      }
      string reason = why[0] ?? runs[0]?.MagNote;
      if (motion.Hand.Any(h => h.Clasp))
        fall.Unplayable = "no place of the hand clasps the part its clasp keys hold and keeps the look's rules (" + reason + ")";
      // When several attempts ran and the reason does not already say so, the note records that
      // the magazine falls back to a pinch. A null reason keeps fall's own MagNote.
      fall.MagNote = ranks <= 1 || reason == null || reason.Contains("pinched") ? reason ?? fall.MagNote : reason + "; the magazine is pinched instead";
      // Calmer may shed further support clasps from fall; a true result runs another pass with
      // them plain.
      if (fall.Unplayable != null || !fall.Calmer(plain, drop, notes)) break; // unplayable, or no hold to shed
    }
    return Noted(fall.Unplayable == null ? Snug(Calmest(fall, plain, notes), notes) : fall, notes);
  }

  /// <summary>judge each support key's clasp against the plain hold: a clasp that twitches the fingers more than the plain hold there drops to the plain hold, with a note.</summary>
  bool Calmer(InspectLook plain, HashSet<int> dropped, List<string> notes) {
    bool changed = false;
    for (int h = 0; h < Motion.Hand.Length; h++)
      if (Support(Motion.Hand[h]) && _held[h].HasValue) {
        // The judged window runs from the previous key's time (or 0) to the next key's time (or
        // the motion's end), scaled to playback time. For example, keys at 0.5, 1.0 and 1.8 s with
        // Slow 2 judge the key at 1.0 over 1.0 to 3.6 s.
        float bef = (h > 0 ? Motion.Hand[h - 1].Time : 0f) * Slow, aft = (h + 1 < Motion.Hand.Length ? Motion.Hand[h + 1].Time : Motion.Seconds) * Slow;
        int with = Twitches(bef, aft), none = plain.Twitches(bef, aft);
        // Only strictly more twitches drop the clasp; a tie keeps it.
        if (with > none) {
          // Slots number the parts first and then the hand keys, matching SupportSlots.
          dropped.Add(PartsLen + h);
          notes.Add($"the hand { Motion.Hand[h].On.ToString().ToLowerInvariant() } the gun at { Motion.Hand[h].Time:0.00} s keeps its plain hold (its clasp twitches the fingers { with.ToString() } times there, the plain hold { none.ToString() })");
          changed = true;
        }
      }
    return changed;
  }

  /// <summary>when the clasped look twitches the fingers more than the plain one, the plain look plays, unless it lays a finger deeper in the gun.</summary>
  static InspectLook Calmest(InspectLook look, InspectLook plain, List<string> notes) {
    int with = look.Twitches(0, look.Seconds), none = plain.Twitches(0, plain.Seconds);
    // Ties in twitch count keep the clasped look.
    if (with <= none) return look;
    float deep = look.DeepestFinger(), easy = plain.DeepestFinger();
    // The clasped look still plays when the plain one sinks a finger more than 4 mm deeper. For
    // example, 3 mm clasped against 8 mm plain keeps the clasp.
    if (easy > deep + 0.004f) {
      notes.Add($"the clasped look twitches the fingers { with.ToString() } times, the plain one { none.ToString() }, which lays a finger { (easy * 100f).ToString("0.0") } cm in the gun; the clasped look plays");
      return look;
    }
    notes.Add($"the clasped look twitches the fingers { with.ToString() } times, the plain one { none.ToString() }; the plain look plays");
    return plain;
  }
  /// <summary>the deepest the off hand's fingers sink into the gun over the audited steps.</summary>
  float DeepestFinger() {
    // One pose buffer is refilled by Moved at every audited step instead of being allocated per
    // step.
    var pose = new (Quaternion Turn, Vector3 At)[Motion.Parts.Length];
    float deep = 0f;
    foreach (float t in AuditTimes()) {
      GunPose(t, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt, out var gun, out _);
      Moved(t, pose);
      OffPose(t, gunAt, gun, out var at, out var turn);
      deep = MathF.Max(deep, OffFingerSunk(t, at, turn, gunAt, gun, pose).Item2);
    }
    return deep;
  }
  /// <summary>the deepest the index finger sinks while the gun is held, over the audited steps.</summary>
  float IndexDeepest() {
    var pose = new (Quaternion Turn, Vector3 At)[Motion.Parts.Length];
    float deep = 0f;
    foreach (float t in AuditTimes()) {
      GunPose(t, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt, out var gun, out _);
      // Steps where Free holds add nothing, since the index finger is measured only while the gun
      // is held.
      if (Free) continue;
      GripPose(HeldAt, HeldTurn, out var at, out var turn);
      Moved(t, pose);
      float d = IndexDeep(t, at, turn, gunAt, gun, pose);
      if (d > deep) deep = d;
    }
    return deep;
  }
  /// <summary>the widest gap between the off hand and what it holds over the audited steps.</summary>
  float WidestGap() {
    float widest = 0f;
    // Only steps where the hand is off and has a contact are measured; with none, the gap is 0.
    foreach (float t in AuditTimes()) if (HandOff(t) && ContactOf(t) >= 0) {
      GunPose(t, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt, out var gun, out _);
      OffPose(t, gunAt, gun, out var at, out var turn);
      float gap = ContactGap(t, at, turn, gunAt, gun);
      if (gap > widest) widest = gap;
    }
    return widest;
  }
  /// <summary>the speed the fingers close back at: the first of SnugRates that sinks the fingers no deeper and holds the hand off no wider than closing them at once; the look as it is when closing at once does no better.</summary>
  static InspectLook Snug(InspectLook look, List<string> notes) {
    // A twin re-solves the same look, rank and drop set, changing only the rate the fingers close
    // back at.
    InspectLook Twin(float rate) => new(look.Motion, look._rig, look._clasp, look._rank, look._dropped, rate);
    if (look.Unplayable != null) return look;
    float sunk = look.DeepestFinger(), gap = look.WidestGap();
    // When both sink and gap are within a millimetre, the look is returned unchanged.
    if (sunk <= SnugBy && gap <= SnugBy) return look; // it comes to no worse than touching
    InspectLook atOnce = Twin(float.PositiveInfinity);
    float sunkAtOnce = atOnce.DeepestFinger(), gapAtOnce = atOnce.WidestGap();
    // Closing at once must improve sink or gap by more than SnugBy and worsen neither by more than
    // 0.1 mm. For example, sink 5 mm and gap 2 mm against 3 mm and 2.05 mm passes.
    if (sunkAtOnce > sunk + 1e-4f || gapAtOnce > gap + 1e-4f
        || sunkAtOnce > sunk - SnugBy && gapAtOnce > gap - SnugBy) return look; // no better than Solve's best
    // The current look's index sink is an allowance: a slower rate may sink the off fingers as
    // deep as the index already goes.
    float worst = look.IndexDeepest();
    foreach (float rate in SnugRates) {
      // The already solved at-once twin is reused rather than solved again.
      InspectLook off = float.IsPositiveInfinity(rate) ? atOnce : Twin(rate);
      float sunk2 = off.DeepestFinger(), gap2 = off.WidestGap();
      // The first rate in SnugRates within 0.1 mm of these limits wins, so the list's order sets
      // the preference.
      if (sunk2 <= MathF.Max(sunkAtOnce, worst) + 1e-4f && gap2 <= gapAtOnce + 1e-4f) {
        notes.Add($"its fingers close back { (float.IsPositiveInfinity(rate) ? "at once" : $"{ rate:0} shares a second") } (held back as fast as { FingerBack:0.0} they lie { (sunk * 100f).ToString("0.0") } cm in the gun and { (gap * 100f).ToString("0.0") } cm off what the hand holds, so { (sunk2 * 100f).ToString("0.0") } and { (gap2 * 100f).ToString("0.0") })");
        return off;
      }
    }
    return look; // the guards cancel the snug: this speed it is
  }
  /// <summary>the look with the search's notes and its own as its SupportNote.</summary>
  static InspectLook Noted(InspectLook look, List<string> notes) {
    // The look's own notes follow the search's, and all are joined with "; ". An empty list leaves
    // SupportNote null.
    notes.AddRange(look._unwrapped);
    look.SupportNote = notes.Count > 0 ? string.Join("; ", notes) : null;
    return look;
  }
}
