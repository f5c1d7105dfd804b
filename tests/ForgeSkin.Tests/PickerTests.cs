/*
 * Drives the skin picker through the game host the way a player would, and checks what each choice
 * leaves behind: the saved JSON files, the material and tint on a spawned rifle, and the text the
 * picker draws. Each test starts the session and lays a uniquely named pack. It waits for the
 * author log to report that pack before opening the picker. Slot and entry numbers are always read
 * from a fresh draw, never hard-coded, because the order of cards depends on which packs are
 * installed. Spawned gear is tracked so that Dispose can remove it and close the picker after
 * every test.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BepInEx;
using CellMenu;
using GameHost;
using SNetwork;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ForgeSkin.Tests;

/// <summary>The picker behind the lobby's Skins button, as the player clicks it, and the gear icons drawn again
/// for skins. The skins here dress the rifle (gear 104), which no other test class picks for.</summary>
[Collection("game")]
public class PickerTests : IDisposable
{
    /// <summary>
    /// Slot title as the picker draws it; Number also matches it when a suffix such as " [worn]"
    /// follows.
    /// </summary>
    private const string Rifle = "Rifle R-338";
    /// <summary>
    /// Root objects of gear spawned by Rifle104, destroyed in Dispose.
    /// </summary>
    private readonly List<GameObject> _spawned = [];

    /// <summary>The picker is closed and the gear spawned here goes, so the next test starts from the lobby as it
    /// was.</summary>
    public void Dispose()
    {
        // The picker is closed before destroying gear, so it is not left open on the next test's
        // lobby.
        if (KitHost.PickerOpen) KitHost.ClosePicker();
        foreach (var gear in _spawned) Object.Destroy(gear);
    }

    /// <summary>A rifle skin with one player colour on its body, a blue scheme, a tweakable code effect and a
    /// preview picture.</summary>
    private static string Lay()
    {
        // The id is "pick" plus the first eight hex digits of a new GUID, so packs from earlier
        // tests in the shared skins folder never share an id or a file name.
        var id = "pick" + Guid.NewGuid().ToString("N")[..8];
        // The $$$ raw string needs three braces for interpolation, so the JSON's single and double
        // braces stay literal.
        TestPacks.Pack(Path.Combine(GameSession.Skins, id + ".forgeskin"), $$$"""
            {"schema": 1, "id": "{{{id}}}", "name": "{{{id}}}", "target": {"weapon": "rifle", "gearId": 104},
             "picture": "tex/a.png",
             "materials": [{"material": "rifle_body", "textures": {"albedo": "tex/a.png"}, "params": {"tint": [1, 0, 0, 1]}}],
             "playerColors": [{"id": "body", "name": "Body", "default": [1, 0, 0], "slots": [{"kind": "tint", "target": "rifle_body"}]}],
             "colorSchemes": [{"id": "blue", "name": "Blue", "colors": {"body": [0, 0, 1]}}],
             "codeEffects": [{"id": "fx1", "program": "flowLines", "material": "rifle_body", "channel": "albedo",
                              "playerTweaks": {"params": ["speed"], "colors": ["line"]}}]}
            """);
        // The skin can only be picked once the kit has scanned the file, so this waits for the
        // author log's "found" line and prints the log if it never appears.
        Assert.True(GameSession.RunUntil(() => GameSession.AuthorLog().Contains($"found {id}.forgeskin")), GameSession.AuthorLog());
        return id;
    }

    /// <summary>Clicks the Skins button of a player's lobby bar (the picker shown by another test is closed first)
    /// and chooses the rifle's slot.</summary>
    private static void Open(SNet_Player who = null, string slot = Rifle)
    {
        if (KitHost.PickerOpen) KitHost.ClosePicker();
        // Bars are indexed by the player's slot index; a null player means the local one.
        var bar = CM_PageLoadout.Current.m_playerLobbyBars[(who ?? GameSession.Me).PlayerSlotIndex()];
        Assert.True(KitHost.ClickLobbyButton(bar, "Skins"), "no Skins button");
        // The slot number is looked up after the Skins click, so it comes from the picker that is
        // now open.
        KitHost.ChooseSlot(Number("slot", slot));
    }

    /// <summary>A skin laid and picked for the rifle in the open picker; its id.</summary>
    private static string Picked()
    {
        GameSession.Start();
        var id = Lay();
        Open();
        KitHost.PickEntry(Number("entry", id));
        return id;
    }

    /// <summary>The number of the slot or entry card titled so, as the picker draws it.</summary>
    private static int Number(string kind, string title)
    {
        // A single drawn snapshot is searched, so the thrown message shows exactly the lines that
        // were tried.
        var lines = KitHost.Draw();
        // A line matches when it is indented and has the form "kind > N: title" for the selected
        // card or "kind   N: title" for any other. For example, "  entry > 3: pickab12cd34 [worn]"
        // gives 3 for title "pickab12cd34", through the prefix-plus-space rule.
        foreach (var line in lines)
            if (Regex.Match(line, $@"^\s+{kind} (?:> |  )(\d+): (.*)$") is { Success: true } m
                && (m.Groups[2].Value == title || m.Groups[2].Value.StartsWith(title + " ")))
                return int.Parse(m.Groups[1].Value);
        // Throwing an xunit exception fails the calling test and lists every drawn line.
        throw new Xunit.Sdk.XunitException($"no {kind} {title} in\n{string.Join("\n", lines)}");
    }

    private static string Shown() => string.Join("\n", KitHost.Draw());

    private static JsonNode Config(string name)
    {
        var file = Path.Combine(Paths.ConfigPath, name);
        // A missing file reads as null, so callers use ?. to treat "not written yet" like "no
        // entry".
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
    }

    /// <summary>The rifle as the lobby shows it: its receiver, whose first material is the body's.</summary>
    private Renderer Rifle104()
    {
        var holder = Game.SpawnMenuGear(104);
        // The holder's parent is kept rather than the holder itself, so Dispose removes the whole
        // spawned gear.
        _spawned.Add(holder.transform.parent.gameObject);
        return holder.ReceiverPart.GetComponent<Renderer>();
    }

    /// <summary>
    /// Only the first shared material is read, since the receiver's first material is the body's.
    /// </summary>
    private static string Body(Renderer r) => r.sharedMaterials[0].name;

    /// <summary>The body's tint, such as "1,0,0".</summary>
    private static string Hex(Renderer r)
    {
        var c = r.sharedMaterials[0].GetColor("_Color");
        // Each channel uses "0.##" under the invariant culture, so 1 prints as "1" and 46/255
        // prints as "0.18", whatever the machine's locale.
        return FormattableString.Invariant($"{c.r:0.##},{c.g:0.##},{c.b:0.##}");
    }

    /// <summary>
    /// Advances the engine n steps of 1/60 s each, with a 5 ms sleep between steps.
    /// </summary>
    private static void Frames(int n)
    {
        for (var i = 0; i < n; i++)
        {
            Engine.Step(1f / 60f);
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void APickIsSavedAndTheGunWearsItTheOriginalEntryTakesItOff()
    {
        GameSession.Start();
        var id = Lay();
        Open();
        var rifle = Rifle104();
        // PickEntry returns null when the pick is accepted; a refusal comes back as a message
        // instead.
        Assert.Null(KitHost.PickEntry(Number("entry", id)));
        Assert.Equal(id, (string)Config("ForgeSkin.choices.json")["gear:104"]);
        // The material is swapped asynchronously, so this polls until the body material carries
        // the "ForgeSkin " prefix.
        Assert.True(GameSession.RunUntil(() => Body(rifle) == "ForgeSkin rifle_body"), Body(rifle));
        Assert.Matches(@$"slot > \d+: {Rifle} \[worn\]", Shown());

        // Entry 0 is the original look. Choosing it stores an empty string under the key instead
        // of removing the key.
        KitHost.PickEntry(0);
        Assert.Equal("", (string)Config("ForgeSkin.choices.json")["gear:104"]);
        Assert.True(GameSession.RunUntil(() => Body(rifle) == "rifle_body"));
    }

    [Fact]
    public void AColourSchemeIsSavedAfterItsDelayAndPaintsTheGun()
    {
        var id = Picked();
        var rifle = Rifle104();
        Assert.True(GameSession.RunUntil(() => Body(rifle) == "ForgeSkin rifle_body"));
        // Before any scheme is taken, the tint is the player colour's default of red.
        Assert.Equal("1,0,0", Hex(rifle));

        // Scheme 1 is Blue, since entry 0 of the scheme row is the skin's own colours.
        Assert.Null(KitHost.PickScheme(1));
        Assert.Contains("[x] Blue #0000ff", Shown());
        // The colours file is written half a second after the change, not at once.
        Assert.Null(Config("ForgeSkin.colours.json")?[id]);
        // The file is polled until the body colour is written as [0,0,1]; the gun is then checked,
        // because it repaints separately.
        Assert.True(GameSession.RunUntil(() => Config("ForgeSkin.colours.json")?[id]?["body"] is { } rgb && rgb.ToJsonString() == "[0,0,1]"));
        Assert.True(GameSession.RunUntil(() => Hex(rifle) == "0,0,1"), Hex(rifle));
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("other target")]
    public void APickThatCannotBeWornLeavesTheBaseChoice(string mistake)
    {
        GameSession.Start();
        var id = Lay();
        var active = Path.Combine(GameSession.Skins, "active.json");
        var pick = Path.Combine(GameSession.Skins, "picker-test.pick");
        try
        {
            // Writing active.json marks the laid skin as worn on gear 104 before any bad pick
            // arrives.
            File.WriteAllText(active, "{\"targets\": {\"gear:104\": \"" + id + "\"}}");
            // A pack for the pistol, named here for the rifle.
            var other = "pistol" + id;
            TestPacks.Pack(Path.Combine(GameSession.Skins, other + ".forgeskin"), $$$"""
                {"schema": 1, "id": "{{{other}}}", "target": {"weapon": "pistol", "gearId": 102},
                 "materials": [{"material": "pistol_body", "textures": {"albedo": "tex/a.png"}}]}
                """);
            // The .pick file asks for either an id that is not installed or the pistol pack on the
            // rifle's key.
            File.WriteAllText(pick, "{\"target\": \"gear:104\", \"skin\": \"" + (mistake == "missing" ? "not-installed" : other) + "\"}");
            // The kit deletes a .pick file once it has handled it, so its absence shows the
            // request was read.
            Assert.True(GameSession.RunUntil(() => !File.Exists(pick)));
            Open();
            // The earlier skin must still be marked worn, and the gun must still wear it.
            Assert.Matches($@"entry > \d+: {id} \[worn\]", Shown());
            var rifle = Rifle104();
            Assert.True(GameSession.RunUntil(() => Body(rifle) == "ForgeSkin rifle_body"));
        }
        finally { File.Delete(active); }
    }

    [Fact]
    public void WithSkinsOffOnTheSettingsPageAPickIsRefusedAndTheGunShowsItsOwnLook()
    {
        var id = Picked();
        var rifle = Rifle104();
        Assert.True(GameSession.RunUntil(() => Body(rifle) == "ForgeSkin rifle_body"));
        var cfg = Path.Combine(Paths.ConfigPath, "ForgeSkin.cfg");
        try
        {
            // Settings(true) shows the settings page, where control 0 is the Skins switch.
            Assert.True(KitHost.Settings(true));
            Assert.Contains("control 0: Skins: on", Shown());
            Assert.True(KitHost.UseControl(0, "off"));
            // Turning skins off is written to the BepInEx config file, and the rifle returns to
            // its own material.
            Assert.Contains("Enabled = false", File.ReadAllText(cfg));
            Assert.True(GameSession.RunUntil(() => Body(rifle) == "rifle_body"));

            KitHost.Settings(false);
            // While skins are off, picking is refused with this message and the saved choice stays
            // as it was.
            Assert.Equal("Skins are off in the settings.", KitHost.PickEntry(0));
            Assert.Equal(id, (string)Config("ForgeSkin.choices.json")["gear:104"]);
        }
        finally
        {
            // Skins are switched back on even if an assertion failed, so later tests do not start
            // with Enabled = false in the shared config.
            KitHost.Settings(true);
            KitHost.UseControl(0, "on");
        }
        Assert.Contains("Enabled = true", File.ReadAllText(cfg));
        Assert.True(GameSession.RunUntil(() => Body(rifle) == "ForgeSkin rifle_body"));
    }

    [Fact]
    public void YourOwnSwatchPaintsAndTheOriginalSchemeStoresNoColour()
    {
        var id = Picked();
        var rifle = Rifle104();
        // "Mine" follows the skin's schemes; taking it shows your own colour row first among the controls.
        KitHost.PickScheme(2);
        Assert.Matches(@"control 0: Body: \[#ff0000\]", Shown());
        // Swatch 5 of the Body row is #00ff2e. That gives the tint 0,1,0.18, because 0x2e is 46
        // and 46/255 rounds to 0.18.
        Assert.True(KitHost.UseControl(0, "5"));
        Assert.Contains("[x] Mine #00ff2e", Shown());
        Assert.True(GameSession.RunUntil(() => Config("ForgeSkin.colours.json")?[id]?["body"] != null));
        Assert.True(GameSession.RunUntil(() => Hex(rifle) == "0,1,0.18"), Hex(rifle));

        KitHost.PickScheme(0);
        // The skin's own colours are stored as nothing: its entry leaves the file.
        Assert.True(GameSession.RunUntil(() => Config("ForgeSkin.colours.json")?[id] == null));
        Assert.True(GameSession.RunUntil(() => Hex(rifle) == "1,0,0"));
    }

    [Fact]
    public void AnEffectTweakIsSavedUnderItsEffectKeyAndTheAuthoredSwatchTakesItOff()
    {
        var id = Picked();
        // Controls: the speed slider, then the line colour's swatches led by the authored colour.
        Assert.Matches(@"control 0: Speed · fx1: 1 \(0 to 4\)", Shown());
        Assert.True(KitHost.UseControl(0, "2.5"));
        Assert.True(KitHost.UseControl(1, "3"));
        // Effect tweaks share the skin's entry in the colours file under
        // "fx:<effect>/param/<name>" and "fx:<effect>/color/<name>". The colour is stored as four
        // numbers.
        Assert.True(GameSession.RunUntil(() => Config("ForgeSkin.colours.json")?[id] is { } fx
            && fx["fx:fx1/param/speed"]?.ToJsonString() == "[2.5]" && fx["fx:fx1/color/line"]?.AsArray().Count == 4));
        Assert.Contains("control 0: Speed · fx1: 2.5", Shown());

        // Swatch 0 is the authored colour; choosing it removes that key instead of storing a
        // colour.
        Assert.True(KitHost.UseControl(1, "0"));
        Assert.True(GameSession.RunUntil(() => Config("ForgeSkin.colours.json")?[id]?["fx:fx1/color/line"] == null));
    }

    /// <summary>Draws the gear icons the kit was asked for, as its icon rig does; what each showed.</summary>
    private static List<string> DrawIcons()
    {
        var drawn = new List<string>();
        // IconsWanted is copied before the loop, so the loop walks a fixed list while icons are
        // begun and finished.
        foreach (var range in KitHost.IconsWanted.ToList())
        {
            KitHost.BeginIcon(range);
            // The gear is found by its public name and spawned outside the menu, then destroyed
            // once FinishIcon has reported what it drew.
            var holder = Game.SpawnMenuGear(GameTable.Gears.First(g => g.Name == range.PublicGearName).Id, menu: false);
            drawn.Add(KitHost.FinishIcon(holder));
            Object.Destroy(holder.transform.parent.gameObject);
        }
        return drawn;
    }

    [Fact]
    public void IconsOfSkinnedGearAreDrawnAgainOutsideALevelAndRemembered()
    {
        GameSession.Start();
        var id = Lay();
        // The test has to begin outside a level so that icons already asked for can be drawn and
        // cleared first.
        if (GameStateManager.CurrentStateName == eGameStateName.InLevel) Game.LeaveLevel();
        // Icons asked for before are drawn first.
        Frames(10);
        DrawIcons();
        Game.EnterLevel();
        Open();
        KitHost.PickEntry(Number("entry", id));
        KitHost.ClosePicker();
        // In a level the icon waits.
        Frames(30);
        // After 30 frames inside a level the rifle's icon has still not been asked for.
        Assert.DoesNotContain(KitHost.IconsWanted, r => r.PublicGearName == Rifle);

        Game.LeaveLevel();
        Assert.True(GameSession.RunUntil(() => KitHost.IconsWanted.Any(r => r.PublicGearName == Rifle)));
        // The redrawn icon's receiver must show the skin's material.
        Assert.Contains(DrawIcons(), icon => icon.StartsWith("gear icon " + Rifle + ": receiver_r338: ForgeSkin rifle_body"));
        // icons.json remembers the redraw under the gear key as the skin id followed by "@".
        Assert.True(GameSession.RunUntil(() => ((string)Config("ForgeSkin.icons.json")?["gear:104"])?.StartsWith(id + "@") == true));
    }

    [Fact]
    public void AnItemSlotsOriginalEntryShowsTheGamesIconAgainOnceThePickIsTakenBack()
    {
        GameSession.Start();
        var id = "medi" + Guid.NewGuid().ToString("N")[..8];
        // An item pack is keyed by itemId rather than gearId, and its slot is titled "Medi Pack".
        TestPacks.Pack(Path.Combine(GameSession.Skins, id + ".forgeskin"), $$$"""
            {"schema": 1, "id": "{{{id}}}", "name": "{{{id}}}", "target": {"weapon": "medipack", "itemId": 141},
             "materials": [{"material": "pack_medi", "textures": {"albedo": "tex/a.png"}}]}
            """);
        Assert.True(GameSession.RunUntil(() => GameSession.AuthorLog().Contains($"found {id}.forgeskin")));
        Open(slot: "Medi Pack");
        Assert.Contains("entry > 0: Original [worn] <icon item icon Medi Pack", Shown());
        KitHost.PickEntry(Number("entry", id));
        Frames(10);
        KitHost.PickEntry(0);
        // After the pick is taken back, the original entry may show the game's item icon only
        // after a redraw, so this polls.
        Assert.True(GameSession.RunUntil(() => Shown().Contains("entry > 0: Original [worn] <icon item icon Medi Pack")), Shown());
    }

    [Theory]
    [InlineData(null, "the file is damaged or not a skin.")]
    [InlineData("""{"schema": 2, "id": "x"}""", "it was made for a newer ForgeSkin.")]
    public void AFailedPackIsNamedInTheInfoWithItsReason(string manifest, string why)
    {
        GameSession.Start();
        var file = "failed" + Guid.NewGuid().ToString("N")[..8] + ".forgeskin";
        var path = Path.Combine(GameSession.Skins, file);
        // A null manifest gives the first case its damaged-pack reason; the second case has a
        // manifest whose schema is 2.
        TestPacks.Pack(path, manifest);
        try
        {
            // A failure is logged as the file name followed by a colon, so this waits for the kit
            // to have tried the file.
            Assert.True(GameSession.RunUntil(() => GameSession.AuthorLog().Contains(file + ":")));
            // A valid rifle pack is laid too, so the rifle's slot has a skin to list.
            Lay();
            Open();
            Assert.Contains($"{file} did not load: {why}", Shown());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void APacksPreviewPictureShowsOnItsEntryAndASkinWithoutOneSaysSo()
    {
        GameSession.Start();
        var id = Lay();
        var plain = "plain" + Guid.NewGuid().ToString("N")[..8];
        TestPacks.Pack(Path.Combine(GameSession.Skins, plain + ".forgeskin"), $$$"""
            {"schema": 1, "id": "{{{plain}}}", "name": "{{{plain}}}", "target": {"weapon": "rifle", "gearId": 104},
             "materials": [{"material": "rifle_body", "textures": {"albedo": "tex/a.png"}}]}
            """);
        Assert.True(GameSession.RunUntil(() => GameSession.AuthorLog().Contains($"found {plain}.forgeskin")));
        Open();
        // A pack with a picture shows it as an icon on its entry, and the drawn text ends with the
        // picture's size, here 1x1.
        Assert.True(GameSession.RunUntil(() => Regex.IsMatch(Shown(), $@"entry (?:> |  )\d+: {id} <icon [^>]* 1x1>")), Shown());
        KitHost.ShowEntry(Number("entry", plain));
        Assert.Contains("This skin has no preview picture.", Shown());
    }

    [Fact]
    public void APictureThatDoesNotDecodeIsWarnedOfOnceAndItsEntryKeepsTheDefaultIcon()
    {
        GameSession.Start();
        var bad = "bad" + Guid.NewGuid().ToString("N")[..8];
        TestPacks.Pack(Path.Combine(GameSession.Skins, bad + ".forgeskin"), $$$"""
            {"schema": 1, "id": "{{{bad}}}", "name": "{{{bad}}}", "target": {"weapon": "rifle", "gearId": 104}, "picture": "tex/b.png"}
            """, new() { ["tex/b.png"] = [.. TestPacks.Png()[..8], .. new byte[64]] });
        Assert.True(GameSession.RunUntil(() => GameSession.AuthorLog().Contains($"found {bad}.forgeskin")));
        Open();
        // This runs the session for one second with no success condition, giving any repeated
        // decode attempts time to log.
        var end = DateTime.UtcNow.AddSeconds(1);
        GameSession.RunUntil(() => DateTime.UtcNow > end);
        // The warning must appear exactly once, and the entry line must end at the skin's name
        // with no icon part.
        Assert.Single(Regex.Matches(GameSession.AuthorLog(), $"picture of {bad}: not decoded"));
        Assert.Matches($@"(?m)entry (?:> |  )\d+: {bad}$", Shown());
    }

    [Fact]
    public void TheMasterDressesABotIntoBotsJsonAndNotIntoTheirOwnChoices()
    {
        GameSession.Start();
        var id = Lay();
        // The bot's id is the first eight bytes of a new GUID read as an unsigned 64-bit number.
        var bot = Game.Join("bot" + id, BitConverter.ToUInt64(Guid.NewGuid().ToByteArray()), bot: true);
        var bots = Path.Combine(Paths.BepInExRootPath, "ForgeSkin", "bots.json");
        try
        {
            // The local player's own choice is recorded first, so the test can show that dressing
            // the bot leaves it untouched.
            var mine = (string)Config("ForgeSkin.choices.json")?["gear:104"];
            Open(bot);
            Assert.Contains($"picker (for bot{id}):", Shown());
            KitHost.PickEntry(Number("entry", id));
            var slot = bot.PlayerSlotIndex().ToString();
            // bots.json sits under the BepInEx root rather than the config folder, keyed by the
            // bot's slot index and then the gear key.
            Assert.Equal(id, (string)JsonNode.Parse(File.ReadAllText(bots))[slot]["gear:104"]);
            Assert.Equal(mine, (string)Config("ForgeSkin.choices.json")?["gear:104"]);
            Assert.Matches($@"entry > \d+: {id} \[worn\]", Shown());

            KitHost.PickEntry(0);
            // Unlike the player's own choices, taking a bot's pick back removes the gear key
            // rather than storing an empty string.
            Assert.Null(JsonNode.Parse(File.ReadAllText(bots))[slot]["gear:104"]);
        }
        finally { Game.Leave(bot); }
    }
}
