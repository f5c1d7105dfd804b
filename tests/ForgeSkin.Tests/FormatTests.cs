/*
 * Tests the .forgeskin pack format. Each test zips a manifest, a tiny PNG-signed picture and a
 * one-triangle mesh into a temporary pack, opens it with SkinPack, and checks the parsed document,
 * the fault code of each kind of bad pack, the mesh reader, the JSON round trip with player colour
 * painting, Look encoding and fitting, code effect validation, and how DDS textures are checked
 * against their channel. Every pack a test writes is recorded and deleted when xUnit disposes that
 * test's instance.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using ForgeSkin.Format;
using Xunit;

namespace ForgeSkin.Tests;

public class FormatTests : IDisposable
{
    /// <summary>
    /// Holds the temporary packs this test created. Dispose deletes them after each test.
    /// </summary>
    private readonly List<string> _packs = [];

    public void Dispose() => _packs.ForEach(File.Delete);

    /// <summary>
    /// The standard eight-byte PNG signature followed by three arbitrary bytes.
    /// </summary>
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3];

    /// <summary>
    /// The materials key "finsh" is not one the format reads, so Open lists it in UnknownFields.
    /// The gearId 12 makes the target key "gear:12".
    /// </summary>
    private const string Manifest = """
        {"schema": 1, "id": "red", "name": "Red", "author": "me",
         "target": {"weapon": "rifle", "gearId": 12},
         "materials": [{"material": "body", "textures": {"albedo": "tex/a.png"}, "finsh": "matte",
                        "params": {"tint": [1, 0.5, 0.5, 1]}}],
         "parts": [{"part": "mag", "mesh": "mesh/m.forgeskinmesh", "visible": false}]}
        """;

    /// <summary>A .forgeskinmesh of one triangle with normals, as its header documents.</summary>
    private static byte[] Mesh(uint index = 2, int cut = 0)
    {
        var b = new List<byte>();
        void U(uint v) => b.AddRange(BitConverter.GetBytes(v));
        void F(float v) => b.AddRange(BitConverter.GetBytes(v));
        b.AddRange("FSKM"u8.ToArray());
        // After the FSKM magic come four uint32 header values: 1, 3, 3 and 1. Then come the
        // positions (0,0,0), (1,0,0) and (0,1,0), three +z normals, and the indices 0, 1 and the
        // index argument. Read therefore gives nine positions, nine normals and no Uv0.
        U(1); U(3); U(3); U(1);
        foreach (var v in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }) F(v);
        for (var i = 0; i < 3; i++) { F(0); F(0); F(1); }
        U(0); U(1); U(index);
        // cut drops that many trailing bytes, so a cut of 1 leaves the last index incomplete.
        return b.Take(b.Count - cut).ToArray();
    }

    private string Pack(string? manifest, Dictionary<string, byte[]>? extra = null)
    {
        var path = Path.Combine(Path.GetTempPath(), $"fs-{Guid.NewGuid():N}{SkinPack.Extension}");
        // The path is recorded before the zip is created, so Dispose removes it even if writing
        // the zip fails.
        _packs.Add(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The picture and the mesh are always present. The manifest is added only when one is
        // given, which is how the no-manifest case arises, and extra entries replace any file with
        // the same name.
        var files = new Dictionary<string, byte[]> { ["tex/a.png"] = Png, ["mesh/m.forgeskinmesh"] = Mesh() };
        if (manifest is not null) files[SkinPack.ManifestName] = Encoding.UTF8.GetBytes(manifest);
        foreach (var (name, bytes) in extra ?? []) files[name] = bytes;
        foreach (var (name, bytes) in files)
        {
            using var s = zip.CreateEntry(name).Open();
            s.Write(bytes);
        }
        return path;
    }

    [Fact]
    public void OpenGivesTheDocumentTheBytesAndTheKeysNobodyReads()
    {
        using var pack = SkinPack.Open(Pack(Manifest));
        var doc = pack.Manifest;
        Assert.Equal(("red", "gear:12"), (doc.Id, doc.Target.Key()));
        Assert.Equal("tex/a.png", doc.Materials[0].Textures[TextureChannel.Albedo]);
        Assert.Equal(0.5f, doc.Materials[0].Params.Tint![1]);
        Assert.False(doc.Parts[0].Visible);
        Assert.Empty(doc.Attachments);
        Assert.Equal(Png, pack.ReadBytes("tex/a.png"));
        // Only the misspelled key is reported, and by its path with the array index in brackets.
        Assert.Equal(["materials[0].finsh"], pack.UnknownFields);
        var mesh = ForgeSkinMesh.Read(pack.ReadBytes("mesh/m.forgeskinmesh"));
        Assert.Equal((9, 9, (uint)2), (mesh.Positions.Length, mesh.Normals!.Length, mesh.Indices[2]));
        Assert.Null(mesh.Uv0);
        Assert.Equal("missing-file", Assert.Throws<SkinFormatException>(() => pack.ReadBytes("none")).Code);
    }

    [Theory]
    [InlineData("-", null, "no-manifest")]
    [InlineData("", "{\"schema\": 1,", "bad-json")]
    [InlineData("", "null", "bad-json")]
    [InlineData("materials.0.textures", "{\"gloss\": \"tex/a.png\"}", "bad-json")]
    [InlineData("sounds", "[{\"id\": \"s\", \"trigger\": \"sneeze\"}]", "bad-json")]
    [InlineData("schema", "2", "schema")]
    [InlineData("target.gearId", "null", "no-gear")]
    [InlineData("materials.0.textures.albedo", "\"../a.png\"", "bad-path")]
    [InlineData("materials.0.textures.albedo", "\"tex/none.png\"", "missing-file")]
    [InlineData("materials.0.textures.albedo", "\"mesh/m.forgeskinmesh\"", "bad-image")]
    [InlineData("parts.0.mesh", "\"tex/a.png\"", "bad-mesh")]
    [InlineData("parts.0.position", "[1, 2]", "bad-vector")]
    [InlineData("sounds", "[{\"id\": \"s\", \"file\": \"a.ogg\"}]", "bad-trigger")]
    [InlineData("sounds", "[{\"id\": \"s\", \"trigger\": \"fire\"}]", "missing-file")]
    [InlineData("attachments", "[{\"id\": \"c\", \"part\": \"p\", \"mesh\": \"mesh/m.forgeskinmesh\", \"position\": [0, 0, 0], \"rotation\": [0, 0, 0], \"scale\": [1, 1, 1], \"charm\": {\"length\": \"NaN\"}}]", "bad-vector")]
    public void FaultyPacksAreRefusedWithTheirCode(string at, string? value, string code)
    {
        // "-" means no manifest at all, "" means the value is the whole manifest text, and any
        // other value is a dotted path that Set patches in the shared Manifest.
        var manifest = at switch
        {
            "-" => null,
            "" => value,
            _ => Set(at, value!),
        };
        // A pack that unexpectedly opens is disposed at once, and then the missing throw fails the
        // test.
        var fault = Assert.Throws<SkinFormatException>(() => SkinPack.Open(Pack(manifest)).Dispose());
        Assert.Equal(code, fault.Code);
    }

    private static string Set(string at, string value)
    {
        // Parses the constant manifest again every time, so one case's patch never leaks into
        // another.
        var root = JsonNode.Parse(Manifest)!;
        var keys = at.Split('.');
        // Walks every key but the last. Numeric keys index arrays and the others name properties.
        var node = keys[..^1].Aggregate(root, (n, k) => int.TryParse(k, out var i) ? n[i]! : n[k]!);
        // JsonNode.Parse("null") gives null, so a value of "null" writes a JSON null at that key.
        node[keys[^1]] = JsonNode.Parse(value);
        return root.ToJsonString();
    }

    [Theory]
    [InlineData(7u, 0)]
    [InlineData(2u, 1)]
    public void BrokenMeshesAreRefused(uint index, int cut) =>
        Assert.Equal("bad-mesh", Assert.Throws<SkinFormatException>(() => ForgeSkinMesh.Read(Mesh(index, cut))).Code);

    /// <summary>
    /// A document that uses wear stages, layers, an attachment with a screen, an effect and a
    /// charm, and one player colour driving a tint, a screen's text and an effect's colour.
    /// </summary>
    private static SkinDocument Rich() => SkinJson.Read("""
        {"schema": 1, "id": "blue", "target": {"weapon": "rifle", "gearId": 3},
         "materials": [{"material": "body", "textures": {"emissive": "e.png"},
                        "params": {"tint": [1, 1, 1, 0.5], "reticles": {"reticleB": {"scale": 2}}},
                        "wear": [{"kills": 10, "textures": {"normal": "n.png"}}],
                        "layers": [{"id": "l", "play": "loopFor", "playSeconds": 2}]}],
         "attachments": [{"id": "tag", "part": "front", "screen": {"source": "ammoClip", "style": "bar"},
                          "effects": [{"action": "flash", "trigger": "fire", "color": [1, 1, 1]}],
                          "charm": {"style": "beads"}}],
         "playerColors": [{"id": "main", "default": [0.2, 0.2, 0.2], "slots": [
            {"kind": "tint", "target": "body"}, {"kind": "screenText", "target": "tag"},
            {"kind": "effectColor", "target": "tag", "effect": 0}]}]}
        """);

    [Fact]
    public void WriteThenReadIsADeepCopyThatPaintLeavesTheOriginalOf()
    {
        var doc = Rich();
        var text = SkinJson.Write(doc);
        var copy = SkinJson.Read(text);
        // Writing the copy gives identical text, so nothing read from Rich is lost or reordered.
        // The next two lines check that enum and key values are written in their manifest
        // spelling.
        Assert.Equal(text, SkinJson.Write(copy));
        Assert.Contains("\"loopFor\"", text);
        Assert.Contains("\"reticleB\"", text);
        Assert.Equal((PlayMode.LoopFor, CharmStyle.Beads, ScreenSource.AmmoClip),
            (copy.Materials[0].Layers[0].Play, copy.Attachments[0].Charm!.Style, copy.Attachments[0].Screen!.Source));
        // Visible is not written in the attachment, so it reads as true.
        Assert.True(copy.Attachments[0].Visible);
        // Painting [0, 1, 0] keeps each target's own extra channel: the tint keeps its alpha of
        // 0.5, the screen text gets an alpha of 1, and the effect colour stays three numbers. The
        // original document's values are unchanged, so Read built separate arrays.
        copy.PlayerColors![0].Paint(copy, [0, 1, 0]);
        Assert.Equal([0f, 1f, 0f, 0.5f], copy.Materials[0].Params.Tint);
        Assert.Equal([0f, 1f, 0f, 1f], copy.Attachments[0].Screen!.TextColor);
        Assert.Equal([0f, 1f, 0f], copy.Attachments[0].Effects[0].Color);
        Assert.Equal([1f, 1f, 1f, 0.5f], doc.Materials[0].Params.Tint);
        Assert.Equal([1f, 1f, 1f], doc.Attachments[0].Effects[0].Color);

        // Spring limits keep their own short form: a bare angle, or an object.
        var character = SkinJson.Read("""
            {"schema": 1, "id": "c", "target": {"weapon": "character"}, "character": {"springs": {"chains": [
              {"id": "h", "anchor": "Head", "strands": [["a", "b"]], "limits": [[10, {"angle": 20, "hinge": true, "axis": [1, 0, 0]}]]}]}}}
            """);
        var limits = character.Character!.Springs.Chains[0].Limits![0];
        // The bare 10 reads as a plain limit, and the object reads with hinge set.
        Assert.True(limits[0].Plain && limits[1].Hinge);
        Assert.Contains("[10,{\"angle\":20,\"hinge\":true,\"axis\":[1,0,0]}]", SkinJson.Write(character));
    }

    [Fact]
    public void LooksRoundTripAndFitTheDocument()
    {
        var doc = Rich();
        // Pack "blue", hash 77 and wear 2 go into the gear entry, and Tweaks adds the "main"
        // colour pick [1, 0, 0] to its tweak list.
        var gear = new LookGear { GearId = 3, Skin = Look.SkinNumber(doc.Id), Hash = 77, Pack = "blue", Wear = 2 };
        Look.Tweaks(doc, new Dictionary<string, float[]> { ["main"] = [1, 0, 0] }, gear.Tweaks);
        var look = new Look();
        look.Gear.Add(gear);
        // The look has gear only, so the decoded copy has no character entry.
        var back = Look.Decode(look.Encode())!;
        Assert.Null(back.Character);
        var got = Assert.Single(back.Gear);
        Assert.Equal((3u, gear.Skin, 77ul, "blue", (byte)2), (got.GearId, got.Skin, got.Hash, got.Pack, got.Wear));
        Assert.Equal(gear.Tweaks, got.Tweaks);

        // Fit checks the gear against the document and the hash it is given. The matching hash
        // gives the stored picks, no document gives Missing, and hash 78 gives Mismatch.
        Assert.Equal(LookFit.Fits, Look.Fit(got, doc, 77, out var picks, out _));
        Assert.Equal([1f, 0f, 0f], picks["main"]);
        Assert.Equal(LookFit.Missing, Look.Fit(got, null, 77, out _, out _));
        Assert.Equal(LookFit.Mismatch, Look.Fit(got, doc, 78, out _, out _));
        // Rich defines only one player colour, so a tweak for player colour 5 is refused, and that
        // reason is returned.
        got.Tweaks.Add(LookTweak.Of(0, LookChange.PlayerColor, 5, 0));
        Assert.Equal(LookFit.BadValue, Look.Fit(got, doc, 77, out _, out var why));
        Assert.Equal("player colour 5", why);
        var cut = look.Encode();
        // One byte short makes the encoded look unreadable, and Decode returns null instead of
        // throwing.
        Assert.Null(Look.Decode(cut[..^1]));
    }

    [Fact]
    public void CodeEffectsRefuseAnUnknownProgram()
    {
        var doc = Rich();
        // "flowLines" is a program Validate accepts, and "nope" is then refused with
        // bad-fx-program.
        doc.CodeEffects = [new CodeEffect { Id = "fx", Program = "flowLines", Material = "body", Trigger = Trigger.Steady }];
        CodeEffects.Validate(doc);
        doc.CodeEffects[0].Program = "nope";
        Assert.Equal("bad-fx-program", Assert.Throws<SkinFormatException>(() => CodeEffects.Validate(doc)).Code);
    }

    /// <summary>A DX10 DDS header of a 4x4 BC1 picture with its three mips.</summary>
    private static byte[] DdsFile(uint format)
    {
        // The array is the header plus 24 bytes of data: three mips of 8 bytes each, since every
        // level of a 4x4 BC1 picture fits in one 8-byte block.
        var b = new byte[Dds.DataOffset + 8 * 3];
        "DDS "u8.CopyTo(b);
        void U(int at, uint v) => BitConverter.GetBytes(v).CopyTo(b, at);
        // Writes the standard DDS header fields: size 124 at 4, height at 12, width at 16, mip
        // count at 28, and the DX10 four-character code at 84. The format number goes at 128, the
        // first field of the DX10 extension header.
        U(4, 124); U(12, 4); U(16, 4); U(28, 3); U(84, 0x30315844); U(128, format);
        return b;
    }

    [Fact]
    public void PackedTexturesMatchTheirChannelsColourSpace()
    {
        var dds = TextureChannels.ReadDds(TextureChannel.Albedo, DdsFile(72), "a.dds");
        // Format 72 reads as a 4x4 albedo texture with no alpha in sRGB. Format 71 reads as linear
        // for a normal map.
        Assert.Equal((4, 4, false, true), (dds.Width, dds.Height, dds.Alpha, dds.Srgb));
        Assert.False(TextureChannels.ReadDds(TextureChannel.Normal, DdsFile(71), "n.dds").Srgb);
        // A normal map given format 72, which reads as sRGB, is refused, and so is an albedo
        // texture in format 98.
        Assert.Equal("bad-image", Assert.Throws<SkinFormatException>(() => TextureChannels.ReadDds(TextureChannel.Normal, DdsFile(72), "n.dds")).Code);
        Assert.Equal("bad-image", Assert.Throws<SkinFormatException>(() => TextureChannels.ReadDds(TextureChannel.Albedo, DdsFile(98), "a.dds")).Code);
    }
}
