using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ForgeVisual;

namespace ForgeSkin.Format;

// One code effect: one procedural program from ForgeVisual's catalogue, its parameter block
// and colours, a rider transform, and one target (a material's albedo or emissive, or an attachment).

// Resolve's destinations: the program, its catalogue-order parameter block, colours and rider transform. The caller owns and reuses the buffers.
public sealed class CodeEffectValues
{
    /// <summary>
    /// Slots are indexed by each parameter's catalogue Index; slots the program lacks are zero
    /// after Resolve.
    /// </summary>
    public readonly float[] Params = new float[ProceduralProgram.MaxParams];
    public readonly float[][] Colors = [new float[4], new float[4], new float[4], new float[4]];
    /// <summary>
    /// The order is Scale, Rotation, Spin, Intensity, the same order in which Resolve and Validate
    /// build their rider arrays.
    /// </summary>
    public readonly float[] Transform = new float[ProceduralCatalog.TransformNames.Length];
    public ProceduralProgram Program;
}

public sealed class CodeEffect
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Visible { get; set; } = true;
    public string Program { get; set; } = "flowLines";
    public Dictionary<string, float> Params { get; set; } = new();
    public Dictionary<string, float[]> Colors { get; set; } = new();
    public float Scale { get; set; } = 1;
    public float Intensity { get; set; } = 1;
    public float Rotation { get; set; }
    public float Spin { get; set; }
    public CodeEffectBlend Blend { get; set; }
    // Where the tile is drawn. Exactly one of Material (an override already in the skin's
    // Materials list) and Attachment (an id in the Attachments list, which must have a model).
    public string Material { get; set; }
    public TextureChannel Channel { get; set; }
    public string Attachment { get; set; }
    public Trigger Trigger { get; set; }
    /// <summary>
    /// The defaults 1 and 0.2 pass Validate's ranges.
    /// </summary>
    public float Seconds { get; set; } = 1;
    public float LowAmmoFraction { get; set; } = 0.2f;
    // Which parameters, colours and transform channels the player may change.
    public PlayerTweaks PlayerTweaks { get; set; }
}

public sealed class PlayerTweaks
{
    public List<string> Transform { get; set; } = new();
    // Names of parameters and colours the player may change. A name the
    // program does not have is a skin bug (CodeEffects.Validate throws).
    public List<string> Params { get; set; } = new();
    public List<string> Colors { get; set; } = new();
}

public static class CodeEffects
{
    // The catalogue, read once from ForgeVisual's embedded resource unless set.
    private const string CatalogResource = "ForgeVisual.Data.fx-programs.json";
    private static ProceduralCatalog _catalog;

    public static ProceduralCatalog Catalog
    {
        get
        {
            // The parsed catalogue is kept; setting null makes the next read load the resource
            // again.
            if (_catalog != null) return _catalog;
            using var stream = typeof(ProceduralCatalog).Assembly.GetManifestResourceStream(CatalogResource) ?? throw new InvalidDataException("built without ForgeCore's Visual/Data/fx-programs.json");
            using var reader = new StreamReader(stream);
            return _catalog = ProceduralCatalog.Parse(reader.ReadToEnd());
        }
        set => _catalog = value;
    }

    public static string TweakKey(string effect, TweakKind kind, string name) =>
        $"fx:{effect}/{kind.ToString().ToLowerInvariant()}/{name}";

    // Player changes are looked up under TweakKey(effect id, kind, name). A change counts only where the skin's PlayerTweaks name it and its shape fits; otherwise the skin's own value is used, else the catalogue default. Every value is clamped to the program's range (or the transform's).
    public static void Resolve(CodeEffect e, IReadOnlyDictionary<string, float[]> tweaks, CodeEffectValues into)
    {
        var program = Catalog.Find(e.Program) ?? throw new SkinFormatException("bad-fx-program", $"code effect {e.Id}: no program {e.Program}");
        into.Program = program;
        // The buffers are reused, so slots this program lacks are zeroed rather than keeping the
        // previous effect's values.
        Array.Clear(into.Params);
        foreach (var p in program.Params)
        {
            var accepted = Accepted(TweakKind.Param, p.Name, e.PlayerTweaks?.Params, 1);
            // Precedence is the player change, then the skin value, then the catalogue default,
            // and the result is clamped.
            float value = accepted != null ? accepted[0] : (e.Params.TryGetValue(p.Name, out float document) ? document : p.Default);
            into.Params[p.Index] = p.Clamp(value);
        }

        foreach (var colour in into.Colors) Array.Clear(colour);
        foreach (var c in program.Colours)
        {
            var accepted = Accepted(TweakKind.Color, c.Name, e.PlayerTweaks?.Colors, 4);
            // The default is copied so the catalogue's array is not shared.
            var value = accepted ?? (e.Colors.TryGetValue(c.Name, out var document) ? document : c.Default.ToArray());
            // Each component is clamped to 0 to 1, and a non-finite one falls back to the
            // default's. For example, {1.4, NaN, 0.5, 1} gives {1, default green, 0.5, 1}.
            for (int i = 0; i < 4; i++) into.Colors[c.Index][i] = float.IsFinite(value[i]) ? Math.Clamp(value[i], 0f, 1f) : c.Default[i];
        }

        // The rider transform: the skin's value or the player's change, clamped to the transform's ranges.
        var rider = new[] { e.Scale, e.Rotation, e.Spin, e.Intensity };
        foreach (var p in Catalog.Transform)
            into.Transform[p.Index] = p.Clamp(Accepted(TweakKind.Transform, p.Name, e.PlayerTweaks?.Transform, 1)?[0] ?? rider[p.Index]);

        // A change needs a tweak dictionary, the name listed in PlayerTweaks, a stored change and
        // the exact length (1 or 4). A change of the wrong length is ignored, not trimmed.
        float[] Accepted(TweakKind kind, string name, List<string> allowed, int length) =>
            tweaks != null && allowed?.Contains(name) == true
            && tweaks.TryGetValue(TweakKey(e.Id, kind, name), out float[] change)
            && change.Length == length ? change : null;
    }

