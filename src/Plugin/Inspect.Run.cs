using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;
using ForgeSkin.Format;
using ForgeVisual;
using Player;
using UnityEngine;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace ForgeSkin.Plugin
{
    /// <summary>
    /// The half of the inspect that runs it: the key, each frame's pose of the gun, hands, head, parts and fingers,
    /// the item view, the cue sounds, an unwield, and a teammate's motion on their body.
    /// </summary>
    internal static partial class Inspect
    {
        private static bool _keyOn; // the key's state last frame, to see a press and a release

        /// <summary>Each frame: the key, a waiting press, the cue sounds and the teammates' bodies.</summary>
        internal static void Tick()
        {
            CaptureTick();
            var local = Players.Local;
            var holder = local != null && !local.WasCollected ? local.FPItemHolder : null;
            var wielded = holder != null && holder.WieldedItem != null ? holder.WieldedItem.Pointer : IntPtr.Zero;
            // A press waiting for its item does not carry over to the next item taken out.
            if (wielded != _equipped)
            {
                _equipped = wielded;
                if (_holdMotion == null) _wanted = -1f;
            }

            if (_key != null)
            {
                var on = _key.Active;
                if (on && !_keyOn)
                {
                    _wanted = Frame.GameTime;
                    _why = null;
                }
                else if (!on && _keyOn)
                {
                    _wanted = -1f;
                    // A motion the development command holds stays until it is released.
                    if (_hold < 0f) Stop();
                }

                _keyOn = on;
            }

            // A press plays as soon as the player is ready, if that is within PressWait; a motion
            // still fading out is let finish first.
            if (_clip == null && _wanted >= 0f)
            {
                if (Frame.GameTime - _wanted <= PressWait) Begin();
                if (_clip != null) _wanted = -1f;
                else if (Frame.GameTime - _wanted > PressWait)
                {
                    ForgeSkinPlugin.Note($"inspect: the press played nothing: {_why ?? "no motion started"} ({Hands()})");
                    _wanted = -1f;
                    _holdMotion = null;
                }
            }

            PlaySounds();
            // A body whose track has ended or faded out is dropped.
            List<ulong> done = null;
            foreach (var (player, body) in Bodies)
                if (!body.Track.Playing) (done ??= []).Add(player);
            if (done != null)
                foreach (var player in done) Bodies.Remove(player);
        }

        /// <summary>The cue sounds whose time has come, the local motion's and each body's.</summary>
        private static void PlaySounds()
        {
            var now = Frame.GameTime;
            // Released, the motion fades out without starting new sounds.
            if (_clip != null && _stopped < 0f)
                while (_nextSound < _sounds.Length && _sounds[_nextSound].Time <= _time)
                    _sounds[_nextSound++].Group.Start(now);
            foreach (var body in Bodies.Values)
            {
                // A body's sounds stop with its gun.
                if (body.Gun == null) body.Sounds = [];
                var time = (now - body.Start) * body.Pace;
                while (body.Next < body.Sounds.Length && body.Sounds[body.Next].Time <= time)
                    body.Sounds[body.Next++].Group.Start(now);
            }
        }

        /// <summary>
        /// Before the holder's late update: the last frame's writes come off, the time and weight advance, and the
        /// gun, parts, head and fingers are posed; the hands wait for PoseHands.
        /// </summary>
        private static void Pose(FirstPersonItemHolder holder)
        {
            _posePending = false;
            if (_clip == null)
            {
                PoseSwitchReturn(holder);
                return;
            }

            // A motion on the gun ends any return still easing on it.
            RestoreSwitchPose();
            _switchReturn = null;
            // The keys go back to the game's values before the game runs, so it works from its own hold.
            RestoreTarget(_gripBend);
            RestoreTarget(_offBend);
            // The motion belongs to the item it started on; with another in hand, the gun hidden or a part of it
            // gone, it is cut.
            if (holder.WieldedItem is not { WasCollected: false } wielded || wielded.Pointer != _gun ||
                _gunObject == null || !_gunObject.activeInHierarchy ||
                _item == null || _item.WasCollected || _view == null || _view.WasCollected)
            {
                Cut();
                return;
            }

            var now = Frame.GameTime;
            var elapsed = (now - _began) * _pace;
            var last = _time;
            _time = _hold >= 0f ? MathF.Min(_clip.TimeAt(elapsed), _hold) : _clip.TimeAt(elapsed);
            // A motion that comes round again plays its loop's cues again.
            if (_time < last && _clip.Repeat is { } loop)
            {
                _nextSound = Array.FindIndex(_sounds, s => s.Time >= loop.Start);
                if (_nextSound < 0) _nextSound = _sounds.Length;
            }

            // Every track ends on the game's own pose, so a motion that has run out is cleared where it stands.
            if (_hold < 0f && _clip.Repeat == null && elapsed >= _clip.Seconds)
            {
                PlaySounds();
                Cut();
                return;
            }

            _weight = _stopped < 0f ? 1f : _clip.InterruptWeight(now - _stopped);
            if (_weight <= 0f)
            {
                // Stop has already told the peers and faded the body.
                Clear();
                return;
            }

            FreezeMelee();
            _viewTurn = Turn(_view);
            if (_steadyHold == null)
            {
                _lastCameraTurn = _viewTurn;
                _moveSway = 0f;
            }

            // Looking around at 180 degrees a second or faster keeps the game's whole sway; the share eases over
            // about a tenth of a second.
            var step = Time.deltaTime;
            var turned = 2f * MathF.Acos(MathF.Min(1f, MathF.Abs(Quaternion.Dot(_viewTurn, _lastCameraTurn)))) * 180f / MathF.PI;
            _lastCameraTurn = _viewTurn;
            if (step > 0f) _moveSway += (Math.Clamp(turned / step / 180f, 0f, 1f) - _moveSway) * MathF.Min(1f, step * 10f);

            // A gun still where it was posed last frame has not been placed by the game since: its live pose is
            // the one read then, and it goes back there so the hands are read against it.
            var read = ReadGun();
            var held = _lastLive is { } was && Same(read, (_gunAt, _gunTurn)) ? was : read;
            if (held != read) _item.SetPositionAndRotation(_view.TransformPoint(U(held.Item1)), U(_viewTurn * held.Item2));
            _lastLive = held;
            _steadyHold ??= held;
            var live = SampleHands(held);
            _captureBefore = live;
            var (gunAt, gunTurn) = InspectPlayback.Gun(_clip, _time, _bind, _steadyHold.Value, held, _moveSway, _weight);
            var hands = InspectPlayback.AuthoredHands(_clip, _time, _weight, _stockGrips ?? live, live, held.Item2,
                _meleeReference != null);
            // The hands' gun frame is the gun where the motion puts it.
            hands.GunAt = gunAt;
            hands.Gun = gunTurn;
            var native = live;
            if (_idleOff is { } idle)
            {
                idle.Apply(ref hands);
                idle.Apply(ref native);
            }

            _clip.Pose(_time, _bind, hands, _frame, _weight, native);
            _item.SetPositionAndRotation(_view.TransformPoint(U(gunAt)), U(_viewTurn * gunTurn));
            (_gunAt, _gunTurn) = ReadGun();
            _parts?.Pose(_frame);
            Head();
            InspectFingers.Pose(_clip, _time, _weight);
            if (_clip.Drives(true)) ShortReach(true, _frame.GripBeyond);
            if (_clip.Drives(false)) ShortReach(false, _frame.OffBeyond);
            _posePending = true;
            _posedFrame = Frame.Count;
            if (_captureRows == null || _clip.Id != _captureClip) return;
            _captureHolderFrame = Frame.Count;
            _captureHolderFrames++;
            _captureInput = new InspectReplaySample(now - _began, _time, _captureBefore, hands, _moveSway,
                _stopped >= 0f ? now - _stopped : null, _weight, null, _meleeReference != null, _stockGrips,
                _gripBend.Rig, _offBend.Rig, _bind, MathF.Tan(_gameFov * MathF.PI / 360f),
                Desired: hands with
                {
                    GripAt = _frame.GripAt, Grip = _frame.Grip, GripElbow = _frame.GripElbow,
                    OffAt = _frame.OffAt, Off = _frame.Off, OffElbow = _frame.OffElbow,
                },
                IdleOff: _idleOff);
        }

        /// <summary>After the holder's late update: the hands' keys and elbows, and the fingers.</summary>
        private static void PoseHands(FirstPersonItemHolder holder, bool ran)
        {
            if (!_posePending || _posedFrame != Frame.Count || _clip == null) return;
            _posePending = false;
            // An arm the motion does not drive has no target bound, and DriveTarget leaves it to the game.
            DriveTarget(_gripBend, _frame.GripAt, _frame.Grip, _frame.GripElbow, true);
            DriveTarget(_offBend, _frame.OffAt, _frame.Off, _frame.OffElbow, false);
            InspectFingers.PoseArms();
        }

        /// <summary>Before the first-person render: the item view's field of view and placement.</summary>
        private static RenderLens? BeforeRender(FPS_Render renderer)
        {
            if (_clip == null || _camera == null || _camera.WasCollected || _gameFov < 0f)
            {
                // A take through a reset goes on with settlement frames once the motion is gone.
                if (_clip != null || _captureResetRows == null || !_captureStarted) return null;
                var local = Players.Local;
                var camera = local != null && !local.WasCollected && local.FPItemHolder != null
                    ? local.FPItemHolder.m_ItemLayerCamera : null;
                return camera == null ? null
                    : new RenderLens(camera, camera.fieldOfView, camera.projectionMatrix, Vector3.Zero, true);
            }

            var (tanHalf, placement) = InspectPlayback.View(_clip, _time, _weight, MathF.Tan(_gameFov * MathF.PI / 360f));
            var fov = MathF.Atan(tanHalf) * 360f / MathF.PI;
            _camera.fieldOfView = fov;
            if (_captureRows != null && _clip.Id == _captureClip) _captureRendererFrames++;
            return new RenderLens(_camera, fov, _camera.projectionMatrix, placement, false);
        }

        /// <summary>
        /// An item was put away. For the motion's gun, its raised pose is kept to ease back while it is still in hand,
        /// and the motion is cut. The game may report one unwield twice; the second finds nothing to do.
        /// </summary>
        internal static void Unwielded(nint item)
        {
            if (item == IntPtr.Zero || item != _gun || _clip == null) return;
            if (_item != null && !_item.WasCollected && _view != null && !_view.WasCollected &&
                _lastLive is var (liveAt, liveTurn))
            {
                _viewTurn = Turn(_view);
                var (at, turn) = ReadGun();
                _switchReturn = (_clip, _gun, Frame.GameTime, at - liveAt,
                    Quaternion.Normalize(turn * Quaternion.Inverse(liveTurn)));
            }

            Cut();
        }

        /// <summary>A player's motion on their third-person body: the gun's heading and roll on the right arm, and its sounds.</summary>
        private static void Play(PlayerAgent agent, uint motion, float start, bool local)
        {
            if (agent == null || agent.WasCollected || agent.AnimatorBody == null || agent.Owner == null) return;
            var item = agent.Inventory != null ? agent.Inventory.WieldedItem : null;
            if (item == null) return;
            var (gear, kind) = Identify(item);
            kind ??= Unlisted;
            var clip = Set.Find(motion)?.For(gear);
            if (clip == null) return;
            var player = agent.Owner.Lookup;
            try
            {
                // A body is bound once per agent; a new agent for the same player gets a new one.
                if (!Bodies.TryGetValue(player, out var body) || body.Agent != agent.Pointer)
                    Bodies[player] = body = new Body
                    {
                        Agent = agent.Pointer,
                        Joints = JointPlayer.Bind(agent.AnimatorBody) ?? throw new InvalidOperationException("its body is not humanoid"),
                    };
                else body.Track.Stop();
                body.Pace = Set.Pace(kind);
                var playback = new JointPlayback(start, false, Hand, BodyFadeIn, 0f, 1f);
                body.Track = body.Joints.Play(Clip(clip, body.Pace), ref playback);
                body.Start = start;
                body.Next = 0;
                body.Gun = item.gameObject;
                // The local player hears the first-person motion's own sounds.
                body.Sounds = local ? [] : InspectSounds.For(Set, clip, item, gear, kind, false);
            }
            catch (Exception ex)
            {
                Bodies.Remove(player);
                ForgeSkinPlugin.Fail("skin-inspect-failed", $"inspect {clip.Id} is not shown on {agent.name}: {ex.Message}");
            }
        }

        /// <summary>Whether a renderer hangs on one of a skin's charms under the gun.</summary>
        private static bool OnCharm(Transform renderer, Transform gun)
        {
            for (var t = renderer; t != null && t.Pointer != gun.Pointer; t = t.parent)
                if (CharmLook.Roots.Contains(t.Pointer)) return true;
            return false;
        }

        /// <summary>End the motion at once, even when its item is already gone.</summary>
        private static void Cut()
        {
            Stop(true);
            // Stop does nothing for a destroyed item; the motion is cleared all the same.
            if (_clip == null) return;
            Clear();
            _slot?.Clear();
        }

        /// <summary>Put the gun back on its live pose, unless the game has placed it since it was posed.</summary>
        private static void RestoreGun()
        {
            if (_lastLive is not var (at, turn) || _item == null || _item.WasCollected || _view == null ||
                _view.WasCollected) return;
            _viewTurn = Turn(_view);
            if (Same(ReadGun(), (_gunAt, _gunTurn)))
                _item.SetPositionAndRotation(_view.TransformPoint(U(at)), U(_viewTurn * turn));
        }

        /// <summary>Two view poses within 0.1 mm and a hair of a degree of each other.</summary>
        private static bool Same((Vector3, Quaternion) a, (Vector3, Quaternion) b) =>
            Vector3.DistanceSquared(a.Item1, b.Item1) < 1e-8f && MathF.Abs(Quaternion.Dot(a.Item2, b.Item2)) > 0.999999f;
    }
}
