// Stand-in for the framework mod's ForgeUI picker window: which source shows, for which lobby bar,
// the chosen slot, tab and entry, the settings page, and the picker drawn as text lines. The
// framework cannot be had here; the host drives it through GameHost.KitHost. Only the Slots layout
// is drawn (the one source, the plug-in's, uses it).
using CellMenu;
using UnityEngine;

namespace ForgeUI;

public static partial class UIKit
{
    /// <summary>How many slot and entry cards the window has room for.</summary>
    internal const int SlotsInView = 8, EntriesInView = 8;

    internal static PickerSource Showing;
    internal static CM_PlayerLobbyBar ShowingFor;
    internal static int Slot, Tab, Entry;
    internal static bool OnSettings;
    /// <summary>Set by RefreshPicker and by every change the kit makes; the host clears it once it
    /// has drawn the picker again.</summary>
    internal static bool Stale;
    /// <summary>The last text a Pick or PickScheme handed back.</summary>
    internal static string Notice;

    public static bool IsShowing(PickerSource source) => source != null && ReferenceEquals(Showing, source);

    /// <summary>The showing picker asks its source again.</summary>
    public static void RefreshPicker()
    {
        if (Showing == null) return;
        Clamp();
        Stale = true;
    }

    /// <summary>Opens the source's picker for a lobby bar, or closes it when it is the one
    /// showing.</summary>
    public static void TogglePicker(CM_PlayerLobbyBar bar, PickerSource source)
    {
        if (IsShowing(source))
        {
            ClosePicker();
            return;
        }
        if (Showing != null) ClosePicker();
        Showing = source;
        ShowingFor = bar;
        OnSettings = false;
        Notice = null;
        Slot = 0;
        Tab = 0;
        Entry = WornEntry();
        Announce();
    }

    internal static void ClosePicker()
    {
        var source = Showing;
        if (source == null) return;
        Showing = null;
        ShowingFor = null;
        OnSettings = false;
        Stale = true;
        source.Closed();
    }

    internal static IReadOnlyList<PickerCard> Entries() => Showing.Entries(Slot, Tab) ?? Array.Empty<PickerCard>();

    /// <summary>The entry marked as worn, or 0.</summary>
    internal static int WornEntry()
    {
        var entries = Entries();
        for (var i = 0; i < entries.Count; i++)
            if (entries[i] != null && entries[i].Equipped > 0) return i;
        return 0;
    }

    /// <summary>Keeps the choice inside what the source has now.</summary>
    private static void Clamp()
    {
        Slot = Math.Clamp(Slot, 0, Math.Max(0, Showing.SlotCount - 1));
        Tab = Math.Clamp(Tab, 0, Math.Max(0, (Showing.Tabs?.Count ?? 0) - 1));
        Entry = Math.Clamp(Entry, 0, Math.Max(0, Entries().Count - 1));
    }

    /// <summary>Tells the source what the window shows: the chosen slot and tab, with the entries
    /// and slots around the chosen ones in view.</summary>
    internal static void Announce()
    {
        Clamp();
        var entries = Entries().Count;
        var (firstEntry, lastEntry) = Window(Entry, entries, EntriesInView);
        var (firstSlot, lastSlot) = Window(Slot, Showing.SlotCount, SlotsInView);
        Stale = true;
        Showing.Shown(Slot, Tab, firstEntry, lastEntry, firstSlot, lastSlot);
    }

    /// <summary>The page of <paramref name="room"/> cards that holds the chosen one; an empty list
    /// gives 0 to -1.</summary>
    private static (int First, int Last) Window(int chosen, int count, int room)
    {
        if (count == 0) return (0, -1);
        var first = chosen / room * room;
        return (first, Math.Min(count, first + room) - 1);
    }

