using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ForgeCore;
using ForgeSkin.Format;
using ForgeUI;
using Gear;
using Player;
using SNetwork;
using BepInEx;

namespace ForgeSkin.Plugin;

/// <summary>
/// Looks worn by the teammates whose game this one renders: each one's row in the channel's lobby,
/// or for a bot, each one's slot of the host's row, with what they wear resolved on this machine.
/// </summary>
internal static class Looks {
    private static NetLobbyValue _row;
    public static NetChannel Channel;
    private static int _versions;
    private static readonly Dictionary<ulong, Mate> Players = new();
    private static readonly string OthersFile = Path.Combine(SkinFolders.Root(Paths.BepInExRootPath), "others.json");
    private static Dictionary<string, string> _others;
    private static float _nextCheck;
    private static bool _pending;
    private static bool _gearSpawned;
    private static bool _session;

    // Bots' looks are written by the host, to none of whom the bot belongs: a bot and a replacement bot do not
    // share a lookup, so this does not live in the channel's per-player lobby.
    private static NetLobbyValue _bots;
    private static float _nextBots;

    /// <summary>
    /// Bot keys set this bit and keep the slot in the low bits, so a bot in slot 3 is
    /// 0x4000000000000003. PlayerOf and BotsChanged recover the slot by clearing the bit.
    /// </summary>
    private const ulong BotBase = 1UL << 62;
    private static readonly string BotFile = Path.Combine(SkinFolders.Root(Paths.BepInExRootPath), "bots.json");
    private static Dictionary<string, Dictionary<string, string>> _botChoices;

    /// <summary>The bots' rows as the host wrote them, parsed only when the row changes.</summary>
    private static readonly Dictionary<int, byte[]> BotRows = new();
    private static byte[] _botsRead;

    public static void Register() {
        try {
            Channel = Net.Open("ForgeSkin");
            _row = Channel.Lobby("look");
            _row.Changed += Received;
            _bots = Channel.Lobby("bots");
            _bots.Changed += _ => BotsChanged();
        }
        catch (Exception e) {
            ForgeSkinPlugin.Fail("skin-look-failed", "looks are not shared with teammates: " + e.Message, e);
        }
    }

    /// <summary>The bytes describing <paramref name="player"/>'s look, for the shared channel: their
    /// row, for anyone, or the slot of the host's bot row, for a bot.</summary>
    public static byte[] Describe(SNet_Player player) {
        if (_row == null) return null;
        // A bot has no row of its own. Its bytes are the slice of the host's bot row kept in Raw,
        // so this is null until BotsChanged has read that row.
        if (player.IsBot) return Players.TryGetValue(Key(player), out var mate) ? mate.Raw : null;
        var raw = player.IsLocal ? _row.Local : _row.TryGet(player.Lookup, out var shared) ? shared : null;
        if (raw == null) return null;
        var look = Look.Decode(raw);
        // A look that fails to decode, or that carries neither a character nor gear, is not worth
        // sharing and gives null, the same as having no row.
        return look is { Character: not null } or { Gear.Count: > 0 } ? raw : null;
    }

    /// <summary>What <paramref name="owner"/> wears in the slot <paramref name="key"/>, resolved on this machine,
    /// or null when they wear what this machine has for them.</summary>
    public static Worn WornBy(ulong owner, string key) => Players.TryGetValue(owner, out var mate) ? mate.ByKey.GetValueOrDefault(key) : null;

    /// <summary>
    /// Loaded once and then kept. A missing or unreadable file gives an empty map. Keys are player
    /// slot numbers written as strings.
    /// </summary>
    private static Dictionary<string, string> Others() => _others ??= Store.Read<Dictionary<string, string>>("ForgeSkin", OthersFile).Value ?? [];

    /// <summary>The character this machine chose for the player <paramref name="slot"/>, if it did (if the player
    /// there wears a skinned character of their own, that one shows to everyone and this is never read).</summary>
    public static Skin SlotPick(int slot) => Others().TryGetValue(slot.ToString(), out var id) && Skins.ById.TryGetValue(id, out var skin) && skin.Doc.Target.Key() == "character" ? skin : null;