    // Check the whole document once: ids, target, program, parameter and colour values, transform, blend, trigger, and the names the player may change.
    public static void Validate(SkinDocument doc)
    {
        if (doc.CodeEffects is not { } all) return;
        var ids = new HashSet<string>();
        foreach (var e in all)
        {
            // Fail throws, so the first problem ends the whole check. Ids compare
            // case-sensitively.
            if (string.IsNullOrWhiteSpace(e.Id) || !ids.Add(e.Id)) Fail(e, "bad-fx-target", "empty or repeated id");
            // Setting both or neither fails.
            if ((e.Material == null) == (e.Attachment == null))
                Fail(e, "bad-fx-target", "needs exactly one of a material and an attachment");
            if (e.Material != null && !doc.Materials.Exists(m => m.Material == e.Material))
                Fail(e, "bad-fx-target", $"material {e.Material} has no override in this skin");
            if (e.Material != null && e.Channel is not (TextureChannel.Albedo or TextureChannel.Emissive))
                Fail(e, "bad-fx-target", $"channel {e.Channel}; albedo or emissive");
            if (e.Attachment != null && doc.Attachments.Find(a => a.Id == e.Attachment) is not { Mesh: not null })
                Fail(e, "bad-fx-target", $"attachment {e.Attachment} is not in this skin or has no model");

            // A missing program throws in Fail, so program is non-null below.
            var program = Catalog.Find(e.Program);
            if (program == null)
                Fail(e, "bad-fx-program", $"no program {e.Program}; the catalogue has {string.Join(", ", Catalog.Programs.Select(p => p.Name))}");
            // Every named parameter and colour must be one the program has, with a value inside its range.
            foreach (var (name, value) in e.Params)
            {
                var param = program.Param(name);
                if (param == null) Fail(e, "bad-fx-value", $"{e.Program} has no parameter {name}");
                // The negated test also rejects NaN.
                if (!(value >= param.Min && value <= param.Max))
                    Fail(e, "bad-fx-value", $"{name} {value} is outside {param.Min} to {param.Max}");
            }

            foreach (var (name, value) in e.Colors)
            {
                if (!program.Colours.Any(c => c.Name == name)) Fail(e, "bad-fx-value", $"{e.Program} has no colour {name}");
                // A colour needs exactly four values; NaN is rejected.
                if (value is not { Length: 4 } || !value.All(x => x is >= 0 and <= 1)) Fail(e, "bad-fx-value", $"colour {name}: four numbers 0 to 1 (sRGB red, green, blue, alpha)");
            }

            var rider = new[] { e.Scale, e.Rotation, e.Spin, e.Intensity };
            foreach (var p in Catalog.Transform)
                if (!(rider[p.Index] >= p.Min && rider[p.Index] <= p.Max)) Fail(e, "bad-fx-value", $"{p.Name} {rider[p.Index]} is outside {p.Min} to {p.Max}");

            // This rejects a numeric blend value that names no member.
            if (!Enum.IsDefined(e.Blend)) Fail(e, "bad-fx-value", $"blend {e.Blend}");
            // && binds before ||, so seconds are checked only for non-Steady triggers, while
            // lowAmmoFraction is checked for every trigger.
            if (e.Trigger != Trigger.Steady && !(e.Seconds is > 0 and <= 60) || !(e.LowAmmoFraction is >= 0 and <= 1))
                Fail(e, "bad-trigger", "an event trigger needs seconds above 0 up to 60, and lowAmmoFraction 0 to 1");
            // Without PlayerTweaks, Resolve accepts no player change.
            if (e.PlayerTweaks is { } allowed)
            {
                foreach (var name in allowed.Params)
                    if (program.Param(name) == null) Fail(e, "bad-fx-tweak", $"player change of parameter {name}, which {e.Program} does not have");
                foreach (var name in allowed.Colors)
                    if (!program.Colours.Any(c => c.Name == name)) Fail(e, "bad-fx-tweak", $"player change of colour {name}, which {e.Program} does not have");
                foreach (var name in allowed.Transform)
                    if (Array.IndexOf(ProceduralCatalog.TransformNames, name) < 0)
                        Fail(e, "bad-fx-tweak", $"player change of {name}; the transform has {string.Join(", ", ProceduralCatalog.TransformNames)}");
            }
        }
    }

    /// <summary>
    /// Fail always throws; its void return is never reached.
    /// </summary>
    private static void Fail(CodeEffect e, string code, string why) =>
        throw new SkinFormatException(code, "code effect " + e.Id + ": " + why);
}
