// Stand-in for the framework mod's ForgeUI picker model (PickerSource and what its overrides
// return: PickerCard, PickerLayout, PickerPanel, PickerScheme, PickerInfo) and the panel controls
// (UIControl, UISwatches, UISlider, UIToggle, UIChoice). The framework cannot be had here; the
// kit (UIKit.Picker.cs) calls these overrides as the real one does.
using UnityEngine;

namespace ForgeUI;

/// <summary>How the picker lays out: entries under tabs, or slots down the side with each slot's
/// entries under the tabs.</summary>
public enum PickerLayout { Tabs, Slots }

/// <summary>One card: a slot or an entry.</summary>
public sealed class PickerCard
{
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    /// <summary>Above 0 when the card is what is worn now.</summary>
    public int Equipped { get; set; }
    public Sprite Icon { get; set; }
}

/// <summary>The side text for the selected card.</summary>
public sealed class PickerInfo
{
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public Sprite Icon { get; set; }
    public string Body { get; set; } = "";
}

/// <summary>A row of colours the player can take in one click.</summary>
public sealed class PickerScheme
{
    public string Name { get; set; } = "";
    public IReadOnlyList<Color> Colours { get; set; } = Array.Empty<Color>();
    public bool Chosen { get; set; }
}

/// <summary>The panel beside the entries: colour schemes, the controls under them, then more
/// controls.</summary>
public sealed class PickerPanel
{
    public string SchemesTitle { get; set; } = "";
    public string ControlsTitle { get; set; } = "";
    public IReadOnlyList<PickerScheme> Schemes { get; set; } = Array.Empty<PickerScheme>();
    public IReadOnlyList<UIControl> SchemeControls { get; set; } = Array.Empty<UIControl>();
    public IReadOnlyList<UIControl> Controls { get; set; } = Array.Empty<UIControl>();
}

/// <summary>What a mod shows in the kit's picker. The kit asks for what it draws each time it
/// draws, and tells the source what it shows and what the player picks.</summary>
public abstract class PickerSource
{
    /// <summary>The picker shows this slot and tab, with these entries and slots in view.</summary>
    public virtual void Shown(int slot, int tab, int firstEntry, int lastEntry, int firstSlot, int lastSlot) { }

    /// <summary>The picker closed.</summary>
    public virtual void Closed() { }

    public virtual string SlotsHeader => "";
    public virtual int SlotCount => 0;

    /// <summary>A card in front of the entries that takes the pick off; null for none.</summary>
    public virtual PickerCard ClearCard => null;

    public virtual PickerLayout Layout => PickerLayout.Tabs;

    /// <summary>Whether slot cards carry their number.</summary>
    public virtual bool NumberSlots => true;

    public virtual IReadOnlyList<string> Tabs => Array.Empty<string>();

    public virtual PickerCard SlotCard(int slot, bool chosen) => null;

    /// <summary>A tab's entries in the Tabs layout.</summary>
    public virtual IReadOnlyList<PickerCard> Entries(int tab) => Array.Empty<PickerCard>();

    /// <summary>A slot's entries under a tab in the Slots layout.</summary>
    public virtual IReadOnlyList<PickerCard> Entries(int slot, int tab) => Entries(tab);

    /// <summary>The panel for an entry; null for none.</summary>
    public virtual PickerPanel Panel(int slot, int entry) => null;

    /// <summary>The player took a scheme of the panel; a text to show, or null.</summary>
    public virtual string PickScheme(int slot, int scheme) => null;

    public virtual PickerInfo Info(int slot, int tab, int entry) => null;

    /// <summary>The player picked an entry; a text to show, or null.</summary>
    public abstract string Pick(int slot, int tab, int entry);

    /// <summary>The rows of the mod's settings page; null for no page.</summary>
    public virtual IReadOnlyList<UIControl> Settings => null;

    public virtual PickerInfo SettingsInfo => null;
}

/// <summary>A row of the panel or the settings page.</summary>
public abstract class UIControl
{
    protected UIControl(string label) => Label = label;

    public string Label { get; }

    /// <summary>The row as the kit shows it.</summary>
    internal abstract string Show();

    /// <summary>The player's input on the row, as text: a swatch or option number, a value, or
    /// "on"/"off" (empty flips a toggle). False when the input does not fit the row.</summary>
    internal abstract bool Use(string input);
}

/// <summary>Colour swatches, one of them marked.</summary>
public sealed class UISwatches : UIControl
{
    private readonly Func<int> _current;
    private readonly Action<int> _pick;

    public UISwatches(string label, List<Color> swatches, Func<int> current, Action<int> pick) : base(label)
    {
        Swatches = swatches;
        _current = current;
        _pick = pick;
    }

    public IReadOnlyList<Color> Swatches { get; }

    internal override string Show()
    {
        var current = _current();
        return $"{Label}: " + string.Join(" ", Swatches.Select((c, i) =>
            (i == current ? "[" : "") + UIKit.Hex(c) + (i == current ? "]" : "")));
    }

    internal override bool Use(string input)
    {
        if (!int.TryParse(input, out var i) || i < 0 || i >= Swatches.Count) return false;
        _pick(i);
        return true;
    }
}

public sealed class UISlider : UIControl
{
    private readonly Func<float> _get;
    private readonly Action<float> _set;

    public UISlider(string label, float min, float max, float step, Func<float> get, Action<float> set) : base(label)
    {
        (Min, Max, Step) = (min, max, step);
        _get = get;
        _set = set;
    }

    public float Min { get; }
    public float Max { get; }
    public float Step { get; }

    internal override string Show() =>
        FormattableString.Invariant($"{Label}: {_get():0.###} ({Min:0.###} to {Max:0.###})");

    internal override bool Use(string input)
    {
        if (!float.TryParse(input, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) || float.IsNaN(v)) return false;
        // The slider stops on its steps and stays within its ends.
        if (Step > 0) v = Min + MathF.Round((v - Min) / Step) * Step;
        _set(Math.Clamp(v, Min, Max));
        return true;
    }
}

public sealed class UIToggle : UIControl
{
    private readonly Func<bool> _get;
    private readonly Action<bool> _set;

    public UIToggle(string label, Func<bool> get, Action<bool> set) : base(label)
    {
        _get = get;
        _set = set;
    }

    internal override string Show() => $"{Label}: {(_get() ? "on" : "off")}";

    internal override bool Use(string input)
    {
        switch (input)
        {
            case "on": _set(true); return true;
            case "off": _set(false); return true;
            case "": _set(!_get()); return true;
            default: return false;
        }
    }
}

public sealed class UIChoice : UIControl
{
    private readonly Func<int> _get;
    private readonly Action<int> _set;

    public UIChoice(string label, string[] options, Func<int> get, Action<int> set) : base(label)
    {
        Options = options;
        _get = get;
        _set = set;
    }

    public IReadOnlyList<string> Options { get; }

    internal override string Show()
    {
        var current = _get();
        return $"{Label}: " + string.Join(" | ", Options.Select((o, i) => i == current ? $"[{o}]" : o));
    }

    internal override bool Use(string input)
    {
        if (!int.TryParse(input, out var i) || i < 0 || i >= Options.Count) return false;
        _set(i);
        return true;
    }
}