    /// <summary>Chooses for the player in player slot <paramref name="slot"/>, on this machine, the character
    /// <paramref name="id"/>, or back to whatever they wear when <paramref name="id"/> is "".</summary>
    public static void ChooseSlot(int slot, string id) {
        var others = Others();
        // An empty id removes the entry rather than storing "", so SlotPick finds nothing for that
        // slot.
        if (id == "") others.Remove(slot.ToString());
        else others[slot.ToString()] = id;
        ForgeSkinPlugin.Info($"picked for the player in slot {slot}, on this machine: {(id == "" ? "their own choice" : id)}");
        // The file is saved before the character cache is marked dirty and the picker is redrawn,
        // so both see the saved choice.
        Store.Write("ForgeSkin", OthersFile, others);
        Characters.Dirty();
        Picker.Changed();
    }

    /// <summary>Whether the player wears a skinned character of their own, which shows to everyone.</summary>
    public static bool HasOwnCharacter(SNet_Player player) => Players.TryGetValue(Key(player), out var mate) && mate.Look?.Character != null;

    /// <summary>The character the game should render on this teammate's body, whether they carry it themselves or
    /// it is one this machine chose for them, or null for the game's own.</summary>
    public static Skin CharacterOf(SNet_Player player) {
        // With skins off, no character is shown on a teammate either.
        if (!Skins.Enabled) return null;
        // The slot pick is always looked up. CharacterSource decides whether it or the teammate's
        // own character wins.
        var bySlot = SlotPick(player.PlayerSlotIndex());
        return Look.CharacterSource(Players.TryGetValue(Key(player), out var mate) ? mate.Look : null, bySlot != null) switch {
            CharacterFrom.Theirs => WornBy(Key(player), "character")?.Skin,
            CharacterFrom.Local => bySlot,
            _ => null,
        };
    }

    /// <summary>What the slot <paramref name="key"/> is wearing now, across all teammates.</summary>
    public static void Wearing(string key, HashSet<Skin> used) {
        foreach (var mate in Players.Values)
            if (mate.ByKey.TryGetValue(key, out var worn))
                used.Add(worn.Skin);
    }

    /// <summary>What <paramref name="owner"/> is meant to wear in the slot <paramref name="key"/>, so its group
    /// can be refreshed when their look says so.</summary>
    public static List<Skin> Wanted(ulong owner, string key)
        => WornBy(owner, key) is { } worn ? [worn.Skin] : [];

    /// <summary>The worn skins that did not show, per teammate: who wears it, the slot, the pack and the skin's
    /// name (null when it is not installed here).</summary>
    public static IEnumerable<(string who, string key, string pack, string name)> Unshown() {
        foreach (var (lookup, mate) in Players)
            foreach (var (key, pack, name, _) in mate.Unshown)
                yield return (NameOf(lookup), key, pack, name);
    }

    /// <summary>
    /// When no player matches, the raw lookup number stands in for the name.
    /// </summary>
    private static string NameOf(ulong lookup) => PlayerOf(lookup)?.NickName ?? lookup.ToString();

    private static SNet_Player PlayerOf(ulong lookup) {
        if ((lookup & BotBase) != 0) {
            var slot = (int)(lookup & ~BotBase);
            // The slot is bounds-checked before the game is asked. The result counts only if that
            // slot still holds a bot.
            return SNet.Slots != null && slot < SNet.Slots.PlayerSlots.Length && SNet.Slots.GetPlayerInSlot(slot) is { IsBot: true } bot ? bot : null;
        }
        if (SNet.LobbyPlayers is { } players)
            foreach (var player in players)
                if (player != null && Key(player) == lookup) return player;
        return null;
    }

