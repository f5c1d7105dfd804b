/*
 * Checks, inside a running game session, that a carbine pack laid into the skins folder is worn by
 * the gun in the player's hands and reacts to firing, kills and ammo. Each pack test calls Lay to
 * write a .forgeskin zip under a random id with the given manifest body, then Dress to name that
 * id in active.json, put a fresh carbine in the player's hands and step the game until the author
 * log reports the skin went on. Dispose deletes active.json again, because the "game" collection
 * shares one session between tests. The remaining tests call Wear, SkinnedGear and the settings
 * directly, and three helpers build a minimal mesh, DDS and Ogg file in memory.
 */
using System.IO.Compression;
using System.Text;
using ForgeSkin.Format;
using ForgeSkin.Plugin;
using GameHost;
using Player;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ForgeSkin.Tests;

/// <summary>A gun in the player's hands wearing its pack and reacting to play. The packs dress the carbine
/// (gear 101) through active.json, which each test removes again.</summary>
[Collection("game")]
public class GearTests : IDisposable
{
    /// <summary>
    /// The path is built on every read, so it follows whatever folder GameSession.Skins names at
    /// that moment.
    /// </summary>
    private static string Active => Path.Combine(GameSession.Skins, "active.json");

    public void Dispose()
    {
        // A null Root means no session was started, so there is no skins folder to clean;
        // File.Delete does nothing when the file is already gone.
        if (GameSession.Root != null) File.Delete(Active);
    }

    /// <summary>A carbine pack with the given manifest body, its pictures, a mesh, and any more files.</summary>
    private static string Lay(string body, Dictionary<string, byte[]> more = null, string id = null)
    {
        GameSession.Start();
        // Eight hex digits of a new Guid give each pack its own id, and with it its own file name
        // and its own wear key.
        id ??= "gear" + Guid.NewGuid().ToString("N")[..8];
        // Every pack carries the worn picture and a one-triangle mesh; an entry in more with the
        // same path replaces one of these.
        var files = new Dictionary<string, byte[]> { ["tex/worn.png"] = TestPacks.Png(), ["mesh/m.forgeskinmesh"] = Mesh() };
        // A null more adds nothing.
        foreach (var (name, bytes) in more ?? []) files[name] = bytes;
        // The double-brace raw string keeps the JSON's single braces literal. A comma always comes
        // before body, so body must be one or more top-level members without outer braces.
        TestPacks.Pack(Path.Combine(GameSession.Skins, id + ".forgeskin"),
            $$"""{"schema": 1, "id": "{{id}}", "name": "{{id}}", "target": {"weapon": "carbine", "gearId": 101}, {{body}}}""", files);
        return id;
    }

    /// <summary>Makes the pack the carbine's through active.json, puts a new carbine in the player's hands, and
    /// waits until <paramref name="dressed"/> holds for it.</summary>
    private static ItemEquippable Dress(string id, Func<ItemEquippable, bool> dressed)
    {
        // Overwriting the file leaves this id as the only skin named for gear:101.
        File.WriteAllText(Active, "{\"targets\": {\"gear:101\": \"" + id + "\"}}");
        // The level is entered only once; later calls reuse the same agent.
        if (Game.Agent(GameSession.Me) == null) Game.EnterLevel();
        var agent = Game.Agent(GameSession.Me);
        var spec = GameTable.Gear(101);
        // Wielding no slot, then the carbine's slot once it is refilled, makes the new carbine the
        // item that is wielded.
        Game.Wield(agent, InventorySlot.None);
        // Any item already in the carbine's slot is destroyed, so only the new one is left.
        if (agent.Inventory.m_items.GetValueOrDefault(spec.Slot) is { } old) Object.Destroy(old.gameObject);
        // The new carbine goes into the slot's entry before it is wielded below.
        var item = agent.Inventory.m_items[spec.Slot] = Game.SpawnGear(agent, spec, true, GameTable.Range(spec));
        Game.Wield(agent, spec.Slot);
        // The gun may first wear the skin active.json named before; it is dressed once this skin went on.
        Assert.True(GameSession.RunUntil(() => GameSession.AuthorLog().Contains($"gear:101, skin {id},") && dressed(item)), GameSession.AuthorLog());
        return item;
    }

