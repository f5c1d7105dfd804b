using BepInEx;
using ForgeCore;
using ForgeSkin.Format;
using ForgeSkin.Plugin;
using GameHost;
using Player;
using UnityEngine;
using Xunit;

namespace ForgeSkin.Tests;

/// <summary>Looks shared with teammates: another player's row, as the net stand-in's folder holds it, dressing
/// their gear here; and the wire format's rules.</summary>
[Collection("game")]
public class LooksTests
{
    private const string Manifest = """
        {"schema": 1, "id": "%ID%", "name": "Mate", "author": "me",
         "target": {"weapon": "rifle", "gearId": 101},
         "materials": [{"material": "gun_body", "textures": {"albedo": "tex/a.png"}}],
         "playerColors": [{"id": "main", "default": [0.2, 0.2, 0.8], "slots": [{"kind": "tint", "target": "gun_body"}]}],
         "codeEffects": [{"id": "lines", "program": "flowLines", "material": "gun_body", "channel": "emissive", "trigger": "steady",
                          "playerTweaks": {"params": ["speed"], "colors": ["line"], "transform": ["rotation"]}}]}
        """;

    [Fact]
    public void ALookAnotherPlayerPublishesDressesTheirGunHereWithTheirColoursAndTweaks()
    {
        GameSession.Start();
        var id = "mate" + Guid.NewGuid().ToString("N")[..8];
        var pack = Path.Combine(GameSession.Skins, id + ".forgeskin");
        TestPacks.Pack(pack, Manifest.Replace("%ID%", id));
        Assert.True(GameSession.RunUntil(() => Skins.ById.ContainsKey(id)), GameSession.AuthorLog());

        // The other player's plug-in publishes what it wears: this pack, by its number and file hash, with a
        // colour and an effect speed of their own.
        var hash = 14695981039346656037ul;
        foreach (var b in File.ReadAllBytes(pack)) hash = Fnv.Mix64(hash, b);
        var worn = new LookGear { GearId = 101, Skin = Look.SkinNumber(id), Hash = hash };
        Look.Tweaks(SkinJson.Read(Manifest.Replace("%ID%", id)),
            new Dictionary<string, float[]> { ["main"] = [1, 0, 0], ["fx:lines/param/speed"] = [2.5f] }, worn.Tweaks);
        var look = new Look();
        look.Gear.Add(worn);

        var mate = Game.Join("mate" + id, (ulong)System.Random.Shared.NextInt64(1000, 1L << 40));
        var row = Path.Combine(Network.Folder ?? Path.Combine(Paths.BepInExRootPath, "ForgeCore", "net"),
            "ForgeSkin", "lobby", "look", mate.Lookup + ".bin");
        try
        {
            if (Game.Agent(GameSession.Me) == null) Game.EnterLevel();
            else Game.Spawn(mate);
            var agent = Game.Agent(mate);
            Game.Wield(agent, InventorySlot.GearStandard);
            var receiver = agent.Inventory.m_items[InventorySlot.GearStandard].GearPartHolder.ReceiverPart.GetComponent<Renderer>();
            Directory.CreateDirectory(Path.GetDirectoryName(row)!);
            File.WriteAllBytes(row, look.Encode());

            // Once the row arrives their carbine, in their hands, wears the skin here, in their colour, and its effect
            // runs at their speed.
            Material Body() => receiver.sharedMaterials[0];
            Assert.True(GameSession.RunUntil(() => Body().name == "ForgeSkin gun_body" && Body().GetColor("_Color") == new Color(1, 0, 0, 1)),
                EngineScene.Describe(receiver.gameObject) + GameSession.AuthorLog());
            Assert.True(GameSession.RunUntil(() => EngineScene.Describe(Body()).Contains("_FxParam0: 2.5")), EngineScene.Describe(Body()));

            // Their row gone (they left the lobby), the carbine shows the game's look again.
            File.Delete(row);
            Assert.True(GameSession.RunUntil(() => Body().name == "gun_body"), EngineScene.Describe(receiver.gameObject));
        }
        finally
        {
            File.Delete(row);
            Game.Leave(mate);
            File.Delete(pack);
        }
    }

    /// <summary>A look with a character from the pack "p" and one effect change, as bytes: the version and zero byte
    /// (0-1), skin (2-5), hash (6-13), pack length (14) and name (15), change count (16-17), the change's kind
    /// (18), slot, name and two value bytes, then the gear count (25).</summary>
    private static byte[] WithCharacter(string pack = "p")
    {
        var look = new Look { Character = new LookSkin { Skin = 5, Hash = 9, Pack = pack } };
        look.Character.Tweaks.Add(LookTweak.Of(0, LookChange.Param, 0, 0x1122));
        return look.Encode();
    }

    /// <summary>Gear alone: no character (2-5 zero), the gear count (6), then per gear its id (7-10), skin
    /// (11-14), hash, pack, wear and changes.</summary>
    private static byte[] WithGear(int count)
    {
        var look = new Look();
        for (var i = 0; i < count; i++) look.Gear.Add(new LookGear { GearId = 101, Skin = 7, Hash = 3 });
        return look.Encode();
    }

