/*
 * Drives triggered visual effects on skinned gear through Start(time), which begins or restarts an
 * effect, and Update(time), called afterwards with the current time. Layer copies atlas frames
 * into a rectangle of a shared LayerTarget render texture, Flash ramps emissive colour up and back
 * down, and Show enables renderers for a while. CharmLook passes its root's world matrix to a
 * CharmRope on each update and writes back the pendant pose and the rope mesh.
 */
using System;
using UnityEngine;
using ForgeCore;
using ForgeSkin.Format;

namespace ForgeSkin.Plugin {
    // A material's render texture that layers copy frames into; Dirty marks a change.
    internal sealed class LayerTarget {
        public readonly Material Material;
        public readonly int Property;
        public readonly RenderTexture Texture;
        /// <summary>
        /// Raised after each copy into Texture.
        /// </summary>
        public bool Dirty;

        public LayerTarget(Material material, int property, RenderTexture texture) {
            Material = material;
            Property = property;
            Texture = texture;
        }
    }

    // Plays frames from an atlas into a region of a target. When a Once or LoopFor play ends,
    // the region's base picture is copied back.
    internal sealed class Layer : ITriggered {
        private readonly Texture2D _atlas;
        private readonly LayerTarget _target;
        /// <summary>
        /// The region's original pixels, restored when a finished play ends; null means nothing is
        /// restored.
        /// </summary>
        private readonly RenderTexture _base;
        /// <summary>
        /// When set, frames are resampled into it first, so frame size and region size may differ.
        /// </summary>
        private readonly RenderTexture _scaled;
        private readonly int _count, _columns, _width, _height;
        private readonly int _regionWidth, _regionHeight, _atlasHeight, _x, _y;
        private readonly float _fps, _seconds;
        private readonly Format.PlayMode _play;
        private float _start;
        private bool _playing;
        /// <summary>
        /// -1 means no frame has been copied yet, so the next Update always copies.
        /// </summary>
        private int _frame = -1;

        public Layer(Texture2D atlas, LayerTarget target, RenderTexture regionBase, RenderTexture scaled,
                     DynamicLayer layer, int x, int y) {
            LayerAtlas layout = layer.Atlas;
            _atlas = atlas;
            _target = target;
            _base = regionBase;
            _scaled = scaled;
            _count = layout.FrameCount;
            _columns = layout.Columns;
            _width = layout.FrameWidth;
            _height = layout.FrameHeight;
            _regionWidth = layout.TargetRect[2];
            _regionHeight = layout.TargetRect[3];
            _atlasHeight = atlas.height;
            _x = x;
            _y = y;
            _fps = layer.Fps;
            _seconds = layer.PlaySeconds;
            _play = layer.Play;
            // Without a base picture to restore, the layer plays from construction; with one it
            // waits for Start.
            _playing = regionBase == null;
        }

        /// <summary>
        /// Resetting _frame makes the first frame copy again even if it was the last one shown.
        /// </summary>
        public void Start(float time) {
            _start = time;
            _playing = true;
            _frame = -1;
        }

        public void Update(float time) {
            if (!_playing) return;
            float elapsed = time - _start;
            // Truncates elapsed frames; with fps zero or less, frame 0 is held. At 12 fps, 0.5 s
            // gives frame 6.
            int frame = _fps > 0f ? (int)(elapsed * _fps) : 0;
            // Once ends when the index passes the last frame and LoopFor ends after PlaySeconds;
            // other modes keep looping. With 8 frames at 10 fps, Once ends at 0.8 s.
            bool finished = _play == Format.PlayMode.Once ? frame >= _count
                : _play == Format.PlayMode.LoopFor && elapsed >= _seconds;
            if (finished) {
                _playing = false;
                // Without a base, the last copied frame stays in the target.
                if (_base == null) return;
                Graphics.CopyTexture(_base, 0, 0, 0, 0, _regionWidth, _regionHeight,
                    _target.Texture, 0, 0, _x, _y);
                _target.Dirty = true;
                return;
            }
            frame %= _count;
            // An unchanged frame is not copied again, so Dirty is only raised on real changes.
            if (frame == _frame) return;
            _frame = frame;
            int column = frame % _columns;
            int row = frame / _columns;
            // Atlas rows count from the top and texture y counts from the bottom: a 512-high atlas
            // with 128-high frames puts row 1 at y 256.
            int top = _atlasHeight - (row + 1) * _height;
            if (_scaled == null) {
                Graphics.CopyTexture(_atlas, 0, 0, column * _width, top, _width, _height,
                    _target.Texture, 0, 0, _x, _y);
            } else {
                float aw = _atlas.width;
                float ah = _atlas.height;
                // Scale and offset map the blit's 0..1 range from the frame's first texel centre
                // to its last, so sampling stays inside its own cell.
                Graphics.Blit(_atlas, _scaled, new Vector2((_width - 1) / aw, (_height - 1) / ah),
                    new Vector2((column * _width + 0.5f) / aw, (top + 0.5f) / ah));
                Graphics.CopyTexture(_scaled, 0, 0, 0, 0, _regionWidth, _regionHeight,
                    _target.Texture, 0, 0, _x, _y);
            }
            _target.Dirty = true;
        }
    }

    // Emissive flare that rises and falls over the effect's seconds; the emissive keyword goes
    // back off where it was off.
    internal sealed class Flash : ITriggered {
        private readonly Material[] _materials;
        private readonly Color[] _rest;
        private readonly bool[] _emissive;
        private readonly Color[] _peak;
        private readonly float _seconds;
        private float _start = -1f;