    /// <summary>
    /// One handler covers both cases: a row that is present is an update, and a row that is gone
    /// means the player left.
    /// </summary>
    private static void Received(ulong lookup) {
        try {
            if (_row == null || !_row.TryGet(lookup, out var bytes)) {
                // Their row is gone (they left): nothing they wore is anyone else's business any more.
                Players.Remove(lookup);
                // Every skin drops what it held for this owner, so nothing lingers for someone who
                // has left.
                foreach (var skin in Skins.ById.Values) skin.Forget(lookup);
            }
            else {
                var look = Look.Decode(bytes);
                if (look == null)
                    ForgeSkinPlugin.Fail("skin-look-malformed", $"player {lookup}'s look could not be read ({bytes.Length} bytes); their gear shows its original look");
                // The mate is kept even when its look is unreadable. Resolve then clears its
                // slots, so all its gear shows the original look.
                if (!Players.TryGetValue(lookup, out var mate)) Players[lookup] = mate = new Mate();
                mate.Look = look;
                Resolve(lookup, mate);
            }
            // Notifications run only after Players is updated, so gear, the picker and the
            // character all read the new resolution.
            SkinnedGear.OwnerChanged(lookup);
            Picker.Changed();
            if (PlayerOf(lookup) is { } player)
                Characters.LookChanged(player);
        }
        catch (Exception e) {
            ForgeSkinPlugin.Fail("skin-look-failed", $"look of player {lookup}: {e.Message}", e);
        }
    }

    /// <summary>Re-resolves every teammate's look, when what counts as installed has changed.</summary>
    /// <remarks>The caller says whether the worn gear should be refreshed with it.</remarks>
    public static void ResolveAll(bool refresh = true) {
        foreach (var (lookup, mate) in Players) {
            Resolve(lookup, mate);
            if (refresh) SkinnedGear.OwnerChanged(lookup);
        }
    }

    private static readonly Dictionary<string, Worn> Before = new();

    private static void Resolve(ulong lookup, Mate mate) {
        // The old resolution is kept aside; the new one is worked out from scratch, and a slot keeps its old
        // resolution when skin, wear and settings are the same.
        Before.Clear(); foreach (var (key, worn) in mate.ByKey) Before[key] = worn;
        mate.ByKey.Clear();
        mate.Unshown.Clear();
        if (mate.Look != null)
            Resolve(mate.Look, NameOf(lookup), mate.ByKey, mate.Unshown);
        // Looping over a copy lets the loop put old entries back into ByKey. Keeping the old Worn
        // keeps its old Version, so unchanged gear does not reapply its settings.
        foreach (var (key, worn) in mate.ByKey.ToList())
            if (Before.TryGetValue(key, out var old) && ReferenceEquals(old.Skin, worn.Skin) && old.Wear == worn.Wear && SamePicks(old.Picks, worn.Picks))
                mate.ByKey[key] = old;
        Before.Clear();
        TellMissing(lookup, mate);
    }

    /// <summary>Tells the user, once per team-mate and package, in the chat, that a team-mate wears something
    /// that is not on this machine.</summary>
    /// <remarks>The picker's setting lines say the same thing everywhere else, as it should.</remarks>
    private static readonly HashSet<(ulong who, string pack)> Told = [];

    private static void TellMissing(ulong lookup, Mate mate) {
        foreach (var (_, pack, name, skin) in mate.Unshown) {
            // A skin without a pack is told by its number, so skin 0x1A2B becomes "00001a2b". Each
            // unpacked skin then counts as its own package.
            var package = pack.Length > 0 ? pack : $"{skin:x8}";
            var who = (lookup, package);
            // Only skins not installed here (name null) reach the chat. If the player can't be
            // found yet, the entry is not added to Told, so a later resolution can still tell it.
            // Nothing here clears Told.
            if (name != null || Told.Contains(who) || PlayerOf(lookup) is not { } player) continue;
            Told.Add(who);
            var ui = UIKit.Mod("ForgeSkin");
            // The install hint is added only when there is a pack to name.
            UIKit.PostChatNotice(ui.Text("chat.teammateMissing", player.NickName, pack.Length > 0 ? ui.Text("picker.teammateInstall", pack) : ""));
        }
    }

    private static bool SamePicks(Dictionary<string, float[]> a, Dictionary<string, float[]> b) {
        if (a.Count != b.Count) return false;
        foreach (var (key, values) in a)
            if (!b.TryGetValue(key, out var other) || !values.AsSpan().SequenceEqual(other)) return false;
        return true;
    }

