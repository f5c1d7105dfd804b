/*
 * Tests character skins against a tiny nine-bone model built in memory: Mesh writes the model's
 * bytes, Descriptor names them by SHA-256 hash, and Character or Lay maps the rig's joints onto
 * the bones. The game-level facts start the shared GameSession, write active.json in the skins
 * folder to pick a pack, and poll RunUntil until the player's body changes. The rest call
 * CharacterRig, SpringLimit and SpringChain directly. Every test in the xUnit "game" collection
 * runs one after another, which matters because they share the session, the skins folder,
 * active.json and the loaded shaders.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ForgeSkin.Format;
using ForgeVisual;
using GameHost;
using UnityEngine;
using Xunit;

namespace ForgeSkin.Tests;

/// <summary>Character skins: a pack's model worn on the player's body, and the rig and spring rules it rests on.</summary>
[Collection("game")]
public class CharacterTests
{
    /// <summary>A small skeleton: each bone's name, parent and rest place in the model.</summary>
    private static readonly (string Name, int Parent, float X, float Y, float Z)[] Skeleton =
    [
        ("Hips", -1, 0, 1, 0), ("Spine", 0, 0, 1.2f, 0), ("Head", 1, 0, 1.7f, 0),
        ("L_Arm", 1, -0.2f, 1.5f, 0), ("R_Arm", 1, 0.2f, 1.5f, 0),
        ("L_Foot", 0, -0.1f, 0.1f, 0), ("R_Foot", 0, 0.1f, 0.06f, 0),
        ("Hair1", 2, 0, 1.7f, -0.1f), ("Hair2", 7, 0, 1.5f, -0.1f),
    ];

    /// <summary>
    /// Maps the rig's joint names to the Skeleton's bones. The feet rest at heights 0.1 and 0.06,
    /// so Stature changes depending on which feet are mapped, and "hip" is the joint Check insists
    /// on.
    /// </summary>
    private static readonly Dictionary<string, string> Joints = new()
    {
        ["hip"] = "Hips", ["spine"] = "Spine", ["head"] = "Head", ["leftUpperArm"] = "L_Arm",
        ["rightUpperArm"] = "R_Arm", ["leftFoot"] = "L_Foot", ["rightFoot"] = "R_Foot",
    };

    /// <summary>
    /// The only texture. Its hash goes into the descriptor, so Matches accepts this exact byte
    /// array and no other.
    /// </summary>
    private static readonly byte[] Picture = TestPacks.Png();

    /// <summary>The model mesh as ImportedModelDescriptor.cs lays it out: a vertex per bone weighted to it, a
    /// body surface and a hair surface.</summary>
    private static byte[] Mesh()
    {
        // The body indices make two triangles over Hips, Spine, Head and the arms. The hair
        // indices make one triangle over Head, Hair1 and Hair2. No triangle uses the foot
        // vertices.
        int[] body = [0, 1, 2, 3, 4, 1], hair = [2, 7, 8];
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("FMDL"u8);
        // After the magic come six int32 header values: 1, the bone count, 2, the vertex count
        // (one vertex per bone, so again Skeleton.Length), and the index counts of the two
        // surfaces, 6 and 3.
        foreach (var n in new[] { 1, Skeleton.Length, 2, Skeleton.Length, body.Length, hair.Length }) w.Write(n);
        // Each vertex sits at its bone's rest place, which is the same translation the
        // descriptor's rest matrix carries.
        foreach (var b in Skeleton) { w.Write(b.X); w.Write(b.Y); w.Write(b.Z); }
        // Every vertex gets the normal (0, 0, 1) and, on the next line, the UV (0.5, 0.5).
        foreach (var _ in Skeleton) { w.Write(0f); w.Write(0f); w.Write(1f); }
        foreach (var _ in Skeleton) { w.Write(0.5f); w.Write(0.5f); }
        for (var i = 0; i < Skeleton.Length; i++)
        {
            // Each vertex stores four ushort bone slots and four float weights. Vertex i is
            // weighted fully to bone i, and the three spare slots point at bone 0 with weight 0.
            foreach (var bone in new[] { i, 0, 0, 0 }) w.Write((ushort)bone);
            foreach (var weight in new[] { 1f, 0, 0, 0 }) w.Write(weight);
        }
        // The indices are written as int32, the body's first and then the hair's, in the same
        // order the header gave their counts.
        foreach (var i in body.Concat(hair)) w.Write(i);
        w.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Gives the lowercase hex SHA-256 that the descriptor records and Matches compares against.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>The descriptor of the mesh and the picture: a textured body material and a plain hair one.</summary>
    private static string Descriptor(byte[] mesh) => JsonSerializer.Serialize(new
    {
        format = 3, meshSha256 = Hash(mesh), textures = new[] { new { sha256 = Hash(Picture) } },
        materials = new object[] { new { name = "body", texture = 0 }, new { name = "hair" } },
        submeshes = new[] { new { material = 0 }, new { material = 1 } },
        bones = Skeleton.Select(b => new { name = b.Name, parent = b.Parent, rest = new[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, b.X, b.Y, b.Z, 1 } }),
    });

    /// <summary>
    /// Builds the descriptor from a freshly built mesh and discards whatever Parse gives through
    /// its out argument.
    /// </summary>
    private static ImportedModelDescriptor Model() => ImportedModelDescriptor.Parse(Descriptor(Mesh()), out _);

    /// <summary>
    /// A new instance on every call, so a test that removes bones or materials cannot affect
    /// another test. The chain "tail" hangs Hair1 then Hair2 from Head, the capsule sits on the
    /// mapped joint "spine", and the two materials match the model's two surfaces by name.
    /// </summary>
    private static CharacterSkin Character() => new()
    {
        Bones = new(Joints),
        Springs = new()
        {
            Chains = [new SpringChain { Id = "tail", Anchor = "Head", Strands = [["Hair1", "Hair2"]] }],
            Capsules = [new SpringCapsule { Joint = "spine" }],
        },
        Materials = [new CharacterMaterial { Name = "body" }, new CharacterMaterial { Name = "hair", Shader = "toon" }],
    };

    /// <summary>A character pack in the session's skins folder, its bones mapped as given.</summary>
    private static string Lay(string id, Dictionary<string, string> bones)
    {
        // Target weapon "character" makes this a character pack. Its springs and hair shader
        // mirror Character(), and the bones come from the caller so a test can map a joint to a
        // bone the model lacks.
        var manifest = JsonSerializer.Serialize(new
        {
            schema = 1, id, name = "Char", author = "me", target = new { weapon = "character" },
            character = new
            {
                model = new { descriptor = "model/d.json", mesh = "model/m.fmdl", textures = new[] { "tex/a.png" } },
                bones,
                springs = new { chains = new[] { new { id = "tail", kind = "longHair", anchor = "Head", strands = new[] { new[] { "Hair1", "Hair2" } } } } },
                materials = new[] { new { name = "body", shader = "lit" }, new { name = "hair", shader = "toon" } },
            },
        });
        // The mesh is built once so that the packed bytes and the hash in the packed descriptor
        // agree.
        var mesh = Mesh();
        // The file is named id.forgeskin, and that name is what appears at the head of the
        // rejection line the bad-bones test waits for.
        var path = Path.Combine(GameSession.Skins, id + ".forgeskin");
        TestPacks.Pack(path, manifest, new() { ["model/d.json"] = System.Text.Encoding.UTF8.GetBytes(Descriptor(mesh)), ["model/m.fmdl"] = mesh });
        return path;
    }

    /// <summary>The session with the framework's shaders loaded, as the host loads them, and the player in a level.</summary>
    private static Animator Body()
    {
        GameSession.Start();
        // The level is entered only when the player has no agent, so later tests reuse the body
        // that is already in the level.
        if (Game.Agent(GameSession.Me) == null) Game.EnterLevel();
        return Game.Agent(GameSession.Me).AnimatorBody;
    }

    [Fact]
    public void ACharacterPackIsWornOnTheBodyWithThePersonHiddenAndTakenOffWhenItGoes()
    {
        var body = Body();
        var own = body.transform.Find("body_mesh").GetComponent<SkinnedMeshRenderer>();
        // A fresh eight-character suffix on every run keeps pack files and the "ForgeSkin
        // character" object names from clashing with earlier runs.
        var id = "char" + Guid.NewGuid().ToString("N")[..8];
        var pack = Lay(id, Joints);
        var active = Path.Combine(GameSession.Skins, "active.json");
        // The worn model is found by name directly under the animator's transform, and it is null
        // whenever the skin is not applied.
        Transform Worn() => body.transform.Find("ForgeSkin character " + id);
        try
        {
            File.WriteAllText(active, "{\"targets\": {\"character\": \"" + id + "\"}}");
            // RunUntil polls the game until the model appears. On a timeout the author log becomes
            // the assertion's message.
            Assert.True(GameSession.RunUntil(() => Worn() != null), GameSession.AuthorLog());
            // The model's surfaces carry its materials, the hair on the toon shader; the game's own body is hidden.
            var model = Worn().GetChild(0).GetComponent<SkinnedMeshRenderer>();
            Assert.Equal(["body", "hair"], model.sharedMaterials.Select(m => m.name));
            Assert.Equal(Toon.ToonShader, model.sharedMaterials[1].shader.name);
            Assert.False(own.enabled);
        }
        finally
        {
            // Deleting active.json inside finally deselects the skin even if an assertion failed,
            // so the next test starts with the game's own body.
            File.Delete(active);
        }
        // Once the selection is gone, the model must be removed and the game's body mesh enabled
        // again before the pack file is deleted.
        Assert.True(GameSession.RunUntil(() => Worn() == null && own.enabled), GameSession.AuthorLog());
        File.Delete(pack);
    }

    [Fact]
    public void ACharacterWhoseBoneTheModelLacksIsRefusedWithItsCodeAndThePersonShows()
    {
        var body = Body();
        var id = "bad" + Guid.NewGuid().ToString("N")[..8];
        // Maps head to Skull, which is not in Skeleton. The game must log bad-character-bones with
        // the same message Check gives for the "unknown bone" case.
        var pack = Lay(id, new(Joints) { ["head"] = "Skull" });
        var active = Path.Combine(GameSession.Skins, "active.json");
        try
        {
            File.WriteAllText(active, "{\"targets\": {\"character\": \"" + id + "\"}}");
            // Reads GameSession.Logged under a lock on that list, and matches by prefix so only
            // the start of the rejection line has to agree.
            bool Refused() { lock (GameSession.Logged) return GameSession.Logged.Any(l => l.StartsWith($"skin-pack-rejected: {id}.forgeskin: bad-character-bones: head: the skeleton has no bone Skull.")); }
            Assert.True(GameSession.RunUntil(Refused), string.Join("\n", GameSession.Logged));
            Assert.Null(body.transform.Find("ForgeSkin character " + id));
        }
        finally
        {
            File.Delete(active);
            File.Delete(pack);
        }
    }

    [Fact]
    public void ACharacterWhoseShaderIsMissingLoadsWithoutItsModelAndThePersonShows()
    {
        var body = Body();
        var own = body.transform.Find("body_mesh").GetComponent<SkinnedMeshRenderer>();
        var id = "noshader" + Guid.NewGuid().ToString("N")[..8];
        var pack = Lay(id, Joints);
        var active = Path.Combine(GameSession.Skins, "active.json");
        // Destroys the model shader before the pack is selected. The skin can still reach Ready,
        // but no model is built and the player's own body stays visible.
        UnityEngine.Object.DestroyImmediate(Shader.Find(ImportedModels.ModelShader));
        try
        {
            File.WriteAllText(active, "{\"targets\": {\"character\": \"" + id + "\"}}");
            // Polls for the Ready state rather than for a transform, because in this case no
            // transform ever appears.
            Assert.True(GameSession.RunUntil(() => ForgeSkin.Plugin.Skins.ById.GetValueOrDefault(id)?.State == ForgeSkin.Plugin.SkinState.Ready), GameSession.AuthorLog());
            Assert.Null(body.transform.Find("ForgeSkin character " + id));
            Assert.True(own.enabled);
        }
        finally
        {
            // Reloads the framework's shaders, so the tests that run after this one find the model
            // shader again.
            VisualHost.LoadShaders();
            File.Delete(active);
            File.Delete(pack);
        }
    }

    /// <summary>
    /// Pairs each fault the theory injects with the exact message Check must return. The empty
    /// string for "none" is how an acceptable character is reported.
    /// </summary>
    public static TheoryData<string, string> RigFaults => new()
    {
        { "none", "" },
        { "no hip", "hip: no bone. The model follows the body by its hips, so one bone must stand for them." },
        { "unknown bone", "head: the skeleton has no bone Skull." },
        { "unknown spring bone", "spring tail: the skeleton has no bone Hair9." },
        { "capsule off the map", "capsule on chest: that joint is not mapped." },
        { "materials", "1 materials for the model's 2." },
        { "hide", "hide: the model has no material 2." },
        { "height", "height NaN is not a positive number." },
        { "no skeleton", "the model has no skeleton (descriptor format 2)." },
    };

    [Theory, MemberData(nameof(RigFaults))]
    public void CheckNamesWhatTheModelCannotCarry(string fault, string expected)
    {
        var c = Character();
        var model = Model();
        switch (fault)
        {
            case "no hip": c.Bones.Remove("hip"); break;
            case "unknown bone": c.Bones["head"] = "Skull"; break;
            case "unknown spring bone": c.Springs.Chains[0].Strands[0].Add("Hair9"); break;
            case "capsule off the map": c.Springs.Capsules[0].Joint = "chest"; break;
            case "materials": c.Materials.RemoveAt(1); break;
            // Hides materials 0 and 2, but the model has only materials 0 and 1, so index 2 is the
            // one Check names.
            case "hide": c.Hide = [0, 2]; break;
            case "height": c.Height = float.NaN; break;
            // A format 2 descriptor with no bones. It keeps the model's materials so that the
            // material count still agrees and only the missing skeleton is reported.
            case "no skeleton": model = new ImportedModelDescriptor { Format = 2, Materials = model.Materials }; break;
        }
        Assert.Equal(expected, CharacterRig.Check(c, model));
    }

    [Fact]
    public void MatchesTakesOnlyTheFilesTheDescriptorNames()
    {
        var model = Model();
        var mesh = Mesh();
        Assert.Null(CharacterRig.Matches(model, mesh, [Picture]));
        var other = mesh.ToArray();
        // Flipping the lowest bit of the last byte changes the mesh's hash.
        other[^1] ^= 1;
        Assert.Equal("the mesh is not the one the descriptor names", CharacterRig.Matches(model, other, [Picture]));
        // An empty texture list and a picture with an extra byte fail before the mesh is read,
        // each with its own message.
        Assert.Equal("0 textures for the descriptor's 1", CharacterRig.Matches(model, mesh, []));
        Assert.Equal("texture 0 is not the one the descriptor names", CharacterRig.Matches(model, mesh, [[.. Picture, 0]]));
        // Files whose hashes match but that do not read as the model fail as the model's build would.
        var cut = mesh[..^4];
        // Dropping the last four bytes removes the final hair index. Because the descriptor is
        // rebuilt from the cut bytes, the hashes match and only reading the mesh fails, with the
        // model build's imported-model-mesh code.
        var named = ImportedModelDescriptor.Parse(Descriptor(cut), out _);
        Assert.StartsWith("imported-model-mesh: ", CharacterRig.Matches(named, cut, [Picture]));
    }

    [Fact]
    public void StatureIsTheHeadAboveTheFeetOrAboveTheFloorWithoutThem()
    {
        var c = Character();
        var model = Model();
        // Head 1.7 over feet at 0.1 and 0.06.
        Assert.Equal(1.62f, CharacterRig.Stature(c, model), 4);
        // With both feet mapped, the 1.62 above is 1.7 less the feet's mean height of 0.08. Once
        // the left foot is unmapped only R_Foot's 0.06 counts, which gives 1.64.
        c.Bones.Remove("leftFoot");
        Assert.Equal(1.64f, CharacterRig.Stature(c, model), 4);
        // With no feet mapped, height is measured from the floor at 0, so the stature is the
        // head's 1.7. With no head mapped it is 0.
        c.Bones.Remove("rightFoot");
        Assert.Equal(1.7f, CharacterRig.Stature(c, model), 4);
        c.Bones.Remove("head");
        Assert.Equal(0f, CharacterRig.Stature(c, model));
    }

    /// <summary>
    /// A bare number is a valid limit. The other cases show the rules Fault enforces: the angle is
    /// at least 0, the yaw is 0 to 90, a limit is a hinge or a yaw but not both, both need an axis,
    /// centre and axis are three finite numbers and not zero, and the axis may not be parallel to
    /// the centre (here (0, -2, 0) against (0, 1, 0)).
    /// </summary>
    [Theory]
    [InlineData("30", null)]
    [InlineData("{\"angle\": -1}", "an angle in degrees from 0 up")]
    [InlineData("{\"angle\": 20, \"yaw\": 91, \"axis\": [0, 1, 0]}", "a yaw of 0 to 90 degrees")]
    [InlineData("{\"angle\": 20, \"yaw\": 10, \"hinge\": true, \"axis\": [0, 1, 0]}", "a hinge or a yaw, not both")]
    [InlineData("{\"angle\": 20, \"axis\": [0, 0, 0]}", "a centre and an axis of three finite numbers, not zero")]
    [InlineData("{\"angle\": 20, \"centre\": [0, 1]}", "a centre and an axis of three finite numbers, not zero")]
    [InlineData("{\"angle\": 20, \"hinge\": true}", "a hinge or a yaw needs its axis")]
    [InlineData("{\"angle\": 20, \"centre\": [0, 1, 0], \"axis\": [0, -2, 0]}", "an axis not along its centre")]
    public void ASpringLimitSaysWhatIsWrongWithIt(string json, string fault) =>
        Assert.Equal(fault, JsonSerializer.Deserialize<SpringLimit>(json).Fault());

    [Fact]
    public void ASpringLimitIsAConeASphereOrAHingeAndWritesBackAsItWasRead()
    {
        // The three written forms each pick a kind: a bare angle gives a cone, an object with a
        // yaw gives a spherical limit, and an object with hinge true gives a hinge. Each one must
        // serialise back to the identical compact text.
        var cases = new (string Json, ChainLimitKind Kind)[]
        {
            ("25", ChainLimitKind.Cone),
            ("{\"angle\":30,\"yaw\":45,\"axis\":[0,1,0]}", ChainLimitKind.Spherical),
            ("{\"angle\":40,\"hinge\":true,\"centre\":[0,-1,0],\"axis\":[1,0,0]}", ChainLimitKind.Hinge),
        };
        foreach (var (json, kind) in cases)
        {
            var limit = JsonSerializer.Deserialize<SpringLimit>(json);
            Assert.Equal(kind, limit.Chain().Kind);
            Assert.Equal(json, JsonSerializer.Serialize(limit));
        }
        Assert.Equal(45, JsonSerializer.Deserialize<SpringLimit>(cases[1].Json).Chain().Yaw);
        // A JSON string is not a written form of a limit, so deserialising it throws.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<SpringLimit>("\"stiff\""));
    }

    [Fact]
    public void AChainTakesItsKindsNumbersWhereItSetsNoneAndALimitOnlyWhereOneIsWritten()
    {
        // The Tail kind supplies every number the chain leaves unset, and Stiffness 0.9 overrides
        // only itself. Only the second bone of the first strand has a limit written.
        var chain = new SpringChain
        {
            Kind = SpringKind.Tail, Stiffness = 0.9f, Strands = [["a", "b", "c"]],
            Limits = [[null, new SpringLimit { Angle = 10 }]],
        };
        var spec = chain.Spec();
        var tail = ChainSpec.Tail();
        Assert.Equal((tail.Weight, tail.Damping, tail.Gravity, tail.Radius), (spec.Weight, spec.Damping, spec.Gravity, spec.Radius));
        // Compared as a double to five places, because the float 0.9 is not exactly 0.9 once
        // widened.
        Assert.Equal(0.9, spec.Stiffness, 5);
        Assert.Null(chain.Limit(0, 0));
        Assert.Equal(10, chain.Limit(0, 1).Angle);
        // A bone or strand past the lists has no limit.
        Assert.Null(chain.Limit(0, 2));
        Assert.Null(chain.Limit(1, 0));
        Assert.Null(new SpringChain().Limit(0, 0));
    }
}