    /// <summary>
    /// Material slot 0 of the receiver is the body. Slot 1 is the grip, as the grip checks below
    /// read it.
    /// </summary>
    private static Material Body(ItemEquippable gun) => gun.GearPartHolder.ReceiverPart.GetComponent<Renderer>().sharedMaterials[0];

    /// <summary>
    /// Attachments are built as children of the receiver named "ForgeSkin " plus their id. The
    /// result is null until the attachment exists, and Dress's wait conditions rely on that.
    /// </summary>
    private static Transform Attached(ItemEquippable gun, string id) => gun.GearPartHolder.ReceiverPart.transform.Find("ForgeSkin " + id);

    [Fact]
    public void ASpawnedGunWearsItsPackPicturesPartsAndAttachment()
    {
        // The metallic picture comes from a shared store beside the pack, which its shared.json names.
        GameSession.Start();
        // The store's random name is also passed to Lay as the pack id, so the store and the pack
        // share one name.
        var store = "gear" + Guid.NewGuid().ToString("N")[..8];
        // The store is a zip holding one picture at common/ms.png, and shared.json maps the pack
        // path tex/shared.png onto it.
        using (var zip = ZipFile.Open(Path.Combine(GameSession.Skins, store + SkinPack.StoreExtension), ZipArchiveMode.Create))
        using (var s = zip.CreateEntry("common/ms.png").Open()) s.Write(TestPacks.Png());
        // The normal map is a DDS in format 71, which Dds describes as linear. The stock is moved
        // and the flashlight hidden through parts, and the badge sits on the receiver.
        var id = Lay("""
            "materials": [{"material": "gun_body", "textures": {"albedo": "tex/a.png", "normal": "tex/n.dds", "metallicSmoothness": "tex/shared.png"}}],
            "parts": [{"part": "stock", "position": [0, -0.02, -0.3]}, {"part": "flashlight", "visible": false}],
            "attachments": [{"id": "badge", "part": "receiver", "position": [0.03, 0, 0], "rotation": [0, 0, 0], "scale": [1, 1, 1], "mesh": "mesh/m.forgeskinmesh"}]
            """, new() { ["tex/n.dds"] = Dds(71), [SkinPack.SharedName] = Encoding.UTF8.GetBytes(
                "{\"store\": \"" + store + SkinPack.StoreExtension + "\", \"entries\": {\"tex/shared.png\": \"common/ms.png\"}}") }, store);
        // The badge is the last thing built, so waiting for it means the materials and parts are
        // already dressed.
        var gun = Dress(id, g => Attached(g, "badge") != null);

        var body = Body(gun);
        // A dressed material is named "ForgeSkin " plus its material id, and each texture is named
        // after its path in the pack.
        Assert.Equal("ForgeSkin gun_body", body.name);
        Assert.Equal(("ForgeSkin tex/a.png", "ForgeSkin tex/n.dds", "ForgeSkin tex/shared.png"),
            (body.GetTexture("_MainTex").name, body.GetTexture("_BumpMap").name, body.GetTexture("_MetallicGlossMap").name));
        // Only gun_body is overridden, so the grip in slot 1 keeps its own material.
        Assert.Equal("gun_grip", gun.GearPartHolder.ReceiverPart.GetComponent<Renderer>().sharedMaterials[1].name);
        // The part's position from the manifest becomes its local position.
        Assert.Equal(new Vector3(0, -0.02f, -0.3f), gun.GearPartHolder.StockPart.transform.localPosition);
        // "visible": false disables the part's renderer and does not remove the part.
        Assert.False(gun.GearPartHolder.FlashlightPart.GetComponent<Renderer>().enabled);
        // Passing true searches inactive children too, so the check holds whatever the badge's
        // active state is.
        Assert.Equal("ForgeSkin mesh/m.forgeskinmesh", Attached(gun, "badge").GetComponentInChildren<MeshFilter>(true).sharedMesh.name);
    }