    /// <summary>What a teammate's look says they wear, against what is installed here. A skin that is missing
    /// here, from another pack, or with a change it does not have, is not shown on them.</summary>
    public static void Resolve(Look look, string who, Dictionary<string, Worn> byKey, List<(string key, string pack, string name, uint skin)> unshown) {
        // With skins disabled nothing is resolved: every teammate shows the original look and
        // nothing is reported as unshown.
        if (!Skins.Enabled) return;
        var worn = look.Gear.Select(g => (key: SkinTarget.GearKey(g.GearId), ls: (LookSkin)g, wear: g.Wear));
        // The character has no wear stage, so it always carries 0.
        if (look.Character is { } c) worn = worn.Append(("character", c, (byte)0));
        foreach (var (key, ls, wear) in worn) {
            var mine = Skins.ByNumber.GetValueOrDefault(ls.Skin);
            // The number is only trusted for the slot its skin targets. Anything else is handled
            // as if it were not installed.
            if (mine != null && mine.Doc.Target.Key() != key) mine = null; // a number in the wrong slot is not that slot's skin
            ulong hash = 0;
            if (mine != null) {
                // This slot goes into neither byKey nor Unshown. It shows the original look and
                // stays unreported until the next resolution.
                if (mine.ContentHash() is not { } h) continue; // still being hashed: this frame does not show who wears what
                hash = h;
            }
            var fit = Look.Fit(ls, mine?.Doc, hash, out var picks, out var bad);
            if (fit == LookFit.Fits) {
                // Every fitting slot gets a new Version. Resolve(ulong, Mate) may swap it back for
                // the old Worn when nothing changed.
                byKey[key] = new Worn { Skin = mine, Picks = picks, Wear = wear, Version = ++_versions };
                continue;
            }
            var name = mine == null ? null : mine.Doc.Name.Length > 0 ? mine.Doc.Name : mine.Doc.Id;
            // What does not fit shows in its original look.
            unshown.Add((key, ls.Pack, name, ls.Skin));
            var from = ls.Pack.Length > 0 ? $" (Thunderstore {ls.Pack})" : "";
            switch (fit) {
                case LookFit.Missing: ForgeSkinPlugin.Fail("skin-look-missing", $"{who}'s {key} wears skin {ls.Skin:x8}{from}, which is not installed here; shown in its original look"); break;
                case LookFit.Mismatch: ForgeSkinPlugin.Fail("skin-look-mismatch", $"{who}'s {key} wears {mine.Doc.Id}{from} from another pack than the one installed here; shown in its original look"); break;
                default: ForgeSkinPlugin.Fail("skin-look-bad-value", $"{who}'s {key} wears {mine.Doc.Id} with a change it does not have ({bad}); shown in its original look"); break;
            }
        }
    }

    public static void Tick(float now) {
        if (_row == null) return;
        // Once a second the host rewrites the bot row and everyone re-reads it, whether or not
        // anything changed.
        if (now >= _nextBots) { _nextBots = now + 1f; WriteBots(); BotsChanged(); }
        // Each change to the installed set pushes the write back to half a second after the latest
        // change, so a burst of changes gives one write.
        if (Skins.Version != _skinsVersion) { _skinsVersion = Skins.Version; _due = now + 0.5f; }
        // Returning here means a scheduled write is not followed by a second one from the periodic
        // check in the same tick.
        if (_due >= 0 && now >= _due) { _due = -1; Write(); return; }
        if (now < _nextCheck) return;
        _nextCheck = now + 1f;
        // At most once a second, a write runs if an earlier one was held back, gear was put on, or
        // wear moved on.
        if (_pending || _gearSpawned || Wear.Version != _wearVersion) Write();
    }

    /// <summary>Gear was put on: what is being worn has to be written again.</summary>
    public static void GearSpawned() => _gearSpawned = true;

    /// <summary>Starts the session once the game reaches a level; until then no look is written, because the
    /// backpack has no gear to read.</summary>
    public static void StateChanged(eGameStateName state) {
        // This relies on the order of the enum: every state from InLevel onward starts the
        // session. Nothing here sets it back to false.
        if (state >= eGameStateName.InLevel) _session = true;
    }
    private static int _skinsVersion = -1;
    private static int _wearVersion = -1;
    private static float _due = -1f;

