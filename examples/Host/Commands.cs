// The host's commands: each word maps to the game's, the loader's or the framework's host calls, and prints what
// a player would see.
using GameHost;
using Gear;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeSkin.Host;

public static partial class Program
{
    /// <summary>
    /// Usage is the text help prints after the command word. Run gets the words typed after it, so
    /// the first argument is w[0].
    /// </summary>
    sealed record Command(string Usage, Action<string[]> Run);

    /// <summary>
    /// The keys are the words typed at the prompt, matched case-sensitively by the dictionary's
    /// default comparer. Each entry pairs its usage text with the action that runs the game, the
    /// loader or the kit and prints the outcome.
    /// </summary>
    static readonly Dictionary<string, Command> Commands = new()
    {
        // Time and the game's states.
        ["frames"] = new("[n=1] [name]   run n frames of 1/60 s (printing, each frame, the pose of the objects named like name)", w =>
        {
            // Everything after the count is the name, joined with single spaces, so a name may
            // contain spaces. The count must come first: with "frames gun", w[0] is read as n and
            // text is empty, so nothing is printed.
            string text = string.Join(' ', w.Skip(1));
            // n counts from 1 inclusive, so an n of 0 or less runs no frame.
            for (int i = 1; i <= Int(w, 0, 1); i++)
            {
                Step();
                if (text.Length == 0) continue;
                // Poses are printed after each frame has run. Any object whose name contains the
                // text, ignoring case, is printed, so one word can match several objects.
                foreach (var go in AllObjects().Where(g => g.name.Contains(text, StringComparison.OrdinalIgnoreCase)))
                    Console.WriteLine($"frame {Time.frameCount}: {go.name} at {go.transform.localPosition} turn {go.transform.localEulerAngles}");
            }
        }),
        ["wait"] = new("<seconds>   run frames for that long", w => { for (float t = Float(w, 0, 1f); t > 1e-6f; t -= Frame) Step(); }),
        ["lobby"] = new("   back to the lobby (leaves a level)", _ =>
        {
            // Inside a level the way back is through leaving it. From any other state the game is
            // sent straight to the lobby.
            if (GameStateManager.CurrentStateName == eGameStateName.InLevel) Game.LeaveLevel();
            else Game.Lobby();
            Console.WriteLine("state " + GameStateManager.CurrentStateName);
        }),
        ["level"] = new("   start a level: agents spawn with their gear", _ =>
        {
            Game.EnterLevel();
            Console.WriteLine("state " + GameStateManager.CurrentStateName);
            // After entering, the local player's agent is listed, to show the gear it spawned
            // with.
            Inventory(PlayerManager.GetLocalPlayerAgent());
        }),
        ["fail"] = new("   the level fails: back to the lobby", _ => Game.LeaveLevel(failed: true)),
        ["state"] = new("[name]   the game's state, or move to one (" + string.Join(", ", Enum.GetNames<eGameStateName>()) + ")", w =>
        {
            // The name is matched ignoring case, so "inlevel" works. A name that is no state makes
            // Enum.Parse throw ArgumentException before the state is printed.
            if (w.Length > 0) Game.State(Enum.Parse<eGameStateName>(w[0], true));
            Console.WriteLine("state " + GameStateManager.CurrentStateName);
        }),
        ["checkpoint"] = new("   the level goes back to its checkpoint", _ => Game.Checkpoint()),

        // The session's players and their loadouts.
        ["players"] = new("   the session's players", _ =>
        {
            // The flags are appended in order: local, bot, then master, when the player is the
            // session's master.
            foreach (var p in SNet.LobbyPlayers)
                Console.WriteLine($"slot {p.PlayerSlotIndex()}: {p.NickName} ({p.Lookup}){(p.IsLocal ? " local" : "")}{(p.IsBot ? " bot" : "")}{(p == SNet.Master ? " master" : "")}");
        }),
        ["join"] = new("<name> [bot]   a teammate or bot joins", w => Game.Join(w[0], Lookup(w[0]), bot: w.Length > 1 && w[1] == "bot")),
        ["part"] = new("<name>   a player leaves", w => Game.Leave(PlayerNamed(w[0]))),
        ["gears"] = new("   the game's gear and items", _ =>
        {
            // Each part prints as slot=model, separated by spaces.
            foreach (var g in GameTable.Gears) Console.WriteLine($"gear {g.Id}: {g.Name}, {g.Kind}, {g.Slot}, parts {string.Join(" ", g.Parts.Select(p => p.Slot + "=" + p.Model))}");
            foreach (var i in GameTable.Items) Console.WriteLine($"item {i.Id}: {i.Name}, {i.Slot}");
        }),
        ["choose"] = new("<gearId> [@name]   the loadout takes that gear for its slot", w =>
        {
            // The player is chosen only when the second word starts with '@'. For example, "choose
            // 12 @Ann" gives PlayerNamed("Ann"), and without it the local player's loadout
            // changes.
            var player = w.Length > 1 && w[1].StartsWith('@') ? PlayerNamed(w[1][1..]) : SNet.LocalPlayer;
            Game.Choose(player, GearOf(w[0]).Id);
        }),

        // Gear in the level.
        ["spawn"] = new("<gearId|gun|special|melee|tool> [@name] | pickup [itemId] | menu <gearId>   spawn gear", w =>
        {
            // "pickup" must be the first word. The item id defaults to 140 when no second word is
            // given, and the pickup appears 2 units along z.
            if (w.Length > 0 && w[0] == "pickup")
            {
                var pickup = Game.SpawnPickup((uint)Int(w, 1, 140), new Vector3(0, 0, 2));
                Console.WriteLine("spawned " + pickup.name);
                return;
            }
            // "menu" needs a gear word after it. With "menu" alone this test fails, and "menu"
            // goes on to GearOf as the gear word below.
            if (w.Length > 1 && w[0] == "menu")
            {
                var holder = Game.SpawnMenuGear(GearOf(w[1]).Id);
                // The printed name is that of the holder's parent, the object the menu gear was
                // spawned as.
                Console.WriteLine("spawned " + holder.transform.parent.name);
                return;
            }
            // Agent takes w by ref, so the words read after this call come from the array it
            // leaves behind.
            var agent = Agent(ref w);
            // With no word left, the gun is spawned.
            var spec = GearOf(w.Length > 0 ? w[0] : "gun");
            // The player's loadout takes it; the old item of that slot goes, the new one comes in its place.
            var old = agent.Inventory.m_items.GetValueOrDefault(spec.Slot);
            // Whether the old item was in hand is recorded before anything changes. A gun in hand
            // is then put away, replaced and taken out again, while an item in a slot that was not
            // in hand is replaced without being wielded.
            bool wielded = old != null && agent.Inventory.m_wieldedSlot == spec.Slot;
            if (wielded) Game.Wield(agent, InventorySlot.None);
            // Unity's Destroy takes effect at the end of the frame, not at once. The item has
            // already been put away at this point.
            if (old != null) Object.Destroy(old.gameObject);
            // The item is spawned as local only when the agent's owner is the local player. Its
            // range comes from the game table for that gear.
            var item = Game.SpawnGear(agent, spec, agent.Owner.IsLocal, GameTable.Range(spec));
            // The new item takes the slot's place in m_items, replacing the old key's value.
            agent.Inventory.m_items[spec.Slot] = item;
            // This slot is remembered, so a later wield with no argument takes out this item.
            _lastSlot = spec.Slot;
            if (wielded) Game.Wield(agent, spec.Slot);
            Console.WriteLine($"spawned {Describe(item)} in {spec.Slot} of {agent.Owner.NickName}");
        }),
        ["inventory"] = new("[@name]   what the player carries", w => Inventory(Agent(w))),
        ["wield"] = new("[slot|gearId] [@name]   take an item out (slots: standard special melee class pack consumable)", w =>
        {
            var agent = Agent(ref w);
            // With no word, the slot of the last spawned gear is wielded.
            Game.Wield(agent, w.Length > 0 ? SlotOf(w[0]) : _lastSlot);
            Console.WriteLine("wielding " + Describe(Game.Wielded(agent)));
        }),
        ["unwield"] = new("[@name]   put the item away", w => Game.Wield(Agent(w), InventorySlot.None)),
        ["fire"] = new("[n=1] [@name]   pull the trigger n times, a frame apart", w =>
        {
            var agent = Agent(ref w);
            // One Step follows each pull, so shots are a frame apart. With n of 0 the gun is only
            // described.
            for (int i = Int(w, 0, 1); i > 0; i--)
            {
                Game.Fire(agent);
                Step();
            }
            Console.WriteLine(Describe(Game.Wielded(agent)));
        }),
        ["dryfire"] = new("[@name]   the clip runs empty and the trigger is pulled", w =>
        {
            var agent = Agent(w);
            // The clip is emptied first, so the trigger pull is a dry fire. No frame is stepped.
            Game.SetClip(agent, 0);
            Game.Fire(agent);
            Console.WriteLine(Describe(Game.Wielded(agent)));
        }),
        ["reload"] = new("[@name]   start a reload (reloaded ends it)", w =>
        {
            var agent = Agent(w);
            // Reload reports whether a reload started. The reload only ends with the reloaded
            // command.
            Console.WriteLine(Game.Reload(agent) ? "reloading" : "no reload");
        }),
        ["reloaded"] = new("[@name]   the reload ends", w =>
        {
            var agent = Agent(w);
            Game.ReloadDone(agent);
            Console.WriteLine(Describe(Game.Wielded(agent)));
        }),
        ["aim"] = new("on|off   hold or let go the aim button", w =>
        {
            var agent = Agent(ref w);
            // The usage shows no @name, yet Agent(ref w) runs first. On/off is therefore read from
            // what it leaves in w[0].
            Game.Aim(agent, On(w[0]));
        }),
        ["light"] = new("on|off [@name]   the gear's flashlight", w =>
        {
            var agent = Agent(ref w);
            Game.Flashlight(agent, On(w[0]));
        }),
        ["hit"] = new("[damage=5] [enemyType=1] [@name]   a bullet hits an enemy", w =>
        {
            var agent = Agent(ref w);
            // Damage defaults to 5 and enemy type to 1. HitEnemy's true result is printed as a
            // kill.
            Console.WriteLine(Game.HitEnemy(agent, Float(w, 0, 5f), (uint)Int(w, 1, 1)) ? "enemy killed" : "enemy hit");
        }),
        ["kill"] = new("[n=1] [@name]   kill n enemies", w =>
        {
            var agent = Agent(ref w);
            int n = Int(w, 0, 1);
            // Each hit deals 1000 damage. HitEnemy's result is not checked, so n is printed
            // whether or not every hit killed.
            for (int i = 0; i < n; i++) Game.HitEnemy(agent, 1000f);
            Console.WriteLine($"{n} killed");
        }),
        ["clip"] = new("<rounds> [@name]   the clip holds that many rounds", w =>
        {
            var agent = Agent(ref w);
            // int.Parse uses the current culture and throws on a word that is not a whole number.
            Game.SetClip(agent, int.Parse(w[0]));
            Console.WriteLine(Describe(Game.Wielded(agent)));
        }),
        ["ammo"] = new("[bullets=30]   pick up ammo for the wielded gun", w =>
        {
            var agent = Agent(ref w);
            // The bullet count defaults to 30. The whole inventory is printed afterwards to show
            // the new ammo.
            Game.PickupAmmo(agent, Int(w, 0, 30));
            Inventory(agent);
        }),
        ["damage"] = new("<amount> [@name]   the player is hurt", w =>
        {
            var agent = Agent(ref w);
            // The invariant culture reads "2.5" the same on every system locale.
            Game.Damage(agent, float.Parse(w[0], System.Globalization.CultureInfo.InvariantCulture));
            // The "0.#" format keeps at most one decimal, so 100 prints "100" and 42.57 prints
            // "42.6".
            Console.WriteLine($"health {agent.Damage.Health:0.#}");
        }),
        ["down"] = new("[@name]   the player goes down", w => Game.Down(Agent(w))),
        ["revive"] = new("[@name]   the player is revived", w => Game.Revive(Agent(w))),

        // Input and the framework's UI kit.
        ["keys"] = new("   the bound key actions", _ => KitHost.KeyActions().ForEach(Console.WriteLine)),
        ["key"] = new("<id> down|up   press or release a bound key (keys lists them)", w =>
        {
            // Key returns false when no bound action has that id.
            if (!KitHost.Key(w[0], On(w[1]))) Console.WriteLine("no key action " + w[0]);
        }),
        ["buttons"] = new("[bar]   the lobby buttons of a player's bar (the local one by default)", w =>
            KitHost.LobbyButtons(Bar(w)).ForEach(Console.WriteLine)),
        ["click"] = new("<id> [bar]   click a lobby button", w =>
        {
            // The bar index is the second word. With only an id, w[1..] is empty and Bar falls
            // back to the local player's bar. The picker is printed only when the click left it
            // open.
            if (!KitHost.ClickLobbyButton(Bar(w[1..]), w[0])) Console.WriteLine("no button " + w[0] + " on that bar");
            if (KitHost.PickerOpen) Picker();
        }),
        ["picker"] = new("   the picker as shown", _ => Picker()),
        ["slot"] = new("<i>   choose a slot card", w => { KitHost.ChooseSlot(int.Parse(w[0])); Picker(); }),
        ["tab"] = new("<i>   choose a tab", w => { KitHost.ChooseTab(int.Parse(w[0])); Picker(); }),
        ["show"] = new("<i>   look at an entry", w => { KitHost.ShowEntry(int.Parse(w[0])); Picker(); }),
        ["pick"] = new("<i>   pick an entry", w => { Said(KitHost.PickEntry(int.Parse(w[0]))); Picker(); }),
        ["scheme"] = new("<i>   take a colour scheme", w => { Said(KitHost.PickScheme(int.Parse(w[0]))); Picker(); }),
        ["control"] = new("<n> [value]   use a panel control: a swatch or option number, a slider value, on/off (none flips)", w =>
        {
            // All words after the control number form its value. With none given, the empty string
            // is passed.
            if (!KitHost.UseControl(int.Parse(w[0]), string.Join(' ', w[1..]))) Console.WriteLine("no such control or value");
            Picker();
        }),
        ["settings"] = new("on|off   open or leave the picker's settings page", w =>
        {
            if (!KitHost.Settings(On(w[0]))) Console.WriteLine("no settings page");
            Picker();
        }),
        ["close"] = new("   close the picker", _ => { KitHost.ClosePicker(); Picker(); }),
        ["language"] = new("<code>   the game's language (en, zh...)", w => KitHost.SetLanguage(w[0])),
        ["screen"] = new("on|off   a game screen (map, menu) is open", w => KitHost.SetGameScreenOpen(On(w[0]))),
        ["icons"] = new("   the kit's icon rig draws the gear icons asked for", _ =>
        {
            // The loop runs over a copy of IconsWanted, so it is unaffected if the kit changes
            // that list during BeginIcon or FinishIcon.
            foreach (var range in KitHost.IconsWanted.ToList())
            {
                // First throws InvalidOperationException when no gear has the name the kit asked
                // for.
                var spec = GameTable.Gears.First(g => g.Name == range.PublicGearName);
                // BeginIcon must come before the gear is spawned, and FinishIcon takes the spawned
                // holder.
                KitHost.BeginIcon(range);
                var holder = Game.SpawnMenuGear(spec.Id, menu: false);
                Console.WriteLine("icon " + KitHost.FinishIcon(holder));
                // The holder's parent is the spawned object's root. Destroying the root removes
                // the whole icon model.
                Object.Destroy(holder.transform.parent.gameObject);
            }
            Step();
        }),
        ["mount"] = new("<by>   another package mounts its model on the wielded gun", w =>
        {
            var item = Game.Wielded(Agent(ref w));
            VisualHost.Mount(item.GearPartHolder, item, w[0]);
        }),
        ["held"] = new("[@name]   the settings the wielded item wears while held", w =>
            Console.WriteLine(VisualHost.HeldSettingsOf(Game.Wielded(Agent(w))) ?? "none")),

        // The loader's settings and files, and what is seen.
        ["set"] = new("[Section.Key value]   change a setting while running (none: print ForgeSkin.cfg)", w =>
        {
            // With one word or none, the config file is printed from disk. Otherwise, all words
            // after the key form the value, so a value may contain spaces.
            if (w.Length < 2) Console.WriteLine(File.ReadAllText(_config.ConfigFilePath));
            else Set(w[0], string.Join(' ', w[1..]));
        }),
        ["print"] = new("[name|wielded]   the scene: objects, materials, textures, parts (or those whose name has the text)", w =>
        {
            if (w.Length == 0)
            {
                // With no argument, the whole scene is described, and the picker too when it is
                // open.
                Console.Write(EngineScene.Describe());
                if (KitHost.PickerOpen) Picker();
                return;
            }
            if (w[0] == "wielded")
            {
                var item = Game.Wielded(Agent(ref w));
                Console.Write(item == null ? "nothing wielded\n" : EngineScene.Describe(item.gameObject));
                return;
            }
            string text = string.Join(' ', w);
            var found = AllObjects().Where(g => g.name.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
            // An object inside another one found is printed with it.
            foreach (var go in found.Where(g => !found.Any(o => o != g && g.transform.IsChildOf(o.transform))))
            {
                var path = new List<string>();
                // Parents are inserted at the front while climbing, so the path reads from the
                // root down. For example, parents Root then Arm print "in Root/Arm:".
                for (var t = go.transform.parent; t != null; t = t.parent) path.Insert(0, t.name);
                if (path.Count > 0) Console.WriteLine("in " + string.Join("/", path) + ":");
                Console.Write(EngineScene.Describe(go));
            }
            // The message for no match is printed only after the loop, and only when the search
            // found nothing.
            if (found.Count == 0) Console.WriteLine("no object named like " + text);
        }),
        ["log"] = new("   the new lines of forgeskin.log", _ => PrintLog()),
        ["file"] = new("<path>   a file under the root (e.g. BepInEx/config/ForgeSkin.choices.json)", w =>
        {
            // All words are joined back into one path. Path.Combine returns the second part
            // unchanged when it is rooted, so an absolute path does not stay under _root.
            string path = Path.Combine(_root, string.Join(' ', w));
            Console.WriteLine(File.Exists(path) ? File.ReadAllText(path) : "no file " + path);
        }),
        ["register"] = new("<path>   another plug-in hands a pack under the root over (SkinPacks.Register)", w =>
            ForgeSkin.Plugin.SkinPacks.Register(Path.Combine(_root, string.Join(' ', w)))),
        ["help"] = new("   this list", _ => Help()),
    };

    /// <summary>
    /// Bars are indexed by player slot. The first word picks one, and otherwise the local player's
    /// own slot is used.
    /// </summary>
    static CellMenu.CM_PlayerLobbyBar Bar(string[] w)
    {
        var bars = CellMenu.CM_PageLoadout.Current.m_playerLobbyBars;
        return bars[w.Length > 0 ? int.Parse(w[0]) : SNet.LocalPlayer.PlayerSlotIndex()];
    }

    /// <summary>
    /// A null answer means the picker said nothing, and nothing is printed.
    /// </summary>
    static void Said(string answer)
    {
        if (answer != null) Console.WriteLine("picker says: " + answer);
    }
}
