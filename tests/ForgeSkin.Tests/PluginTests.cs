using System.IO.Compression;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using ForgeSkin.Format;
using ForgeSkin.Plugin;
using GameHost;
using SNetwork;
using UnityEngine;
using Xunit;

namespace ForgeSkin.Tests;

/// <summary>The plug-in started from Load in the stand-in game, and the skin packs it reads.</summary>
[Collection("game")]
public class PluginTests
{
    private static readonly string Manifest = """
        {"schema": 1, "id": "%ID%", "name": "Red", "author": "me",
         "target": {"weapon": "rifle", "gearId": 101},
         "materials": [{"material": "gun_body", "textures": {"albedo": "tex/a.png"}}]}
        """;

    [Fact]
    public void LoadFindsTheGoodPackAndRejectsTheBrokenOneWithItsCode()
    {
        var id = "good" + Guid.NewGuid().ToString("N")[..8];
        void Lay(string skins)
        {
            TestPacks.Pack(Path.Combine(skins, id + ".forgeskin"), Manifest.Replace("%ID%", id));
            TestPacks.Pack(Path.Combine(skins, id + "-broken.forgeskin"), null);
        }
        GameSession.Start(root => Lay(Path.Combine(root, "ForgeSkin", "skins")));
        // A session already running gets the packs dropped into its skins folder, which it follows.
        if (!File.Exists(Path.Combine(GameSession.Skins, id + ".forgeskin"))) Lay(GameSession.Skins);

        bool Rejected() { lock (GameSession.Logged) return GameSession.Logged.Any(l => l.StartsWith("skin-pack-rejected: " + id + "-broken.forgeskin: no-manifest:")); }
        Assert.True(GameSession.RunUntil(() => GameSession.AuthorLog().Contains($"found {id}.forgeskin: id {id}, 1 materials") && Rejected()),
            GameSession.AuthorLog() + string.Join("\n", GameSession.Logged));
        // The rejected pack is named in the author log as well, without its code.
        Assert.Contains($"{id}-broken.forgeskin: no-manifest", GameSession.AuthorLog());
        Assert.DoesNotContain($"found {id}-broken.forgeskin", GameSession.AuthorLog());
    }

    [Fact]
    public void TheWieldedGunWearsTheSkinActiveJsonNamesAndTakesItOffWhenItGoes()
    {
        GameSession.Start();
        var id = "worn" + Guid.NewGuid().ToString("N")[..8];
        TestPacks.Pack(Path.Combine(GameSession.Skins, id + ".forgeskin"), Manifest.Replace("%ID%", id));
        var active = Path.Combine(GameSession.Skins, "active.json");
        File.WriteAllText(active, "{\"targets\": {\"gear:101\": \"" + id + "\"}}");
        if (Game.Agent(GameSession.Me) == null) Game.EnterLevel();
        var agent = Game.Agent(GameSession.Me);
        Game.Wield(agent, Player.InventorySlot.GearStandard);
        // The carbine's receiver shows the game's body material until the skin has loaded, then the skin's copy
        // of it with the skin's picture; its grip keeps the game's.
        var receiver = agent.Inventory.m_items[Player.InventorySlot.GearStandard].GearPartHolder.ReceiverPart.GetComponent<Renderer>();
        string[] Shown() => receiver.sharedMaterials.Select(m => m.name).ToArray();
        Assert.True(GameSession.RunUntil(() => Shown()[0] == "ForgeSkin gun_body"), string.Join(", ", Shown()) + "\n" + GameSession.AuthorLog());
        Assert.Equal("gun_grip", Shown()[1]);
        var picture = receiver.sharedMaterials[0].GetTexture("_MainTex");
        Assert.Equal((1, 1), (picture.width, picture.height));

        // With the skin no longer active, the game's own material is back.
        File.Delete(active);
        Assert.True(GameSession.RunUntil(() => Shown()[0] == "gun_body"), string.Join(", ", Shown()));
    }
}