    /// <summary>The gear ids in the local player's four gear slots, once a session has started and the backpack
    /// exists.</summary>
    private static bool Loadout(out (uint flare, uint scan, uint tool, uint melee) ids) {
        ids = default;
        if (!_session) return false;
        var backpack = PlayerBackpackManager.LocalBackpack;
        // Of is only called after the null check below. An empty slot, or one without a gear
        // range, gives 0.
        uint Of(InventorySlot slot) => backpack.TryGetBackpackItem(slot, out var item) && item?.GearIDRange is { } range ? SkinnedGear.GearIdOf(range) : 0u;
        if (backpack == null) return false;
        var g = SkinnedGear.GearSlots;
        ids = (Of(g[0]), Of(g[1]), Of(g[2]), Of(g[3]));
        return true;
    }

    private static void Write() {
        try {
            // Cleared first. A write that is held back sets _pending instead, so the rewrite still
            // happens.
            _gearSpawned = false;
            // What is worn is what the backpack holds, so wait until it holds anything: then, later, when it
            // changes. Gear that spawns on its own never has a skin, because it is not in the backpack.
            if (!Loadout(out var loadout)) { _pending = true; return; }
            _wearVersion = Wear.Version;
            _pending = false;

            var look = new Look();
            var character = Skins.Own("character");
            if (character != null) {
                // The exact file plus its settings: the same character, in the same face, on every machine.
                if (character.ContentHash() is not { } characterHash) { _pending = true; return; }
                look.Character = new LookSkin { Skin = character.Number, Hash = characterHash, Pack = character.Pack };
                Look.Tweaks(character.Doc, Skins.ColoursOf(character.Doc.Id), look.Character.Tweaks);
            }
            // The order is fixed as flare, scan, tool, melee. An id of 0 is an empty slot.
            foreach (var id in new[] { loadout.flare, loadout.scan, loadout.tool, loadout.melee }) {
                if (id == 0) continue;
                var key = SkinTarget.GearKey(id);
                var own = Skins.Own(key); if (own == null) continue;
                if (own.ContentHash() is not { } ownHash) { _pending = true; return; }
                var g = new LookGear {
                    GearId = id, Skin = own.Number, Hash = ownHash, Pack = own.Pack,
                    Wear = WearStage(own, key),
                };
                Look.Tweaks(own.Doc, Skins.ColoursOf(own.Doc.Id), g.Tweaks);
                look.Gear.Add(g);
            }
            var bytes = look.Encode();
            // The row is set every time; only a look that differs from the last one is logged and announced.
            var changed = _row.Local == null || !bytes.AsSpan().SequenceEqual(_row.Local);
            if (changed)
                ForgeSkinPlugin.Info($"look written: {(look.Character != null ? "a character, " : "")}{look.Gear.Count} gear, {bytes.Length} bytes");
            _row.Set(bytes);
            if (changed) Characters.OwnLookChanged();
        }
        catch (Exception e) {
            ForgeSkinPlugin.Fail("skin-look-failed", "own look not written: " + e.Message, e);
        }
    }

    /// <summary>Which wear stage is being worn on this gear: the stage of the skin's first path that has one, as
    /// worn now; 0 when nothing wears.</summary>
    private static byte WearStage(Skin skin, string key) {
        var stages = skin.Doc.Materials.Find(m => m.Wear is { Count: > 0 })?.Wear;
        // The stage index is capped at 255 so it fits the byte sent with the gear.
        return stages == null ? (byte)0 : (byte)Math.Min(255, stages.IndexOf(Wear.Stage(stages, Wear.Count(skin.Doc.Id + "|" + key))));
    }

    // --- Bots ---
    // A bot has no lookup: the host writes every bot's look, in its slot, and everyone reads that same row.

    public static ulong BotKey(int slot) => BotBase | (uint)slot;

    public static ulong Key(SNet_Player player) => player.IsBot ? BotKey(player.PlayerSlotIndex()) : player.Lookup;

    private static Dictionary<string, Dictionary<string, string>> BotChoices() => _botChoices ??= Store.Read<Dictionary<string, Dictionary<string, string>>>("ForgeSkin", BotFile).Value ?? [];

    /// <summary>The skin this machine chose for the bot in slot <paramref name="slot"/>, in the slot
    /// <paramref name="key"/>, or null for the game's.</summary>
    public static Skin BotPick(int slot, string key)
        => BotChoices().TryGetValue(slot.ToString(), out var pick) && pick.TryGetValue(key, out var id) && Skins.ById.TryGetValue(id, out var skin) && skin.Doc.Target.Key() == key ? skin : null;

