using System.Numerics;
using System.Text.Json.Serialization;
using ForgeVisual;

namespace ForgeSkin.Format;

/// <summary>A skin that replaces the player's character.</summary>
public sealed class CharacterSkin
{
    public const string Target = "character";
    public const float MaxRadius = 0.5f;

    /// <summary>The model worn in first person, if any.</summary>
    public CharacterArms? Arms { get; set; }

    /// <summary>Indices of the model's materials to hide.</summary>
    public List<int>? Hide { get; set; }

    public string? Picture { get; set; }

    /// <summary>The model's files.</summary>
    public CharacterModelFiles Model { get; set; } = new();

    /// <summary>The model's bone for each rig joint name.</summary>
    public Dictionary<string, string> Bones { get; set; } = [];

    public CharacterSprings Springs { get; set; } = new();

    public List<CharacterMaterial> Materials { get; set; } = [];

    public float Height { get; set; } = 1f;
}

/// <summary>The files a model is made of, paths inside the skin.</summary>
public sealed class CharacterModelFiles
{
    /// <summary>The descriptor written for them.</summary>
    public string Descriptor { get; set; } = "";

    /// <summary>The mesh.</summary>
    public string Mesh { get; set; } = "";

    /// <summary>Its materials' textures.</summary>
    public List<string> Textures { get; set; } = [];
}

/// <summary>The model worn in first person.</summary>
public sealed class CharacterArms
{
    /// <summary>The files.</summary>
    public CharacterModelFiles? Model { get; set; }
}

/// <summary>Hair, tails and skirts that move with what the player does.</summary>
public sealed class CharacterSprings
{
    /// <summary>The chains of bones that sway.</summary>
    public List<SpringChain> Chains { get; set; } = [];

    /// <summary>The capsules the chains collide with.</summary>
    public List<SpringCapsule> Capsules { get; set; } = [];
}

/// <summary>One named chain of bones swaying.</summary>
public sealed class SpringChain
{
    /// <summary>What the chain is called.</summary>
    public string Id { get; set; } = "";

    /// <summary>What it is, which sets the stock numbers it starts from.</summary>
    public SpringKind Kind { get; set; }

    /// <summary>The bone the chain hangs from.</summary>
    public string Anchor { get; set; } = "";

    public bool LinkSide { get; set; }

    public bool Loop { get; set; }

    /// <summary>Bones from out by the anchor outward, one list per strand.</summary>
    public List<List<string>> Strands { get; set; } = [];

    public float? Weight { get; set; }
    public float? Damping { get; set; }
    public float? Stiffness { get; set; }
    public float? Gravity { get; set; }
    public float? Radius { get; set; }

    /// <summary>The limits laid on each point, by strand and bone.</summary>
    public List<List<SpringLimit>>? Limits { get; set; }

    /// <summary>The limit laid on one point, absent when there is none to lay.</summary>
    public ChainLimit? Limit(int strand, int bone)
    {
        // A missing strand, a missing bone or a null entry all mean no limit.
        if (Limits is not { } all || strand >= all.Count || bone >= all[strand].Count) return null;
        return all[strand][bone]?.Chain();
    }

    /// <summary>How it weighs and swings, the kind's own at each field left out.</summary>
    public ChainSpec Spec()
    {
        // Any kind not listed starts from the long hair numbers.
        var spec = Kind switch
        {
            SpringKind.ShortHair => ChainSpec.ShortHair(),
            SpringKind.Skirt => ChainSpec.Skirt(),
            SpringKind.Tail => ChainSpec.Tail(),
            _ => ChainSpec.LongHair(),
        };
        // Only the fields the skin sets replace the kind's numbers.
        if (Weight is { } weight) spec.Weight = weight;
        if (Damping is { } damping) spec.Damping = damping;
        if (Stiffness is { } stiffness) spec.Stiffness = stiffness;
        if (Gravity is { } gravity) spec.Gravity = gravity;
        if (Radius is { } radius) spec.Radius = radius;
        return spec;
    }
}

/// <summary>A bone's limit, as a skin writes it: a number of degrees, or an object naming where it may lie and how far.</summary>
[JsonConverter(typeof(SpringLimitJson))]
public sealed class SpringLimit
{
    public float Angle { get; set; }

