using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ForgeCore;
using ForgeSkin.Format;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeSkin.Plugin;

// The game draws its gear icons once and they don't follow skins, so an icon whose skin look
// changes is drawn again here.
//
// The file given to Load keeps the key of each icon drawn with a skin, with the look it was
// drawn for. When the wanted look differs from that, the icon is drawn again.
internal static class Icons
{
    private static string _file = "";
    private static Dictionary<string, string> _drawn = new();
    // Looks requested for an icon that hasn't been drawn with them yet.
    private static readonly Dictionary<string, string> Posted = new();
    // Icons to draw again once out of the level and their skin is ready.
    private static readonly HashSet<string> Due = new();
    // Icons drawn before their skin was loaded; queued again once it is.
    private static readonly HashSet<string> Early = new();
    private static bool _dirty;
    private static bool _deferred;

    public static void Load(string file)
    {
        _file = file;
        var stored = Store.Read<Dictionary<string, string>>("ForgeSkin", file);
        // Any other status leaves the current map; an empty map makes every skinned icon differ
        // and so be drawn again.
        if (stored.Status == StoreStatus.Ok) _drawn = stored.Value;
        else if (stored.Status == StoreStatus.Missing)
            ForgeSkinPlugin.Info($"icons: {Path.GetFileName(file)} not found; every skinned gear icon is drawn again once");
    }

    // The look an icon is drawn for, or null if no skin targets the gear: the skin's look name,
    // plus one entry per distinct setting that turns a visible attachment off, so that changing
    // such a setting redraws the icon just as changing the skin does.
    private static string Look(string key)
    {
        if (!Skins.Targets.TryGetValue(key, out string id)) return null;

        string look = Skins.LookOf(id);
        // Example: look "Red" with two visible attachments turned off by setting "Scope" gives
        // "Red|Scope off"; the same setting counts once.
        if (Skins.ById.TryGetValue(id, out var skin))
            foreach (string setting in skin.Doc.Attachments
                         .Where(a => a.Visible)
                         .Select(a => SkinnedGear.OffBySetting(skin.Doc, a))
                         .OfType<string>()
                         .Distinct())
                look += "|" + setting + " off";
        return look;
    }

    // Queues a redraw for each icon whose wanted look differs from the one it was drawn with or
    // the one already requested for it.
    public static void SkinsChanged()
    {
        // The union also covers icons whose skin no longer targets them, so Look gives null and
        // they are drawn back to their own picture. The list is taken first because Posted changes
        // inside the loop.
        foreach (string key in Skins.Targets.Keys.Union(_drawn.Keys).Union(Posted.Keys).ToList())
        {
            // Only gear has icons drawn here; a character or item key would stay posted for good.
            if (!key.StartsWith("gear:", StringComparison.Ordinal)) continue;
            string look = Look(key);
            // Comparing against a pending request first keeps the same look from being queued
            // again on every call.
            string current = Posted.TryGetValue(key, out string had) ? had : _drawn.GetValueOrDefault(key);
            if (look != current)
            {
                Due.Add(key);
                Posted[key] = look;
            }
        }
    }

    // Whether this icon shows the gear's own picture: it is neither drawn with a skin nor
    // waiting to be drawn with one.
    public static bool ShowsOwn(string key) => !_drawn.ContainsKey(key) && !Posted.ContainsKey(key);

    // Records what an icon was just drawn with: its current look when dressed, otherwise none.
    public static void Drawn(string key, bool dressed)
    {
        // Removed before the compare so ShowsOwn reflects this draw even when nothing is saved.
        Posted.Remove(key);
        string look = dressed ? Look(key) : null;
        // An unchanged look, including null for an undressed icon never drawn, leaves the file
        // unwritten.
        if (look == _drawn.GetValueOrDefault(key)) return;
        if (look == null) _drawn.Remove(key);
        else _drawn[key] = look;
        _dirty = true;
    }

    // Queues an early icon for drawing once its skin is ready; true takes it out of Early.
    private static bool Loaded(string key)
    {
        if (!Skins.Ready(Skins.Own(key), Frame.UnscaledTime)) return false;
        Due.Add(key);
        return true;
    }

    // An icon drawn before its skin was loaded: recorded as undressed and drawn again once the
    // skin is ready.
    public static void RenderedWithout(string key)
    {
        Early.Add(key);
        Drawn(key, false);
    }

    // Called each frame: saves the drawn looks when they changed and draws again the due icons
    // whose skins are ready, but not while in a level.
    public static void Tick()
    {
        if (Early.Count > 0) Early.RemoveWhere(Loaded);

        if (_dirty)
        {
            _dirty = false;
            Store.Write("ForgeSkin", _file, _drawn);
        }
        if (Due.Count == 0) return;

        // Icons are not drawn again while in a level; they wait until it is left.
        if (Skins.InLevel)
        {
            // Logged once per stay in a level, not every frame.
            if (!_deferred)
                ForgeSkinPlugin.Info(
                    $"icons: {Due.Count} gear icons to draw again wait until the level is left");
            _deferred = true;
            return;
        }
        _deferred = false;

        // Due is kept, so the icons are tried again next frame.
        if (Gear.GearManager.Current == null) return;

        float now = Frame.UnscaledTime;
        int done = 0;
        int waiting = 0;
        foreach (var slot in SkinnedGear.GearSlots)
        {
            var all = Gear.GearManager.GetAllGearForSlot(slot);
            if (all == null) continue;
            foreach (var gear in (Il2CppArrayBase<Gear.GearIDRange>)all)
            {
                if (gear == null) continue;
                uint? offlineId = SkinnedGear.Offline(gear.PlayfabItemInstanceId);
                // Gear without an offline id is skipped and its key stays due.
                if (offlineId == null) continue;
                string key = SkinTarget.GearKey(offlineId.Value);
                if (!Due.Contains(key)) continue;

                if (!Skins.Ready(Skins.Own(key), now)) { waiting++; continue; }

                // Taken out of Due before Redraw, so a redraw that returns false is not retried.
                Due.Remove(key);
                if (ForgeUI.GearIcons.Redraw(gear)) done++;
            }
        }
        // Once nothing waits on a skin, keys whose gear wasn't found are dropped.
        if (waiting == 0) Due.Clear();

        if (done > 0)
            ForgeSkinPlugin.Info($"icons: rendering {done} gear icons again for their skins{(waiting > 0 ? $", {waiting} more once their skins are loaded" : "")}");
    }
}
