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
        Root = Path.Combine(Path.GetTempPath(), "forgeskin-plugin-" + Guid.NewGuid().ToString("N"));
        Paths.BepInExRootPath = Root;
        Paths.ConfigPath = Path.Combine(Root, "config");
        Paths.PluginPath = Path.Combine(Root, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Skins);
        before?.Invoke(Root);
        VisualHost.LoadShaders();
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

/// <summary>Skin packs the tests make.</summary>
internal static class TestPacks
{
    /// <summary>A pack: its manifest (none when null), the picture tex/a.png, a red pixel, and any more files.</summary>
    public static void Pack(string path, string manifest, Dictionary<string, byte[]> more = null)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        var files = new Dictionary<string, byte[]> { ["tex/a.png"] = Png() };
        if (manifest != null) files[SkinPack.ManifestName] = Encoding.UTF8.GetBytes(manifest);
        foreach (var (name, bytes) in more ?? []) files[name] = bytes;
        foreach (var (name, bytes) in files)
        {
            using var s = zip.CreateEntry(name).Open();
            s.Write(bytes);
        }
    }

    /// <summary>A PNG of one red pixel.</summary>
    public static byte[] Png()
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
}