    [Fact]
    public void FiringStartsTheLayerTheFlashTheSoundAndTheMotion()
    {
        // The flash lasts 0.3 s, and the push goes out over 0.1 s and back over 0.2 s. Both play
        // once, so all three reactions end soon after the shot and the last wait can see
        // everything at rest. The layer's single frame is drawn into the 8x8 rect at 508,508.
        var id = Lay("""
            "materials": [{"material": "gun_body", "textures": {"albedo": "tex/a.png"},
              "layers": [{"id": "shot", "trigger": "fire", "play": "once", "fps": 30, "channel": "emissive",
                "atlas": {"path": "tex/a.png", "frameCount": 1, "columns": 1, "frameWidth": 1, "frameHeight": 1, "targetRect": [508, 508, 8, 8]}}]}],
            "attachments": [{"id": "badge", "part": "receiver", "position": [0.03, 0, 0], "rotation": [0, 0, 0], "scale": [1, 1, 1], "mesh": "mesh/m.forgeskinmesh",
              "effects": [{"action": "flash", "trigger": "fire", "color": [1, 0.5, 0], "seconds": 0.3}],
              "motions": [{"trigger": "fire", "action": "push", "axis": [0, 0, 1], "distance": 0.02, "out": 0.1, "in": 0.2, "play": "once"}]}],
            "sounds": [{"id": "shot", "file": "snd/shot.ogg", "trigger": "fire"}]
            """, new() { ["snd/shot.ogg"] = Ogg() });
        var gun = Dress(id, g => Attached(g, "badge") != null);
        var badge = Attached(gun, "badge");
        // The flash shows on the badge's own material, which is read once and polled below.
        var glow = badge.GetComponentInChildren<Renderer>(true).sharedMaterial;
        // The layer draws on the body's emissive picture, which is captured before the shot.
        var layer = Body(gun).GetTexture("_EmissiveMap");
        var rest = badge.localPosition;
        // The badge counts as glowing when any channel of its emissive colour is above zero.
        bool Glows() => glow.GetColor("_EmissiveColor") is var c && c.r + c.g + c.b > 0;
        Assert.False(Glows());
        // Only the red, green and blue of the centre pixel are matched; alpha is left open.
        bool Drawn() => EngineScene.Describe(layer).Contains("centre RGBA(1.000, 0.000, 0.000");
        Assert.False(Drawn(), EngineScene.Describe(layer));

        var played = new List<string>();
        // Both the handler and the check lock the list, because Played may be raised while the
        // check reads it.
        void Heard(string play) { lock (played) played.Add(play); }
        // The handler is removed in finally, so a failed assert does not leave it on the static
        // event for later tests.
        Speakers.Played += Heard;
        try
        {
            Game.Fire(Game.Agent(GameSession.Me));
            // Each flag stays set once seen, because the short flash, push and layer need not all
            // show on the same step.
            bool flashed = false, pushed = false, drawn = false;
            Assert.True(GameSession.RunUntil(() =>
            {
                flashed |= Glows();
                // The push runs along +Z. The 0.001 margin keeps float noise from counting as
                // movement.
                pushed |= badge.localPosition.z > rest.z + 0.001f;
                // The layer's red frame is drawn into the middle of the body's glow picture.
                drawn |= Drawn();
                return flashed && pushed && drawn;
            }), $"flash {flashed}, push {pushed}, layer {drawn}");
            lock (played) Assert.Contains(played, p => p.Contains("bus skin") && p.Contains("self"));
        }
        finally { Speakers.Played -= Heard; }
        // Once played, the glow, the attachment and the picture come back to rest.
        Assert.True(GameSession.RunUntil(() => !Glows() && badge.localPosition == rest && !Drawn()));
    }

