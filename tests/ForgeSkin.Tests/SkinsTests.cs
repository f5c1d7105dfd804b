/*
 * Lays packs into the running shared session and checks, through the author log and the logged
 * lines, which ones the plug-in reads, re-reads, reports or prefers. Each pack gets a fresh id and
 * a gear id of its own, both derived from that id, so tests sharing the session never compete for
 * one target. The tests wait on log text with GameSession.RunUntil, not on plug-in state. The
 * sources covered are packs handed over by another plug-in, files saved over a pack, pick files,
 * duplicate ids, and forgeskin.forge markers under plugins.
 */
using BepInEx;
using ForgeCore;
using ForgeSkin.Plugin;
using Xunit;

namespace ForgeSkin.Tests;

/// <summary>Packs from every source, their changes and the editor's commands, in the running plug-in.</summary>
[Collection("game")]
public class SkinsTests
{
    // Each pack targets a gear of its own that no other test wears, since a pack outside the skins folder claims
    // its target.
    private static string Manifest(string id, params string[] materials) =>
        $$"""{"schema": 1, "id": "{{id}}", "name": "{{id}}", "author": "me", "target": {"weapon": "rifle", "gearId": {{Key(id)[5..]}}}, "materials": [""" +
        string.Join(", ", materials.Select(m => "{\"material\": \"" + m + "\", \"textures\": {\"albedo\": \"tex/a.png\"}}")) + "]}";

    /// <summary>
    /// Eight hex digits of a new Guid keep ids from clashing across tests and reruns in the one
    /// session.
    /// </summary>
    private static string NewId(string what) => what + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The cast to uint comes before the modulo, so the result is never negative and always falls
    /// between 90000 and 98999; for a hash of -1 it gives 90000 + 4294967295 % 9000 = gear:95295.
    /// String hashes are stable only within one process, so the manifest and the pick must both
    /// compute this in the same run.
    /// </summary>
    private static string Key(string id) => "gear:" + (90000 + (uint)id.GetHashCode() % 9000);

    /// <summary>
    /// Matches the author log's "found" line, whose material count is how a re-read pack is told
    /// from its first read.
    /// </summary>
    private static bool Found(string file, string id, int materials = 1) =>
        GameSession.AuthorLog().Contains($"found {file}: id {id}, {materials} materials");

    /// <summary>
    /// Returns null when no line matches, which lets the tests wait on it with RunUntil. Readers
    /// lock the list while scanning it.
    /// </summary>
    private static string LoggedLine(string start)
    {
        lock (GameSession.Logged) return GameSession.Logged.FirstOrDefault(l => l.StartsWith(start));
    }

    private static string Failures() { lock (GameSession.Logged) return string.Join("\n", GameSession.Logged); }

    [Fact]
    public void APackAnotherPluginRegistersWhileRunningIsRead()
    {
        GameSession.Start();
        var id = NewId("handed");
        var folder = Directory.CreateDirectory(Path.Combine(GameSession.Root, "other-" + id)).FullName;
        TestPacks.Pack(Path.Combine(folder, id + ".forgeskin"), Manifest(id, "gun_body"));
        // Handed over once the session has read its folders, so the hand-over alone brings the pack in.
        TestPacks.Pack(Path.Combine(GameSession.Skins, id + "-first.forgeskin"), Manifest(id + "-first", "gun_body"));
        // Waiting for the first pack to be found proves the session has already scanned its
        // folders. The pack laid outside them can then only arrive through Register.
        Assert.True(GameSession.RunUntil(() => Found(id + "-first.forgeskin", id + "-first")), GameSession.AuthorLog());
        File.Delete(Path.Combine(GameSession.Skins, id + "-first.forgeskin"));
        SkinPacks.Register(Path.Combine(folder, id + ".forgeskin"));
        Assert.True(GameSession.RunUntil(() => Found(id + ".forgeskin", id)), GameSession.AuthorLog());
    }

