// Host-only side of the ForgeVisual stand-in (the framework mod's visuals): loading the
// framework's shaders (its asset bundle), another package mounting a gun's model, and what the
// visual state holds, as text. Only
// examples/Host calls it; it sits in namespace GameHost so the plug-in cannot reach it unnoticed.
using ForgeVisual;
using Gear;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameHost;

public static class VisualHost
{
    /// <summary>Loads the framework's shaders (toon, procedural effects, imported models) and the
    /// game's sight lens shader, as their bundles would.</summary>
    public static void LoadShaders()
    {
        var lit = new[]
        {
            ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
            ("_BumpMap", ShaderPropertyType.Texture), ("_EmissiveMap", ShaderPropertyType.Texture),
            ("_EmissiveColor", ShaderPropertyType.Color),
        };
        Engine.LoadShader(Toon.ToonShader, lit.Concat(new[]
        {
            ("_ShadeColor", ShaderPropertyType.Color), ("_ShadeShift", ShaderPropertyType.Float),
            ("_ShadeToony", ShaderPropertyType.Float), ("_RimColor", ShaderPropertyType.Color),
            ("_RimPower", ShaderPropertyType.Float), ("_OutlineWidth", ShaderPropertyType.Float),
            ("_OutlineColor", ShaderPropertyType.Color), (Toon.LightingProperty, ShaderPropertyType.Float),
        }).ToArray());
        var fx = new[]
            {
                "_FxProgram", "_FxTime", "_FxScale", "_FxRotation", "_FxSpin", "_FxIntensity",
            }.Select(n => (n, ShaderPropertyType.Float))
            .Concat(Enumerable.Range(0, ProceduralProgram.MaxParams).Select(i => ("_FxParam" + i, ShaderPropertyType.Float)))
            .Concat(Enumerable.Range(0, ProceduralProgram.MaxColours).Select(i => ("_FxColour" + i, ShaderPropertyType.Color)))
            .ToArray();
        Engine.LoadShader(Procedural.AdditiveShader, fx);
        Engine.LoadShader(Procedural.EraseShader, fx);
        Engine.LoadShader(ImportedModels.ModelShader, lit);
        Engine.LoadShader(SightLenses.LensShader, new[] { "A", "B", "C" }.SelectMany(l => new[]
        {
            ("_ReticuleTex" + l, ShaderPropertyType.Texture), ("_ReticuleColor" + l, ShaderPropertyType.Color),
            ("_ReticuleScale" + l, ShaderPropertyType.Float), ("_ReticuleOffset" + l, ShaderPropertyType.Float),
        }).ToArray());
    }

    /// <summary>Another package (<paramref name="by"/>) mounts its model on a gun (Mounting is raised first).</summary>
    public static void Mount(GearPartHolder holder, ItemEquippable item, string by) => GunMount.Mount(holder, item);

    /// <summary>The settings an item wears while held (aim zoom), or null.</summary>
    public static string HeldSettingsOf(ItemEquippable item) =>
        HeldSettings.Of(item) is { } w ? $"{w.Key}: item zoom {w.ItemZoom}, world zoom {w.WorldZoom}" : null;
}