    /// <summary>Chooses for the bot in slot <paramref name="slot"/> the skin <paramref name="id"/> for the slot
    /// <paramref name="key"/>, or back to the game's when <paramref name="id"/> is "". Nobody wears a bot, so the
    /// choice is this machine's, and reaches everyone as the host's row everyone reads.</summary>
    public static void ChooseBot(int slot, string key, string id) {
        var all = BotChoices();
        // A slot's map is created on first use and stays in the file even after its last pick is
        // removed.
        if (!all.TryGetValue(slot.ToString(), out var pick)) all[slot.ToString()] = pick = [];
        if (id == "") pick.Remove(key); else pick[key] = id;
        ForgeSkinPlugin.Info($"picked for the bot in slot {slot}, {key}: {(id == "" ? "vanilla" : id)}");
        Store.Write("ForgeSkin", BotFile, all);
        // Writing and then re-reading at once lets the host see its pick without waiting for the
        // next tick.
        WriteBots();
        BotsChanged();
    }

    /// <summary>The host's copy of the row: one entry per bot it has a look for, whoever wears it.</summary>
    private static void WriteBots() {
        try {
            if (_bots == null) return;
            // Only the host, in a session with skins enabled, counts any bots. Everyone else
            // writes a null row, which clears any row of theirs.
            var bots = _session && SNet.IsMaster && Skins.Enabled && SNet.Slots != null ? SNet.Slots.PlayerSlots.Length : 0;
            var rows = new List<(byte slot, byte[] bytes)>();
            for (var i = 0; i < bots; i++) {
                if (SNet.Slots.GetPlayerInSlot(i) is not { IsBot: true } bot) continue;
                var look = new Look();
                var character = BotPick(i, "character");
                if (character != null) {
                    // A hash still pending abandons the whole write and leaves the previous row in
                    // place, until the next second's tick.
                    if (character.ContentHash() is not { } hash) return;
                    look.Character = new LookSkin { Skin = character.Number, Hash = hash, Pack = character.Pack };
                    Look.Tweaks(character.Doc, Skins.ColoursOf(character.Doc.Id), look.Character.Tweaks);
                }
                PlayerBackpack backpack = null;
                if (PlayerBackpackManager.TryGetBackpack(bot, ref backpack) && backpack != null)
                    foreach (var slot in SkinnedGear.GearSlots)
                        if (backpack.TryGetBackpackItem(slot, out var item) && item?.GearIDRange is { } range && SkinnedGear.GearIdOf(range) is { } id && id != 0
                            && BotPick(i, SkinTarget.GearKey(id)) is { } gear) {
                            if (gear.ContentHash() is not { } hash) return;
                            look.Gear.Add(new LookGear { GearId = id, Skin = gear.Number, Hash = hash, Pack = gear.Pack });
                            Look.Tweaks(gear.Doc, Skins.ColoursOf(gear.Doc.Id), look.Gear[^1].Tweaks);
                        }
                // A bot with nothing picked gets no entry and shows the original look.
                if (look.Character != null || look.Gear.Count > 0) rows.Add(((byte)i, look.Encode()));
            }
            byte[] bytes = null;
            if (rows.Count > 0) {
                using var ms = new MemoryStream();
                using var w = new BinaryWriter(ms);
                // Row layout: a count byte, then per bot a slot byte, a little-endian ushort
                // length and the look. One bot in slot 2 with a 40-byte look gives 1 + 1 + 2 + 40
                // = 44 bytes, starting 01 02 28 00.
                w.Write((byte)rows.Count);
                foreach (var (slot, look) in rows) { w.Write(slot); w.Write((ushort)look.Length); w.Write(look); }
                bytes = ms.ToArray();
            }
            // Logged only when the row differs from what was written last.
            if (bytes == null ? _bots.Local != null : _bots.Local == null || !bytes.AsSpan().SequenceEqual(_bots.Local)) {
                ForgeSkinPlugin.Info($"bots' looks written: {rows.Count} bot(s), {bytes?.Length ?? 0} bytes");
            }
            _bots.Set(bytes);
        }
        catch (Exception e) {
            ForgeSkinPlugin.Fail("skin-look-failed", "bots' looks not written: " + e.Message, e);
        }
    }

