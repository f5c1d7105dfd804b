// The start of the program: does BepInEx's part (folders, Paths, creating the plug-in and calling Load) and the
// game's part (its frames, its lobby and level, the player's actions), reading the actions as lines from standard
// input and printing what a player would see. It calls the game's, the loader's and the framework's host entry
// points only; the plug-in is reached through them, as in the game.
//
//   dotnet run --project examples/Host -- <root> [--player <name>] [--mate <name>]... [--bot <name>]... [--lobby <dir>] [--register <pack>]...
using System.Globalization;
using BepInEx;
using BepInEx.Logging;
using GameHost;
using Gear;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeSkin.Host;

public static partial class Program
{
    static string _root;
    static BepInEx.Configuration.ConfigFile _config;
    static long _logRead;
    static InventorySlot _lastSlot = InventorySlot.GearStandard;

    public static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.Length == 0 || args[0].StartsWith("-") || args.Length % 2 == 0)
        {
            Console.WriteLine("usage: Host <root> [--player <name>] [--mate <name>]... [--bot <name>]... [--lobby <dir>] [--register <pack>]...");
            return 2;
        }
        _root = Path.GetFullPath(args[0]);
        string self = "Player", lobby = null;
        var mates = new List<string>();
        var bots = new List<string>();
        var handed = new List<string>();
        for (int i = 1; i < args.Length; i += 2)
            switch (args[i])
            {
                case "--player": self = args[i + 1]; break;
                case "--mate": mates.Add(args[i + 1]); break;
                case "--bot": bots.Add(args[i + 1]); break;
                case "--lobby": lobby = Path.GetFullPath(args[i + 1]); break;
                case "--register": handed.Add(Path.GetFullPath(args[i + 1])); break;
                default: Console.WriteLine("unknown option " + args[i]); return 2;
            }

        // BepInEx's part: its folders and paths, then the plug-in created and loaded as the chainloader does.
        string bepInEx = Path.Combine(_root, "BepInEx");
        Paths.BepInExRootPath = bepInEx;
        Paths.PluginPath = Directory.CreateDirectory(Path.Combine(bepInEx, "plugins")).FullName;
        Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(bepInEx, "config")).FullName;
        Network.Folder = lobby;
        Speakers.Played += play => Console.WriteLine("sound: " + play);
        VisualHost.LoadShaders();
        var plugin = new ForgeSkin.Plugin.ForgeSkinPlugin();
        _config = plugin.Config;
        plugin.Load();
        // Another plug-in loaded after it hands packs over, as its own Load would.
        foreach (var pack in handed) ForgeSkin.Plugin.SkinPacks.Register(pack);

        // The game's part: its managers and data, the session's players (in name order, so hosts sharing a lobby
        // folder agree on slots and master), then the lobby.
        Game.Start();
        var humans = mates.Append(self).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();
        foreach (var name in humans) Game.Join(name, Lookup(name), local: name == self, master: name == humans[0]);
        foreach (var name in bots) Game.Join(name, Lookup(name), bot: true);
        Game.Lobby();
        Console.WriteLine($"host: root {_root}, player {self} ({Lookup(self)}), lobby folder {lobby ?? "(own)"}; type help");
        Shown();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words[0] == "quit") break;
            try
            {
                if (Commands.TryGetValue(words[0], out var command)) command.Run(words[1..]);
                else Help();
            }
            catch (Exception e)
            {
                // Words that did not fit the command get its usage; a fault elsewhere, its whole trace.
                if (e is FormatException or ArgumentException or InvalidOperationException || Thrower(e) == typeof(Program).Assembly)
                    Console.WriteLine($"error: {e.Message} (usage: {words[0]} {Commands[words[0]].Usage.Trim()})");
                else Console.WriteLine("error: " + e);
            }
            Shown();
        }
        // Quitting: the engine's quit callbacks, then the process ends.
        Engine.QuitApplication();
        Shown();
        Console.WriteLine("host: quit");
        return 0;
    }

    /// <summary>The assembly whose code threw (the runtime's own throw helpers skipped).</summary>
    static System.Reflection.Assembly Thrower(Exception e) =>
        new System.Diagnostics.StackTrace(e).GetFrames().Select(f => f.GetMethod()?.DeclaringType?.Assembly)
            .FirstOrDefault(a => a != null && a != typeof(object).Assembly);

    const float Frame = 1f / 60f;
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    static double _frameEnd;

    /// <summary>One frame of the game, kept to the wall clock as the game's frames are, so work the plug-in runs
    /// on other threads (reading packs, watching folders) takes its real time.</summary>
    static void Step()
    {
        _frameEnd = Math.Max(_frameEnd, Clock.Elapsed.TotalSeconds) + Frame;
        Engine.Step(Frame);
        double left = _frameEnd - Clock.Elapsed.TotalSeconds;
        if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
    }

    /// <summary>A player's lookup, the same for a name in every host process.</summary>
    static ulong Lookup(string name)
    {
        uint h = 2166136261;
        foreach (char c in name) h = (h ^ c) * 16777619;
        return 76561190000000000UL + h;
    }

    /// <summary>What shows up by itself after an action: chat notices, and the picker when it changed.</summary>
    static void Shown()
    {
        foreach (var notice in KitHost.TakeChatNotices()) Console.WriteLine("chat: " + notice);
        if (KitHost.PickerOpen && KitHost.PickerChanged) Picker();
    }

    static void Picker()
    {
        foreach (var text in KitHost.Draw()) Console.WriteLine(text);
    }

    static void Help()
    {
        Console.WriteLine("commands:");
        foreach (var (word, command) in Commands) Console.WriteLine($"  {word} {command.Usage}");
        Console.WriteLine("  quit   (runs the quit callbacks and ends)");
        Console.WriteLine("  a trailing @name acts as or on that player instead of the local one");
    }

    // ----- what the commands act on

    static SNet_Player PlayerNamed(string name) =>
        SNet.LobbyPlayers.FirstOrDefault(p => p.NickName == name) ?? throw new ArgumentException("no player " + name);

    /// <summary>Splits a trailing @name off the words: the agent acted on (the local one by default).</summary>
    static PlayerAgent Agent(ref string[] words)
    {
        var player = SNet.LocalPlayer;
        if (words.Length > 0 && words[^1].StartsWith('@'))
        {
            player = PlayerNamed(words[^1][1..]);
            words = words[..^1];
        }
        return Game.Agent(player) ?? throw new InvalidOperationException(player.NickName + " has no agent: enter a level first (level)");
    }

    static PlayerAgent Agent(string[] words) => Agent(ref words);

    static int Int(string[] words, int at, int otherwise) => words.Length > at ? int.Parse(words[at]) : otherwise;

    static float Float(string[] words, int at, float otherwise) => words.Length > at ? float.Parse(words[at], CultureInfo.InvariantCulture) : otherwise;

    static bool On(string word) => word switch
    {
        "on" or "down" or "true" or "1" => true,
        "off" or "up" or "false" or "0" => false,
        _ => throw new ArgumentException("on or off, not " + word),
    };

    static GameTable.GearSpec GearOf(string word) => word switch
    {
        "gun" => GameTable.Gears.First(g => g.Slot == InventorySlot.GearStandard),
        "special" => GameTable.Gears.First(g => g.Slot == InventorySlot.GearSpecial),
        "melee" => GameTable.Gears.First(g => g.Slot == InventorySlot.GearMelee),
        "tool" => GameTable.Gears.First(g => g.Slot == InventorySlot.GearClass),
        _ => GameTable.Gear(uint.Parse(word)) ?? throw new ArgumentException("no gear " + word + " (gears lists them)"),
    };

    static InventorySlot SlotOf(string word) => word switch
    {
        "standard" or "gun" => InventorySlot.GearStandard,
        "special" => InventorySlot.GearSpecial,
        "melee" => InventorySlot.GearMelee,
        "class" or "tool" => InventorySlot.GearClass,
        "pack" => InventorySlot.ResourcePack,
        "consumable" => InventorySlot.Consumable,
        _ when uint.TryParse(word, out var id) && GameTable.Gear(id) is { } g => g.Slot,
        _ when uint.TryParse(word, out var id) && GameTable.Item(id) is { } i => i.Slot,
        _ => Enum.Parse<InventorySlot>(word, true),
    };

    static string Describe(ItemEquippable item) =>
        item == null ? "nothing" : $"{item.PublicName} ({item.name}), clip {item.GetCurrentClip()}/{item.ClipSize}" +
                                   (item.IsReloading ? ", reloading" : "");

    static void Inventory(PlayerAgent agent)
    {
        Console.WriteLine($"{agent.Owner.NickName}: wielding {Describe(Game.Wielded(agent))}");
        foreach (var (slot, item) in agent.Inventory.m_items.OrderBy(p => p.Key))
            Console.WriteLine($"  {slot}: {Describe(item)}");
        if (PlayerBackpackManager.Backpacks.TryGetValue(agent.Owner.Lookup, out var pack))
            Console.WriteLine("  ammo in pack: " + string.Join(", ", pack.AmmoStorage.InPack.Select(p => $"{p.Key} {p.Value}")));
        Console.WriteLine($"  health {agent.Damage.Health:0.#}/{agent.Damage.HealthMax:0.#}, {agent.Locomotion.m_currentState?.GetType().Name}");
    }

    static IEnumerable<GameObject> AllObjects()
    {
        var stack = new Stack<Transform>(EngineScene.Roots().Reverse().Select(r => r.transform));
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            yield return t.gameObject;
            for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
        }
    }

    static void PrintLog()
    {
        string file = Path.Combine(Paths.BepInExRootPath, "ForgeSkin", "forgeskin.log");
        if (!File.Exists(file)) { Console.WriteLine("log: no forgeskin.log"); return; }
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length < _logRead) _logRead = 0;
        stream.Seek(_logRead, SeekOrigin.Begin);
        using var reader = new StreamReader(stream);
        string text = reader.ReadToEnd();
        _logRead = stream.Length;
        foreach (var l in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine("log: " + l.TrimEnd('\r'));
    }

    /// <summary>A setting changed while running, as a config manager does: the entry reads its new text.</summary>
    static void Set(string key, string value)
    {
        int dot = key.LastIndexOf('.');
        if (dot <= 0) throw new ArgumentException("Section.Key, such as General.Charms");
        string section = key[..dot], name = key[(dot + 1)..];
        var lines = File.ReadAllLines(_config.ConfigFilePath).ToList();
        string at = null;
        int found = -1;
        for (int i = 0; i < lines.Count && found < 0; i++)
        {
            var l = lines[i].Trim();
            if (l.StartsWith('[') && l.EndsWith(']')) at = l[1..^1];
            else if (at == section && l.Contains('=') && l[..l.IndexOf('=')].Trim() == name) found = i;
        }
        if (found < 0) throw new ArgumentException("no setting " + key + " in " + _config.ConfigFilePath);
        lines[found] = name + " = " + value;
        File.WriteAllLines(_config.ConfigFilePath, lines);
        _config.Reload();
        Console.WriteLine(File.ReadAllLines(_config.ConfigFilePath).First(l => l.StartsWith(name + " =")));
    }
}
