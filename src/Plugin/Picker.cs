using System.Collections.Generic;
using System.Linq;
using ForgeSkin.Format;
using ForgeUI;
using UnityEngine;

namespace ForgeSkin.Plugin;

/// <summary>
/// What to change on the loadout screen: the character's skin, then the Gear.
///
/// The panel shows the looks to hand and the colours to paint the one you wear.
/// </summary>
internal sealed class Picker : PickerSource
{
    private const int Hues = 12;

    private static readonly Picker Instance = new();

    public static string OldFolder;

    private readonly List<string> _keys = new();
    private readonly List<string> _tabs = new();
    private readonly List<PickerScheme> _schemes = new();
    private readonly List<UIControl> _colourRows = new();

    // Click-to-cycle rows, rebuilt with each panel, and what values are read through.
    private readonly List<UIControl> _controls = new();
    private readonly CodeEffectValues _values = new();
    private readonly List<UIControl> _settings = new();

    public static void Register()
    {
        _ui = UIKit.Mod("ForgeSkin");
        // The button shows for a bot only to the master, always for yourself, and for another
        // human only when there are character skins to give.
        var button = _ui.AddLobbyButton(
            "Skins", LobbyArea.Header, LobbyWidth.Full,
            UIText.Key("lobby.button"), Instance.Toggle,
            visible: bar => bar.m_player is { } who
                && (who.IsBot ? SNetwork.SNet.IsMaster // a bot is the master's to dress
                              : who.IsLocal // yourself, or another player
                                  // when there are characters to give them
                                  || Skins.Candidates.ContainsKey("character")));
        if (button != null)
        {
            // A body is not something a cosmetic replaces.
            button.WithoutApparel = true;
        }
    }

    private static ForgeUI.UIKitMod _ui;

    public static void Changed()
    {
        // Refreshes only while this picker is the one showing.
        if (UIKit.IsShowing(Instance))
        {
            UIKit.RefreshPicker();
        }
    }

    /// <summary>The bot being dressed, or -1 when it is not a bot.</summary>
    private static int _bot = -1;

    /// <summary>
    /// The player your body changer is looking at — another human on their own
    /// computer — or -1 when the body is your own.
    /// </summary>
    private static int _other = -1;

    /// <summary>
    /// The other player being skinned while the picker is open, or null.
    /// </summary>
    private static SNetwork.SNet_Player _otherPlayer;

    private void Toggle(CellMenu.CM_PlayerLobbyBar bar)
    {
        // Slots order with the character first, then by name, so what you are
        // looking for sits where you expect it.
        if (!UIKit.IsShowing(this))
        {
            // Closing leaves these values as they are; the next open replaces them.
            _bot = bar.m_player is { } who && who.IsBot ? who.PlayerSlotIndex() : -1;
            _otherPlayer = bar.m_player is { IsBot: false, IsLocal: false } other ? other : null;
            _other = _otherPlayer?.PlayerSlotIndex() ?? -1;
            _keys.Clear();
            // Built only when opening, so slot numbers stay fixed while the picker is open. For
            // another player only the character is offered. Before gear data is loaded the other
            // slots sort by key rather than by shown name.
            _keys.AddRange(Order(characterOnly: _other >= 0));
        }

        UIKit.TogglePicker(bar, this);
    }

    /// <summary>The language behind a menu string lives where the menu is built.</summary>
    private static string T(string key, params object[] args) => _ui.Text(key, args);