    [Fact]
    public void ALayerWithoutTriggerPlaysFromWhenTheGunIsDressed()
    {
        // One frame at 0.5 fps lasts two seconds, which is less than the three seconds stepped
        // below.
        var id = Lay("""
            "materials": [{"material": "gun_body", "textures": {"albedo": "tex/a.png"},
              "layers": [{"id": "intro", "play": "once", "fps": 0.5, "channel": "emissive",
                "atlas": {"path": "tex/a.png", "frameCount": 1, "columns": 1, "frameWidth": 1, "frameHeight": 1, "targetRect": [508, 508, 8, 8]}}]}]
            """);
        // Well into the game, so a layer counting from the game's start would be over before it is put on.
        while (Time.time < 3) Engine.Step(1f / 60f);
        // The emissive map turns into a RenderTexture once the layer is put on it.
        var gun = Dress(id, g => Body(g).GetTexture("_EmissiveMap") is RenderTexture);
        // This is checked right after dressing, well inside the layer's two seconds.
        Assert.Contains("centre RGBA(1.000, 0.000, 0.000", EngineScene.Describe(Body(gun).GetTexture("_EmissiveMap")));
    }

    [Fact]
    public void KillsRaiseTheWearStageAndWearJsonKeepsTheCount()
    {
        // Both materials switch from tex/a.png to tex/worn.png at two kills. The grip also asks
        // for the toon shader.
        var id = Lay("""
            "materials": [{"material": "gun_mag", "wear": [{"kills": 0, "textures": {"albedo": "tex/a.png"}}, {"kills": 2, "textures": {"albedo": "tex/worn.png"}}]},
                          {"material": "gun_grip", "shader": "toon", "wear": [{"kills": 0, "textures": {"albedo": "tex/a.png"}}, {"kills": 2, "textures": {"albedo": "tex/worn.png"}}]}]
            """);
        var gun = Dress(id, g => g.GearPartHolder.MagPart.GetComponent<Renderer>().sharedMaterial.name == "ForgeSkin gun_mag");
        var mag = gun.GearPartHolder.MagPart.GetComponent<Renderer>().sharedMaterial;
        // The grip is drawn with a toon copy of its look.
        var grip = gun.GearPartHolder.ReceiverPart.GetComponent<Renderer>().sharedMaterials[1];
        Assert.Equal("ForgeSkin tex/a.png", mag.GetTexture("_MainTex").name);

        var agent = Game.Agent(GameSession.Me);
        // A 1000 hit kills, but one kill is still below the two-kill stage, so the mag keeps its
        // first picture.
        Game.HitEnemy(agent, 1000f);
        // The session gets to run before the picture is read again.
        GameSession.RunUntil(() => true);
        Assert.Equal("ForgeSkin tex/a.png", mag.GetTexture("_MainTex").name);
        // A hit that does not kill counts nothing.
        Game.HitEnemy(agent, 1f);
        Game.HitEnemy(agent, 1000f);
        Assert.True(GameSession.RunUntil(() => mag.GetTexture("_MainTex").name == "ForgeSkin tex/worn.png"));
        // The grip's shader is the toon one only while the plugin's Toon setting is not Off, so
        // the expected flag follows that setting.
        Assert.Equal(("ForgeSkin tex/worn.png", ForgeSkinPlugin.Toon.Value != ToonMode.Off), (grip.GetTexture("_MainTex").name, grip.shader.name == ForgeVisual.Toon.ToonShader));
        // Kills are counted under the pack id plus "|gear:101".
        Assert.Equal(2, Wear.Count(id + "|gear:101"));

        // The save is forced so that wear.json is on disk before it is read back.
        Wear.Save(Time.unscaledTime, force: true);
        // wear.json maps the same keys to kill counts.
        var kept = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(
            File.ReadAllText(Path.Combine(GameSession.Root, "ForgeSkin", "wear.json")));
        Assert.Equal(2, kept[id + "|gear:101"]);
    }