    /// <summary>How far to either side of the axis; absent there is a full cone.</summary>
    public float? Yaw { get; set; }

    /// <summary>One direction only. <see cref="M:ForgeSkin.Format.SpringLimit.Chain"/> turns this and the rest into the engine's <see cref="T:ForgeVisual.ChainLimit"/>.</summary>
    public bool Hinge { get; set; }

    /// <summary>Where the limit is centred.</summary>
    public float[]? Centre { get; set; }

    /// <summary>Along which: a hinge's direction, or the axis a yaw is measured about.</summary>
    public float[]? Axis { get; set; }

    /// <summary>True where the limit is an angle and nothing more.</summary>
    public bool Plain => Centre is null && Axis is null && Yaw is null && !Hinge;

    /// <summary>The engine's own limit for it.</summary>
    public ChainLimit Chain()
    {
        // Centre and Axis must have three entries, as Fault checks, or this throws. An absent one
        // becomes the zero vector.
        double centreX = Centre?[0] ?? 0f, centreY = Centre?[1] ?? 0f, centreZ = Centre?[2] ?? 0f;
        double axisX = Axis?[0] ?? 0f, axisY = Axis?[1] ?? 0f, axisZ = Axis?[2] ?? 0f;
        // Not a hinge and with a yaw, the limit is spherical. Not a hinge and without one, it is a
        // cone and Axis is not passed on.
        if (!Hinge)
            return Yaw is { } yaw
                ? ChainLimit.Spherical(Angle, yaw, centreX, centreY, centreZ, axisX, axisY, axisZ)
                : ChainLimit.Cone(Angle, centreX, centreY, centreZ);
        return ChainLimit.Hinge(Angle, centreX, centreY, centreZ, axisX, axisY, axisZ);
    }

    /// <summary>What is wrong with it in plain words, or null where it holds together.</summary>
    public string? Fault()
    {
        // An absent vector passes. A present one needs three finite numbers with a squared length
        // above 1e-8, a length above 1e-4.
        static bool Vec(float[]? v) => v is null || (v.Length == 3 && v.All(float.IsFinite) && v[0] * v[0] + v[1] * v[1] + v[2] * v[2] > 1e-8f);
        // Written as !(Angle >= 0) so that NaN is refused along with negatives.
        if (!(Angle >= 0) || float.IsInfinity(Angle)) return "an angle in degrees from 0 up";
        // NaN fails both comparisons, so it is refused here too.
        if (Yaw is { } yaw && !(yaw >= 0 && yaw <= 90)) return "a yaw of 0 to 90 degrees";
        if (Hinge && Yaw is not null) return "a hinge or a yaw, not both";
        if (!Vec(Centre) || !Vec(Axis)) return "a centre and an axis of three finite numbers, not zero";
        if ((Hinge || Yaw is not null) && Axis is null) return "a hinge or a yaw needs its axis";
        // The cross product's length over the two lengths is the sine of the angle between them.
        // Below 1e-3 the vectors are parallel or opposed. Example: centre (0,1,0) and axis (0,2,0)
        // cross to zero, under 1e-3 × 1 × 2, so they are refused.
        if (Centre is { } c && Axis is { } a && Vector3.Cross(new(c[0], c[1], c[2]), new(a[0], a[1], a[2])).Length() <
            1e-3f * new Vector3(c[0], c[1], c[2]).Length() * new Vector3(a[0], a[1], a[2]).Length())
            return "an axis not along its centre";
        return null;
    }
}

