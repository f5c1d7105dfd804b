// Stand-in for the framework mod's ForgeUI key actions (KeyAction, KeyMode, KeyModes): a key a mod
// adds to the kit's key settings. The framework cannot be had here; the host presses and releases
// the key through GameHost.KitHost, and the action keeps its state.
namespace ForgeUI;

/// <summary>How a key turns its action on: while held, or each press on and off.</summary>
public enum KeyMode { Hold, Toggle }

/// <summary>The modes the player may choose from in the key settings.</summary>
[Flags]
public enum KeyModes { Hold = 1, Toggle = 2, All = Hold | Toggle }

public sealed class KeyAction
{
    internal KeyAction(UIKitMod mod, string id, string label, string group, string key, KeyMode mode,
        string context, KeyModes modes)
    {
        Mod = mod; Id = id; Label = label; Group = group; Key = key; Mode = mode; Context = context; Modes = modes;
    }

    public UIKitMod Mod { get; }
    public string Id { get; }
    public string Label { get; }
    public string Group { get; }
    /// <summary>The bound key, the mod's default until the player binds another.</summary>
    public string Key { get; internal set; }
    public KeyMode Mode { get; internal set; }
    /// <summary>Where the key works, such as "on-foot".</summary>
    public string Context { get; }
    public KeyModes Modes { get; }

    /// <summary>True while the key is down.</summary>
    public bool Down { get; private set; }

    /// <summary>True while the action is on: while held, or between two presses when toggled.</summary>
    public bool Active { get; private set; }

    /// <summary>How many times the key went down; a reader compares it with the count it saw.</summary>
    public int Presses { get; private set; }

    /// <summary>Raised when <see cref="Active"/> changes.</summary>
    public event Action<bool> Changed;

    internal void Press()
    {
        if (Down) return;
        Down = true;
        Presses++;
        Set(Mode == KeyMode.Hold || !Active);
    }

    internal void Release()
    {
        if (!Down) return;
        Down = false;
        if (Mode == KeyMode.Hold) Set(false);
    }

    private void Set(bool active)
    {
        if (Active == active) return;
        Active = active;
        Changed?.Invoke(active);
    }
}
