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

/// <summary>The one stand-in game and loaded plug-in that the tests of this process share: the plug-in loads
/// once, as BepInEx loads it once.</summary>
internal static class GameSession
{
    public static string Root { get; private set; }
    public static SNet_Player Me { get; private set; }

    /// <summary>The errors and warnings the loader logged since the session started.</summary>
    public static readonly List<string> Logged = [];

    public static string Skins => Path.Combine(Root, "ForgeSkin", "skins");

    /// <summary>Starts the game and loads the plug-in on a temporary BepInEx folder, <paramref name="before"/>
    /// laying files into it first; a session already running is joined, its folder used as it is.</summary>
    public static void Start(Action<string> before = null)
    {
        if (Root != null) return;
        lock (Logger.Listeners) Logger.Listeners.Add(new Listener());
        if (KitHost.KeyActions().Count > 0)
        {
            // Another test class loaded the plug-in on its own folder.
            Root = Paths.BepInExRootPath;
            Me = SNet.LocalPlayer;
            return;
        }
        Root = Path.Combine(Path.GetTempPath(), "forgeskin-plugin-" + Guid.NewGuid().ToString("N"));
        Paths.BepInExRootPath = Root;
        Paths.ConfigPath = Path.Combine(Root, "config");
        Paths.PluginPath = Path.Combine(Root, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Skins);
        before?.Invoke(Root);
        Game.Start();
        Me = Game.Join("me", 1, local: true, master: true);
        new ForgeSkinPlugin().Load();
    }

    /// <summary>Runs frames until <paramref name="done"/> holds, giving the folder watcher and the scan's worker
    /// real time; false after ten seconds.</summary>
    public static bool RunUntil(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end;)
        {
            Engine.Step(1f / 60f);
            if (done()) return true;
            Thread.Sleep(5);
        }
        return false;
    }

    /// <summary>forgeskin.log as it stands, read beside the plug-in's open writer.</summary>
    public static string AuthorLog()
    {
        using var stream = new FileStream(Path.Combine(Root, "ForgeSkin", "forgeskin.log"), FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    private sealed class Listener : ILogListener
    {
        public void LogEvent(ManualLogSource source, LogLevel level, string text)
        {
            if (level is LogLevel.Error or LogLevel.Warning) lock (Logged) Logged.Add(text);
        }
    }
}

/// <summary>The plug-in started from Load in the stand-in game, and the skin packs it reads.</summary>
[Collection("game")]
public class PluginTests
{
    private static readonly string Manifest = """
        {"schema": 1, "id": "%ID%", "name": "Red", "author": "me",
         "target": {"weapon": "rifle", "gearId": 101},
         "materials": [{"material": "gun_body", "textures": {"albedo": "tex/a.png"}}]}
        """;

    /// <summary>A pack: its manifest (none when null) and the picture it names, a red pixel.</summary>
    private static void Pack(string path, string manifest)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        var files = new Dictionary<string, byte[]> { ["tex/a.png"] = Png() };
        if (manifest != null) files[SkinPack.ManifestName] = Encoding.UTF8.GetBytes(manifest);
        foreach (var (name, bytes) in files)
        {
            using var s = zip.CreateEntry(name).Open();
            s.Write(bytes);
        }
    }

    /// <summary>A PNG of one red pixel.</summary>
    private static byte[] Png()
    {
        static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
        static byte[] Chunk(string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var crc = ~0u;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            return [.. BigEndian((uint)data.Length), .. body, .. BigEndian(~crc)];
        }
        using var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, true)) z.Write([0, 255, 0, 0, 255]);
        return [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10,
            .. Chunk("IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0]), .. Chunk("IDAT", pixels.ToArray()), .. Chunk("IEND", [])];
    }

    [Fact]
    public void LoadFindsTheGoodPackAndRejectsTheBrokenOneWithItsCode()
    {
        var id = "good" + Guid.NewGuid().ToString("N")[..8];
        void Lay(string skins)
        {
            Pack(Path.Combine(skins, id + ".forgeskin"), Manifest.Replace("%ID%", id));
            Pack(Path.Combine(skins, id + "-broken.forgeskin"), null);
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
        Pack(Path.Combine(GameSession.Skins, id + ".forgeskin"), Manifest.Replace("%ID%", id));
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