    [Fact]
    public void APackChangedInTheSkinsFolderIsReadAgain()
    {
        GameSession.Start();
        var id = NewId("changed");
        var pack = Path.Combine(GameSession.Skins, id + ".forgeskin");
        TestPacks.Pack(pack, Manifest(id, "gun_body"));
        Assert.True(GameSession.RunUntil(() => Found(id + ".forgeskin", id)), GameSession.AuthorLog());

        // The editor saves a new version over it, as a whole file.
        var next = Path.Combine(GameSession.Root, id + ".new");
        TestPacks.Pack(next, Manifest(id, "gun_body", "gun_grip"));
        // Moving a fully written temp file over the pack means the watcher never sees a
        // half-written zip. The second read is told apart by its two materials.
        File.Move(next, pack, overwrite: true);
        Assert.True(GameSession.RunUntil(() => Found(id + ".forgeskin", id, 2)), GameSession.AuthorLog());
        File.Delete(pack);
    }

    [Fact]
    public void APickFileIsAppliedSavedAndDeleted()
    {
        GameSession.Start();
        var id = NewId("picked");
        TestPacks.Pack(Path.Combine(GameSession.Skins, id + ".forgeskin"), Manifest(id, "gun_body"));
        var pick = Path.Combine(GameSession.Skins, id + ".pick");
        File.WriteAllText(pick, $$"""{"target": "{{Key(id)}}", "skin": "{{id}}"}""");
        var choices = Path.Combine(Paths.ConfigPath, "ForgeSkin.choices.json");
        // Both conditions must hold: the pick is consumed (deleted), and its target-to-skin pair
        // has been saved in the config folder's choices file.
        Assert.True(GameSession.RunUntil(() => !File.Exists(pick) && File.Exists(choices)
            && File.ReadAllText(choices).Contains($"\"{Key(id)}\": \"{id}\"")), GameSession.AuthorLog());
        File.Delete(Path.Combine(GameSession.Skins, id + ".forgeskin"));
    }

    [Fact]
    public void AMalformedPickIsReportedAndDeleted()
    {
        GameSession.Start();
        var name = NewId("bad") + ".pick";
        var pick = Path.Combine(GameSession.Skins, name);
        // The raw string has no skin and no closing brace, so the pick is neither a complete
        // object nor a target and skin.
        File.WriteAllText(pick, """{"target": "gear:101" """);
        Assert.True(GameSession.RunUntil(() => !File.Exists(pick)
            && LoggedLine($"skin-active-entry-invalid: {name}: not a target and skin") != null), Failures());
    }