    [Fact]
    public void AStageReachedIsDrawnIntoThePictureLayersDrawOn()
    {
        // Stage 0 sets no textures, so the mag starts with its game albedo. The albedo layer turns
        // _MainTex into a RenderTexture, and the one-kill stage brings in the worn picture.
        var id = Lay("""
            "materials": [{"material": "gun_mag", "wear": [{"kills": 0, "textures": {}}, {"kills": 1, "textures": {"albedo": "tex/worn.png"}}],
              "layers": [{"id": "shot", "trigger": "fire", "channel": "albedo",
                "atlas": {"path": "tex/a.png", "frameCount": 1, "columns": 1, "frameWidth": 1, "frameHeight": 1, "targetRect": [0, 0, 1, 1]}}]}]
            """);
        var gun = Dress(id, g => g.GearPartHolder.MagPart.GetComponent<Renderer>().sharedMaterial.GetTexture("_MainTex") is RenderTexture);
        var mag = gun.GearPartHolder.MagPart.GetComponent<Renderer>().sharedMaterial;
        // The layer's picture is kept, so that after the kill the test can check the same object
        // is still in use.
        var layers = mag.GetTexture("_MainTex");
        Assert.DoesNotContain("centre RGBA(1.000, 0.000, 0.000", EngineScene.Describe(layers));

        Game.HitEnemy(Game.Agent(GameSession.Me), 1000f);
        // The layers keep drawing on the picture they had, which now shows the stage's red.
        Assert.True(GameSession.RunUntil(() => EngineScene.Describe(mag.GetTexture("_MainTex")).Contains("centre RGBA(1.000, 0.000, 0.000")),
            EngineScene.Describe(mag.GetTexture("_MainTex")));
        // Same instance: the stage is drawn into the picture already in place and does not replace
        // it.
        Assert.Same(layers, mag.GetTexture("_MainTex"));
    }

    /// <summary>
    /// With stages at 0, 2 and 5 kills, each count maps to the highest stage at or below it: 1
    /// gives 0, 4 gives 2, 500 gives 5.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 0)]
    [InlineData(2, 2)]
    [InlineData(4, 2)]
    [InlineData(5, 5)]
    [InlineData(500, 5)]
    public void TheWearStageIsTheLastOneTheKillsReached(int kills, int stage)
    {
        List<WearStage> stages = [new() { Kills = 0 }, new() { Kills = 2 }, new() { Kills = 5 }];
        Assert.Equal(stage, Wear.Stage(stages, kills).Kills);
    }

    /// <summary>
    /// One kill is below every stage here, and the first stage (3) is returned rather than none.
    /// </summary>
    [Fact]
    public void BeforeTheFirstStageTheFirstStageShows() =>
        Assert.Equal(3, Wear.Stage([new() { Kills = 3 }, new() { Kills = 6 }], 1).Kills);

    /// <summary>
    /// For example, 30 on one digit shows 9, the largest value one digit holds; 7 shows as "007"
    /// padded and "  7" plain.
    /// </summary>
    [Theory]
    [InlineData(7, "007", "  7", "7")]
    [InlineData(30, "030", " 30", "9")]
    [InlineData(0, "000", "  0", "0")]
    public void TheAmmoScreenShowsTheClipInItsDigits(int clip, string padded, string plain, string one)
    {
        // Thirteen glyph meshes g0 to g12, one for each character of "0123456789 -%". Every screen
        // lists all of them in that order.
        var glyphs = Enumerable.Range(0, 13).ToDictionary(i => $"mesh/g{i}.forgeskinmesh", _ => Mesh());
        var list = string.Join(", ", glyphs.Keys.Select(k => "\"" + k + "\""));
        // Builds one attachment's JSON: a screen fed by the ammo clip, with its digit count and
        // zero padding.
        string Screen(string name, int digits, bool pad) =>
            $"{{\"id\": \"{name}\", \"part\": \"receiver\", \"position\": [0, 0, 0], \"rotation\": [0, 0, 0], \"scale\": [1, 1, 1], " +
            $"\"screen\": {{\"source\": \"ammoClip\", \"digits\": {digits}, \"padZero\": {(pad ? "true" : "false")}, \"glyphMeshes\": [{list}]}}}}";
        // Three screens sit on the same receiver: three digits padded, three digits plain, and one
        // digit.
        var id = Lay($"\"attachments\": [{Screen("padded", 3, true)}, {Screen("plain", 3, false)}, {Screen("one", 1, false)}]", glyphs);
        // "one" is the last screen listed, so waiting for it waits for all three.
        var gun = Dress(id, g => Attached(g, "one") != null);

        // Each cell shows a glyph mesh of "0123456789 -%".
        string Shown(string screen)
        {
            var root = Attached(gun, screen);
            // Reads the children named digit* in child order. The glyph index is the part of the
            // mesh name between "/g" and ".", so "ForgeSkin mesh/g3.forgeskinmesh" shows '3'.
            return string.Concat(Enumerable.Range(0, root.childCount).Select(root.GetChild).Where(c => c.name.StartsWith("digit"))
                .Select(c => "0123456789 -%"[int.Parse(c.GetComponent<MeshFilter>().sharedMesh.name.Split("/g")[1].Split('.')[0])]));
        }
        // The clip is set once. The wait is on the padded screen, and the other two are read at
        // the same step.
        Game.SetClip(Game.Agent(GameSession.Me), clip);
        Assert.True(GameSession.RunUntil(() => Shown("padded") == padded),
            $"{Shown("padded")}|{Shown("plain")}|{Shown("one")}");
        // Leading zeroes are blanked unless padded; a count too big for the digits shows its largest.
        Assert.Equal((plain, one), (Shown("plain"), Shown("one")));
    }

