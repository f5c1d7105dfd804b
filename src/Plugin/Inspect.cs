/*
 * Plays a weapon-inspect motion on the local player's first-person weapon and arms, and publishes
 * the motion's number through a player-state slot so that peers play it on their own copy.
 * Register loads the motion set from embedded resources and an optional config override, binds a
 * hold key, and hooks the first-person holder's late update and render. A press runs Begin, which
 * calls Setup to check that the player is ready and to narrow the pool to motions whose parts the
 * gun has. Start then binds the arm IK solvers, any melee reference, parts, fingers and sounds,
 * and saves the game's own settings in static fields. Clear puts every saved setting back, while
 * Stop without a cut only marks when the fade-out begins. Development commands play or hold a
 * motion, record frames as JSON lines with screenshots, and dump masks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ForgeCore;
using ForgeSkin.Format;
using ForgeUI;
using ForgeVisual;
using Gear;
using Player;
using RootMotion.FinalIK;
using UnityEngine;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace ForgeSkin.Plugin
{
    /// <summary>
    /// Weapon inspect: a motion posed on the local first-person weapon and arms; peers are told the motion's number
    /// and play it on their own copy.
    /// </summary>
    internal static partial class Inspect
    {
        /// <summary>
        /// Put before the motion id to name each baked clip in Clip.
        /// </summary>
        private const string ClipPrefix = "ForgeSkin/inspect/";
        /// <summary>
        /// Degrees of hand yaw per unit of the motion's along value in Clip: an along of 10 turns
        /// the arm 5 degrees about Y.
        /// </summary>
        private const float HandYaw = 0.5f;
        private const float BodyFadeIn = 0.2f;
        /// <summary>
        /// Seconds a player's body track fades over when Stop or Seen ends its motion.
        /// </summary>
        private const float BodyFadeOut = 0.3f;
        /// <summary>
        /// The kind used for an item that Setup finds no kind for in the table.
        /// </summary>
        private const string Unlisted = "unlisted";
        private const float PressWait = 0.5f;
        /// <summary>
        /// The whole motion set. Register fills it from embedded resources and the config override,
        /// and Learn adds package motions.
        /// </summary>
        private static readonly InspectSet Set = new InspectSet();
        /// <summary>
        /// Baked clips keyed by motion number and pace, so each pair is baked only once.
        /// </summary>
        private static readonly Dictionary<(uint motion, float pace), JointClip> Clips = [];
        /// <summary>
        /// Motion id to the package file that supplied it. Built-in motions have no entry, which
        /// Learn reads as the plugin's own.
        /// </summary>
        private static readonly Dictionary<string, string> Owners = [];
        /// <summary>
        /// The hold key. It stays null when Register fails.
        /// </summary>
        private static KeyAction _key;
        /// <summary>
        /// The pace for the playing kind, taken from Set.Pace when Start runs.
        /// </summary>
        private static float _pace = 1f;
        private static readonly Dictionary<uint, uint> Last = []; // the motion shown last per gear, to shuffle
        private static readonly System.Random Chance = new();
        private static readonly HashSet<uint> Told = []; // what has already been reported once
        /// <summary>
        /// A joint mask that weights only the right arm, at full weight.
        /// </summary>
        private static readonly JointMask Hand = new JointMask().Add(BodyPart.RightArm, 1f);
        /// <summary>
        /// Per-player playback state keyed by the player's lookup. Stop and Seen fade a body's
        /// track out, and Reset empties the table.
        /// </summary>
        private static readonly Dictionary<ulong, Body> Bodies = [];
        /// <summary>
        /// The networked "inspect" state. It stays null when Register gets no channel, so each use
        /// goes through ?. to skip publishing.
        /// </summary>
        private static PlayerStateSlot<State> _slot;
        private static InspectParts _parts;
        private static InspectBind _bind = new();
        private static readonly InspectFrame _frame = new();
        private static InspectClip _clip;
        private static Transform _item; // the wielded weapon, posed directly
        private static Transform _view; // the first-person camera the item is posed against
        private static Transform _offTarget; // the off hand's key
        private static Transform _gripTarget; // the grip hand's key
        private static Camera _camera; // the item camera whose field of view is put back
        private static nint _gun = IntPtr.Zero; // the item the motion plays on
        private static nint _damage = IntPtr.Zero; // the local player's damage receiver
        /// <summary>
        /// Game time when Start ran. It is published with the motion number and passed to Play.
        /// </summary>
        private static float _began;
        private static float _stopped = -1f; // when the player released the key, or -1
        /// <summary>
        /// The last live gun pose. Start and Clear both set it to null.
        /// </summary>
        private static (Vector3, Quaternion)? _lastLive;
        /// <summary>
        /// A pending eased return after a weapon switch: the motion, the gun's pointer, the start
        /// time, and the raised position and turn. PoseSwitchReturn reads it.
        /// </summary>
        private static (InspectClip, nint, float, Vector3, Quaternion)? _switchReturn;
        /// <summary>
        /// The transform PoseSwitchReturn moved, its local pose before the move, and the local pose
        /// it wrote. RestoreSwitchPose compares the current pose with the written one before
        /// putting the old pose back.
        /// </summary>
        private static (Transform, UnityEngine.Vector3, UnityEngine.Quaternion, UnityEngine.Vector3, UnityEngine.Quaternion)? _switchPose;
        private static GameObject _gunObject;
        /// <summary>
        /// Seconds into the playing motion. Start sets it to zero.
        /// </summary>
        private static float _time;
        private static float _weight; // this frame's pose weight, the head's too
        private static Quaternion _viewTurn; // the camera's turn, for the hands' keys
        private static Quaternion _gunTurn;
        private static Vector3 _gunAt;
        private static bool _posePending;
        /// <summary>
        /// The frame last posed, or -1. Clear resets it together with _posePending.
        /// </summary>
        private static int _posedFrame = -1;
        private static Animator _meleeAnimator; // the melee animator held still
        private static Transform _meleeReference;
        private static float _meleeSpeed;
        /// <summary>
        /// Held on the melee reference while its animator is stopped, and written back each time
        /// FreezeMelee runs.
        /// </summary>
        private static UnityEngine.Vector3 _meleeAt; // its stock offset and rotation
        private static UnityEngine.Quaternion _meleeTurn;
        /// <summary>
        /// Start sets it to null each time a motion starts.
        /// </summary>
        private static (Vector3 at, Quaternion towardWeapon)? _steadyHold;
        /// <summary>
        /// The stock hand and elbow pose, read once in Start. From then on SampleHands takes its
        /// elbows from here instead of from the live bones.
        /// </summary>
        private static InspectLive? _stockGrips;
        private static InspectIdleHand? _idleOff; // the off hand's own pose, when the motion does not drive it
        private static InspectSounds.Sound[] _sounds = [];
        /// <summary>
        /// Index of the next entry in _sounds to play. Start sets it to zero.
        /// </summary>
        private static int _nextSound;
        private static PlayerFPSBody _displayBody;
        /// <summary>
        /// One binding for each arm: the grip (right) arm and the off (left) arm. Clear unbinds
        /// both.
        /// </summary>
        private static readonly Bend _gripBend = new();
        private static readonly Bend _offBend = new();
        private static float _gameFov = -1f; // the first-person view before the motion changed it
        private static Quaternion _lastCameraTurn;
        private static float _moveSway;
        private static nint _equipped;
        /// <summary>
        /// Renderers that Measure has once dropped as outliers. They stay out of every later
        /// measure.
        /// </summary>
        private static readonly HashSet<nint> LeftOut = [];
        /// <summary>
        /// Renderers seen drawn and active at least once. Measure keeps counting them while they
        /// are hidden.
        /// </summary>
        private static readonly HashSet<nint> Blinks = [];
        /// <summary>
        /// Each "motion:hand" pair that has already had a reach warning, so every pair is warned
        /// about only once per session.
        /// </summary>
        private static readonly HashSet<string> _reachSaid = new(StringComparer.Ordinal);
        private static float _wanted = -1f; // when the key was pressed
        private static string _why; // the last reason a press did not play
        private static bool _headMoved;
        private static string _holdMotion; // a motion the development command plays without the key
        private static float _hold = -1f; // seconds to play the motion and then hold its last frame; below zero, until released
        /// <summary>
        /// Bit 1 is the grip hand and bit 2 the off hand. Start clears it for each play.
        /// </summary>
        private static int _reachSeen; // which hands the clip's key reach has been reported for
        /// <summary>
        /// IncludeFields makes the serializer also write the public fields of the sample types, not
        /// only their properties.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions CaptureJson = new() { IncludeFields = true };
        /// <summary>
        /// The open take's frame rows. When this is null, no take is open, and every capture step
        /// returns early.
        /// </summary>
        private static StreamWriter _captureRows;
        private static string _captureFolder;
        private static string _captureClip;
        /// <summary>
        /// Game time when the take was asked for. CaptureTick gives up 1.5 s after this if the
        /// motion never starts.
        /// </summary>
        private static float _captureRequested;
        private static uint _captureGear;
        private static int _captureRow;
        private static int _captureFrame;
        /// <summary>
        /// The frame in which the holder pose for the take was last sampled. AfterRender records a
        /// row only when this equals the current frame.
        /// </summary>
        private static int _captureHolderFrame;
        private static int _captureHolderFrames;
        private static int _captureRendererFrames;
        private static Transform[] _captureBones = [];
        private static Renderer[] _captureMeshes = [];
        private static string[] _captureRelaxers = [];
        private static bool _captureStarted;
        private static float _captureMaxFovError;
        private static float _captureMaxProjectionError;
        private static float _captureMaxPlacement;
        private static InspectLive _captureBefore;
        private static InspectReplaySample _captureInput;
        /// <summary>
        /// The settlement stream, opened only for a take recorded through a reset.
        /// </summary>
        private static StreamWriter _captureResetRows;
        private static InspectParts _captureResetParts;
        private static int _captureResetRow;
        private static int _captureResetFrame;
        /// <summary>
        /// Shader property ids for the first-person weight and view-projection globals that the
        /// render hooks read and write.
        /// </summary>
        private static readonly int FpsWeight = Shader.PropertyToID("_FPSWeight");
        private static readonly int SupportsFps = Shader.PropertyToID("_SupportsFPSRendering");
        private static readonly int FpsVp = Shader.PropertyToID("_FPS_VP");
        private static readonly int FpsStableVp = Shader.PropertyToID("_FPS_NonJitteredVP");

        /// <summary>Register the key and the pose.</summary>
        public static void Register(NetChannel channel)
        {
            // Any exception in this block turns weapon inspect off completely. The catch below
            // drops the key.
            try
            {
                var assembly = typeof(Inspect).Assembly;

                // Reads a whole embedded resource as text.
                string Read(string name)
                {
                    using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
                    return reader.ReadToEnd();
                }

                Set.Failed = message => ForgeSkinPlugin.Fail("skin-inspect-failed", message);
                // The table is read before the motions, so that Fail is already wired when the
                // table or any motion reports a problem.
                Set.ReadTable(Read("ForgeSkin.inspect-table.json"));
                // Resources are taken in ordinal name order, so motions join the set in the same
                // order on every run.
                foreach (var name in assembly.GetManifestResourceNames()
                             .Where(n => n.StartsWith("ForgeSkin.inspect/", StringComparison.Ordinal))
                             .OrderBy(n => n, StringComparer.Ordinal))
                {
                    // A FormatException drops only that one motion. Any other exception goes to
                    // the outer catch and turns the feature off.
                    try
                    {
                        // Only the head is read now; the whole text is read when the motion is first needed.
                        using var reader =
                            new StreamReader(assembly.GetManifestResourceStream(name)!);
                        // Up to 2048 characters are read. The head string keeps only the count
                        // ReadBlock returned, so a 500-character resource gives a 500-character
                        // head.
                        var text = new char[2048];
                        // The id is the resource name after the prefix, without its extension:
                        // "ForgeSkin.inspect/abc.json" gives "abc".
                        Set.AddLazy(Path.GetFileNameWithoutExtension(name["ForgeSkin.inspect/".Length..]),
                            new string(text, 0, reader.ReadBlock(text, 0, text.Length)), () => Read(name));
                    }
                    catch (FormatException ex)
                    {
                        ForgeSkinPlugin.Fail("skin-inspect-failed", $"{ex.Message}; that motion is not played");
                    }
                }

                // An optional override file in the BepInEx config folder.
                var fixes = Path.Combine(BepInEx.Paths.ConfigPath, "ForgeSkin.inspect.json");
                if (File.Exists(fixes))
                {
                    try
                    {
                        // Override returns a summary of what it changed. An empty summary is noted
                        // as "nothing".
                        var said = Set.Override(File.ReadAllText(fixes));
                        ForgeSkinPlugin.Note(
                            $"inspect: {Path.GetFileName(fixes)}: {(string.IsNullOrEmpty(said) ? "nothing" : said)}");
                    }
                    catch (FormatException ex)
                    {
                        // A file that fails to parse is reported, and the built-in settings stay
                        // as they were.
                        ForgeSkinPlugin.Fail("skin-inspect-failed",
                            $"{fixes} is not read ({ex.Message}); the built-in settings stand");
                    }
                }

                // A hold-mode key, by default I, in the "on-foot" context.
                _key = UIKit.Mod("ForgeSkin")
                    .AddKeyAction("Inspect", "keys.inspect", "keys.group", "I",
                        KeyMode.Hold, "on-foot", KeyModes.All);
                FingerPose.Hook();
                // Pose runs before the game's holder late update and PoseHands after it, so the
                // game's own pass sits between the two.
                GameHooks.FirstPersonHolderLateUpdate.Before(Pose);
                GameHooks.FirstPersonHolderLateUpdate.After(PoseHands);
                // BeforeRender and AfterRender wrap the first-person render and share a
                // RenderLens, which is null when there is nothing to apply.
                GameHooks.FirstPersonRender.Around<RenderLens?>(BeforeRender, AfterRender, null);
                GameHooks.PlayerReceived.After((call, _) =>
                {
                    // A hit on the local player ends the pose at once.
                    if (_item != null && call.Receiver.Pointer == _damage) Stop(true);
                });
                // Both the plain-item and bullet-weapon unwield hooks lead to Unwielded with the
                // item's pointer.
                GameHooks.ItemUnwielded.After((item, _) => Unwielded(item.Pointer));
                GameHooks.BulletWeaponUnwielded.After((item, _) => Unwielded(item.Pointer));
                // A level end or a checkpoint reload clears the pose and any take through Reset.
                GameEvents.LevelEnded += Reset;
                GameEvents.CheckpointReloaded += Reset;
            }
            catch (Exception ex)
            {
                ForgeSkinPlugin.Fail("skin-inspect-failed", $"weapon inspect is off: {ex.Message}", ex);
                _key = null; // a registration that stops partway still leaves a live key behind
                return;
            }

            if (channel == null) return; // nothing remote, but the motion is on
            // Remote changes to each player's "inspect" state arrive through Seen.
            _slot = channel.PlayerState<State>("inspect");
            _slot.Changed += Seen;
        }

        /// <summary>
        /// A package skin's motions join the set. An id that is already played and is not this package's own is not
        /// taken.
        /// </summary>
        internal static void Learn(Skin skin)
        {
            foreach (var (id, text) in skin.Motions)
            {
                // A motion is refused when its id is already in the set and is either built-in (no
                // owner) or owned by another package file. A package that sends its own id again
                // replaces its motion.
                if (Set.Has(id) && (!Owners.TryGetValue(id, out var owner) || owner != skin.File))
                {
                    ForgeSkinPlugin.Fail("skin-inspect-failed",
                        $"{Path.GetFileName(skin.File)}: inspect motion {id} is not played: that id is " +
                        $"{(owner != null ? $"{Path.GetFileName(owner)}'s" : "one of the plugin's own")}");
                    continue;
                }

                try
                {
                    // The owner is recorded only after Add succeeds, so a motion that fails to
                    // parse claims no id.
                    Set.Add(id, text);
                    Owners[id] = skin.File;
                }
                catch (FormatException ex)
                {
                    ForgeSkinPlugin.Fail("skin-inspect-failed",
                        $"{Path.GetFileName(skin.File)}: {ex.Message}; that motion is not played");
                }
            }
        }

        /// <summary>Whether the item swings as a melee weapon rather than being lifted.</summary>
        private static bool Melee(ItemEquippable item) =>
            item.TryCast<MeleeWeaponFirstPerson>() != null || item.TryCast<MeleeWeaponThirdPerson>() != null;

        /// <summary>Whether the item is neither a melee weapon nor a firearm.</summary>
        private static bool Plain(ItemEquippable item) => !Melee(item) && item.TryCast<BulletWeapon>() == null;

        /// <summary>The kind the item is looked up under.</summary>
        private static string Kind(ItemEquippable item, uint gear) => Plain(item) ? "item" : Set.Kind(gear);

        /// <summary>The gun's gear, or 0 when it has none.</summary>
        private static uint Gear(ItemEquippable item) =>
            item.GearPartHolder != null && item.GearPartHolder.GearIDRange is { } gear ? SkinnedGear.GearIdOf(gear) : 0;

        /// <summary>The motion at a pace, memoised; its own frame time is scaled, so its length is unchanged.</summary>
        private static JointClip Clip(InspectClip motion, float pace)
        {
            // Baking runs once per motion and pace. Every later call returns the stored clip.
            if (Clips.TryGetValue((motion.Number, pace), out var baked)) return baked;
            // Samples at 30 per second into a 20-joint layout. Only the right arm's joint moves,
            // and every other joint stays at identity.
            const float step = 1f / 30f;
            const int joints = 20;
            // The last frame lands on or past the end: a 2 s motion gives 60 steps and so 61
            // frames. MathF.Min below clamps any sample past Seconds to Seconds.
            var frames = (int)MathF.Ceiling(motion.Seconds / step) + 1;
            var clipArm = JointMask.Joints(BodyPart.RightArm)[0];
            var turns = new Quaternion[frames * joints];
            Array.Fill(turns, Quaternion.Identity);
            // The axis that the rise turns the arm about, as given by ClipRig.RestDirection for
            // the right forearm against the arm joint.
            var arm = ClipRig.RestDirection(JointMask.Joints(BodyPart.RightForearm)[0], clipArm);
            for (var i = 0; i < frames; i++)
            {
                motion.Intent(MathF.Min(i * step, motion.Seconds), out var along, out var rise);
                // The rise is negated before it is applied about the arm axis.
                rise = -rise;
                // In this product the yaw about Y is applied first and the rise about the arm axis
                // second. An along of 10 and a rise of 4 give a 5-degree yaw, then a 4-degree turn
                // about the arm the other way.
                turns[i * joints + clipArm] =
                    Quaternion.CreateFromAxisAngle(arm, rise * MathF.PI / 180f) *
                    Quaternion.CreateFromAxisAngle(Vector3.UnitY, along * HandYaw * MathF.PI / 180f);
            }

            // The frame time is divided by the pace, so pace 2 steps through the frames every 1/60
            // s. Root positions are all zero.
            return Clips[(motion.Number, pace)] = JointClip.FromTurns(step / pace,
                joints, turns, new Vector3[frames], ClipPrefix + motion.Id);
        }

        /// <summary>The gun's lookup, with its name as a fallback.</summary>
        private static (uint gear, string name) Identify(ItemEquippable item)
        {
            var gear = Gear(item);
            var kind = Kind(item, gear);
            // The gear is returned unless the item is plain and has no gear. In that case its data
            // block's persistent id is used, or 0 when it has no data block. The second value is
            // the kind.
            return (kind != "item" || gear != 0 ? gear : item.ItemDataBlock?.persistentID ?? 0, kind);
        }

        /// <summary>Play the next motion, by the key; or just put the requested one on instead.</summary>
        private static void Begin()
        {
            // With a requested motion, Setup may return an empty pool, because the named motion is
            // looked up directly.
            var setup = Setup(_holdMotion != null);
            if (setup == null) return;
            Last.TryGetValue(setup.Gear, out var last);
            // For a keyed press, Pick gets the pool, the gear's last motion number (0 when none
            // yet) and the shared Random.
            var motion = _holdMotion == null ? InspectSet.Pick(setup.Pool, last, Chance) : null;
            if (_holdMotion != null)
            {
                motion = Set.Find(_holdMotion);
                // The request is consumed here, so it plays once.
                _holdMotion = null;
                // A named motion still needs the gun's parts. If one is missing, the reason goes
                // to _why and nothing plays.
                var absent = InspectParts.Missing(motion, setup.Parts, setup.Names);
                if (absent != null)
                {
                    _why = $"{motion.Id} cannot play on {setup.Item.name}: {absent}";
                    return;
                }
            }

            // Recorded per gear, so the next shuffle for this gear knows what played last.
            Last[setup.Gear] = motion.Number;
            Start(setup, motion);
        }

        /// <summary>The pose it would be played against, or the reason it cannot be.</summary>
        private static Setting Setup(bool any = false)
        {
            _ = GunMount.HeldItem;
            var local = Players.Local;
            var holder = local != null && !local.WasCollected ? local.FPItemHolder : null;
            var item = holder != null ? holder.WieldedItem : null;
            // _why is assigned inside the condition: NotReady returns null when the player is
            // ready. When the local player or holder is missing, _why keeps its earlier value.
            if (local == null || local.WasCollected || holder == null ||
                (_why = NotReady(local, holder, item)) != null) return null;
            var camera = holder.m_ItemLayerCamera;
            var arms = holder.FPSArms;
            if (camera == null || arms == null)
            {
                _why = "the item camera or the first-person arms are missing";
                return null;
            }

            // The motion needs both hands' IK components and targets. Without them, the failure is
            // reported rather than kept in _why.
            if (arms.m_rightHandIKTarget == null || arms.m_leftHandIKTarget == null ||
                arms.m_rightHandIK == null || arms.m_leftHandIK == null)
            {
                ForgeSkinPlugin.Fail("skin-inspect-failed",
                    "weapon inspect found no first-person arm IK or hand targets; no motion is played");
                return null;
            }

            // Measure uses the rendered meshes, not the game's bounding box.
            if (!Measure(item.transform, out _, out _, out var meshes)) // the mesh, not the game's box
            {
                ForgeSkinPlugin.Fail("skin-inspect-failed",
                    $"weapon inspect found no shown mesh under {item.name}; no motion is played");
                return null;
            }

            var (gear, kind) = Identify(item);
            // The default look, which serves as a fallback when no other motion fits the gun.
            var look = Set.Look(0, null);
            // An item the table does not know shuffles only the motions that name its gear, and says so once.
            var pool = Set.For(gear, kind ?? Unlisted);
            if (kind == null)
            {
                // Told holds a hash per item and gear, so this note is written only once for each.
                if (Told.Add(Fnv.Hash32($"unknown/{gear}/{item.name}")))
                    ForgeSkinPlugin.Note(
                        $"inspect: {item.name} (gear {gear}) is not in the inspect table: " +
                        $"{(look != null ? $"it plays the default look ({look.Id})" : "the table has no default look")}");
                kind = Unlisted;
            }

            // A motion that needs a part this gun does not have is no use on it; its problem is not the whole set's.
            var parts = item.GearPartHolder;
            var names = InspectParts.Names(item.transform);
            // Motions whose parts the gun lacks are dropped, and each dropped gear and motion pair
            // is noted once.
            pool.RemoveAll(motion =>
            {
                var absent = InspectParts.Missing(motion, parts, names);
                if (absent == null) return false;
                if (Told.Add(Fnv.Hash32($"{gear}/{motion.Id}")))
                    ForgeSkinPlugin.Note(
                        $"inspect: {item.name} (gear {gear}) does not play {motion.Id}: {absent}");
                return true;
            });
            // With nothing else to play, the default look plays when the weapon has its parts.
            if (pool.Count == 0 && look != null && InspectParts.Missing(look, parts, names) == null)
                pool.Add(look);

            // With any set, an empty pool is still returned, for callers that name a motion or
            // only measure the gun.
            if (pool.Count == 0 && !any)
            {
                // The message counts the table's motions for this gear and kind before they were
                // narrowed by parts.
                _why = $"{item.name} (gear {gear}, {kind}) can play no motion: the table " +
                       $"has {Set.For(gear, kind).Count} for it";
                return null;
            }

            return new Setting(item, camera, arms, gear, kind, pool, parts, names, meshes);
        }

        /// <summary>The local player's hands, for naming why a press did not play.</summary>
        private static string Hands()
        {
            // Builds a one-line summary of the player and holder states that NotReady checks.
            var local = Players.Local;
            var holder = local != null && !local.WasCollected ? local.FPItemHolder : null;
            if (local == null || local.WasCollected || holder == null) return "no local player or item holder";
            var item = holder.WieldedItem;
            return
                $"motion {Players.Motion(local)}, busy {holder.ItemIsBusy}, sequence {holder.IsPlayingAnimationSequence}, " +
                $"aimed {holder.ItemAimTrigger}, aim held {InputLease.Down(InputAction.Aim)}, " +
                $"reloading {item != null && item.IsReloading}, screen {UIKit.GameScreenOpen}";
        }

        /// <summary>Why the player cannot inspect now, or null.</summary>
        private static string NotReady(PlayerAgent local, FirstPersonItemHolder holder, ItemEquippable item)
        {
            // Only standing, crouch-idle and climb-idle motion allow an inspect. The checks run in
            // order, and the first that fails is returned.
            var motion = Players.Motion(local);
            if (motion is not (PlayerMotion.OnFoot or PlayerMotion.CrouchIdle or PlayerMotion.ClimbIdle))
                return $"the player is {motion}";
            if (UIKit.GameScreenOpen) return "a game screen is open";
            if (InputLease.Down(InputAction.Aim)) return "aim is held";
            // The melee cast runs before the null check, but it is guarded, so a missing item
            // still reaches the "no item" reason.
            var melee = item != null ? item.TryCast<MeleeWeaponFirstPerson>() : null;
            if (item == null) return "no item is in hand";
            if (melee != null && melee.CurrentStateName != eMeleeWeaponState.Idle)
                return $"the melee weapon is in its {melee.CurrentStateName} state";
            if (holder.ItemIsBusy) return $"the item holder is busy (player {motion})";
            if (holder.IsPlayingAnimationSequence) return $"the game is playing an animation sequence (player {motion})";
            if (holder.ItemAimTrigger) return "the gun is aimed";
            if (item.IsReloading) return "the gun is reloading";
            return null;
        }

        /// <summary>Say once that a key's hand stretched.</summary>
        private static void ShortReach(bool right, float beyond)
        {
            // Each hand is reported at most once per play, through its bit in _reachSeen, and once
            // per session for each motion and hand, through _reachSaid.
            var bit = right ? 1 : 2;
            // A distance of 0.1 mm or less does not count as a stretch.
            if (beyond <= 1e-4f || (_reachSeen & bit) != 0) return;
            _reachSeen |= bit;
            var hand = right ? "grip" : "off";
            if (_reachSaid.Add($"{_clip.Id}:{hand}"))
                ForgeSkinPlugin.Fail("skin-inspect-reach-short", FormattableString.Invariant(
                    $"inspect motion {_clip.Id}: the {hand} hand's key lies {beyond * 100f:0.#} cm beyond the arm's reach at {_time:0.00} s; the hand stops at full reach, off the key"));
        }

        private static void Start(Setting setup, InspectClip motion)
        {
            // Start binds everything the pose needs and stores the game's own settings for Clear
            // to put back.
            _reachSeen = 0;
            var local = Players.Local;
            var (item, camera, arms, gear, kind, _, parts, names, meshes) = setup;
            // For(gear) gives the motion as it applies to this gear, and that version is what
            // plays and is published.
            motion = motion.For(gear);
            _clip = motion;
            // A fresh bind per play. InspectParts.Bind fills it, and GripIn is stored in it below.
            _bind = new InspectBind();
            // Parts are bound only when the motion names any. _parts stays null otherwise, and
            // every later use goes through ?..
            _parts = motion.Parts.Length == 0
                ? null
                : InspectParts.Bind(motion, item.transform, parts, names, meshes, _bind);
            _parts?.Start(item.transform);
            InspectFingers.Start(motion, arms.m_anim);
            _sounds = InspectSounds.For(Set, motion, item, gear, kind, true);
            _nextSound = 0;
            _gunObject = item.gameObject;
            _camera = camera;
            _displayBody = arms;
            // The game's field of view is saved here, so Clear can put it back whatever the motion
            // does to it.
            _gameFov = camera.fieldOfView;
            _item = item.transform;
            _view = camera.transform;
            // The camera's turn is read once here. ReadGun, SampleHands and DriveTarget all work
            // against it.
            _viewTurn = Turn(_view);
            _steadyHold = null;
            _stockGrips = null;
            _lastLive = null;
            _offTarget = arms.m_leftHandIKTarget;
            _gripTarget = arms.m_rightHandIKTarget;
            // The grip hand's key in the weapon's own space.
            _bind.GripIn = Vector3.Transform(N(_gripTarget.position - item.transform.position),
                Quaternion.Inverse(Q(item.transform.rotation)));
            var melee = Melee(item);
            // The grip arm is bound either way. Its solver is taken over only when the motion keys
            // the grip hand.
            BindArm(_gripBend, arms.m_rightHandIK, _gripTarget, motion.Drives(true), "grip");
            // A melee weapon's off arm is driven even when the motion keys no off hand.
            BindArm(_offBend, arms.m_leftHandIK, _offTarget, motion.Drives(false) || melee, "off");
            if (melee) BindMelee(item.transform);
            // Read after both arms are bound, because SampleHands reads their shoulders and
            // elbows. _stockGrips is still null here, so the elbows come from the live forearm
            // bones.
            _stockGrips = SampleHands(ReadGun());
            // Only a melee motion that does not key the off hand keeps an idle off hand: its
            // position and elbow relative to the off shoulder, and its turn in view space.
            _idleOff = !melee || motion.Drives(false)
                ? null
                : _offBend.Hand is { } hand
                    ? new InspectIdleHand(
                        N(_view.InverseTransformPoint(hand.position)) - _stockGrips.Value.OffShoulder,
                        Quaternion.Normalize(Quaternion.Inverse(_viewTurn) * Turn(hand) * InspectHand.Bone(false)),
                        _stockGrips.Value.OffElbow - _stockGrips.Value.OffShoulder)
                    : null;
            _gun = item.Pointer;
            // The pointer that the hit hook compares against, to cut the pose when the local
            // player is hit.
            _damage = local.Damage != null ? local.Damage.Pointer : IntPtr.Zero;
            _began = Frame.GameTime;
            _stopped = -1f;
            _time = 0f;
            // The pace for the kind, which the baked clip and the body track play at.
            _pace = Set.Pace(kind);
            StartCapture(setup, motion);
            // Peers get the number and the start time, so their copy starts at the same point.
            _slot?.Publish(new State { Motion = motion.Number }, _began);
            Play(local, motion.Number, _began, true);
            ForgeSkinPlugin.Note(
                $"inspect {item.name} (gear {gear}, {kind}): {motion.Id}, {motion.Seconds:0.00} s, {motion.Parts.Length} parts, {_sounds.Length} sounds, the game's view {camera.fieldOfView:0.#} degrees");
        }

        /// <summary>The weapon's raised turn eased back after a switch.</summary>
        private static void PoseSwitchReturn(FirstPersonItemHolder holder)
        {
            // The previous frame's write is put back first, so this frame starts from the game's
            // own pose.
            RestoreSwitchPose();
            // The return applies only while the same live gun is still wielded and the holder has
            // an item camera.
            if (_switchReturn is not var (motion, gun, time, raisedLocal, raised)
                || holder.WieldedItem is not { WasCollected: false } item || item.Pointer != gun
                || holder.m_ItemLayerCamera is not { } camera) return;
            // InterruptWeight eases down with the time since the switch. Once it reaches zero
            // nothing is written, but the pending return is kept.
            var weight = motion.InterruptWeight(Frame.GameTime - time);
            if (weight <= 0f) return; // the hold is spent
            var view = camera.transform;
            var local = item.transform;
            var localAt = local.localPosition;
            var localTurn = local.localRotation;
            // The live pose and the raised pose are both in camera space, and SwitchReturn blends
            // between them by the weight.
            var (at, turn) = InspectPlayback.SwitchReturn(
                (N(view.InverseTransformPoint(local.position)),
                    Quaternion.Inverse(Turn(view)) * Turn(local)),
                raisedLocal, raised, weight);
            local.SetPositionAndRotation(view.TransformPoint(U(at)), U(Turn(view) * turn));
            // The old and the newly written local poses are kept, so that RestoreSwitchPose runs
            // next frame and only undoes a write the game has not replaced.
            _switchPose = (local, localAt, localTurn, local.localPosition, local.localRotation);
        }

        /// <summary>Put back the weapon's local pose, unless the game has written it since.</summary>
        private static void RestoreSwitchPose()
        {
            if (_switchPose is not { } pose) return;
            _switchPose = null;
            var (local, at, turn, expectedAt, expectedTurn) = pose;
            if (local.WasCollected) return;
            // The position must match exactly. The rotation counts as unchanged when the absolute
            // dot product is above 0.9999999, which treats q and -q as the same rotation.
            if (local.localPosition == expectedAt) local.localPosition = at;
            if (MathF.Abs(UnityEngine.Quaternion.Dot(local.localRotation, expectedTurn)) > 0.9999999f)
                local.localRotation = turn;
        }

        /// <summary>The fore-arm's bend normal read this frame, or none.</summary>
        private static Vector3? ForeNormal(Bend bend) => bend.ForeFrame == Frame.Count ? bend.ForeNormalInUpper : null;

        /// <summary>Where the weapon stands in the view and how it points.</summary>
        private static (Vector3 at, Quaternion turn) ReadGun()
            => (N(_view.InverseTransformPoint(_item.position)), Quaternion.Normalize(Quaternion.Inverse(_viewTurn) * Turn(_item)));

        /// <summary>Where the weapon, hands, shoulders and elbows stand in the view.</summary>
        private static InspectLive SampleHands((Vector3 at, Quaternion turn) holderAt)
        {
            // Positions are in camera space. Turns are relative to _viewTurn, and each hand is
            // corrected by InspectHand.Bone for its side.
            Vector3 At(Transform t) => N(_view.InverseTransformPoint(t.position));
            var toView = Quaternion.Inverse(_viewTurn);
            return new InspectLive
            {
                GunAt = holderAt.at,
                Gun = holderAt.turn,
                GripAt = At(_gripTarget),
                Grip = Quaternion.Normalize(toView * Turn(_gripTarget) * InspectHand.Bone(true)),
                OffAt = At(_offTarget),
                Off = Quaternion.Normalize(toView * Turn(_offTarget) * InspectHand.Bone(false)),
                GripShoulder = _gripBend.Upper is { } gripUpper ? At(gripUpper) : default,
                OffShoulder = _offBend.Upper is { } offUpper ? At(offUpper) : default,
                // Once the stock pose is read, the elbows are taken from it.
                GripElbow = _stockGrips is { } gripElbow ? gripElbow.GripElbow
                    : _gripBend.Fore is { } grip ? At(grip) : default,
                OffElbow = _stockGrips is { } offElbow ? offElbow.OffElbow
                    : _offBend.Fore is { } off ? At(off) : default,
                GripLengths = _gripBend.Rig.Lengths,
                OffLengths = _offBend.Rig.Lengths,
            };
        }

        /// <summary>Move the first-person camera by the motion's head keys.</summary>
        private static void Head()
        {
            // Maps Unity's 0 to 360 degree Euler angles to -180 to 180: 350 becomes -10, while 170
            // stays 170.
            static float Signed(float degrees) => degrees > 180f ? degrees - 360f : degrees;

            var local = Players.Local;
            // A motion with no head keys leaves the camera alone.
            if (_clip.Head.Length == 0 || local is not { WasCollected: false } || local.FPSCamera == null) return;
            // The head pose is taken at the current time, scaled by this frame's pose weight.
            _clip.HeadAt(_time, _weight, out var at, out var turn);
            var euler = U(turn).eulerAngles;
            local.FPSCamera.ItemAnimationPosition = U(at);
            local.FPSCamera.ItemAnimationRotation = new UnityEngine.Vector3(Signed(euler.x), Signed(euler.y), Signed(euler.z));
            // Marks the camera offsets as written, so Clear sets them back to zero.
            _headMoved = true;
        }

        /// <summary>Put a hand's key and elbow goal where the motion wants them, and hand the solver to them.</summary>
        private static void DriveTarget(Bend bend, Vector3 at, Quaternion palm, Vector3 goal, bool right)
        {
            // Does nothing for an arm that BindArm did not take over, because only a driven arm
            // has a target and a goal.
            if (bend.Target == null || bend.Goal == null) return;
            var target = bend.Target;
            // The target's local pose from before this write. RestoreTarget puts it back.
            var (beforeAt, beforeTurn) = (target.localPosition, target.localRotation);
            // The key and the elbow goal are placed from camera space into world space.
            // InspectArm.Wrist turns the palm turn into the wrist turn the target needs.
            target.SetPositionAndRotation(_view.TransformPoint(U(at)), U(_viewTurn * InspectArm.Wrist(palm, right)));
            bend.Goal.position = _view.TransformPoint(U(goal));
            if (bend.Solver is { WasCollected: false } solver)
            {
                // The solver is pointed at the target and the goal at full weight, with the goal
                // deciding the bend. Rotation maintenance is turned off. Unbend restores all of
                // these.
                solver.target = target;
                solver.bendGoal = bend.Goal;
                solver.bendModifier = IKSolverLimb.BendModifier.Goal;
                solver.bendModifierWeight = solver.IKPositionWeight = solver.IKRotationWeight = 1f;
                solver.maintainRotationWeight = 0f;
            }

            // Records the before and after local poses, so RestoreTarget can tell whether the game
            // has moved the key since.
            bend.Write = (beforeAt, beforeTurn, target.localPosition, target.localRotation);
        }

        /// <summary>Put the key back where it was, unless the game has moved it since.</summary>
        private static void RestoreTarget(Bend bend)
        {
            if (bend.Write is not { } write) return;
            bend.Write = null;
            var target = bend.Target;
            // Covers a null reference, an object the runtime has already collected, and a
            // destroyed Unity object.
            if (target is null || target.WasCollected || target == null) return;
            // A squared distance below 1e-10 means a gap under 1e-5 m, which counts as untouched.
            if ((target.localPosition - write.setAt).sqrMagnitude < 1e-10f) target.localPosition = write.at;
            if (MathF.Abs(UnityEngine.Quaternion.Dot(target.localRotation, write.setTurn)) > 0.9999999f)
                target.localRotation = write.turn;
        }

        private static void Stop(bool cut = false)
        {
            // Does nothing when no motion is playing.
            if (_item == null) return;
            // A cut, from a hit or Release, clears everything at once. A plain stop keeps only the
            // first stop time, and the pose fades from there.
            if (cut) Clear();
            else if (_stopped < 0) _stopped = Frame.GameTime;
            // Peers are told the motion has ended whether or not it was cut.
            _slot?.Clear();
            var local = Players.Local;
            if (local != null && !local.WasCollected && Bodies.TryGetValue(local.Owner.Lookup, out var body))
                body.Track.Stop(BodyFadeOut);
        }

        /// <summary>
        /// Undoes Start in order: the melee animator, both arms' solvers and targets, the gun, the
        /// parts, the head, the fingers, and then the field of view. Afterwards every field shows
        /// that nothing is playing.
        /// </summary>
        private static void Clear()
        {
            _posePending = false;
            _posedFrame = -1;
            _displayBody = null;
            _idleOff = null;
            ResumeMelee();
            Unbend(_gripBend);
            Unbend(_offBend);
            RestoreGun();
            _parts?.Restore();
            _parts = null;
            // The camera offsets are zeroed only if Head wrote them during this play.
            if (_headMoved)
            {
                var local = Players.Local;
                if (local != null && !local.WasCollected && local.FPSCamera != null)
                    local.FPSCamera.ItemAnimationPosition = local.FPSCamera.ItemAnimationRotation = Vec.Zero;
            }

            _headMoved = false;
            InspectFingers.Stop();
            // The field of view is put back only when Start saved one, that is, when _gameFov is
            // not -1, and the camera still exists.
            if (_gameFov >= 0f && _camera != null && !_camera.WasCollected)
            {
                _camera.fieldOfView = _gameFov;
            }

            _gameFov = -1f;
            _camera = null;
            _gripTarget = _offTarget = _view = null;
            _item = null;
            _lastLive = null;
            _clip = null;
            _sounds = [];
            _gunObject = null;
            _gun = IntPtr.Zero;
            _stopped = -1;
        }

        /// <summary>End the pose with a level or a checkpoint.</summary>
        private static void Reset()
        {
            // Beyond Clear, this also drops a take, a pending press, a switch return and every
            // player's body state.
            Clear();
            EndCapture("level ended or checkpoint reloaded");
            _wanted = -1f;
            // A pending return's weapon may not survive the transition.
            _switchReturn = null;
            // Called after _switchReturn is emptied, so that the last switch write is undone and
            // nothing new is written.
            RestoreSwitchPose();
            _slot?.Clear();
            Bodies.Clear();
            InspectFingers.Forget(true);
        }

        /// <summary>
        /// Remote players: an active state with a stored value for a known agent plays that motion
        /// from its published time. Every other case fades the player's body out and drops its
        /// sounds.
        /// </summary>
        private static void Seen(ulong player, bool active)
        {
            if (active && _slot.TryGet(player, out var state, out var time) &&
                Level.PlayerByLookup(player) is { } agent)
                Play(agent, state.Motion, time, false);
            else if (Bodies.TryGetValue(player, out var body))
            {
                body.Track.Stop(BodyFadeOut);
                body.Sounds = [];
            }
        }

        /// <summary>After the first-person render has set up this frame's matrices: apply the placement and capture.</summary>
        private static void AfterRender(FPS_Render renderer, RenderLens? lens, bool ran)
        {
            // Only a render that ran and carries a lens state is handled.
            if (lens is not { } render || !ran) return;
            if (render.Reset)
            {
                // On a reset frame, a settlement row is written instead of the placement and the
                // frame row.
                try { CaptureReset(renderer, render.Item); }
                catch (Exception ex) { EndCapture($"reset frame write failed: {ex.Message}"); }
                return;
            }
            // A frame row is written only while a take is open for the playing clip, when this
            // frame has not been recorded yet and the holder pose was sampled this frame.
            var capture = _captureRows != null && _clip?.Id == _captureClip &&
                          _captureFrame != Frame.Count && _captureHolderFrame == Frame.Count &&
                          _captureInput != null && _item != null;
            // Parsed as (no capture and no placement) or no post-processing: the method leaves
            // when there is nothing to apply or record, and also whenever the camera has no
            // post-processing.
            if (!capture && render.Placement == Vector3.Zero || renderer.m_fpsCamera?.postProcessing is null) return;
            var view = render.Item.worldToCameraMatrix;
            var viewInverse = view.inverse;
            var translation = UnityEngine.Matrix4x4.Translate(U(render.Placement));
            if (render.Placement != Vector3.Zero)
            {
                // V⁻¹·T·V multiplied onto the right of a view-projection gives P·T·V, so the
                // placement moves the item in camera space before projection. The jittered and
                // stable matrices both get it and are pushed to the shader.
                var adjustment = viewInverse * translation * view;
                renderer.m_fpsMatrixJittered = renderer.m_fpsMatrixJittered * adjustment;
                renderer.m_fpsMatrix = renderer.m_fpsMatrix * adjustment;
                Shader.SetGlobalMatrix(FpsVp, renderer.m_fpsMatrixJittered);
                Shader.SetGlobalMatrix(FpsStableVp, renderer.m_fpsMatrix);
            }
            if (!capture) return;
            var input = _captureInput;
            if (input is null) return;
            try
            {
                var gpuFpsVp = Shader.GetGlobalMatrix(FpsVp);
                var gpuStableVp = Shader.GetGlobalMatrix(FpsStableVp);
                // The expected projection, with the placement applied. Multiplying each shader
                // matrix by the inverse view leaves its projection part to compare against it.
                var gpuProjection = GL.GetGPUProjectionMatrix(render.Lens, true) * translation;
                var complete = gpuFpsVp * viewInverse;
                // The error is the larger of the stable matrix's difference and the jittered
                // matrix's difference, and the jittered comparison skips the jitter entries.
                var projectionError = MathF.Max(MatrixError(gpuProjection, gpuStableVp * viewInverse),
                    MatrixError(gpuProjection, complete, true));
                // Take-wide maxima, reported in the EndCapture note.
                _captureMaxProjectionError = MathF.Max(_captureMaxProjectionError, projectionError);
                _captureMaxFovError = MathF.Max(_captureMaxFovError, MathF.Abs(render.Fov - render.Item.fieldOfView));
                _captureMaxPlacement = MathF.Max(_captureMaxPlacement, render.Placement.Length());
                CaptureFrame(renderer, render, input, view, gpuFpsVp, gpuStableVp, complete, projectionError);
            }
            catch (Exception ex) { EndCapture($"frame write failed: {ex.Message}"); }
        }

        /// <summary>Record every frame of a motion into a folder.</summary>
        public static string DevRecord(string motion, string folder) => Record(motion, folder, false);

        /// <summary>
        /// Like DevRecord, but also opens a settlement stream that keeps rows across a reset.
        /// </summary>
        public static string DevRecordThroughReset(string motion, string folder) => Record(motion, folder, true);

        /// <summary>Interrupt the motion without the key.</summary>
        public static string DevInterrupt()
        {
            if (!ForgeSkinPlugin.Development.Value) return "refused: Development is off in ForgeSkin.cfg";
            if (_clip == null) return "refused: no inspect is playing";
            // A plain Stop, not a cut, so the motion fades out from now.
            Stop();
            return "inspect interruption requested";
        }

        private static string Record(string motion, string folder, bool throughReset)
        {
            if (!ForgeSkinPlugin.Development.Value) return "refused: Development is off in ForgeSkin.cfg";
            if (Set.Find(motion) == null) return $"refused: no motion {motion}";
            if (_captureRows != null) return "refused: a take is already open";
            // CreateNew makes the take fail if frames.jsonl already exists, so an earlier take is
            // never overwritten.
            var full = Path.GetFullPath(folder);
            Directory.CreateDirectory(full);
            var stream = new FileStream(Path.Combine(full, "frames.jsonl"), FileMode.CreateNew,
                FileAccess.Write, FileShare.Read);
            try
            {
                // AutoFlush writes each row to disk as soon as it is written.
                _captureRows = new StreamWriter(stream) { AutoFlush = true };
                if (throughReset)
                    _captureResetRows = new StreamWriter(new FileStream(
                        Path.Combine(full, "settlement.jsonl"), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
                _captureFolder = full;
                _captureClip = motion;
                _captureRequested = Frame.GameTime;
                // -1 means no frame yet, so the first matching frame counts as new.
                _captureFrame = -1;
                _captureHolderFrame = -1;
                _captureRow = 0;
                _captureHolderFrames = 0;
                _captureRendererFrames = 0;
                _captureResetRow = 0;
                _captureResetFrame = -1;
                _captureMaxProjectionError = _captureMaxFovError = _captureMaxPlacement = 0f;
                _captureStarted = false;
                // The take is started by a play request. If DevPlay refuses, the take stays open
                // until CaptureTick gives up on it after 1.5 s.
                return DevPlay(motion);
            }
            catch (Exception ex) { stream.Dispose(); EndCapture($"capture setup failed: {ex.Message}"); throw; }
        }

        public static string DevEndRecord()
        {
            if (!ForgeSkinPlugin.Development.Value) return "refused: Development is off in ForgeSkin.cfg";
            EndCapture("stopped by DevEndRecord");
            return "inspect capture ended";
        }

        private static void StartCapture(Setting setup, InspectClip clip)
        {
            // Only the motion asked for in Record marks the take as started.
            if (_captureClip != clip.Id) return;
            _captureStarted = true;
            _captureGear = setup.Gear;
            // The settlement stream's parts are taken at start, before a reset can clear the field it reads.
            if (_captureResetRows != null) _captureResetParts = _parts;
            var arms = setup.Arms.m_anim;
            _captureMeshes = [.. setup.Meshes.Select(x => x.renderer)];
            // The names of the first-person arms' active twist relaxers, written with every row.
            _captureRelaxers = [.. setup.Arms.GetComponentsInChildren<TwistRelaxer>(true)
                .Where(relaxer => relaxer != null && relaxer.isActiveAndEnabled).Select(relaxer => relaxer.transform.name)];
            // The arm bones are deduplicated by name, keeping the first, so that each name works
            // as a key in the row's bones dictionary.
            _captureBones = arms == null ? [] : [.. arms.GetComponentsInChildren<Transform>()
                .GroupBy(x => x.name, StringComparer.Ordinal).Select(g => g.First())];
        }

        private static void CaptureTick()
        {
            if (_captureRows == null) return;
            // A playing take ends with its motion, and a take that never starts ends with its reason.
            if (_captureStarted && _clip?.Id != _captureClip && _captureResetRows == null) EndCapture("motion ended");
            else if (!_captureStarted && Frame.GameTime - _captureRequested > 1.5f) EndCapture(_why ?? "motion did not start");
        }

        /// <summary>Record one settlement frame for a reset-spanning take.</summary>
        private static void CaptureReset(FPS_Render renderer, Camera camera)
        {
            // Writes at most one settlement row per frame.
            if (_captureResetRows == null || _captureResetFrame == Frame.Count) return;
            _captureResetFrame = Frame.Count;
            var local = Players.Local;
            var holder = local is { WasCollected: false } ? local.FPItemHolder : null;
            var item = holder?.WieldedItem;
            var arms = holder?.FPSArms;
            var view = camera.transform;
            var toView = Quaternion.Inverse(Turn(view));

            // A transform's camera-space position and turn, or null when the transform is missing.
            object Live(Transform t) => t == null || t.WasCollected
                ? null
                : new { at = N(view.InverseTransformPoint(t.position)), rot = Quaternion.Normalize(toView * Turn(t)) };

            // One arm's solver state, for comparing the holder's target with the solver's own
            // after the pose has been undone.
            object Limb(LimbIK ik, Transform holderTarget)
            {
                var solver = ik == null ? null : ik.solver;
                return new
                {
                    holderTarget = Live(holderTarget), solverTarget = Live(solver?.target),
                    elbowGoal = Live(solver?.bendGoal), bend = solver?.bendModifier.ToString(),
                    bendWeight = solver?.bendModifierWeight, posWeight = solver?.IKPositionWeight,
                    turnWeight = solver?.IKRotationWeight, maintainRotation = solver?.maintainRotationWeight,
                    grip = Live(solver?.bone3?.transform), elbow = Live(solver?.bone2?.transform),
                    targetName = solver?.target?.name, elbowGoalName = solver?.bendGoal?.name,
                };
            }

            var gear = item != null ? Gear(item) : 0u;
            var wear = arms != null ? FirstPersonWear.VisibleArms(arms) : null;
            var viewInverse = camera.worldToCameraMatrix.inverse;
            // The rows are numbered with five digits, so reset-00000.png is the first.
            var shot = $"reset-{_captureResetRow++:D5}.png";
            var row = new
            {
                shot, frame = Frame.Count,
                elapsed = Frame.GameTime - _captureRequested, gear, takeGear = _captureGear,
                gun = Live(item?.transform),
                switchReturn = _switchReturn.HasValue,
                switchOffsetApplied = _switchPose.HasValue,
                aim = holder?.ItemAimTrigger,
                busy = holder?.ItemIsBusy,
                fov = camera.fieldOfView,
                grip = Limb(arms?.m_rightHandIK, arms?.m_rightHandIKTarget),
                off = Limb(arms?.m_leftHandIK, arms?.m_leftHandIKTarget),
                parts = _captureResetParts?.Restoration(),
                fingers = new { grip = InspectFingers.Applied(true), off = InspectFingers.Applied(false) },
                skinRender = wear is not null ? Surface(wear.Renderer) : null,
                fpsGpuProjection = Matrix(Shader.GetGlobalMatrix(FpsVp) * viewInverse),
            };
            _captureResetRows.WriteLine(System.Text.Json.JsonSerializer.Serialize(row, CaptureJson));
            ScreenCapture.CaptureScreenshot(Path.Combine(_captureFolder, shot));
        }

        private static void CaptureFrame(FPS_Render renderer, RenderLens state, InspectReplaySample input,
            UnityEngine.Matrix4x4 view, UnityEngine.Matrix4x4 fpsVp, UnityEngine.Matrix4x4 stableVp,
            UnityEngine.Matrix4x4 gpuProjection, float projectionError)
        {
            _captureFrame = Frame.Count;
            var camera = state.Item;
            // The turn is re-read from this render's camera, so the sample matches what is drawn
            // in this frame.
            _viewTurn = Turn(camera.transform);
            var applied = SampleHands(ReadGun());
            // The elbows are the goals the solver is given this frame.
            if (_gripBend.Goal != null)
                applied = applied with { GripElbow = N(camera.transform.InverseTransformPoint(_gripBend.Goal.position)) };
            if (_offBend.Goal != null)
                applied = applied with { OffElbow = N(camera.transform.InverseTransformPoint(_offBend.Goal.position)) };
            // The input sample gets the fingers, hands and forearm normals actually applied this
            // frame, then goes into the row.
            input = input with
            {
                GripFingersApplied = InspectFingers.Applied(true), OffFingersApplied = InspectFingers.Applied(false),
                Applied = applied, GripForeNormalInUpper = ForeNormal(_gripBend), OffForeNormalInUpper = ForeNormal(_offBend),
            };
            var toView = Quaternion.Inverse(_viewTurn);

            object Live(Transform t) =>
                new { at = N(camera.transform.InverseTransformPoint(t.position)), rot = Quaternion.Normalize(toView * Turn(t)) };

            var wear = _displayBody != null ? FirstPersonWear.VisibleArms(_displayBody) : null;
            // Numbered by row with five digits. The screenshot is taken after the row is written.
            var shot = $"{_captureRow:D5}.png";
            var projection = camera.projectionMatrix;
            var row = new
            {
                input, shot, frame = Frame.Count,
                phase = _stopped >= 0f ? "interrupt-fade" : "inspect",
                gun = Live(_item),
                nativeFov = _gameFov, fov = camera.fieldOfView, aspect = camera.aspect,
                near = camera.nearClipPlane, projection = Matrix(projection), expectedProjection = Matrix(state.Lens),
                expectedFov = state.Fov, projectionChanged = MatrixError(state.Lens, projection) > 1e-05f,
                renderCamera = renderer.name, itemCamera = camera.name, placement = state.Placement,
                fpsVp = Matrix(fpsVp), fpsNonJitteredVp = Matrix(stableVp), fpsView = Matrix(view),
                fpsGpuProjection = Matrix(gpuProjection),
                projectionError,
                parts = _parts?.Readback(camera, _bind),
                firstPersonWear = wear?.Renderer.name, twistRelaxers = _captureRelaxers,
                skinRender = wear is not null ? Surface(wear.Renderer) : null,
                bones = _captureBones.Where(t => t != null && !t.WasCollected)
                    .ToDictionary(t => t.name, t => Live(t)),
                meshes = _captureMeshes.Select(mesh => mesh != null && !mesh.WasCollected ? Live(mesh.transform) : null).ToArray(),
            };
            _captureRows.WriteLine(System.Text.Json.JsonSerializer.Serialize(row, CaptureJson));
            // The first row of a take is noted once, with the cameras it came from.
            if (_captureRow++ == 0)
                ForgeSkinPlugin.Note(
                    $"inspect capture {_captureClip}: first frame source=FPS_Render.OnPreCull main={renderer.name} item={camera.name} shader=_FPS_VP");
            ScreenCapture.CaptureScreenshot(Path.Combine(_captureFolder, shot));
        }

        private static object Surface(Renderer renderer)
        {
            // The same property block is read first for the whole renderer and then once per
            // material slot.
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            var weight = block.GetFloat(FpsWeight);
            var layer = renderer.gameObject.layer;
            return new
            {
                layer, rendererWeight = weight,
                quality = renderer.TryCast<SkinnedMeshRenderer>()?.quality.ToString(),
                slots = renderer.sharedMaterials.Select((material, index) =>
                {
                    // An empty material slot is written as null.
                    if (material == null) return null;
                    renderer.GetPropertyBlock(block, index);
                    return new
                    {
                        index,
                        material = material.name, shader = material.shader.name,
                        fps = LitMaterial.IsFirstPerson(material),
                        supports = material.HasProperty(SupportsFps) ? material.GetFloat(SupportsFps) : (float?)null,
                        slotBlock = !block.isEmpty, slotWeight = block.GetFloat(FpsWeight),
                        materialWeight = material.HasProperty(FpsWeight) ? material.GetFloat(FpsWeight) : (float?)null,
                    };
                }).ToArray(),
            };
        }

        /// <summary>
        /// Flattens a matrix row by row, from m00 to m33.
        /// </summary>
        private static float[] Matrix(UnityEngine.Matrix4x4 m) =>
        [
            m.m00, m.m01, m.m02, m.m03, m.m10, m.m11, m.m12, m.m13,
            m.m20, m.m21, m.m22, m.m23, m.m30, m.m31, m.m32, m.m33,
        ];

        /// <summary>
        /// Returns the largest absolute difference between two matrices' entries.
        /// </summary>
        private static float MatrixError(UnityEngine.Matrix4x4 a, UnityEngine.Matrix4x4 b, bool allowJitter = false)
        {
            var worst = 0f;
            for (var row = 0; row < 4; row++)
                for (var column = 0; column < 4; column++)
                    // FPS_Render adds pixel jitter after reading _FPS_NonJitteredVP, so only the current view-projection may differ there.
                    if (!allowJitter || row != 2 || column > 1) worst = MathF.Max(worst, MathF.Abs(a[column, row] - b[column, row]));
            return worst;
        }

        private static void EndCapture(string reason)
        {
            // Does nothing when no take is open.
            if (_captureRows == null) return;
            if (_captureRow == 0)
            {
                // For a take that never wrote a row, names the first stage that saw no frames: no
                // holder pose, then no matching render, then never both in the same frame.
                if (_captureStarted)
                    reason += _captureHolderFrames == 0 ? "; no first-person holder pose"
                        : _captureRendererFrames == 0 ? "; no matching FPS_Render on the main camera"
                        : "; no render frame with both a holder pose and shader readback";
                ForgeSkinPlugin.Note($"inspect capture {_captureClip}: no frames ({reason}; holder={_captureHolderFrames} render={_captureRendererFrames})");
            }
            else ForgeSkinPlugin.Note(FormattableString.Invariant($"inspect capture {_captureClip}: frames={_captureRow} settlement={_captureResetRow} holder={_captureHolderFrames} render={_captureRendererFrames} maxFovError={_captureMaxFovError:G5} maxProjectionError={_captureMaxProjectionError:G5} maxPlacementM={_captureMaxPlacement:G5} ({reason})"));
            var rows = _captureRows;
            var reset = _captureResetRows;
            // The fields are cleared before the writers are disposed, so a failing dispose still
            // leaves no take open.
            _captureRows = null;
            _captureResetRows = null;
            _captureResetParts = null;
            _captureInput = null;
            _captureFolder = _captureClip = null;
            _captureMeshes = [];
            _captureBones = [];
            try { rows.Dispose(); reset?.Dispose(); }
            catch (Exception ex) { ForgeSkinPlugin.Note($"inspect capture: closing the frame file failed ({ex.Message})"); }
        }

        /// <summary>The weapon's shown meshes and their bounds in its own space; false when it shows none.</summary>
        private static bool Measure(Transform gun, out Vector3 centre, out Vector3 extents,
            out List<(Renderer renderer, Vector3 min, Vector3 max)> kept)
        {
            var boxes = new List<(string name, Vector3 min, Vector3 max)>();
            var renderers = new List<Renderer>();
            kept = [];
            // Inactive children are included, so that a mesh that is currently hidden can still be
            // counted through Blinks.
            foreach (var renderer in gun.GetComponentsInChildren<Renderer>(true))
            {
                // Meshes on charms are skipped.
                if (!Models.IsMesh(renderer) || OnCharm(renderer.transform, gun)) continue;
                // A mesh once seen drawn stays in the measure while it blinks off.
                if (Models.Drawn(renderer) && renderer.gameObject.activeInHierarchy)
                    Blinks.Add(renderer.Pointer);
                else if (!Blinks.Contains(renderer.Pointer)) continue;
                Box(renderer, gun, out var min, out var max);
                boxes.Add((renderer.name, min, max));
                renderers.Add(renderer);
            }

            var mostMin = new Vector3(float.MaxValue);
            var mostMax = new Vector3(float.MinValue);
            // Each box is compared with the bounds of all the other boxes. Boxes already in
            // LeftOut still count towards the others' bounds, but are never kept.
            for (var i = 0; i < boxes.Count; i++)
            {
                var restMin = new Vector3(float.MaxValue);
                var restMax = new Vector3(float.MinValue);
                for (var j = 0; j < boxes.Count; j++)
                    if (j != i)
                    {
                        restMin = Vector3.Min(restMin, boxes[j].min);
                        restMax = Vector3.Max(restMax, boxes[j].max);
                    }

                var withAll = Vector3.Max(restMax, boxes[i].max) - Vector3.Min(restMin, boxes[i].min);
                var without = restMax - restMin;
                if (LeftOut.Contains(renderers[i].Pointer)) continue;
                // A skinned mesh that more than doubles the others' bounds is not drawn where its box says.
                if (boxes.Count > 1 && renderers[i].TryCast<SkinnedMeshRenderer>() != null &&
                    (withAll.X > 2f * without.X || withAll.Y > 2f * without.Y))
                {
                    LeftOut.Add(renderers[i].Pointer);
                    if (Told.Add(Fnv.Hash32(boxes[i].name)))
                        ForgeSkinPlugin.Note(
                            $"inspect: {gun.name}'s mesh {boxes[i].name} ({withAll.X:0.00} x {withAll.Y:0.00} m with it, {without.X:0.00} x {without.Y:0.00} without) is left out of its bounds");
                    continue;
                }

                mostMin = Vector3.Min(mostMin, boxes[i].min);
                mostMax = Vector3.Max(mostMax, boxes[i].max);
                kept.Add((renderers[i], boxes[i].min, boxes[i].max));
            }

            // The centre and extents cover the kept boxes only.
            centre = (mostMin + mostMax) / 2f;
            extents = (mostMax - mostMin) / 2f;
            // When nothing is kept, the minimum is still float.MaxValue, so the method returns
            // false.
            return mostMin.X <= mostMax.X;
        }

        /// <summary>A renderer's box corners, in the weapon's own space.</summary>
        private static void Box(Renderer r, Transform gun, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue);
            max = new Vector3(float.MinValue);
            // A MeshRenderer uses its mesh's bounds in the renderer's space. A skinned renderer
            // uses its local bounds in its root bone's space. Any other renderer uses its world
            // bounds, with no frame applied.
            var filter = r.TryCast<MeshRenderer>() != null ? r.GetComponent<MeshFilter>() : null;
            var mesh = filter is not null ? filter.sharedMesh : null;
            // A skinned mesh's own box is in its root bone's space.
            var skinned = mesh == null ? r.TryCast<SkinnedMeshRenderer>() : null;
            var box = mesh != null ? mesh.bounds : skinned != null ? skinned.localBounds : r.bounds;
            var frame = mesh != null ? r.transform
                : skinned != null ? skinned.rootBone != null ? skinned.rootBone : r.transform
                : null;
            // The bits of c choose the sign on each axis: c = 5 (binary 101) gives +x, -y, +z. All
            // eight corners are carried into the gun's space.
            for (var c = 0; c < 8; c++)
            {
                var corner = box.center + UnityEngine.Vector3.Scale(box.extents,
                    new UnityEngine.Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                var at = N(gun.InverseTransformPoint(frame != null ? frame.TransformPoint(corner) : corner));
                min = Vector3.Min(min, at);
                max = Vector3.Max(max, at);
            }
        }

        /// <summary>Read the arm's rest, and when it drives, keep the solver's own settings to put back.</summary>
        private static void BindArm(Bend bend, LimbIK ik, Transform target, bool drive, string arm)
        {
            Vector3 At(Transform joint) => N(_view.InverseTransformPoint(joint.position));

            var solver = ik != null ? ik.solver : null;
            var upper = solver?.bone1?.transform;
            var foreArm = solver?.bone2?.transform;
            var hand = solver?.bone3?.transform;
            // The arm needs all three solver bones. Without them the failure is reported, and the
            // arm is left unbound.
            if (upper is null || foreArm is null || hand is null)
            {
                ForgeSkinPlugin.Fail("skin-inspect-failed", $"weapon inspect found no {arm} arm chain");
                return;
            }
            var toView = Quaternion.Inverse(_viewTurn);
            // The rig is bound from camera-space joint positions. Its two bases are then replaced
            // with the solver bones' own rotations.
            var rig = InspectArm.Bind(At(upper), At(foreArm), At(hand), toView * Turn(upper), toView * Turn(foreArm));
            rig = rig with
            {
                UpperBasis = Q(solver.bone1.GetRotation(Vec.Forward, Vec.Up)),
                ForeBasis = Q(solver.bone2.GetRotation(Vec.Forward, Vec.Up)),
            };
            bend.Upper = upper;
            bend.Fore = foreArm;
            bend.Hand = hand;
            bend.Rig = rig;
            bend.Limb = solver;
            // The capture hook is added only when the motion being bound is the one a take asked
            // for. It runs before each solve, and records the forearm's bend normal in the upper
            // arm's frame once per held frame.
            if (_captureClip == _clip?.Id)
            {
                bend.BeforeSolve = new Action(() =>
                {
                    if (_captureRows == null || _captureHolderFrame != Frame.Count || solver.WasCollected || upper.WasCollected) return;
                    bend.ForeNormalInUpper = Vector3.Transform(N(solver.bone2.GetBendNormalFromCurrentRotation()), Quaternion.Inverse(Turn(upper)));
                    bend.ForeFrame = Frame.Count;
                });
                // Any existing pre-update delegate is kept by combining it with ours, and Unbend
                // removes only ours.
                var hooked = solver.OnPreUpdate;
                solver.OnPreUpdate = hooked == null
                    ? bend.BeforeSolve
                    : Il2CppSystem.Delegate.Combine(hooked, bend.BeforeSolve).Cast<IKSolver.UpdateDelegate>();
            }
            // An arm that is not driven is only measured. Its solver keeps its own target.
            if (!drive) return;
            // A hidden elbow-goal object that is not saved. Unbend destroys it.
            bend.Goal = new GameObject("ForgeSkin inspect elbow") { hideFlags = HideFlags.HideAndDontSave }.transform;
            bend.Target = target;
            bend.Solver = solver;
            (bend.NativeTarget, bend.NativeGoal, bend.Modifier, bend.BendWeight, bend.PositionWeight,
                    bend.RotationWeight, bend.MaintainRotationWeight)
                = (solver.target, solver.bendGoal, solver.bendModifier, solver.bendModifierWeight, solver.IKPositionWeight,
                    solver.IKRotationWeight, solver.maintainRotationWeight);
        }

        /// <summary>Put back the one arm's bend state - the target's write, the solver's own hooks and Goal.</summary>
        private static void Unbend(Bend bend)
        {
            // Runs in reverse order: the target's write, then the capture hook, then the solver
            // settings, and finally the goal object and the bound references.
            RestoreTarget(bend);
            if (bend.BeforeSolve is not null && bend.Limb is { WasCollected: false } limb && limb.OnPreUpdate is { } hooked)
                limb.OnPreUpdate = Il2CppSystem.Delegate.Remove(hooked, bend.BeforeSolve)?.Cast<IKSolver.UpdateDelegate>();
            bend.BeforeSolve = null;
            bend.ForeFrame = -1;
            if (bend.Solver is { WasCollected: false } solver)
                (solver.target, solver.bendGoal, solver.bendModifier, solver.bendModifierWeight, solver.IKPositionWeight,
                        solver.IKRotationWeight, solver.maintainRotationWeight)
                    = (bend.NativeTarget, bend.NativeGoal, bend.Modifier, bend.BendWeight, bend.PositionWeight,
                        bend.RotationWeight, bend.MaintainRotationWeight);
            if (bend.Goal != null) UnityEngine.Object.Destroy(bend.Goal.gameObject);
            bend.Upper = bend.Fore = bend.Hand = null;
            bend.Target = bend.Goal = bend.NativeTarget = bend.NativeGoal = null;
            bend.Solver = null;
            bend.Limb = null;
            bend.Rig = default;
        }

        /// <summary>Hold a melee weapon's reference still and stop its animator.</summary>
        private static void BindMelee(Transform gun)
        {
            var grip = Models.Find(gun, "weapon_ref");
            // A melee weapon without the reference is left alone.
            if (grip == null) return;
            _meleeReference = grip;
            _meleeAt = grip.localPosition;
            _meleeTurn = grip.localRotation;
            // The animator on the reference or on any of its ancestors up to the gun itself.
            for (var t = grip; t != null; t = t.parent)
            {
                if (t.GetComponent<Animator>() is { } animator)
                {
                    _meleeAnimator = animator;
                    _meleeSpeed = animator.speed;
                    // Speed zero freezes the animator. ResumeMelee puts the saved speed back.
                    animator.speed = 0f;
                    return;
                }

                if (t.Pointer == gun.Pointer) return;
            }
        }

        private static void FreezeMelee()
        {
            // Writes the reference's stock local pose back over whatever has moved it.
            if (_meleeReference != null && !_meleeReference.WasCollected)
                (_meleeReference.localPosition, _meleeReference.localRotation) = (_meleeAt, _meleeTurn);
        }

        private static void ResumeMelee()
        {
            if (_meleeAnimator != null && !_meleeAnimator.WasCollected) _meleeAnimator.speed = _meleeSpeed;
            _meleeAnimator = null;
            _meleeReference = null;
        }

        /// <summary>A transform's facing direction and its up, as one turn.</summary>
        private static Quaternion Turn(Transform t) => InspectHand.Look(N(t.TransformDirection(Vec.Forward)), N(t.TransformDirection(Vec.Up)));
        /// <summary>
        /// These convert component by component between System.Numerics and Unity's vectors and
        /// quaternions.
        /// </summary>
        private static Vector3 N(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);
        private static Quaternion Q(UnityEngine.Quaternion q) => new(q.x, q.y, q.z, q.w);
        private static UnityEngine.Vector3 U(Vector3 v) => new(v.X, v.Y, v.Z);
        private static UnityEngine.Quaternion U(Quaternion q) => new(q.X, q.Y, q.Z, q.W);

        /// <summary>Play a motion and hold its last frame, until released or for the given seconds.</summary>
        public static string Hold(string motion, float seconds)
        {
            if (!ForgeSkinPlugin.Development.Value) return "refused: Development is off in ForgeSkin.cfg";
            if (Set.Find(motion) == null) return $"refused: no motion {motion}";
            // Negative seconds are clamped to zero: -3 becomes 0, which holds the last frame until
            // released.
            _hold = Math.Max(0f, seconds);
            // When the same motion is already playing, only the hold time changes.
            if (_clip != null && _clip.Id == motion) return $"inspect hold: {motion} at {_hold:0.000} s";
            if (_clip != null) Clear(); // a different motion may be in the way
            _holdMotion = motion;
            // A pending request at the current time. The press path then plays the named motion
            // through Begin.
            _wanted = Frame.GameTime;
            _why = null;
            return $"inspect hold: starting {motion} at {_hold:0.000} s";
        }

        /// <summary>Play a motion once, as if its key had been pressed.</summary>
        public static string DevPlay(string motion)
        {
            if (!ForgeSkinPlugin.Development.Value) return "refused: Development is off in ForgeSkin.cfg";
            if (Set.Find(motion) == null) return $"refused: no motion {motion}";
            if (_clip != null) Clear();
            // -1 plays the motion once, with no hold.
            _hold = -1f;
            _holdMotion = motion;
            _wanted = Frame.GameTime;
            _why = null;
            return $"inspect: starting {motion}";
        }

        /// <summary>The wielded gun's measured rest, as flat numbers.</summary>
        public static string DevGun()
        {
            if (!ForgeSkinPlugin.Development.Value) return "refused: Development is off in ForgeSkin.cfg";
            if (_clip != null) return "refused: a motion is playing";
            // Any allows the gun to be measured even when no motion fits it.
            var setup = Setup(any: true);
            if (setup == null) return $"refused: {_why ?? "the item cannot be measured"}";
            var view = setup.Camera.transform;

            // One arm's three bones and its target, in camera space, with the target turned
            // relative to the camera.
            string Limb(LimbIK ik, Transform target)
            {
                var solver = ik.solver;
                return InspectReadback.Limb(N(view.InverseTransformPoint(solver.bone1.transform.position)),
                    N(view.InverseTransformPoint(solver.bone2.transform.position)),
                    N(view.InverseTransformPoint(solver.bone3.transform.position)),
                    N(view.InverseTransformPoint(target.position)), Quaternion.Inverse(Q(view.rotation)) * Q(target.rotation));
            }

            var parts = setup.Parts;
            return InspectReadback.Gun(setup.Item.name, setup.Gear, setup.Kind, setup.Camera,
                Limb(setup.Arms.m_rightHandIK, setup.Arms.m_rightHandIKTarget),
                Limb(setup.Arms.m_leftHandIK, setup.Arms.m_leftHandIKTarget), setup.Item.transform,
                setup.Meshes,
                [("@mag", parts != null ? parts.m_aMag : null),
                    ("@sight", parts != null && parts.SightPart != null ? parts.SightPart.transform : null)],
                setup.Arms.m_anim);
        }

        /// <summary>Render an object-ID mask for the matrix-level sleeve comparison harness.</summary>
        public static string DevMask(string file)
        {
            if (!ForgeSkinPlugin.Development.Value) return "refused: Development is off in ForgeSkin.cfg";
            if (_camera == null || _camera.WasCollected || _item == null || _item.WasCollected)
                return "refused: no motion is playing";
            // Only the meshes that Measure keeps are drawn into the mask.
            if (!Measure(_item, out _, out _, out var kept)) return "refused: the item cannot be measured";
            var shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return "refused: no Hidden/Internal-Colored shader";
            var width = UnityEngine.Screen.width;
            var height = UnityEngine.Screen.height;
            var target = new RenderTexture(width, height, 24);
            var material = new Material(shader);
            // Both blend factors are zero, so every drawn pixel comes out black on the white
            // clear. Culling is off, depth is written, and the depth test is LessEqual.
            material.SetInt("_SrcBlend", 0); material.SetInt("_DstBlend", 0); material.SetInt("_Cull", 0);
            material.SetInt("_ZWrite", 1); material.SetInt("_ZTest", 4);
            var command = new UnityEngine.Rendering.CommandBuffer();
            Texture2D pixels = null;
            // Reads the render target into pixels and writes it as a PNG. pixels must be created
            // before the first call.
            void Save(string path)
            {
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                pixels.Apply();
                RenderTexture.active = null;
                File.WriteAllBytes(path, (byte[])ImageConversion.EncodeToPNG(pixels));
            }
            try
            {
                command.SetRenderTarget(target);
                command.ClearRenderTarget(true, true, Color.white);
                // The mask uses the playing item camera's view and projection matrices.
                command.SetViewProjectionMatrices(_camera.worldToCameraMatrix, _camera.projectionMatrix);
                foreach (var (renderer, _, _) in kept)
                    for (var slot = 0; slot < Math.Max(1, renderer.sharedMaterials.Length); slot++)
                        command.DrawRenderer(renderer, material, slot, 0);
                Graphics.ExecuteCommandBuffer(command);
                pixels = new Texture2D(width, height, TextureFormat.RGB24, false);
                Save(file);
                var body = InspectFingers.Body;
                // The hand bones of the finger rig's body. The arm meshes are the skinned
                // renderers that have one of these among their bones.
                var hands = body is null || body.WasCollected
                    ? new HashSet<nint>()
                    : new[] { body.GetBoneTransform(HumanBodyBones.RightHand), body.GetBoneTransform(HumanBodyBones.LeftHand) }
                        .Where(t => t != null).Select(t => (nint)t.Pointer).ToHashSet();
                var skins = UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>()
                    .Where(s => s.enabled && s.gameObject.activeInHierarchy && s.sharedMesh != null &&
                                s.bones.Any(b => b != null && hands.Contains(b.Pointer))).ToList();
                // The target is not cleared again, so the "-all" image shows the arms drawn over
                // the weapon mask.
                command.Clear();
                command.SetRenderTarget(target);
                command.SetViewProjectionMatrices(_camera.worldToCameraMatrix, _camera.projectionMatrix);
                foreach (var skin in skins)
                    for (var slot = 0; slot < Math.Max(1, skin.sharedMesh.subMeshCount); slot++)
                        command.DrawRenderer(skin, material, slot, 0);
                Graphics.ExecuteCommandBuffer(command);
                Save(Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "-all.png"));
                // Bones whose names contain "Roll", deduplicated by pointer, with their component
                // types and any TargetTransform settings.
                var rolls = skins.SelectMany(s => s.bones)
                    .Where(b => b != null && b.name.Contains("Roll")).GroupBy(b => b.Pointer)
                    .Select(g => g.First()).Select(b =>
                        "{\"bone\":" + Js(b.name) + ",\"components\":[" +
                        string.Join(",", b.GetComponents<Component>().Select(c => Js(c.GetIl2CppType().FullName))) + "]" +
                        (b.GetComponent<TargetTransforms.TargetTransform>() is { } follow
                            ? FormattableString.Invariant(
                                $",\"target\":{{\"enabled\":{(follow.enabled ? "true" : "false")},\"upA\":{Js(follow.m_upTransformA != null ? follow.m_upTransformA.name : "")},\"upAxisA\":{(int)follow.m_upAxisA},\"upB\":{Js(follow.m_upTransformB != null ? follow.m_upTransformB.name : "")},\"upAxisB\":{(int)follow.m_upAxisB},\"upBlend\":{follow.m_upBlend:R},\"lookA\":{Js(follow.m_lookTransformA != null ? follow.m_lookTransformA.name : "")},\"lookB\":{Js(follow.m_lookTransformB != null ? follow.m_lookTransformB.name : "")},\"lookBlend\":{follow.m_lookBlend:R}}}")
                            : "") + "}");
                // The joints of the finger rig, with their parents and base turns, or null when
                // there is no rig.
                var player = InspectFingers.Arms;
                var armsJson = player is null ? "null" : "{\"root\":" + Rotation(player.Root.rotation) + ",\"joints\":[" +
                    string.Join(",", Enumerable.Range(0, ClipRig.Names.Length).Where(j => player.Bone(j) != null).Select(j =>
                        $"{{\"joint\":{Js(ClipRig.Names[j])},\"parent\":{Js(ClipRig.Parent[j] >= 0 ? ClipRig.Names[ClipRig.Parent[j]] : "")},\"bone\":{Js(player.Bone(j).name)},\"base\":{Rotation(U(player.Base(j)))}}}")) + "]}";
                // The sidecar JSON gets the same name as the mask, with a .json extension.
                File.WriteAllText(Path.ChangeExtension(file, ".json"),
                    $"{{\"view\":{Mat(_camera.worldToCameraMatrix)},\"projection\":{Mat(_camera.projectionMatrix)},\"meshes\":[" +
                    string.Join(",", kept.Select(k => $"{{\"renderer\":{Js(k.renderer.name)},\"toWorld\":{Mat(k.renderer.localToWorldMatrix)}}}")) +
                    "],\"arms\":[" + string.Join(",", skins.Select(Arm)) + "],\"rolls\":[" + string.Join(",", rolls) +
                    $"],\"fingers\":{armsJson},\"ik\":{{\"grip\":{Ik(_gripBend)},\"off\":{Ik(_offBend)}}}}}");
                return $"inspect mask: {kept.Count} meshes, {skins.Count} arm meshes ({string.Join(", ", skins.Select(a => a.sharedMesh.name + (a.sharedMesh.isReadable ? "" : " unreadable")))}), {width} x {height}, fov {_camera.fieldOfView:0.###} near {_camera.nearClipPlane:0.####} -> {file}";
            }
            finally { command.Release(); UnityEngine.Object.Destroy(material); target.Release(); UnityEngine.Object.Destroy(target); if (pixels != null) UnityEngine.Object.Destroy(pixels); }

            string Arm(SkinnedMeshRenderer s)
            {
                var bones = s.bones;
                var poses = s.sharedMesh.bindposes;
                return $"{{\"renderer\":{Js(s.name)},\"mesh\":{Js(s.sharedMesh.name)},\"readable\":{(s.sharedMesh.isReadable ? "true" : "false")},\"toWorld\":{Mat(s.localToWorldMatrix)},\"bones\":[" +
                    string.Join(",", Enumerable.Range(0, bones.Length).Select(index =>
                    {
                        var bone = bones[index];
                        if (bone is null) return "null";
                        return $"{{\"name\":{Js(bone.name)},\"parent\":{Js(bone.parent != null ? bone.parent.name : "")},\"toWorld\":{Mat(bone.localToWorldMatrix)},\"at\":{Point(bone.localPosition)},\"turn\":{Rotation(bone.localRotation)},\"scale\":{Point(bone.localScale)}{(index < poses.Length ? ",\"bindpose\":" + Mat(poses[index]) : "")}}}";
                    })) + "]}";
            }

            // null unless the arm is bound and its solver still exists.
            string Ik(Bend bend) => bend.Limb is { WasCollected: false } limb && bend.Fore is { } fore
                ? $"{{\"upperBasis\":{Rotation(U(bend.Rig.UpperBasis))},\"foreBasis\":{Rotation(U(bend.Rig.ForeBasis))},\"foreNormalInUpper\":{Point(limb.bone2.defaultLocalRotation * (UnityEngine.Quaternion.Inverse(fore.rotation) * limb.bone2.GetBendNormalFromCurrentRotation()))}}}"
                : "null";

            // Numbers are written round-trip and culture-invariant, so the JSON reads back the
            // same on any locale.
            static string Mat(UnityEngine.Matrix4x4 m) => "[" + string.Join(",", new[] { m.m00, m.m01, m.m02, m.m03, m.m10, m.m11, m.m12, m.m13, m.m20, m.m21, m.m22, m.m23, m.m30, m.m31, m.m32, m.m33 }.Select(x => x.ToString("R", CultureInfo.InvariantCulture))) + "]";
            // Backslashes become forward slashes and double quotes become single quotes before the
            // string is quoted.
            static string Js(string s) => "\"" + s.Replace("\\", "/").Replace("\"", "'") + "\"";
            static string Point(UnityEngine.Vector3 v) => FormattableString.Invariant($"[{v.x:R},{v.y:R},{v.z:R}]");
            static string Rotation(UnityEngine.Quaternion q) => FormattableString.Invariant($"[{q.x:R},{q.y:R},{q.z:R},{q.w:R}]");
        }

        /// <summary>Stop a held motion.</summary>
        public static string Release()
        {
            _hold = -1f;
            _holdMotion = null;
            // A cut, so the held pose is cleared at once rather than faded.
            Stop(true);
            return "inspect hold: released";
        }

        /// <summary>The playing motion's key times.</summary>
        public static string Keys()
        {
            var clip = _clip;
            if (clip == null) return $"inspect keys: no motion ({_why ?? "none"})";
            var inv = CultureInfo.InvariantCulture;
            // Each key time has three decimals and is culture-invariant.
            string Times(IEnumerable<InspectKey> keys) => string.Join(" ", keys.Select(k => k.Time.ToString("0.000", inv)));
            return $"inspect keys: {clip.Id} seconds {clip.Seconds.ToString("0.000", inv)} at {_time.ToString("0.000", inv)} gun {Times(clip.Gun)} grip {Times(clip.Grip)} off {Times(clip.Off)}";
        }

        /// <summary>
        /// One player's playback of a motion: its joint player and track, the next sound index, the
        /// start time, the gun it plays on, its pace and its sounds.
        /// </summary>
        private sealed class Body
        {
            public nint Agent;
            public JointPlayer Joints;
            public JointTrack Track;
            public int Next;
            public float Start;
            public GameObject Gun;
            public float Pace = 1f;
            public InspectSounds.Sound[] Sounds = [];
        }

        /// <summary>
        /// One arm's binding. Limb is set whenever the arm is bound. Solver, Target and Goal are
        /// set only when the motion drives the arm, and the Native fields and weights hold the
        /// solver's own settings.
        /// </summary>
        private sealed class Bend
        {
            public IKSolverLimb Solver;
            public IKSolverLimb Limb;
            public IKSolver.UpdateDelegate BeforeSolve;
            public Vector3 ForeNormalInUpper;
            public IKSolverLimb.BendModifier Modifier;
            public Transform Target;
            public Transform NativeTarget;
            public Transform Goal;
            public Transform NativeGoal;
            public float BendWeight;
            public float PositionWeight;
            public float RotationWeight;
            public float MaintainRotationWeight;
            /// <summary>
            /// The target's local pose before DriveTarget wrote it, and the pose it wrote.
            /// </summary>
            public (UnityEngine.Vector3 at, UnityEngine.Quaternion turn, UnityEngine.Vector3 setAt, UnityEngine.Quaternion setTurn)? Write;
            public Transform Upper;
            public Transform Fore;
            public Transform Hand;
            public InspectArm.Rig Rig;
            /// <summary>
            /// The frame in which ForeNormalInUpper was read, or -1 when it has not been read.
            /// </summary>
            public int ForeFrame = -1;
        }

        /// <summary>
        /// What Setup found for a press: the item, its camera and arms, its gear and kind, the
        /// narrowed pool, its parts, the transforms by name, and the kept meshes.
        /// </summary>
        private sealed record Setting(ItemEquippable Item, Camera Camera, PlayerFPSBody Arms, uint Gear, string Kind,
            List<InspectClip> Pool, GearPartHolder Parts, Dictionary<string, List<Transform>> Names,
            List<(Renderer renderer, Vector3 min, Vector3 max)> Meshes);

        /// <summary>
        /// The state shared between BeforeRender and AfterRender: the item camera, the expected
        /// field of view and projection, the placement in camera space, and whether this is a reset
        /// frame.
        /// </summary>
        private readonly record struct RenderLens(Camera Item, float Fov, UnityEngine.Matrix4x4 Lens, Vector3 Placement, bool Reset);

        /// <summary>
        /// The networked payload. Only the motion's number is sent.
        /// </summary>
        private struct State
        {
            public uint Motion;
        }
    }
}