        public Flash(Material[] materials, AttachmentEffect e) {
            _materials = materials;
            _rest = new Color[materials.Length];
            _emissive = new bool[materials.Length];
            _peak = new Color[materials.Length];
            for (int i = 0; i < materials.Length; i++) {
                _rest[i] = materials[i].GetColor(SkinnedGear.EmissiveColor);
                _emissive[i] = materials[i].IsKeywordEnabled("ENABLE_EMISSIVE");
                _peak[i] = ForgeVisual.Glow.Value(materials[i], "_EmissiveColor",
                    new Color(e.Color[0], e.Color[1], e.Color[2]), e.Intensity * 0.01f);
            }
            // The floor keeps phase finite when Seconds is zero or negative.
            _seconds = Math.Max(e.Seconds, 0.01f);
        }

        public void Start(float time) {
            // A retrigger mid-flash only restarts the timing; the keyword is switched on only from
            // rest.
            if (_start < 0f)
                for (int i = 0; i < _materials.Length; i++)
                    if (!_emissive[i]) SkinnedGear.SetEmissive(_materials[i], true);
            _start = time;
        }

        public void Update(float time) {
            if (_start < 0f) return;
            float phase = (time - _start) / _seconds;
            // Triangle curve: lift is 0 at phase 0, 1 at 0.5 and back to 0 at 1; phase 0.25 gives
            // 0.5.
            float lift = phase >= 1f ? 0f : 1f - Math.Abs(2f * phase - 1f);
            for (int i = 0; i < _materials.Length; i++) {
                ForgeVisual.Glow.SetColour(_materials[i], Color.Lerp(_rest[i], _peak[i], lift));
                // At the end the rest colour is back, and the keyword is turned off only where it
                // started off.
                if (phase >= 1f && !_emissive[i])
                    SkinnedGear.SetEmissive(_materials[i], false);
            }
            if (phase >= 1f) _start = -1f;
        }
    }

    /// <summary>
    /// Keeps renderers hidden except for Seconds after each Start; a new Start extends the time
    /// from its own moment.
    /// </summary>
    internal sealed class Show : ITriggered {
        private readonly Renderer[] _renderers;
        private readonly float _seconds;
        private float _until = -1f;

        public Show(Renderer[] renderers, AttachmentEffect e) {
            _renderers = renderers;
            _seconds = e.Seconds;
            Set(false);
        }

        public void Start(float time) {
            _until = time + _seconds;
            Set(true);
        }

        public void Update(float time) {
            if (_until < 0f || time < _until) return;
            _until = -1f;
            Set(false);
        }

        private void Set(bool on) {
            for (int i = 0; i < _renderers.Length; i++) _renderers[i].enabled = on;
        }
    }

    /// <summary>
    /// Ties a CharmRope to a pendant transform and to a mesh whose vertices and normals the rope
    /// rewrites on each update.
    /// </summary>
    internal sealed class CharmLook {
        public static readonly System.Collections.Generic.HashSet<IntPtr> Roots = new System.Collections.Generic.HashSet<IntPtr>();

        private readonly CharmRope _rope;
        private readonly Transform _root, _pendant;
        private readonly Mesh _mesh;
        private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> _vertices, _normals;
        private readonly float[] _v, _n;
        private readonly double[] _matrix = new double[16], _pose = new double[7], _body = new double[3];

        public CharmLook(CharmRope rope, Transform root, double[] anchor, Transform pendant, Mesh mesh) {
            _rope = rope;
            _root = root;
            _pendant = pendant;
            // Roots collects the pointer of each charm root constructed.
            Roots.Add(root.Pointer);
            _mesh = mesh;
            int count = rope.VertexCount;
            _v = new float[count * 3];
            _n = new float[count * 3];
            _vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(count);
            _normals = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(count);
            // The first 16 anchor values seed the matrix that the rope rests on before any update.
            Array.Copy(anchor, _matrix, 16);
            rope.Rest(_matrix);
            Write();
            // Triangles are set after Write has filled the vertices, so their indices refer to
            // existing vertices.
            mesh.triangles = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(rope.Triangles());
        }

        /// <summary>
        /// Writes m in column-major order: o[0..3] is the first column and o[12..14] is the
        /// translation.
        /// </summary>
        public static void Read(Matrix4x4 m, double[] o) {
            o[0] = m.m00; o[1] = m.m10; o[2] = m.m20; o[3] = m.m30;
            o[4] = m.m01; o[5] = m.m11; o[6] = m.m21; o[7] = m.m31;
            o[8] = m.m02; o[9] = m.m12; o[10] = m.m22; o[11] = m.m32;
            o[12] = m.m03; o[13] = m.m13; o[14] = m.m23; o[15] = m.m33;
        }

        public void Update(float time, Vector3 body) {
            Read(_root.localToWorldMatrix, _matrix);
            _body[0] = body.x; _body[1] = body.y; _body[2] = body.z;
            _rope.Update(time, _matrix, _body);
            Write();
        }

        private void Write() {
            _rope.Pendant(_pose);
            // _pose holds the position first, then the rotation as x, y, z, w.
            _pendant.SetPositionAndRotation(new Vector3((float)_pose[0], (float)_pose[1], (float)_pose[2]),
                new Quaternion((float)_pose[3], (float)_pose[4], (float)_pose[5], (float)_pose[6]));
            _rope.Mesh(_matrix, _v, _n);
            // The same native arrays are refilled and reassigned on every Write.
            Il2CppArrays.Overwrite(_vertices, _v);
            Il2CppArrays.Overwrite(_normals, _n);
            _mesh.vertices = _vertices;
            _mesh.normals = _normals;
        }
    }
}