    [Fact]
    public void EveryPlayersHitAddsWhatItReallyDealtToTheDamageDealtByAll()
    {
        GameSession.Start();
        if (Game.Agent(GameSession.Me) == null) Game.EnterLevel();
        // The bot gets a random name and a 64-bit id taken from the first eight bytes of a new
        // Guid.
        var bot = Game.Join("bot" + Guid.NewGuid().ToString("N")[..8], BitConverter.ToUInt64(Guid.NewGuid().ToByteArray()), bot: true);
        try
        {
            Game.Spawn(bot);
            // DamageAll is a running static total, so only the change since this point is checked.
            var before = SkinnedGear.DamageAll;
            // A new enemy of its own type has 20 health, so the bot's 30 deals the 15 left.
            Game.HitEnemy(Game.Agent(GameSession.Me), 5f, 77);
            Game.HitEnemy(Game.Agent(bot), 30f, 77);
            // 5 from the player plus the 15 the bot could still deal makes 20, not 5 + 30.
            Assert.Equal(20f, SkinnedGear.DamageAll - before);
        }
        finally { Game.Leave(bot); }
    }

    [Fact]
    public void CharmsAndMovingPartsAreOffBySettingButTheLensAttachmentNever()
    {
        GameSession.Start();
        // charm has only a charm, spinner only a rotate motion, and lens has both but is named as
        // the sight's lens attachment.
        var charm = new Attachment { Id = "charm", Charm = new Charm() };
        var spinner = new Attachment { Id = "spinner", Motions = [new Motion { Action = MotionAction.Rotate }] };
        var lens = new Attachment { Id = "lens", Charm = new Charm(), Motions = [new Motion()] };
        var doc = new SkinDocument { Attachments = [charm, spinner, lens], Sight = new SightBlock { Lens = new SightLens { Attachment = "lens" } } };
        // The two settings are static plugin values shared with other tests, so they are saved
        // here and restored in finally.
        var (charms, moving) = (ForgeSkinPlugin.Charms.Value, ForgeSkinPlugin.MovingParts.Value);
        try
        {
            ForgeSkinPlugin.Charms.Value = ForgeSkinPlugin.MovingParts.Value = true;
            // A null result means the attachment is not turned off.
            Assert.All(doc.Attachments, a => Assert.Null(SkinnedGear.OffBySetting(doc, a)));
            ForgeSkinPlugin.Charms.Value = false;
            // The result names the setting that turns the attachment off; the lens stays on even
            // though it has a charm.
            Assert.Equal(["charms", null, null], doc.Attachments.Select(a => SkinnedGear.OffBySetting(doc, a)));
            ForgeSkinPlugin.Charms.Value = true;
            ForgeSkinPlugin.MovingParts.Value = false;
            Assert.Equal([null, "moving parts", null], doc.Attachments.Select(a => SkinnedGear.OffBySetting(doc, a)));
        }
        finally { (ForgeSkinPlugin.Charms.Value, ForgeSkinPlugin.MovingParts.Value) = (charms, moving); }
    }

