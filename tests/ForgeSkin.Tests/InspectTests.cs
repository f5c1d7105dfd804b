using System.IO.Compression;
using ForgeSkin.Format;
using ForgeSkin.Plugin;
using GameHost;
using Player;
using UnityEngine;
using Xunit;

namespace ForgeSkin.Tests;

/// <summary>Weapon inspect in the stand-in game: the plug-in loaded, a local player in a level with a gun in hand.</summary>
[Collection("game")]
public class InspectTests
{
    private const float Step = 1f / 60f;

    /// <summary>The local player in a level, in the session the tests share, with no motion left playing.</summary>
    private static PlayerAgent Agent()
    {
        GameSession.Start();
        if (Game.Agent(GameSession.Me) is not { } agent || agent == null)
        {
            Game.EnterLevel();
            agent = Game.Agent(GameSession.Me);
        }
        KitHost.Key("Inspect", false);
        Run(0.3f);
        return agent;
    }

    private static Transform Gun(PlayerAgent agent, InventorySlot slot)
    {
        Game.Wield(agent, slot);
        Run(0.1f);
        return Game.Wielded(agent).transform;
    }

    private static void Run(float seconds)
    {
        for (var t = 0f; t < seconds - 1e-4f; t += Step) Engine.Step(Step);
    }

    private static bool AtRest(Transform gun, (Vector3 at, Quaternion turn) rest) =>
        Vector3.Distance(gun.localPosition, rest.at) < 1e-4f && Quaternion.Angle(gun.localRotation, rest.turn) < 0.05f;

    [Fact]
    public void HoldingTheKeyPlaysAMotionThatReleaseFadesOutAndUnwieldCuts()
    {
        var agent = Agent();
        var gun = Gun(agent, InventorySlot.GearStandard);
        var camera = agent.FPItemHolder.m_ItemLayerCamera;
        var rest = (gun.localPosition, gun.localRotation);
        var fov = camera.fieldOfView;

        // Held, the key starts the built-in motion: the gun leaves its rest further over the next frames, and the
        // item view takes the motion's field of view.
        Assert.True(KitHost.Key("Inspect", true));
        Run(0.1f);
        var early = Quaternion.Angle(gun.localRotation, rest.Item2);
        Run(0.3f);
        Assert.True(Quaternion.Angle(gun.localRotation, rest.Item2) > early + 5f, $"{early} then {Quaternion.Angle(gun.localRotation, rest.Item2)}");
        Assert.NotEqual(fov, camera.fieldOfView);

        // Released, it fades back to the game's own pose and clears.
        KitHost.Key("Inspect", false);
        Run(0.3f);
        Assert.True(AtRest(gun, rest));
        Assert.Equal(fov, camera.fieldOfView);

        // Played again and the gun put away (the game reports the unwield twice), it is cut at once and the gun
        // is left at rest.
        KitHost.Key("Inspect", true);
        Run(0.4f);
        Assert.False(AtRest(gun, rest));
        Game.Wield(agent, InventorySlot.GearSpecial);
        Assert.True(AtRest(gun, rest));
        Assert.Equal(fov, camera.fieldOfView);
        Run(0.2f);
        KitHost.Key("Inspect", false);
        Gun(agent, InventorySlot.GearStandard);
        Run(0.2f);
        Assert.True(AtRest(gun, rest));
    }

