// Host-only side of the ForgeUI stand-in (the framework mod's UI kit): what the player does in the
// kit's windows (clicks a lobby button, chooses a slot, tab or entry, takes a scheme, uses a
// control, opens the settings page, presses a bound key) and what the kit would draw, as text.
// Only examples/Host calls it; it sits in namespace GameHost so the plug-in cannot reach it
// unnoticed.
using CellMenu;
using ForgeUI;
using Gear;

namespace GameHost;

public static class KitHost
{
    // ----- lobby buttons

    /// <summary>The buttons a lobby bar shows, as "mod/id: label".</summary>
    public static List<string> LobbyButtons(CM_PlayerLobbyBar bar) =>
        UIKit.Buttons.Where(b => b.ShowsFor(bar))
            .Select(b => $"{b.Mod.Name}/{b.Id}: {b.Label.Read(b.Mod)}").ToList();

    /// <summary>Clicks a button of a bar by its id; false when the bar does not show it.</summary>
    public static bool ClickLobbyButton(CM_PlayerLobbyBar bar, string id)
    {
        var button = UIKit.Buttons.Find(b => b.Id == id);
        if (button == null || !button.ShowsFor(bar)) return false;
        button.Click(bar);
        return true;
    }

    // ----- the picker

    public static bool PickerOpen => UIKit.Showing != null;

    /// <summary>True once something changed what the picker shows; cleared by Draw.</summary>
    public static bool PickerChanged => UIKit.Stale;

    /// <summary>The picker as text lines (or "picker: closed").</summary>
    public static List<string> Draw()
    {
        UIKit.Stale = false;
        return UIKit.Draw();
    }

    public static void ClosePicker() => UIKit.ClosePicker();

    /// <summary>Chooses a slot card; its worn entry is chosen with it.</summary>
    public static void ChooseSlot(int slot)
    {
        Open();
        UIKit.OnSettings = false;
        UIKit.Slot = slot;
        UIKit.Tab = 0;
        UIKit.Entry = UIKit.WornEntry();
        UIKit.Announce();
    }

    public static void ChooseTab(int tab)
    {
        Open();
        UIKit.OnSettings = false;
        UIKit.Tab = tab;
        UIKit.Entry = UIKit.WornEntry();
        UIKit.Announce();
    }

    /// <summary>Looks at an entry: its info and panel show, nothing is picked.</summary>
    public static void ShowEntry(int entry)
    {
        Open();
        UIKit.Entry = entry;
        UIKit.Announce();
    }

    /// <summary>Clicks an entry: it shows and the source picks it. The source's answer, or null.</summary>
    public static string PickEntry(int entry)
    {
        ShowEntry(entry);
        var said = UIKit.Showing.Pick(UIKit.Slot, UIKit.Tab, UIKit.Entry);
        UIKit.Notice = said;
        UIKit.Stale = true;
        return said;
    }

    /// <summary>Clicks a scheme of the panel. The source's answer, or null.</summary>
    public static string PickScheme(int scheme)
    {
        Open();
        // The scheme is one of the panel the window shows for the chosen entry, as drawn now.
        UIKit.Showing.Panel(UIKit.Slot, UIKit.Entry);
        var said = UIKit.Showing.PickScheme(UIKit.Slot, scheme);
        UIKit.Notice = said;
        UIKit.Stale = true;
        return said;
    }

    /// <summary>Uses a control as Draw numbers it: a swatch or option number, a slider value, or
    /// on/off (empty flips a toggle). False when there is no such control or the input does not
    /// fit it.</summary>
    public static bool UseControl(int control, string input)
    {
        Open();
        var controls = UIKit.Controls();
        if (control < 0 || control >= controls.Count || !controls[control].Use(input ?? "")) return false;
        UIKit.Stale = true;
        return true;
    }

    /// <summary>Opens or leaves the source's settings page; false when it has none.</summary>
    public static bool Settings(bool open)
    {
        Open();
        if (open && UIKit.Showing.Settings == null) return false;
        UIKit.OnSettings = open;
        UIKit.Stale = true;
        return true;
    }

    /// <summary>Every action in the open picker starts here; the last answer's notice goes with
    /// it, as the kit's toast does.</summary>
    private static void Open()
    {
        if (UIKit.Showing == null) throw new InvalidOperationException("the picker is closed");
        UIKit.Notice = null;
    }

    // ----- keys, language, screens, chat

    /// <summary>Presses or releases a bound key by its action id; false for an unknown id.</summary>
    public static bool Key(string id, bool down)
    {
        var key = UIKit.Keys.Find(k => k.Id == id);
        if (key == null) return false;
        key.Active = down;
        return true;
    }

    /// <summary>The key actions, as "mod/id (key, mode): active".</summary>
    public static List<string> KeyActions() =>
        UIKit.Keys.Select(k => $"{k.Mod.Name}/{k.Id} {k.Label} ({k.Key}, {k.Mode}): {(k.Active ? "on" : "off")}").ToList();

    public static void SetLanguage(string language) => UIKit.Language = language;

    public static void SetGameScreenOpen(bool open) => UIKit.GameScreenOpen = open;

    /// <summary>The chat notices posted since the last call.</summary>
    public static List<string> TakeChatNotices()
    {
        lock (UIKit.ChatNotices)
        {
            var notices = UIKit.ChatNotices.ToList();
            UIKit.ChatNotices.Clear();
            return notices;
        }
    }

    // ----- gear icons

    /// <summary>Gear whose icons are waiting to be drawn again.</summary>
    public static IReadOnlyList<GearIDRange> IconsWanted => GearIcons.Queue;

    /// <summary>The icon rig starts on a gear: parts spawned for it now count as building.</summary>
    public static void BeginIcon(GearIDRange range) => GearIcons.Begin(range);

    /// <summary>The icon rig draws the spawned parts; what the icon shows.</summary>
    public static string FinishIcon(GearPartHolder holder) => GearIcons.Finish(holder);
}
