// Stand-in for the framework mod's ForgeUI key actions (KeyAction, KeyMode, KeyModes): a key a mod
// adds to the kit's key settings. The framework cannot be had here; the host presses and releases
// the key through GameHost.KitHost, and the action keeps its state.
namespace ForgeUI;

/// <summary>How a key turns its action on: while held.</summary>
public enum KeyMode { Hold }

/// <summary>The modes the player may choose from in the key settings.</summary>
[Flags]
public enum KeyModes { Hold = 1, Toggle = 2, All = Hold | Toggle }

public sealed class KeyAction
{
    internal KeyAction(UIKitMod mod, string id, string label, string key, KeyMode mode)
    {
        Mod = mod; Id = id; Label = label; Key = key; Mode = mode;
    }

    public UIKitMod Mod { get; }
    public string Id { get; }
    public string Label { get; }
    /// <summary>The bound key, the mod's default.</summary>
    public string Key { get; }
    public KeyMode Mode { get; }

    /// <summary>True while the action is on: while its key is held.</summary>
    public bool Active { get; internal set; }
}