    internal static string Hex(Color c) =>
        "#" + string.Concat(new[] { c.r, c.g, c.b }.Select(v => ((int)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("x2")));

    private static string Icon(Sprite icon) =>
        icon == null ? "" : $" <icon {icon.name} {(icon.texture != null ? $"{icon.texture.width}x{icon.texture.height}" : "no picture")}>";

    private static string Card(string number, PickerCard card, bool chosen) => card == null ? $"{number}(none)"
        : $"{(chosen ? "> " : "  ")}{number}{card.Title}{(card.Subtitle.Length > 0 ? " - " + card.Subtitle : "")}" +
          $"{(card.Equipped > 0 ? " [worn]" : "")}{Icon(card.Icon)}";

    /// <summary>The picker as the player sees it, one line each; the controls are numbered as the
    /// host addresses them.</summary>
    internal static List<string> Draw()
    {
        var lines = new List<string>();
        if (Showing == null)
        {
            lines.Add("picker: closed");
            return lines;
        }
        var who = ShowingFor != null && ShowingFor.m_player != null ? ShowingFor.m_player.NickName : "?";
        if (OnSettings)
        {
            lines.Add($"picker settings (for {who}):");
            var settings = Showing.Settings ?? Array.Empty<UIControl>();
            for (var i = 0; i < settings.Count; i++) lines.Add($"  control {i}: {settings[i].Show()}");
            AddInfo(lines, Showing.SettingsInfo);
            return lines;
        }
        lines.Add($"picker (for {who}):");
        var tabs = Showing.Tabs ?? Array.Empty<string>();
        if (tabs.Count > 0)
            lines.Add("  tabs: " + string.Join(" | ", tabs.Select((t, i) => i == Tab ? $"[{t}]" : t)));
        lines.Add($"  {Showing.SlotsHeader}:");
        for (var i = 0; i < Showing.SlotCount; i++)
            lines.Add("    slot " + Card(Showing.NumberSlots ? $"{i + 1}. " : $"{i}: ", Showing.SlotCard(i, i == Slot), i == Slot));
        if (Showing.ClearCard is { } clear) lines.Add("    clear " + Card("", clear, false));
        var entries = Entries();
        for (var i = 0; i < entries.Count; i++) lines.Add("    entry " + Card($"{i}: ", entries[i], i == Entry));
        AddInfo(lines, Showing.Info(Slot, Tab, Entry));
        if (Showing.Panel(Slot, Entry) is { } panel)
        {
            var number = 0;
            if (panel.Schemes.Count > 0)
            {
                lines.Add($"  {panel.SchemesTitle}:");
                for (var i = 0; i < panel.Schemes.Count; i++)
                {
                    var s = panel.Schemes[i];
                    lines.Add($"    scheme {i}: {(s.Chosen ? "[x] " : "[ ] ")}{s.Name} {string.Join(" ", s.Colours.Select(Hex))}");
                }
            }
            foreach (var c in panel.SchemeControls) lines.Add($"    control {number++}: {c.Show()}");
            if (panel.Controls.Count > 0) lines.Add($"  {panel.ControlsTitle}:");
            foreach (var c in panel.Controls) lines.Add($"    control {number++}: {c.Show()}");
        }
        if (Notice != null) lines.Add("  notice: " + Notice);
        return lines;
    }

    private static void AddInfo(List<string> lines, PickerInfo info)
    {
        if (info == null) return;
        lines.Add($"  info: {info.Title}{(info.Subtitle.Length > 0 ? " - " + info.Subtitle : "")}{Icon(info.Icon)}");
        foreach (var line in (info.Body ?? "").Split('\n')) lines.Add("    " + line);
    }

    /// <summary>The controls the window shows now, in the order Draw numbers them.</summary>
    internal static IReadOnlyList<UIControl> Controls()
    {
        if (Showing == null) return Array.Empty<UIControl>();
        if (OnSettings) return Showing.Settings ?? Array.Empty<UIControl>();
        // Copied, since a source may refill its lists when asked again.
        return Showing.Panel(Slot, Entry) is { } panel ? panel.SchemeControls.Concat(panel.Controls).ToList()
            : Array.Empty<UIControl>();
    }
}