    /// <summary>
    /// The character first, then the rest by name.
    /// </summary>
    private static List<string> Order(bool characterOnly) =>
        Skins.Candidates.Keys
            .Where(k => !characterOnly || k == "character")
            .OrderBy(k => k != "character")
            .ThenBy(k => k == "character" || Gear.GearManager.Current == null
                ? k : Name(k), System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    // The slot and the range of entries the picker shows, or null while it is closed.
    private System.Nullable<(int Slot, int FirstEntry, int LastEntry)> _view;

    // How many entries of the first palette are wanted before the others.
    private const int FirstView = 8;

    public override void Shown(int slot, int tab,
        int firstEntry, int lastEntry, int firstSlot, int lastSlot)
    {
        _view = (slot, firstEntry, lastEntry);
        // The preview queue follows what is on screen, and Closed puts back the closed-picker
        // order.
        Previews.Want(Wanted());
    }

    /// <summary>
    /// Closing also ends colour editing, so reopening starts from the scheme list.
    /// </summary>
    public override void Closed() { _view = null; Previews.Want(Wanted()); _mine = _shown = null; }

    /// <summary>
    /// The skins whose previews are wanted: the worn one, then outward from the
    /// middle of the shown entries, alternating down and up.
    ///
    /// With the picker closed it is the first slot's worn skin and entries, then
    /// one of each other slot at a time.
    /// </summary>
    public static IEnumerable<Skin> Wanted()
    {
        if (Instance._view is {} view)
        {
            var key = Instance.Key(view.Slot);
            if (key is null)
            {
                yield break;
            }

            if (Worn(key) is {} worn)
            {
                yield return worn;
            }

            var skins = SkinsOf(key);
            // An empty or reversed range starts from entry 0, the original, so the list is walked
            // from its top.
            var middle = view.FirstEntry <= view.LastEntry
                ? (view.FirstEntry + view.LastEntry) / 2 : 0;

            // One row above and one below, alternating from the middle rather
            // than finishing one side first.
            for (var d = 0; d <= skins.Count + 1; d++)
            {
                if (middle + d - 1 is var below && below >= 0 && below < skins.Count)
                {
                    yield return skins[below];
                }

                if (d > 0 && middle - d - 1 is var above && above >= 0 && above < skins.Count)
                {
                    yield return skins[above];
                }
            }
        }
        else
        {
            var keys = Order(false);
            if (keys.Count == 0)
            {
                yield break;
            }

            // The picker opens on the first palette, whatever it is.
            if (Skins.Targets.TryGetValue(keys[0], out var id) && Skins.ById.GetValueOrDefault(id) is {} top)
            {
                yield return top;
            }

            var lists = keys.Select(SkinsOf).ToList();

            // The first palette gets most of the cache rather than a share of
            // it — it is what the picker opens on.
            foreach (var skin in lists[0].Take(FirstView))
            {
                yield return skin;
            }

            // Row by row across the palettes, so a cache the player scrolls away
            // from keeps a card of everything rather than finishing the first.
            for (var i = 0; ; i++)
            {
                var any = false;
                for (var p = 1; p < lists.Count; p++)
                {
                    if (i < lists[p].Count)
                    {
                        any = true;
                        yield return lists[p][i];
                    }
                }

                // Stops at the first row index that no palette after the first reaches, so the
                // longest of them sets the number of rounds.
                if (!any)
                {
                    break;
                }
            }
        }
    }

    // One slot for the character and one for each skinned Gear or item, in the
    // order built when the picker opened.
    public override string SlotsHeader => T("picker.slots");
    public override int SlotCount => _keys.Count;

    public override PickerCard ClearCard => null;

    public override PickerLayout Layout => PickerLayout.Slots;
    public override bool NumberSlots => false;

    // The slots are the tabs' heading, so there is nothing else to fill them with.
    public override IReadOnlyList<string> Tabs
    {
        get { _tabs.Clear(); _tabs.Add(T("picker.title")); return _tabs; }
    }

    private static string Name(string key)
    {
        if (key == "character")
        {
            return T("picker.character");
        }

        if (SkinnedGear.RangeOf(key) is {} range)
        {
            return range.PublicGearName;
        }

        // The item slot is named after the item the skin covers, read from the
        // game's own data.
        if (key.StartsWith("item:", System.StringComparison.Ordinal)
            && uint.TryParse(key.AsSpan(5), out var itemId)
            && GameData.ItemDataBlock.GetBlock(itemId) is {} item)
        {
            return item.publicName;
        }

        return key;
    }

    private string Key(int slot) =>
        slot >= 0 && slot < _keys.Count ? _keys[slot] : null;

    private static List<Skin> SkinsOf(string key) =>
        Skins.Candidates.GetValueOrDefault(key) ?? new List<Skin>();

    /// <summary>The look a slot's player is wearing — or null, the character's own.</summary>
    private static Skin Worn(string key)
    {
        if (_bot >= 0)
        {
            return Looks.BotPick(_bot, key);
        }

        if (_other >= 0)
        {
            // The keys hold only the character here, so the key is not needed.
            return Looks.SlotPick(_other);
        }

        // With no target, or a target id that no loaded skin has, the slot wears the original.
        return Skins.Targets.TryGetValue(key, out var id) ? Skins.ById.GetValueOrDefault(id) : null;
    }

    // Skin names are free text in a manifest; the id is the last resort.
    private static string Title(Skin skin) =>
        skin.Doc.Name.Length > 0 ? skin.Doc.Name : skin.Doc.Id;

    private static string Author(Skin skin) =>
        skin.Doc.Author.Length > 0 ? T("picker.by", skin.Doc.Author) : "";

    public override PickerCard SlotCard(int slot, bool chosen)
    {
        var key = Key(slot);
        if (key is null)
        {
            return new PickerCard();
        }

        var card = new PickerCard { Title = Name(key), Equipped = Worn(key) != null ? 1 : 0 };

        if (key == "character")
        {
            card.Icon = CharacterIcon();
            return card;
        }

        card.Icon = Previews.GameIcon(key);
        return card;
    }

    // The character's row in the chooser has its own icon, kept as the PNG's bytes.
    private static byte[] _characterIcon;

    private static Sprite CharacterIcon()
    {
        // The resource is read once and its bytes kept; UIKit is asked for the sprite on every
        // call.
        if (_characterIcon is null)
        {
            using var stream = typeof(Picker).Assembly
                .GetManifestResourceStream("ForgeSkin.character-slot.png");
            using var memory = new System.IO.MemoryStream();
            stream!.CopyTo(memory);
            _characterIcon = memory.ToArray();
        }

        return UIKit.LoadIcon(_characterIcon, "ForgeSkin.character-slot");
    }

    // The skin the panel shows, and the one whose own colours are being edited.
    private Skin _shown;

    private Skin _mine;

    public override IReadOnlyList<PickerCard> Entries(int tab) => System.Array.Empty<PickerCard>();

    public override IReadOnlyList<PickerCard> Entries(int slot, int tab)
    {
        var key = Key(slot);
        if (key is null)
        {
            return System.Array.Empty<PickerCard>();
        }

        var active = Worn(key);
        var cards = new List<PickerCard>
        {
            // The first entry takes the skin off — or, for someone else, follows
            // their own choice.
            new() { Title = T(_other >= 0 ? "picker.followOwn" : "picker.original"), Equipped = active is null ? 1 : 0, Icon = Picture(key, null) }
        };

        foreach (var skin in SkinsOf(key))
        {
            cards.Add(new PickerCard
            {
                Title = Title(skin), Subtitle = Author(skin),
                Equipped = ReferenceEquals(skin, active) ? 1 : 0, Icon = Picture(key, skin)
            });
        }

        return cards;
    }

    /// <summary>
    /// One look to judge by: the skin's preview when it ships one, the player icon
    /// for a body's original, the game's own icon for a cosmetic's.
    /// </summary>
    private static Sprite Picture(string key, Skin skin)
    {
        if (skin != null && Previews.Of(skin, out _) is {} own)
        {
            return own;
        }

        if (key == "character")
        {
            return CharacterIcon();
        }

        // Without a shipped preview a skin gets no picture. The game's icon goes only on the
        // original entry, and only when nothing is worn and Icons.ShowsOwn allows it.
        return skin is not null || Worn(key) is not null || !Icons.ShowsOwn(key)
            ? null : Previews.GameIcon(key);
    }

    /// <summary>
    /// What a colour settled on reads as: the player's pick, or the skin's own value.
    /// </summary>
    private static float[] Current(PlayerColor c, IReadOnlyDictionary<string, float[]> picks) =>
        picks?.GetValueOrDefault(c.Id) ?? c.Default;

    /// <summary>
    /// The schemes to offer a skin: its original colours, then the ones it ships.
    /// A skin with no player colours offers none.
    /// </summary>
    private List<ColorScheme> SchemesOf(Skin worn, string key)
    {
        var list = new List<ColorScheme>();
        // The character slot never offers schemes, even for a skin with player colours.
        if (key == "character" || worn.Doc.PlayerColors is not { Count: > 0 })
        {
            return list;
        }

        // The skin's own look, whatever your palette holds.
        list.Add(new ColorScheme { Name = T("picker.schemeOriginal") });
        list.AddRange(worn.Doc.ColorSchemes ?? new List<ColorScheme>());
        return list;
    }

    /// <summary>One channel of a scheme, falling back to the slot's own where it has none.</summary>
    private static float[] InScheme(ColorScheme scheme, PlayerColor c) =>
        scheme.Colors.GetValueOrDefault(c.Id) is { Length: >= 3 }
            ? scheme.Colors[c.Id] : c.Default;

    /// <summary>
    /// The skin an entry stands for: 0 is the original, and an entry out of range
    /// is whatever the slot is wearing.
    /// </summary>
    private static Skin Of(string key, int entry)
    {
        var skins = SkinsOf(key);
        if (entry > 0 && entry <= skins.Count)
        {
            return skins[entry - 1];
        }

        return entry == 0 ? null : Worn(key);
    }

    public override PickerPanel Panel(int slot, int entry)
    {
        // Cleared first, so PickScheme does nothing while the panel shows the original or another
        // player's look.
        _shown = null;
        var key = Key(slot);
        if (key is null)
        {
            return null;
        }

        // These lists are reused by every panel, so a panel returned earlier sees them cleared and
        // refilled.
        _schemes.Clear();
        _colourRows.Clear();
        _controls.Clear();
        var panel = new PickerPanel
        {
            SchemesTitle = T("picker.colours"),
            ControlsTitle = T("picker.adjust"),
            Schemes = _schemes, SchemeControls = _colourRows, Controls = _controls,
        };

        var worn = Of(key, entry);

        // Another player's colours are not yours to adjust, and the original has
        // none.
        if (_other >= 0 || worn is null)
        {
            return panel;
        }

        _shown = worn;
        // Editing holds only for the very skin PickScheme made yours; showing any other skin
        // leaves it off.
        var mine = ReferenceEquals(_mine, worn);
        var id = worn.Doc.Id;
        var schemes = SchemesOf(worn, key);
        var slots = worn.Doc.PlayerColors ?? new List<PlayerColor>();
        var picks = Skins.ColoursOf(id);
        var picked = false;

        foreach (var scheme in schemes)
        {
            // A scheme is marked only when your picks are exactly that one, on
            // every slot of the skin — so picking one and carrying on colouring
            // unmarks it, rather than leaving a tick on a look you no longer wear.
            var inScheme = slots.TrueForAll(c => Same(Current(c, picks), InScheme(scheme, c)));
            picked |= inScheme;
            _schemes.Add(new PickerScheme
            {
                Name = scheme.Name,
                Colours = slots.Select(c => Display(InScheme(scheme, c))).ToList(),
                Chosen = inScheme && !mine,
            });
        }

        // Your own is ticked while you edit it, or when none of the schemes
        // matches what you have now.
        if (schemes.Count > 0)
        {
            _schemes.Add(new PickerScheme
            {
                Name = T("picker.schemeMine"),
                Colours = slots.Select(c => Display(Current(c, picks))).ToList(),
                Chosen = mine || !picked,
            });

            // The colour rows show only while your own is being edited.
            if (mine)
            {
                foreach (var c in slots)
                {
                    _colourRows.Add(ColourRow(id, c));
                }
            }
        }

        Tweaks(worn, _controls);
        return panel;
    }

    /// <summary>
    /// One slot of the skin for the panel to cycle: a swatch per hue, led by the
    /// slot's own colour.
    /// </summary>
    private static UIControl ColourRow(string id, PlayerColor c)
    {
        // Led by the slot's own colour, so picking it goes back to the default.
        Color.RGBToHSV(Display(c.Default), out _, out var s0, out var v0);
        var swatches = new List<Color> { Display(c.Default) };
        // Eleven hues at steps of 1/11 plus the default make twelve swatches. Saturation and value
        // are floored at 0.6 and 0.5 so a grey or dark default still gives visible hues. A default
        // of (0.2, 0.2, 0.2) has saturation 0 and value 0.2, so its hues are drawn at 0.6 and 0.5.
        for (var k = 0; k < 11; k++)
        {
            swatches.Add(Color.HSVToRGB(k / 11f, System.Math.Max(s0, 0.6f), System.Math.Max(v0, 0.5f)));
        }

        return new UISwatches(c.Name, swatches,
            current: () =>
            {
                var rgb = Current(c, Skins.ColoursOf(id));
                for (var k = 0; k < swatches.Count; k++)
                {
                    if (System.Math.Abs(swatches[k].r - rgb[0]) < 0.001f
                        && System.Math.Abs(swatches[k].g - rgb[1]) < 0.001f
                        && System.Math.Abs(swatches[k].b - rgb[2]) < 0.001f)
                    {
                        return k;
                    }
                }

                // A stored colour that matches no swatch leaves none marked.
                return -1;
            },
            pick: i => Skins.Colour(id, c.Id, i <= 0 ? null : new[] { swatches[i].r, swatches[i].g, swatches[i].b }));
    }

    /// <summary>Takes one of the skin's schemes — or your own — for all of its slots.</summary>
    public override string PickScheme(int slot, int scheme)
    {
        if (!Skins.Enabled)
        {
            return T("picker.off");
        }

        var key = Key(slot);
        if (key is null || _shown is not {} worn)
        {
            return null;
        }

        var schemes = SchemesOf(worn, key);
        // The panel lists SchemesOf's schemes and then your own as one more row, so any index at
        // or past their count means your own.
        if (scheme >= schemes.Count)
        {
            // Your own: the current colours stay, and are now yours to edit.
            _mine = worn;
            return null;
        }

        if (scheme < 0)
        {
            return null;
        }

        // The skin's own colours are stored as nothing, not as themselves.
        _mine = null;
        foreach (var c in worn.Doc.PlayerColors ?? new List<PlayerColor>())
        {
            var rgb = InScheme(schemes[scheme], c);
            // A channel equal to the default is stored as null, so choosing the original scheme
            // clears every pick rather than saving the defaults.
            Skins.Colour(worn.Doc.Id, c.Id, Same(rgb, c.Default) ? null : rgb);
        }

        return null;
    }

    /// <summary>
    /// Only the first three components are compared, so alpha does not count; each array needs at
    /// least three values.
    /// </summary>
    private static bool Same(float[] a, float[] b) =>
        System.Math.Abs(a[0] - b[0]) < 0.0001f && System.Math.Abs(a[1] - b[1]) < 0.0001f
        && System.Math.Abs(a[2] - b[2]) < 0.0001f;

    private static Color Display(float[] rgb) => new(rgb[0], rgb[1], rgb[2]);

    /// <summary>
    /// The side text with its notes appended: texture quality, the switch, an old
    /// folder, skins that failed to load and teammates' looks that are not shown.
    /// </summary>
    private static string WithNotes(string body)
    {
        var parts = new List<string>();
        // An empty body is left out, so the notes do not open with blank lines.
        if (body.Length > 0)
        {
            parts.Add(body);
        }

        if (UnityEngine.QualitySettings.masterTextureLimit > 0)
        {
            // Each step of the limit halves texture size, so 1 << limit is the divisor. A limit of
            // 2 shows textures at a quarter size and passes 4.
            parts.Add(MenuText.Tint(T("picker.quality", 1 << UnityEngine.QualitySettings.masterTextureLimit), MenuTone.Muted));
        }

        if (!Skins.Enabled)
        {
            parts.Add(MenuText.Tint(T("picker.off"), MenuTone.Amber));
        }

        if (OldFolder is not null)
        {
            parts.Add(MenuText.Tint(T("picker.oldFolder", OldFolder), MenuTone.Muted));
        }

        foreach (var (folder, why) in Skins.Failed)
        {
            parts.Add(MenuText.Tint(T("picker.failed", folder, T(why)), MenuTone.Amber));
        }

        foreach (var (who, key, needs, shown) in Looks.Unshown())
        {
            var missing = needs.Length > 0
                ? T("picker.teammateInstall", needs) : "";
            parts.Add(MenuText.Tint(shown is null
                ? T("picker.teammateMissing", who, Name(key), missing)
                : T("picker.teammateMismatch", who, Name(key), shown, missing), MenuTone.Muted));
        }

        return string.Join("\n\n", parts);
    }

    public override PickerInfo Info(int slot, int tab, int entry)
    {
        var key = Key(slot);
        if (key is null)
        {
            return new PickerInfo { Body = WithNotes(T("picker.none")) };
        }

        var skin = Of(key, entry);
        var icon = Picture(key, skin);

        // A skin whose preview is neither there nor loading says so.
        var loading = false;
        // loading stays false when there is no skin, as Previews.Of is then not called. own is
        // true only for a skin with no preview that is not loading either.
        var own = skin != null && Previews.Of(skin, out loading) == null && !loading;

        var lines = new[]
        {
            loading ? T("picker.previewLoading")
                : own ? MenuText.Tint(T("picker.previewOld"), MenuTone.Muted) : "",
            skin is { Doc.PlayerColors.Count: > 0 } ? T("picker.coloursInLobby") : "",
        }.Where(l => l.Length > 0);
        var extra = string.Join("\n", lines);

        if (_otherPlayer != null)
        {
            var other = _otherPlayer;
            var who = other.NickName;

            // Say when they are wearing a character of their own already.
            var already = Looks.HasOwnCharacter(other)
                ? MenuText.Tint(T("picker.otherOwnNow", who), MenuTone.Muted) : "";

            var body = string.Join("\n", new[]
            {
                T(skin is null ? "picker.followOwnBody" : "picker.forOtherBody", who),
                already,
                skin is null ? "" : extra,
            }.Where(l => l.Length > 0));

            return skin is not null
                ? new PickerInfo { Title = Title(skin),
                    Subtitle = skin.Doc.Author.Length > 0 ? Author(skin) : who,
                    Icon = icon, Body = WithNotes(body) }
                : new PickerInfo { Title = T("picker.followOwn"), Subtitle = who,
                    Icon = icon, Body = WithNotes(body) };
        }

        if (skin is null)
        {
            return new PickerInfo
            {
                Title = T("picker.original"), Subtitle = Name(key), Icon = icon,
                Body = WithNotes(string.Join("\n", new[]
                {
                    T(key == "character" ? "picker.originalPerson" : "picker.originalBody"), extra,
                }.Where(l => l.Length > 0))),
            };
        }

        return new PickerInfo
        {
            Title = Title(skin),
            Subtitle = skin.Doc.Author.Length > 0 ? Author(skin) : Name(key),
            Icon = icon, Body = WithNotes(extra),
        };
    }

    /// <summary>Changes what a slot wears and saves it, so joining the level wears it.</summary>
    public override string Pick(int slot, int tab, int entry)
    {
        var key = Key(slot);
        if (key is null)
        {
            return null;
        }

        // With the switch off, changing the choice would change nothing you could see.
        if (!Skins.Enabled)
        {
            return T("picker.off");
        }

        // A bot's look, another player's, or your own; the first entry clears it.
        var skins = SkinsOf(key);
        // A new pick ends the editing of your own colours.
        _mine = null;
        // Entry 0, or any entry outside the list, gives the empty id, which clears the choice.
        var id = entry > 0 && entry <= skins.Count ? skins[entry - 1].Doc.Id : "";
        if (_bot >= 0)
        {
            Looks.ChooseBot(_bot, key, id);
        }
        else if (_other >= 0)
        {
            // For another player the keys hold only the character, so no key is passed.
            Looks.ChooseSlot(_other, id);
        }
        else
        {
            Skins.Choose(key, id);
        }

        return null;
    }

    /// <summary>
    /// Reads "setting · effect", with the effect's id standing in when it has no name.
    /// </summary>
    private static string Label(CodeEffect e, ForgeVisual.ProceduralLabel l) =>
        $"{Setting(l)} · {Effect(e)}";

    /// <summary>
    /// Chinese labels for any language starting with "zh", English otherwise.
    /// </summary>
    private static string Setting(ForgeVisual.ProceduralLabel l) =>
        UIKit.Language.StartsWith("zh", System.StringComparison.OrdinalIgnoreCase) ? l.Zh : l.En;

    private static string Effect(CodeEffect e) => e.Name.Length > 0 ? e.Name : e.Id;

    /// <summary>
    /// Click-to-cycle controls for the playerTweaks that the skin's code effects
    /// expose as procedural parameters, transforms and colours.
    /// </summary>
    private void Tweaks(Skin worn, List<UIControl> controls)
    {
        foreach (var e in worn.Doc.CodeEffects ?? new List<CodeEffect>())
        {
            // An effect without playerTweaks, or whose program the catalog does not know, gets no
            // controls.
            if (e.PlayerTweaks is not {} tweaks
                || ForgeSkin.Format.CodeEffects.Catalog.Find(e.Program) is not {} program)
            {
                continue;
            }

            float Value(TweakKind kind, int index)
            {
                // Every read resolves the whole effect into the one shared buffer with the current
                // picks, so the slider shows the value the effect will use.
                ForgeSkin.Format.CodeEffects.Resolve(e, Skins.ColoursOf(worn.Doc.Id), _values);
                return kind == TweakKind.Param ? _values.Params[index] : _values.Transform[index];
            }

            void Dial(TweakKind kind, ForgeVisual.ProceduralParam p)
            {
                var key = ForgeSkin.Format.CodeEffects.TweakKey(e.Id, kind, p.Name);
                controls.Add(new UISlider(Label(e, p.Label), p.Min, p.Max, p.Step,
                    () => Value(kind, p.Index),
                    v => Skins.Tweak(worn.Doc.Id, key, new[] { v })));
            }

            foreach (var p in program.Params)
            {
                if (tweaks.Params.Contains(p.Name))
                {
                    Dial(TweakKind.Param, p);
                }
            }

            // The transform dials come from the catalog shared by all programs, not from this
            // effect's program.
            foreach (var p in ForgeSkin.Format.CodeEffects.Catalog.Transform)
            {
                if (tweaks.Transform.Contains(p.Name))
                {
                    Dial(TweakKind.Transform, p);
                }
            }

            foreach (var c in program.Colours)
            {
                if (!tweaks.Colors.Contains(c.Name))
                {
                    continue;
                }

                var own = e.Colors.TryGetValue(c.Name, out var authored) ? authored : c.Default.ToArray();

                // Led by the effect's authored colour, so restoring it is one click.
                Color.RGBToHSV(new Color(own[0], own[1], own[2]), out _, out var s0, out var v0);
                var swatches = new List<Color> { new(own[0], own[1], own[2], 1f) };
                for (var k = 0; k < 11; k++)
                {
                    swatches.Add(Color.HSVToRGB(k / 11f, System.Math.Max(s0, 0.6f), System.Math.Max(v0, 0.5f)));
                }

                var tweakKey = ForgeSkin.Format.CodeEffects.TweakKey(e.Id, TweakKind.Color, c.Name);
                controls.Add(new UISwatches(Label(e, c.Label), swatches,
                    current: () =>
                    {
                        // The tweak is read back from the skin's colour picks under its tweak key.
                        // Only a four-value entry, as the pick below stores, counts as a choice;
                        // anything else marks the authored swatch.
                        if (Skins.ColoursOf(worn.Doc.Id)?.GetValueOrDefault(tweakKey) is not { Length: 4 } rgb)
                        {
                            return 0;
                        }

                        // Index 0 is the authored colour, which stands for no tweak, so the search
                        // starts at 1.
                        for (var k = 1; k < swatches.Count; k++)
                        {
                            if (System.Math.Abs(swatches[k].r - rgb[0]) < 0.001f
                                && System.Math.Abs(swatches[k].g - rgb[1]) < 0.001f
                                && System.Math.Abs(swatches[k].b - rgb[2]) < 0.001f)
                            {
                                return k;
                            }
                        }

                        return 0;
                    },
                    pick: i => Skins.Tweak(worn.Doc.Id, tweakKey,
                        i <= 0 ? null : new[] { swatches[i].r, swatches[i].g, swatches[i].b, own[3] })));
            }
        }
    }

    // Options toggles, made once. Rows follow the array, so ordering is this array's.
    private static readonly (string Key, System.Func<BepInEx.Configuration.ConfigEntry<bool>> Entry)[] PluginSettings =
    {
        ("settings.enabled", () => ForgeSkinPlugin.Enabled),
        ("settings.hologram", () => ForgeSkinPlugin.HologramShader),
        ("settings.charms", () => ForgeSkinPlugin.Charms),
        ("settings.movingParts", () => ForgeSkinPlugin.MovingParts),
    };

    // The plugin's switches, then the toon mode and cloth physics.
    public override IReadOnlyList<UIControl> Settings
    {
        get
        {
            _settings.Clear();
            foreach (var (key, entry) in PluginSettings)
            {
                // entry() is read on each call, so the row follows the live config entry.
                _settings.Add(new UIToggle(T(key), () => entry().Value, v => entry().Value = v));
            }

        // The index is cast straight to ToonMode, so the labels must stay in the order of its
        // values.
        _settings.Add(new UIChoice(T("settings.toon"),
            new[] { T("settings.toonForward"), T("settings.toonDeferred"), T("settings.toonOff") },
            () => (int)ForgeSkinPlugin.Toon.Value,
            v => ForgeSkinPlugin.Toon.Value = (ToonMode)v));
            _settings.Add(new UIToggle(T("settings.cloth"), () => ForgeSkinPlugin.ClothPhysics.Value, v => ForgeSkinPlugin.ClothPhysics.Value = v));
        return _settings;
        }
    }

    /// <summary>
    /// Each switch's text key gains "Body", so "settings.enabled" reads "settings.enabledBody"; the
    /// texts follow the rows' order.
    /// </summary>
    public override PickerInfo SettingsInfo => new()
    {
        Title = T("settings.all"),
        Body = string.Join("\n",
            PluginSettings.Select(s => T(s.Key + "Body"))
                .Append(T("settings.toonBody")).Append(T("settings.clothBody"))) + "\n\n" + T("settings.footer"),
    };
}