    // Of two packs with one id the newest is used; at equal write times the skins folder's, then the first by
    // path, case ignored (an ordinal order would put B before a).
    [Theory]
    [InlineData("skins", 2020, "plugins", 2021, "a")]
    [InlineData("skins", 2021, "plugins", 2020, "B")]
    [InlineData("skins", 2021, "plugins", 2021, "B")]
    [InlineData("plugins", 2021, "plugins", 2021, "a")]
    public void OfTwoPacksWithOneIdTheNewestIsUsedThenTheSkinsFoldersThenThePathOrder(string bWhere, int bYear, string aWhere, int aYear, string used)
    {
        GameSession.Start();
        var id = NewId("clash");
        var own = Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "handed-" + id)).FullName;
        string Lay(string where, string name, int year)
        {
            var file = Path.Combine(where == "skins" ? GameSession.Skins : own, name + ".forgeskin");
            // Packing under a temp name, setting the time, then moving lets the pack appear with
            // its chosen write time already set.
            var temp = Path.Combine(GameSession.Root, id + name);
            TestPacks.Pack(temp, Manifest(id, "gun_body"));
            File.SetLastWriteTimeUtc(temp, new DateTime(year, 6, 1, 0, 0, 0, DateTimeKind.Utc));
            File.Move(temp, file);
            // Only packs outside the skins folder need handing over; the skins folder is followed
            // by the plug-in itself.
            if (where != "skins") SkinPacks.Register(file);
            return file;
        }
        // Names of their own, since a file put back with the write time it had is not read again.
        var files = new[] { Lay(bWhere, "B" + id, bYear), Lay(aWhere, "a" + id, aYear) };

        string line = null;
        Assert.True(GameSession.RunUntil(() => (line = LoggedLine($"skin-pack-duplicate-id: two packs share id {id}; ")) != null), Failures());
        // Only the part of the line before " is used" names the kept pack. The loser is named
        // after it, so the checks look at this prefix alone.
        var kept = line[..line.IndexOf(" is used")];
        var winner = used == "B" ? bWhere : aWhere;
        // For the third row both years are 2021, so the skins folder's B wins. In the fourth row
        // both packs are under plugins, and a comes first because case is ignored.
        Assert.Contains(winner == "skins" ? $"the skins folder's {used}{id}.forgeskin" : $"plugins/handed-{id}/{used}{id}.forgeskin", kept);
        Assert.DoesNotContain((used == "B" ? "a" : "B") + id + ".forgeskin", kept);
        // Only the skins folder's copies are deleted. The plugin-folder packs stay on disk.
        foreach (var f in files.Where(f => f.StartsWith(GameSession.Skins))) File.Delete(f);
    }

    // A forgeskin.forge marker names its folder's packs, one a line; other entries are reported and the rest
    // loaded, and a pack no marker names is reported as misplaced. Turning Development on reads them at once.
    [Fact]
    public void MarkerEntriesNameTheirFoldersPacksAndTheOthersAreReported()
    {
        GameSession.Start();
        var id = NewId("marked");
        var folder = Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "mod-" + id, "packs")).Parent!.FullName;
        TestPacks.Pack(Path.Combine(folder, "packs", id + ".forgeskin"), Manifest(id, "gun_body"));
        TestPacks.Pack(Path.Combine(folder, "stray.forgeskin"), Manifest(id + "-stray", "gun_body"));
        TestPacks.Pack(Path.Combine(Paths.PluginPath, id + "-out.forgeskin"), Manifest(id + "-out", "gun_body"));
        var marker = Path.Combine(folder, SkinPacks.Marker);
        // A comment, a blank line and a padded entry are accepted. The last three entries give the
        // three marker errors expected below.
        File.WriteAllLines(marker, ["# the packs", "", $" packs/{id}.forgeskin ", "missing.forgeskin", "readme.txt", $"../{id}-out.forgeskin"]);

        var development = Settings.Bind(ForgeSkinPlugin.Guid, "General", "Development", false, "", null);
        var was = development.Value;
        // Turning Development on makes the plug-in read the plugins tree at once, which is what
        // lets RunUntil see these lines. The finally block puts the old value back.
        development.Value = true;
        try
        {
            var stray = Path.Combine(folder, "stray.forgeskin");
            string[] expected =
            [
                $"skin-marker-entry-invalid: {marker}: missing.forgeskin not found",
                $"skin-marker-entry-invalid: {marker}: readme.txt is not a .forgeskin pack",
                $"skin-marker-entry-invalid: {marker}: ../{id}-out.forgeskin is outside the marker's folder",
                $"skin-pack-misplaced: {stray} is under plugins but no {SkinPacks.Marker} names it",
            ];
            Assert.True(GameSession.RunUntil(() => Found(id + ".forgeskin", id) && expected.All(e => LoggedLine(e) != null)),
                Failures() + "\n" + GameSession.AuthorLog());
            Assert.DoesNotContain("found stray.forgeskin", GameSession.AuthorLog());
            Assert.DoesNotContain($"found {id}-out.forgeskin", GameSession.AuthorLog());
        }
        finally
        {
            // Deleting the whole mod folder removes the marker and both of its packs.
            Directory.Delete(folder, true);
            File.Delete(Path.Combine(Paths.PluginPath, id + "-out.forgeskin"));
            development.Value = was;
        }
    }
}
