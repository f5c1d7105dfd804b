// Stand-in for the framework mod's ForgeUI kit (UIKit, UIKitMod, lobby buttons, UIText, the text
// tables, chat notices and the open picker): the framework cannot be had here. It keeps the lobby
// buttons and the picker's state and calls a PickerSource's overrides as the kit does; nothing is
// drawn. The host reaches it through GameHost.KitHost.
//
// A mod's text table is the embedded resource "<Mod>.text.json" of the assembly that calls
// UIKit.Mod(<Mod>): one JSON object of key -> text, the text a .NET format string ({0}, {1}...).
// A key the table lacks reads as the key itself.
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CellMenu;
using UnityEngine;

namespace ForgeUI;

public enum LobbyArea { Header }

public enum LobbyWidth { Full }

/// <summary>A text shown by the kit: a key into the mod's table.</summary>
public sealed class UIText
{
    public string KeyName { get; private init; }

    public static UIText Key(string key) => new() { KeyName = key };

    internal string Read(UIKitMod mod) => mod.Text(KeyName);
}

/// <summary>A button in a player's lobby bar.</summary>
public sealed class LobbyButton
{
    internal LobbyButton(UIKitMod mod, string id, UIText label,
        Action<CM_PlayerLobbyBar> click, Func<CM_PlayerLobbyBar, bool> visible)
    {
        Mod = mod; Id = id; Label = label; Click = click; Visible = visible;
    }

    public UIKitMod Mod { get; }
    public string Id { get; }
    public UIText Label { get; }
    internal Action<CM_PlayerLobbyBar> Click { get; }
    internal Func<CM_PlayerLobbyBar, bool> Visible { get; }

    /// <summary>Set when the button has nothing to do with the character's apparel, so the kit
    /// keeps it out of the apparel row.</summary>
    public bool WithoutApparel { get; set; }

    internal bool ShowsFor(CM_PlayerLobbyBar bar) => Visible == null || Visible(bar);
}

/// <summary>One mod's place in the kit: its buttons, key actions and text table.</summary>
public sealed class UIKitMod
{
    private readonly Dictionary<string, string> _texts;

    internal UIKitMod(string name, Dictionary<string, string> texts)
    {
        Name = name;
        _texts = texts;
    }

    public string Name { get; }

    /// <summary>The table's text for a key with its arguments filled in; the key itself when the
    /// table has none.</summary>
    public string Text(string key, params object[] args)
    {
        if (!_texts.TryGetValue(key, out var text)) return key;
        return args is { Length: > 0 } ? string.Format(CultureInfo.InvariantCulture, text, args) : text;
    }

    /// <summary>Adds a button to each player's lobby bar; null when this mod already has a button
    /// of that id.</summary>
    public LobbyButton AddLobbyButton(string id, LobbyArea area, LobbyWidth width, UIText label,
        Action<CM_PlayerLobbyBar> onClick, Func<CM_PlayerLobbyBar, bool> visible = null)
    {
        if (UIKit.Buttons.Exists(b => b.Mod == this && b.Id == id)) return null;
        var button = new LobbyButton(this, id, label, onClick, visible);
        UIKit.Buttons.Add(button);
        return button;
    }

    /// <summary>Adds a key the player can bind in the kit's key settings.</summary>
    public KeyAction AddKeyAction(string id, string labelKey, string groupKey, string defaultKey,
        KeyMode mode, string context, KeyModes modes)
    {
        if (UIKit.Keys.Exists(k => k.Mod == this && k.Id == id))
            throw new InvalidOperationException($"{Name}: key action {id} is already added");
        var key = new KeyAction(this, id, Text(labelKey), defaultKey, mode);
        UIKit.Keys.Add(key);
        return key;
    }
}

public static partial class UIKit
{
    private static readonly Dictionary<string, UIKitMod> Mods = new(StringComparer.Ordinal);
    internal static readonly List<LobbyButton> Buttons = new();
    internal static readonly List<KeyAction> Keys = new();
    internal static readonly List<string> ChatNotices = new();
    private static readonly Dictionary<string, Sprite> Icons = new(StringComparer.Ordinal);

    /// <summary>The game's language tag, such as "en" or "zh-CN".</summary>
    public static string Language { get; internal set; } = "en";

    /// <summary>True while one of the game's own screens (map, menu, chat...) is open.</summary>
    public static bool GameScreenOpen { get; internal set; }

    /// <summary>The mod's place in the kit, made on first use with the text table of the calling
    /// assembly.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static UIKitMod Mod(string name)
    {
        var caller = Assembly.GetCallingAssembly();
        lock (Mods)
        {
            if (!Mods.TryGetValue(name, out var mod))
                Mods[name] = mod = new UIKitMod(name, ReadTable(caller, name));
            return mod;
        }
    }

    private static Dictionary<string, string> ReadTable(Assembly assembly, string mod)
    {
        using var stream = assembly.GetManifestResourceStream(mod + ".text.json");
        if (stream == null) return new();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }

    /// <summary>Shows a line in the game's chat as a notice from the kit.</summary>
    public static void PostChatNotice(string text)
    {
        lock (ChatNotices) ChatNotices.Add(text);
    }

    /// <summary>A sprite for the picture in the bytes (PNG or JPEG), made once per name.</summary>
    public static Sprite LoadIcon(byte[] bytes, string name)
    {
        if (Icons.TryGetValue(name, out var kept) && kept != null) return kept;
        var image = StbImageSharp.ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        var texture = new Texture2D(image.Width, image.Height, TextureFormat.RGBA32, false) { name = name };
        texture.LoadRawTextureData(image.Data);
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0, 0, image.Width, image.Height), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return Icons[name] = sprite;
    }
}
