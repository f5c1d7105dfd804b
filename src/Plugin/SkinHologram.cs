/*
 * Builds hologram materials for skinned gear and a flicker effect for their renderers. The
 * hologram shader is looked up once, either from a loaded material that uses it or by name, and a
 * kept copy serves as the source. Surface clones that source for each gear; when it is absent or
 * disabled, Surface clones the gear's own material with a black base and the picture as emission.
 * Paint then sets colour and gain in the way each shader path takes them, and Flicker hides
 * renderers in short random dropouts.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeVisual;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeSkin.Plugin {
    internal static class Holograms {
        private const string ShaderName = "Cell/Player/Display_Hologram";
        private const string Name = "ForgeSkin hologram";
        internal const float PerGlow = 0.2f;
        internal const float Glow = 0.3f;

        /// <summary>
        /// Each of these that the shader has gets the colour.
        /// </summary>
        private static readonly string[] ColourProperties = { "_Color", "_TintColor", "_MainColor", "_HoloColor" };

        private static Material _source;
        /// <summary>
        /// Set even when the lookup fails, so the shader is searched for and reported missing only
        /// once.
        /// </summary>
        private static bool _looked;

        /// <summary>
        /// False sends every Surface call down the fallback path.
        /// </summary>
        internal static bool UseShader = true;

        // A kept copy of a loaded material on the hologram shader, or of a fresh material on it
        // when none is loaded; looked up once, null when the shader is missing.
        private static Material Source() {
            if (_looked) return _source;
            _looked = true;
            Material model = null;
            foreach (UnityEngine.Object found in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Material>())) {
                Material material = found.TryCast<Material>();
                // The first loaded material on the shader becomes the model, so its property
                // values come along with the copy.
                if (material is not null && material.shader != null && material.shader.name == ShaderName) {
                    model = material;
                    break;
                }
            }
            Shader shader = model?.shader ?? Shaders.Find(ShaderName);
            if (shader == null) {
                ForgeSkinPlugin.Warn($"hologram: no shader {ShaderName}; holograms use the gear shader's unlit glow");
                return null;
            }
            _source = Assets.Keep(new Material(model != null ? model : new Material(shader)) { name = Name });
            List<string> properties = new List<string>();
            // Logs every shader property, with the model's value when there is a model.
            for (int i = 0; i < shader.GetPropertyCount(); i++) {
                string name = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);
                string value = model == null ? "" : type switch {
                    ShaderPropertyType.Color or ShaderPropertyType.Vector => " = " + model.GetVector(name),
                    ShaderPropertyType.Texture => " = " + (model.GetTexture(name)?.name ?? "none"),
                    _ => " = " + model.GetFloat(name)
                };
                properties.Add($"{name} ({type}){value}");
            }
            ForgeSkinPlugin.Info($"hologram: {ShaderName} from {(model == null ? "Shader.Find" : model.name)}, queue "
                + $"{_source.renderQueue}, keywords [{string.Join(" ", _source.shaderKeywords)}], "
                + $"properties: {string.Join("; ", properties)}");
            return _source;
        }

        // A hologram surface: the hologram shader where it was found, otherwise the gear template
        // with a black base and the picture as its emission.
        public static Material Surface(SkinnedGear gear, Material template, Texture picture,
                                       Color colour, float gain) {
            Material source = UseShader ? Source() : null;
            Material painted;
            if (source != null) {
                painted = gear.Own(new Material(source) { name = Name });
                // The picture goes in the emissive map where the shader has one, and otherwise in
                // the main texture.
                if (picture != null)
                    painted.SetTexture(painted.HasProperty(SkinnedGear.EmissiveMap)
                        ? SkinnedGear.EmissiveMap : SkinnedGear.MainTex, picture);
                // The copy's first-person setting follows the template's.
                LitMaterial.SetFirstPerson(painted, LitMaterial.IsFirstPerson(template));
            } else {
                painted = gear.Own(new Material(template) { name = Name });
                // No normal map, plus black metallic and base maps, leave only the emission
                // visible.
                painted.SetTexture(SkinnedGear.BumpMap, null);
                painted.SetTexture(SkinnedGear.MetallicGlossMap, SolidTextures.Black);
                painted.SetTexture(SkinnedGear.MainTex, SolidTextures.Black);
                // A missing picture falls back to plain white.
                painted.SetTexture(SkinnedGear.EmissiveMap, picture ?? SolidTextures.White);
            }
            Paint(painted, colour, gain);
            return painted;
        }

        // Every hologram surface carries this name.
        public static bool Is(Material m) => m.name == Name;

        // Colour and gain on either path: the gear shader's emission, or the hologram shader's
        // colour properties and glow.
        public static void Paint(Material m, Color colour, float gain) {
            // Fallback materials keep the gear shader, so the shader name decides the path.
            if (m.shader.name != ShaderName) {
                SkinnedGear.SetEmission(m, colour, gain);
                return;
            }
            foreach (string property in ColourProperties)
                if (m.HasProperty(property)) m.SetColor(property, colour);
            ForgeVisual.Glow.SetColour(m, ForgeVisual.Glow.Value(m, "_EmissiveColor", colour, gain));
        }
    }

    // Occasional short dropouts of the renderers on a random cadence.
    internal sealed class Flicker : ITriggered {
        private readonly Renderer[] _renderers;
        private readonly float _amount;
        /// <summary>
        /// _next starts at 0, so the first dropout begins on the first Update; an _until at or
        /// above 0 means a dropout is in progress.
        /// </summary>
        private float _next, _until = -1f;

        public Flicker(Renderer[] renderers, float amount) { _renderers = renderers; _amount = amount; }

        public void Start(float time) { }

        public void Update(float time) {
            if (_until >= 0f) {
                if (time < _until) return;
                _until = -1f;
                Set(false);
                // Gap to the next dropout: 0.06 s 30% of the time, otherwise 0.3 to 1.7 s times
                // 2.2 − 2·amount; amount 0.5 gives 0.36 to 2.04 s, and amount 1 gives 0.06 to 0.34
                // s.
                _next = time + (UnityEngine.Random.value < 0.3f ? 0.06f
                    : UnityEngine.Random.Range(0.3f, 1.7f) * (2.2f - 2f * _amount));
                return;
            }
            if (time < _next) return;
            // Each dropout lasts 0.02 to 0.08 s.
            _until = time + UnityEngine.Random.Range(0.02f, 0.08f);
            Set(true);
        }

        /// <summary>
        /// When off is true, drawing stops; null renderers are skipped.
        /// </summary>
        private void Set(bool off) {
            foreach (Renderer r in _renderers)
                if (r != null) SurfaceLook.SetDrawn(r, !off);
        }
    }
}