    [Fact]
    public void APacksOwnMotionForAGunTheTableDoesNotListPlaysOnItAndMovesItsMagazine()
    {
        var agent = Agent();
        var id = "spin" + Guid.NewGuid().ToString("N")[..8];
        using (var zip = ZipFile.Open(Path.Combine(GameSession.Skins, id + ".forgeskin"), ZipArchiveMode.Create))
        {
            void Entry(string name, string text)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
            Entry(SkinPack.ManifestName, "{\"schema\": 1, \"id\": \"" + id + "\", \"name\": \"Spin\", \"author\": \"me\", " +
                "\"target\": {\"weapon\": \"shotgun\", \"gearId\": 103}, \"materials\": []}");
            Entry($"inspect/{id}.json", """
                {"gear": [103],
                 "parts": {"mag": {"nodes": ["@mag"]}},
                 "gun": [{"t": 0}, {"t": 0.3, "in": "view", "pos": [0.2, -0.2, 0.5], "rot": [0, 90, 0]},
                         {"t": 0.7, "in": "view", "pos": [0.2, -0.2, 0.5], "rot": [0, 90, 0]}, {"t": 1}],
                 "move": {"mag": [{"t": 0}, {"t": 0.3, "in": "gun", "pos": [0, -0.05, 0], "rot": [0, 0, 0]},
                                  {"t": 0.7, "in": "gun", "pos": [0, -0.05, 0], "rot": [0, 0, 0]}, {"t": 1}]}}
                """);
        }
        Assert.True(GameSession.RunUntil(() => GameSession.AuthorLog().Contains($"found {id}.forgeskin")), GameSession.AuthorLog());
        var gun = Gun(agent, InventorySlot.GearSpecial);
        var mag = Game.Wielded(agent).GearPartHolder.m_aMag;
        var rest = (gun.localPosition, gun.localRotation);
        var magRest = gun.InverseTransformPoint(mag.position);

        // The shotgun is not in the built-in table; the pack's motion names it, so it plays in place of the
        // default look: the gun at its key in the view, the magazine 5 cm down in the gun.
        KitHost.Key("Inspect", true);
        Run(0.5f);
        Assert.True(Vector3.Distance(new Vector3(0.2f, -0.2f, 0.5f), gun.localPosition) < 1e-3f, gun.localPosition.ToString());
        Assert.True(Vector3.Distance(magRest + new Vector3(0, -0.05f, 0), gun.InverseTransformPoint(mag.position)) < 1e-3f);

        // Released, the gun and its magazine are put back.
        KitHost.Key("Inspect", false);
        Run(0.3f);
        Assert.True(AtRest(gun, rest));
        Assert.True(Vector3.Distance(magRest, gun.InverseTransformPoint(mag.position)) < 1e-4f);
        Gun(agent, InventorySlot.GearStandard);
    }

    [Fact]
    public void APressMadeWhileReloadingPlaysOnlyIfTheReloadEndsWithinHalfASecond()
    {
        var agent = Agent();
        var gun = Gun(agent, InventorySlot.GearStandard);
        var rest = (gun.localPosition, gun.localRotation);

        Game.SetClip(agent, 1);
        Assert.True(Game.Reload(agent));
        KitHost.Key("Inspect", true);
        Run(0.2f);
        Assert.True(AtRest(gun, rest));
        Game.ReloadDone(agent);
        Run(0.3f);
        Assert.False(AtRest(gun, rest));
        KitHost.Key("Inspect", false);
        Run(0.3f);

        Game.SetClip(agent, 1);
        Assert.True(Game.Reload(agent));
        KitHost.Key("Inspect", true);
        Run(0.7f);
        Game.ReloadDone(agent);
        Run(0.3f);
        Assert.True(AtRest(gun, rest));
        KitHost.Key("Inspect", false);
        Run(0.1f);
    }

    [Fact]
    public void AMotionHeldToItsEndIsOverThereAndTheNextPressPlaysItAgain()
    {
        var agent = Agent();
        var gun = Gun(agent, InventorySlot.GearStandard);
        var rest = (gun.localPosition, gun.localRotation);

        // The built-in motion runs 2.2 s and ends on the game's hold, though the key is still down; it does not
        // start over.
        KitHost.Key("Inspect", true);
        Run(1f);
        Assert.False(AtRest(gun, rest));
        Run(1.5f);
        Assert.True(AtRest(gun, rest));
        Run(1f);
        Assert.True(AtRest(gun, rest));
        KitHost.Key("Inspect", false);
        Run(0.1f);

        // It is over, so the next press plays.
        KitHost.Key("Inspect", true);
        Run(0.4f);
        Assert.False(AtRest(gun, rest));
        KitHost.Key("Inspect", false);
        Run(0.3f);
    }
}