    [Theory]
    [InlineData("empty")]
    [InlineData("version")]
    [InlineData("kind")]
    [InlineData("trailing")]
    [InlineData("gear skin 0")]
    [InlineData("nine gear")]
    [InlineData("long pack")]
    public void DecodeRefusesAStreamThatBreaksARule(string fault)
    {
        var bytes = WithCharacter();
        Assert.NotNull(Look.Decode(bytes));
        switch (fault)
        {
            case "empty": bytes = [Look.Version]; break;
            case "version": bytes[0] = Look.Version + 1; break;
            // Change kinds end at 3, though a 4 would read as well-formed, two value bytes wide.
            case "kind": bytes[18] = 4; break;
            case "trailing": bytes = [.. bytes, 0]; break;
            case "gear skin 0":
                bytes = WithGear(1);
                Assert.NotNull(Look.Decode(bytes));
                bytes.AsSpan(11, 4).Clear();
                break;
            case "nine gear":
                // Eight gear are the most; a ninth well-formed one makes the count the only fault.
                var eight = WithGear(8);
                Assert.Equal(8, Look.Decode(eight)!.Gear.Count);
                var gear = eight[7..(7 + (eight.Length - 7) / 8)];
                bytes = [.. eight[..6], 9, .. eight[7..], .. gear];
                break;
            case "long pack":
                // 64 pack bytes are the most; a 65th, with its length said, is refused.
                var longest = WithCharacter(new string('a', Look.MaxPackName));
                Assert.Equal(Look.MaxPackName, Look.Decode(longest)!.Character.Pack.Length);
                bytes = [.. longest[..14], Look.MaxPackName + 1, (byte)'a', .. longest[15..]];
                break;
        }
        Assert.Null(Look.Decode(bytes));
    }

    [Fact]
    public void EncodeSendsAnOverlongPackNameEmptyAndNoCharacterForSkinZeroButRefusesBadGear()
    {
        var look = Look.Decode(WithCharacter(new string('a', Look.MaxPackName + 1)))!;
        Assert.Equal("", look.Character.Pack);
        Assert.Null(Look.Decode(new Look { Character = new LookSkin { Skin = 0, Hash = 9 } }.Encode())!.Character);

        var zero = new Look();
        zero.Gear.Add(new LookGear { GearId = 101 });
        Assert.Throws<InvalidOperationException>(zero.Encode);
        var nine = Look.Decode(WithGear(8))!;
        nine.Gear.Add(new LookGear { GearId = 102, Skin = 1 });
        Assert.Throws<InvalidOperationException>(nine.Encode);
    }

    private static SkinDocument Doc() => SkinJson.Read(Manifest.Replace("%ID%", "rules"));

    private static LookSkin Worn(ulong hash, params LookTweak[] tweaks)
    {
        var entry = new LookSkin { Skin = Look.SkinNumber("rules"), Hash = hash };
        entry.Tweaks.AddRange(tweaks);
        return entry;
    }

    [Fact]
    public void OnlyChangedValuesTravelAndComeBackAtTheirStoredPrecision()
    {
        var doc = Doc();
        var entry = Worn(1);
        // The colour equal to the skin's default and the speed equal to the catalogue's are not sent.
        Look.Tweaks(doc, new Dictionary<string, float[]>
        {
            ["main"] = [0.2f, 0.2f, 0.8f], ["fx:lines/param/speed"] = [1f],
            ["fx:lines/color/line"] = [0.5f, 1, 0, 1], ["fx:lines/transform/rotation"] = [-90f],
        }, entry.Tweaks);
        Assert.Equal([LookChange.EffectColor, LookChange.Transform], entry.Tweaks.Select(t => t.Kind));

        Assert.Equal(LookFit.Fits, Look.Fit(entry, doc, 1, out var picks, out _));
        Assert.Equal(2, picks.Count);
        Assert.Equal(128f / 255f, picks["fx:lines/color/line"][0], 1e-6f);
        Assert.Equal(-90f, picks["fx:lines/transform/rotation"][0], 0.01f);

        // A look without changes fits with no picks.
        Assert.Equal(LookFit.Fits, Look.Fit(Worn(1), doc, 1, out picks, out _));
        Assert.Empty(picks);
    }

    [Theory]
    [InlineData(LookChange.PlayerColor, 1, 0, "player colour 0")]
    [InlineData(LookChange.Param, 3, 0, "code effect 3")]
    [InlineData(LookChange.Param, 0, 1, "code effect lines change Param 1")]
    [InlineData(LookChange.EffectColor, 0, 1, "code effect lines change EffectColor 1")]
    [InlineData(LookChange.Transform, 0, 0, "code effect lines change Transform 0")]
    public void AChangeTheSkinDoesNotAllowRefusesTheWholeLook(LookChange kind, int slot, int name, string why)
    {
        // Slot 1 for a colour, an effect past the list, and values the skin does not let players change
        // (density, glow, scale): each refuses the look, though the change before it was good.
        var entry = Worn(1, LookTweak.Of(0, LookChange.Param, 0, 100), LookTweak.Of(slot, kind, name, 0));
        Assert.Equal(LookFit.BadValue, Look.Fit(entry, Doc(), 1, out var picks, out var reason));
        Assert.Null(picks);
        Assert.Equal(why, reason);

        // Another copy of the pack is told as that, before any change is looked at; a missing one, whatever its hash.
        Assert.Equal(LookFit.Mismatch, Look.Fit(entry, Doc(), 2, out picks, out reason));
        Assert.Equal(LookFit.Missing, Look.Fit(entry, null, 2, out _, out _));
        Assert.Null(picks);
        Assert.Null(reason);
    }
}