/// <summary>A limit written as its angle alone when it is plain, an object when it carries anything more.</summary>
internal sealed class SpringLimitJson : JsonConverter<SpringLimit>
{
    public override SpringLimit? Read(ref System.Text.Json.Utf8JsonReader reader, Type type,
        System.Text.Json.JsonSerializerOptions options)
    {
        // A bare number is a plain limit, with only an angle.
        if (reader.TokenType == System.Text.Json.JsonTokenType.Number)
            return new SpringLimit { Angle = reader.GetSingle() };
        // ParseValue consumes the whole value, so the reader is left past it as the serializer
        // expects.
        using var document = System.Text.Json.JsonDocument.ParseValue(ref reader);
        var o = document.RootElement;
        if (o.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new System.Text.Json.JsonException("a spring limit is a number or an object");
        return new SpringLimit
        {
            Angle = o.TryGetProperty("angle", out var a) ? a.GetSingle() : 0f,
            Yaw = o.TryGetProperty("yaw", out var y) && y.ValueKind == System.Text.Json.JsonValueKind.Number ? y.GetSingle() : null,
            Hinge = o.TryGetProperty("hinge", out var h) && h.ValueKind == System.Text.Json.JsonValueKind.True,
            Centre = Num(o, "centre"),
            Axis = Num(o, "axis"),
        };
    }

    /// <summary>An array of numbers where the field is one, absent where it is not.</summary>
    internal static float[]? Num(System.Text.Json.JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.GetSingle()).ToArray() : null;

    public override void Write(System.Text.Json.Utf8JsonWriter writer, SpringLimit value,
        System.Text.Json.JsonSerializerOptions options)
    {
        // A plain limit goes out as a bare number, which Read turns back into the same limit.
        if (value.Plain)
        {
            writer.WriteNumberValue(value.Angle);
            return;
        }
        writer.WriteStartObject();
        writer.WriteNumber("angle", value.Angle);
        if (value.Yaw is { } yaw) writer.WriteNumber("yaw", yaw);
        if (value.Hinge) writer.WriteBoolean("hinge", true);
        foreach (var (name, v) in new (string, float[]?)[] { ("centre", value.Centre), ("axis", value.Axis) })
        {
            if (v is null) continue;
            writer.WriteStartArray(name);
            foreach (var x in v) writer.WriteNumberValue(x);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }
}

/// <summary>A capsule the spring chains collide with.</summary>
public sealed class SpringCapsule
{
    /// <summary>The rig joint the capsule is attached to.</summary>
    public string Joint { get; set; } = "";

    /// <summary>One end of the capsule.</summary>
    public float[] A { get; set; } = new float[3];

    /// <summary>The other end.</summary>
    public float[] B { get; set; } = new float[3];

    public float Radius { get; set; } = 0.08f;
}

/// <summary>A material and the shader it is drawn with.</summary>
public sealed class CharacterMaterial
{
    /// <summary>What a model that orders none is drawn with.</summary>
    public const string Lit = "lit";

    public const string Toon = "toon";

    /// <summary>The material's name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Which shader to draw this one with.</summary>
    public string Shader { get; set; } = Lit;

    /// <summary>Its properties, by name.</summary>
    public Dictionary<string, float[]>? Params { get; set; }
}

/// <summary>How a skin's model maps onto the rig.</summary>
public static class CharacterRig
{
    /// <summary>The joints a skin must map.</summary>
    public static readonly string[] Required = ["hip"];

    /// <summary>The model's bone for each of the rig's joints, by the rig's own index, null where the skin leaves one out.</summary>
    public static string?[] Joints(CharacterSkin character)
    {
        // Slot i is the rig's joint ClipRig.Names[i]. A blank bone name counts as left out.
        var map = new string?[ClipRig.Names.Length];
        for (var i = 0; i < ClipRig.Names.Length; i++)
            map[i] = character.Bones.TryGetValue(ClipRig.Names[i], out var bone) &&
                     !string.IsNullOrWhiteSpace(bone) ? bone : null;
        return map;
    }

    /// <summary>Where each joint is in the model's rest pose, by the rig's own index. Zero where the skin leaves one out.</summary>
    public static Vector3[] Rest(CharacterSkin character, ImportedModelDescriptor model)
    {
        var result = new Vector3[ClipRig.Names.Length];
        var skeleton = model.Bones;
        if (skeleton is null) return result;
        var joints = Joints(character);
        for (var i = 0; i < ClipRig.Names.Length; i++)
            if (joints[i] is { } bone && skeleton.FirstOrDefault(b => b.Name == bone) is { } found)
                result[i] = new(found.Rest[12], found.Rest[13], found.Rest[14]);
        return result;
    }

    /// <summary>How the model's joints link to the rig's.</summary>
    public static PoseLink[] Links(CharacterSkin character, ImportedModelDescriptor model) =>
        HumanRig.Links(Joints(character), Rest(character, model));

    /// <summary>How the arms are worn.</summary>
    public static WearBone[] Arms(CharacterSkin character, ImportedModelDescriptor model)
    {
        return HumanRig.ArmWear(Joints(character), Rest(character, model));
    }

    /// <summary>What the skin's bones cannot carry as is, in plain words; empty where nothing is wrong.</summary>
    public static string? Check(CharacterSkin character, ImportedModelDescriptor model)
    {
        // Each problem starts with a space and the whole is trimmed, so an empty string means
        // every check passed.
        var problems = "";
        var skeleton = model.Bones;
        if (skeleton is null) return "the model has no skeleton (descriptor format 2).";
        var bones = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < skeleton.Count; i++) bones[skeleton[i].Name] = i;
        var joints = Joints(character);
        var mapped = new bool[ClipRig.Names.Length];
        // Slot 0 is the hip, the one joint every skin must map.
        if (joints[0] is null)
            problems += " hip: no bone. The model follows the body by its hips, so one bone must stand for them.";
        for (var i = 0; i < ClipRig.Names.Length; i++)
        {
            if (joints[i] is not { } bone) continue;
            if (!bones.ContainsKey(bone))
                problems += $" {ClipRig.Names[i]}: the skeleton has no bone {bone}.";
            else mapped[i] = true;
        }
        // The anchor must exist as well as every strand bone.
        foreach (var chain in character.Springs.Chains)
            foreach (var name in chain.Strands.SelectMany(s => s).Append(chain.Anchor))
                if (!bones.ContainsKey(name))
                    problems += $" spring {chain.Id}: the skeleton has no bone {name}.";
        foreach (var capsule in character.Springs.Capsules)
        {
            var j = Array.IndexOf(ClipRig.Names, capsule.Joint);
            // mapped is true only where the named bone exists, so a capsule on a joint mapped to a
            // missing bone is refused too.
            if (j < 0 || !mapped[j]) problems += $" capsule on {capsule.Joint}: that joint is not mapped.";
        }
        // No materials at all leaves the model's own. Any at all must match the model's count.
        if (character.Materials.Count > 0 && character.Materials.Count != model.Materials.Count)
            problems += $" {character.Materials.Count} materials for the model's {model.Materials.Count}.";
        foreach (var index in character.Hide ?? [])
            if (index < 0 || index >= model.Materials.Count) problems += $" hide: the model has no material {index}.";
        // a NaN height sizes nothing and normalises nothing at its gate, whose `height <= 0` is false of it
        if (!float.IsFinite(character.Height) || character.Height <= 0) problems += $" height {character.Height} is not a positive number.";
        return problems.Trim();
    }

    /// <summary>What is wrong with a set of model files, or null where they are the ones the descriptor names.</summary>
    public static string? Matches(ImportedModelDescriptor model, byte[] mesh, IReadOnlyList<byte[]> textures)
    {
        // Sha256 gives lowercase hex and the comparison is exact, so the descriptor must hold
        // lowercase hashes.
        if (Sha256(mesh) != model.MeshSha256) return "the mesh is not the one the descriptor names";
        if (textures.Count != model.Textures.Count)
            return $"{textures.Count} textures for the descriptor's {model.Textures.Count}";
        ImportedModelFailure problem = default;
        // Textures are compared by position, so they must come in the descriptor's order.
        for (var i = 0; i < textures.Count; i++)
            if (Sha256(textures[i]) != model.Textures[i].Sha256)
                return $"texture {i} is not the one the descriptor names";
        return model.CheckFiles(mesh, textures, ref problem) ? null : problem.ToString();
    }

    private static string Sha256(byte[] bytes) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>How tall a model stands, head to feet in its own units; 0 where the skeleton says nothing of the head.</summary>
    public static float Stature(CharacterSkin character, ImportedModelDescriptor model)
    {
        var skeleton = model.Bones;
        float? Y(string joint)
        {
            return character.Bones.TryGetValue(joint, out var bone) &&
                   skeleton?.FirstOrDefault(f => f.Name == bone) is { } found
                ? found.Rest[13] : null;
        }
        // Rest[13] is taken as height. Example: a head at 1.6 and feet at 0.05 and 0.07 give 1.54.
        // With no foot mapped, the height is measured from 0.
        if (skeleton is null || Y("head") is not { } head) return 0;
        var feet = new[] { Y("leftFoot"), Y("rightFoot") }.OfType<float>().ToArray();
        return head - (feet.Length > 0 ? feet.Average() : 0);
    }
}