    /// <summary>A .forgeskinmesh of one triangle.</summary>
    private static byte[] Mesh()
    {
        // After the "FSKM" magic come four header words, then three vertices of three floats each:
        // (0,0,0), (0.01,0,0) and (0,0.01,0).
        var b = new List<byte>("FSKM"u8.ToArray());
        foreach (var u in new uint[] { 1, 3, 3, 0 }) b.AddRange(BitConverter.GetBytes(u));
        foreach (var f in new[] { 0f, 0, 0, 0.01f, 0, 0, 0, 0.01f, 0 }) b.AddRange(BitConverter.GetBytes(f));
        // Indices 0, 1, 2 join the three vertices into the one triangle.
        foreach (var i in new uint[] { 0, 1, 2 }) b.AddRange(BitConverter.GetBytes(i));
        return [.. b];
    }

    /// <summary>A 4x4 BC1 DDS with the DX10 header and its three mips; 71 is linear, 72 sRGB.</summary>
    private static byte[] Dds(uint format)
    {
        // Each of the three mips of a 4x4 BC1 image fits in one 8-byte block, so 24 bytes follow
        // the header.
        var b = new byte[Format.Dds.DataOffset + 8 * 3];
        "DDS "u8.CopyTo(b);
        void U(int at, uint v) => BitConverter.GetBytes(v).CopyTo(b, at);
        // The format lands at offset 128, just past the 4-byte magic and the 124-byte header,
        // where the DX10 header begins.
        U(4, 124); U(12, 4); U(16, 4); U(28, 3); U(84, 0x30315844); U(128, format);
        return b;
    }

    /// <summary>Half a second of Ogg Vorbis as far as its pages tell: the identification header, then a page
    /// whose granule position is the length.</summary>
    private static byte[] Ogg()
    {
        // Builds a page of 28 header bytes and a single segment, so the body must be shorter than
        // 256 bytes.
        static byte[] Page(byte[] body, long granule, uint sequence, byte flags)
        {
            var page = new byte[28 + body.Length];
            "OggS"u8.CopyTo(page);
            // Flags 2 and 4, passed below, mark the first page as the stream's beginning and the
            // last as its end.
            page[5] = flags;
            BitConverter.GetBytes(granule).CopyTo(page, 6);
            BitConverter.GetBytes(7u).CopyTo(page, 14);
            BitConverter.GetBytes(sequence).CopyTo(page, 18);
            (page[26], page[27]) = (1, (byte)body.Length);
            body.CopyTo(page, 28);
            // Ogg's CRC-32 runs MSB first with no reflection, starting from 0 over the whole page.
            // The checksum bytes at offset 22 are still zero at this point, as the standard
            // requires.
            var crc = 0u;
            foreach (var x in page)
            {
                crc ^= (uint)x << 24;
                for (var k = 0; k < 8; k++) crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04c11db7 : crc << 1;
            }
            // The finished checksum is stored over the zero bytes it was computed across.
            BitConverter.GetBytes(crc).CopyTo(page, 22);
            return page;
        }
        var header = new byte[30];
        header[0] = 1;
        "vorbis"u8.CopyTo(header.AsSpan(1));
        header[11] = 1;
        // Granule 22050 on the last page at this 44100 rate gives the half second.
        BitConverter.GetBytes(44100u).CopyTo(header, 12);
        header[29] = 1;
        // Sequence numbers 0 and 1 put the identification page first, then the page that carries
        // the length.
        return [.. Page(header, 0, 0, 2), .. Page(new byte[8], 22050, 1, 4)];
    }
}