    /// <summary>The host's bot rows, applied: a bot's look is its slot's, whoever the slot is: the host's own
    /// copy is what runs the game.</summary>
    private static void BotsChanged() {
        try {
            if (_bots == null) return;
            var master = SNet.Master;
            // Only the master's row counts. On the host that is its own local copy.
            var encoded = master == null ? null : master.IsLocal ? _bots.Local : _bots.TryGet(master.Lookup, out var row) ? row : null;
            // The check is by reference: only a different array counts as a new row, so unchanged
            // input is not re-parsed.
            if (encoded == _botsRead) return;
            _botsRead = encoded;
            BotRows.Clear();
            if (encoded != null) {
                try {
                    using var r = new BinaryReader(new MemoryStream(encoded));
                    // A row that ends early in its count or headers throws here, and the catch
                    // below leaves every bot unskinned.
                    for (int n = r.ReadByte(); n-- > 0;) { var slot = r.ReadByte(); BotRows[slot] = r.ReadBytes(r.ReadUInt16()); }
                }
                catch (Exception e) {
                    // An unreadable row leaves every bot in its original look.
                    BotRows.Clear();
                    ForgeSkinPlugin.Fail("skin-look-malformed", $"the host's bot looks could not be read ({encoded.Length} bytes: {e.Message}); the bots show their original look");
                }
            }
            // The loop covers bots already known and bots in the new row, so vanished bots are
            // removed too. The key list is copied because Players changes inside the loop.
            foreach (var key in Players.Keys.Where(k => (k & BotBase) != 0).Concat(BotRows.Keys.Select(BotKey)).Distinct().ToList()) {
                var slot = (int)(key & ~BotBase);
                if (BotRows.TryGetValue(slot, out var bytes)) {
                    if (!Players.TryGetValue(key, out var mate)) Players[key] = mate = new Mate();
                    else if (mate.Raw != null && bytes.AsSpan().SequenceEqual(mate.Raw)) continue;
                    mate.Raw = bytes;
                    mate.Look = Look.Decode(bytes);
                    if (mate.Look == null)
                        ForgeSkinPlugin.Fail("skin-look-malformed", $"the look of the bot in slot {slot} could not be read ({bytes.Length} bytes); it shows its original look");
                    Resolve(key, mate);
                }
                else {
                    // A slot missing from the row is dropped like a player who left.
                    Players.Remove(key);
                    foreach (var skin in Skins.ById.Values) skin.Forget(key);
                }
                SkinnedGear.OwnerChanged(key);
                if (PlayerOf(key) is { } player) Characters.LookChanged(player);
            }
            Picker.Changed();
        }
        catch (Exception e) {
            ForgeSkinPlugin.Fail("skin-look-failed", "bots' looks: " + e.Message, e);
        }
    }

    /// <summary>A teammate's own look, against the installed set.</summary>
    private sealed class Mate {
        public Look Look;
        public readonly Dictionary<string, Worn> ByKey = [];
        /// <summary>The worn skins that did not show: the slot, the pack, the skin's name (null when it is not
        /// installed here) and its number.</summary>
        public readonly List<(string key, string pack, string name, uint skin)> Unshown = [];
        /// <summary>The bytes of the row as they were read, for the bots' row, compared for it to change; null
        /// for a teammate, whose row is the channel's.</summary>
        public byte[] Raw;
    }

    /// <summary>The look resolved for one teammate and one of its slots.</summary>
    /// <remarks>
    /// <para><c>Version</c> is unique per resolution and never reused.</para>
    /// <para>A resolution is kept when what it says has not changed: <c>Resolve</c> is asked again on every
    /// change of anything installed, and each new <c>Version</c> makes a gear reapply its skins' settings.</para>
    /// </remarks>
    public sealed class Worn {
        /// <summary>The skin, null when it is missing or not this file.</summary>
        public Skin Skin;
        /// <summary>The settings of the skin's paths <em>as installed here</em>.</summary>
        public Dictionary<string, float[]> Picks;
        /// <summary>How much of the skin it wears, as the stage of its first path with wear.</summary>
        public byte Wear;
        /// <summary>The worn look's own number, new for every resolution of a teammate's look.</summary>
        public int Version;
    }
}
