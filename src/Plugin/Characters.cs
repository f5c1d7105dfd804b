using ForgeCore;
using ForgeSkin.Format;
using ForgeVisual;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ForgeSkin.Plugin.ForgeSkinPlugin;

namespace ForgeSkin.Plugin;

internal static partial class Characters
{
    /// <summary>
    /// The characters on screen: the local player's worn in first person (with its own arms, and
    /// the local head and upper arms gone so nothing of the game's body fills the view), and every other
    /// player's anywhere the camera sees it. Gameplay is not told: the game's own body, capsule,
    /// hit boxes and animation are untouched.
    /// </summary>
    const string Label = "ForgeSkin character";

    static readonly Dictionary<IntPtr, (PlayerAgent Agent, Worn Person)> ByAgent = [];

    static readonly Dictionary<IntPtr, (Animator Body, Worn Person)> InLobby = [];

    static readonly List<Dressed> StandIns = [];

    /// <summary>
    /// Skins whose wear failed; Wanted and Dress skip them.
    /// </summary>
    static readonly HashSet<Skin> Broken = [];

    /// <summary>
    /// _dirty starts set so the first tick reconciles.
    /// </summary>
    static bool _waiting, _dirty = true;

    static float _next;

    static PlayerLookProvision _looks;
    static bool _ownChanged;
    static bool _bare;

    /// <summary>Hands the player's look to ForgeVisual, so <c>Persons.View</c> and the tools agree on it.</summary>
    public static void Register()
    {
        _looks = PlayerLooks.Provide("ForgeSkin", new Provider());
    }

    /// <summary>
    /// Describes a player's look for others, and dresses a stand-in's body in a look received.
    /// </summary>
    sealed class Provider : IPlayerLookProvider
    {
        public byte[] Describe(SNet_Player player) => Looks.Describe(player);

        public ILookDress Dress(byte[] description, Animator body)
        {
            var look = Look.Decode(description);
            // No dress while the description cannot be read or a skin it names is still loading.
            if (look is null || Pending(look)) return null;
            var dressed = new Dressed();
            Looks.Resolve(look, "a stand-in", dressed.Gear, []);
            // The character is taken out of Gear so that only gear keys remain for Hold to match.
            // It is worn only when its document has a character, it is not broken and its model is
            // loaded.
            if (dressed.Gear.Remove("character", out var character)
                && character.Skin.Doc.Character is { } ch && !Broken.Contains(character.Skin)
                && character.Skin.Character is not null)
                dressed.Person = Wear(character.Skin, body, null, "on a stand-in");
            if (dressed.Person is not null) StandIns.Add(dressed);
            return dressed;
        }

        /// <summary>
        /// Some skin this look names has not loaded yet; a broken character skin does not hold it up.
        /// </summary>
        static bool Pending(Look look)
        {
            foreach (var g in look.Gear)
                if (Skins.ByNumber.GetValueOrDefault(g.Skin) is { } sk && sk.ContentHash() is null) return true;
            if (look.Character is { } ch && Skins.ByNumber.GetValueOrDefault(ch.Skin) is { } c
                && c.ContentHash() is null) return true;
            return look.Character is { } mine && Skins.ByNumber.GetValueOrDefault(mine.Skin) is { } own
                && !Broken.Contains(own) && own.Doc.Character is not null && !Skins.Ready([own], Frame.UnscaledTime);
        }
    }

    /// <summary>
    /// A stand-in's look: its character at its place, and its gear swapping the game's own held items,
    /// each dressed by <see cref="SkinnedGear"/> as it is held.
    /// </summary>
    sealed class Dressed : ILookDress
    {
        public readonly Dictionary<string, Looks.Worn> Gear = [];
        public readonly List<SkinnedGear> Held = [];
        public Worn Person;
        public bool Released;

        public void Hold(ItemEquippable item)
        {
            if (Released || item == null) return;
            var key = SkinnedGear.KeyOf(item);
            // Held keeps each dressing so Release can undress it.
            if (Gear.TryGetValue(key, out var worn)) { Held.Add(SkinnedGear.Dress(item, worn)); return; }
            // An item whose key is GearKey(0) is reported as a failure; other misses are only
            // noted.
            if (key == SkinTarget.GearKey(0))
                Fail("skin-look-gear-unknown", $"a stand-in's {item.PublicName}: its gear range matches no gear here, so the look's skins ({string.Join(", ", Gear.Keys)}) cannot be matched to it; shown in its original look");
            else
                Note($"a stand-in's {item.PublicName} ({key}): the look has no skin for it ({(Gear.Count == 0 ? "none" : string.Join(", ", Gear.Keys))}); shown in its original look");
        }

        public void Release()
        {
            // Only the first Release acts.
            if (Released) return;
            Released = true;
            Person?.Release();
            foreach (var held in Held) SkinnedGear.Undress(held);
        }
    }
    static readonly List<(IntPtr Figure, Animator Body, SNet_Player Player)> FiguresNow = [];

    /// <summary>A skin's own wanting to be redone.</summary>
    public static void Dirty() => _dirty = true;

    /// <summary>A remote player's pick has changed.</summary>
    public static void LookChanged(SNet_Player player) => _looks?.Changed(player);

    /// <summary>The local player's pick has changed.</summary>
    public static void OwnLookChanged() => _ownChanged = _dirty = true;

    /// <summary>Everything currently wearing a character, for the settings list's marks.</summary>
    public static void InUse(HashSet<Skin> used)
    {
        if (Skins.Own("character") is { } own) used.Add(own);
        Looks.Wearing("character", used);
        if (SNet.LobbyPlayers is { } lobby)
            foreach (var player in lobby)
                if (player is { IsLocal: false, IsBot: false } && Looks.CharacterOf(player) is { } sk) used.Add(sk);
        foreach (var (_, worn) in ByAgent.Values) used.Add(worn.Skin);
        foreach (var (_, worn) in InLobby.Values) used.Add(worn.Skin);
        StandIns.RemoveAll(d => d.Released || d.Person is null || ForgeCore.NativeObjects.Gone(d.Person.Model));
        foreach (var dressed in StandIns) used.Add(dressed.Person.Skin);
    }

    /// <summary>
    /// Reconciles at most twice a second, and only when something changed, is waiting or was lost.
    /// </summary>
    public static void Tick(float now)
    {
        if (now < _next) return;
        _next = now + 0.5f;
        // _next advances even when there is nothing to do, so Lost runs at most twice a second.
        if (!_dirty && !_waiting && !Lost()) return;
        // Cleared before reconciling, so a Dirty() during it is kept for the next tick.
        _dirty = false;
        Reconcile(now);
    }

    /// <summary>
    /// Whether some worn character has lost its model, its hold on the person or its first-person arms.
    /// Checked every tick, since nothing else tells a dressing that its hold has ended.
    /// </summary>
    static bool Lost()
    {
        foreach (var (_, worn) in ByAgent.Values) if (Loss(worn) is not null) return true;
        foreach (var (body, worn) in InLobby.Values)
            if (ForgeCore.NativeObjects.Gone(worn.Model) || ForgeCore.NativeObjects.Gone(body)
                || worn.Hide is { Active: false }) return true;
        return false;
    }

    static string Loss(Worn worn)
    {
        if (ForgeCore.NativeObjects.Gone(worn.Model)) return "its model is gone";
        // A missing hold counts as ended, the same as an inactive one.
        if (worn.Hide is not { Active: true }) return "the person's hold ended";
        // No arms is not a loss; only arms that were made and died are.
        return worn.Arms is { Alive: false } ? ArmsLost : null;
    }

    const string ArmsLost = "its first-person arms are gone";

    /// <summary>The figures the lobby screen draws in the player's bars, with their animators and players.</summary>
    static List<(IntPtr Figure, Animator Body, SNet_Player Player)> Figures()
    {
        FiguresNow.Clear();
        var page = CellMenu.CM_PageLoadout.Current;
        if (page == null || page.WasCollected || page.m_playerLobbyBars is null) return null;
        for (var i = 0; i < page.m_playerLobbyBars.Length; i++)
        {
            var bar = page.m_playerLobbyBars[i];
            if (bar == null || bar.WasCollected || bar.m_player is not { } player) continue;
            var figure = bar.m_playerModelSpawned ? bar.m_playerModel : null;
            if (figure == null || figure.WasCollected) continue;
            if (Body(figure) is { } body)
                FiguresNow.Add((bar.Pointer, body, player));
        }
        // The same list is cleared and refilled on every call, so it is only valid until the next
        // one. The result is null when no loadout page is up.
        return FiguresNow;
    }

    /// <summary>The first animator in a figure that is active up to the figure itself.</summary>
    static Animator Body(GameObject figure)
    {
        foreach (var animator in figure.GetComponentsInChildren<Animator>(true))
            if (animator != null && On(animator.transform, figure.transform)) return animator;
        return null;
    }

    /// <summary>Whether a node is active: its own game object and every parent up to the root's.</summary>
    static bool On(Transform node, Transform root)
    {
        for (var t = node; t != null; t = t.parent)
        {
            if (!t.gameObject.activeSelf) return false;
            // The root's own activeSelf is checked before stopping; its parents are ignored.
            if (t.Pointer == root.Pointer) break;
        }
        return true;
    }

    static void Reconcile(float now)
    {
        _waiting = false;
        // With no local player yet, the flag stays set until one exists.
        if (_ownChanged && SNet.LocalPlayer is { } own)
        {
            _ownChanged = false;
            LookChanged(own);
        }
        var seen = new HashSet<IntPtr>();
        for (var i = 0; Players.Readable && i < Players.Count; i++)
        {
            var agent = Players.At(i);
            if (agent == null) continue;
            seen.Add(agent.Pointer);
            var owner = agent.Owner;
            // An agent whose owner is not known yet keeps the reconcile waiting.
            if (owner == null) _waiting = true;
            var wanted = owner != null ? Wanted(owner) : null;
            if (ByAgent.TryGetValue(agent.Pointer, out var worn))
            {
                // A character stays only while it is still the wanted skin and nothing is lost.
                // Any other wanted skin, including none, takes it off. An agent with no owner
                // wants none, so it loses its character until the owner appears.
                var why = worn.Person.Skin == wanted ? Loss(worn.Person) : "another character is worn now";
                if (why is null) continue;
                // Only the first-person arms are rebuilt; the model, chains and pose copy stay. If
                // Arms returns null, Loss no longer reports the arms, so there is no rebuild on
                // later ticks.
                if (why == ArmsLost)
                {
                    worn.Person.Arms.Destroy();
                    worn.Person.Arms = Arms(worn.Person.Skin, agent, $"{Label} {worn.Person.Skin.Doc.Id}");
                    Info($"character {worn.Person.Skin.Doc.Id} by {agent.Owner?.NickName}: {why}, worn on the new ones");
                    continue;
                }
                Info($"character {worn.Person.Skin.Doc.Id} by {agent.Owner?.NickName} taken off: {why}");
                worn.Person.Release();
                ByAgent.Remove(agent.Pointer);
            }
            if (wanted is not null)
            {
                // A skin still loading, or a body without an animator, keeps the reconcile
                // waiting, so the next tick tries again.
                if (!Skins.Ready([wanted], now) || agent.AnimatorBody == null) { _waiting = true; continue; }
                var person = Wear(wanted, agent.AnimatorBody, agent, $"by {agent.Owner?.NickName}");
                // A failed wear marks the skin broken, so Wanted skips it from now on instead of
                // retrying it every half second.
                if (person is null) Broken.Add(wanted); else ByAgent[agent.Pointer] = (agent, person);
            }
        }
        // When Players cannot be read, nothing is seen, so every agent's character is released
        // here; ToList takes a copy of the keys because the dictionary is changed in the loop.
        foreach (var key in ByAgent.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            ByAgent[key].Person.Release();
            ByAgent.Remove(key);
        }
        Lobby(now);
    }

    /// <summary>
    /// Dresses the lobby's figures as Reconcile does the agents: each bar's player in the skin it
    /// wants, redone when that changes or is lost; figures gone from the page take theirs off.
    /// </summary>
    static void Lobby(float now)
    {
        var figures = Figures() ?? [];
        foreach (var (figure, body, player) in figures)
        {
            var wanted = Wanted(player);
            if (InLobby.TryGetValue(figure, out var worn))
            {
                if (worn.Person.Skin == wanted && worn.Body == body && !ForgeCore.NativeObjects.Gone(worn.Person.Model)
                    && worn.Person.Hide is { Active: true }) continue;
                worn.Person.Release();
                InLobby.Remove(figure);
            }
            if (wanted is null) continue;
            if (!Skins.Ready([wanted], now)) { _waiting = true; continue; }
            var person = Wear(wanted, body, null, $"in the lobby for {player.NickName}");
            if (person is null) Broken.Add(wanted); else InLobby[figure] = (body, person);
        }
        foreach (var key in InLobby.Keys.Where(k => !figures.Exists(f => f.Figure == k)).ToList())
        {
            InLobby[key].Person.Release();
            InLobby.Remove(key);
        }
    }

    /// <summary>A bot's or another player's character skin, or the local player's own, or none.</summary>
    static Skin Wanted(SNet_Player player)
    {
        // A bot's character comes from the look worn under its key, the local player's from its
        // own pick unless bare, and another player's from its chosen look.
        var skin = player.IsBot ? Looks.WornBy(Looks.Key(player), "character")?.Skin
            : player.IsLocal ? (_bare ? null : Skins.Own("character"))
            : Looks.CharacterOf(player);
        // A retired or broken skin counts as none.
        return skin is { Retired: false } usable && !Broken.Contains(usable) ? usable : null;
    }

    static Worn Wear(Skin skin, Animator body, PlayerAgent agent, string where)
    {
        var character = skin.Doc.Character;
        var model = skin.Character;
        if (skin.Doc.Motions is { Count: > 0 })
            Fail("skin-motion-colour-skipped", $"skin {skin.Doc.Id}: a character skin's colour motions are not played yet; it keeps its colours");
        // The Worn exists before the try, so the catch can release whatever parts were already
        // built.
        var worn = new Worn { Skin = skin, Root = new GameObject($"{Label} {skin.Doc.Id}") };
        try
        {
            var root = worn.Root.transform;
            PlayerLooks.Hang(worn.Root, body);
            var fit = Fit(skin, body);
            // The root's local scale cancels the body's world scale so the model ends up at the
            // fitted scale. For example, fit 1.2 under a body of world scale 2 gives localScale
            // 0.6.
            root.localScale = Vector3.one * (fit / body.transform.lossyScale.x);
            worn.Model = model.Spawn(root, Label);
            var renderer = worn.Model.GetComponent<SkinnedMeshRenderer>();
            // Renderers the game keeps for the player (the position ghosts it moves for other
            // clients) are not part of the body: the drawing layer and shadow are not taken from them.
            var sync = body.GetComponentInParent<PlayerSyncModelData>();
            var ghosts = sync != null ? sync.m_ghostRenderers : null;
            bool Ghost(Renderer r)
            {
                if (ghosts is not null) foreach (var g in ghosts)
                    if (g != null && g.Pointer == r.Pointer) return true;
                return false;
            }
            // The layer and shadow mode come from the body's first active mesh that is not under
            // this root, not another worn look and not a position ghost. This lets the model draw
            // for the same cameras as the body.
            var game = body.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(r => On(r.transform, body.transform) && !r.transform.IsChildOf(root)
                    && !PlayerLooks.Worn(r.transform) && !Ghost(r));
            if (game != null) { worn.Model.layer = game.gameObject.layer; renderer.shadowCastingMode = game.shadowCastingMode; }
            else Note($"character {skin.Doc.Id} {where}: the body shows none of its own meshes to take the drawing layer and shadow from; the model keeps layer {worn.Model.layer} and casts its shadow");
            var id = $"{Label} {skin.Doc.Id}";
            // A throw here lands in the catch, which releases the Worn and returns null. Reconcile
            // then marks the skin broken.
            var target = Models.ReadPoseTarget(worn.Model.transform, renderer, skin.Links, id)
                ?? throw new InvalidOperationException("the model's skeleton does not take the pose (ForgeCore logged why)");
            var bones = new Dictionary<string, Transform>(StringComparer.Ordinal);
            // The first bone of a name wins. A chain naming a bone the renderer lacks throws on
            // lookup, and the whole character then fails through the catch.
            foreach (var bone in renderer.bones) if (bone != null) bones.TryAdd(bone.name, bone);
            worn.Bound = $"bound {where} at {Time.time:0.0} s in {GameStateManager.CurrentStateName}, the body tilted {Vector3.Angle(body.transform.up, Vector3.up):0} deg from upright, playing {Playing(body)}";
            Transform BoneOf(string joint) => target.Bone(Array.IndexOf(ClipRig.Names, joint));
            // The colliders' widths and the chains scale with the fitted size.
            var capsules = new List<ChainCapsule>();
            foreach (var c in character.Springs.Capsules)
                if (BoneOf(c.Joint) is { } j) capsules.Add(new ChainCapsule(j,
                    new(c.A[0], c.A[1], c.A[2]), new(c.B[0], c.B[1], c.B[2]), c.Radius * fit));
            foreach (var chain in character.Springs.Chains)
            {
                var spec = chain.Spec();
                spec.Scale = fit;
                worn.Chains.Add(Chains.Bind(bones[chain.Anchor],
                    chain.Strands.Select(s => s.Select(n => bones[n]).ToArray()).ToList(), spec, capsules,
                    chain.LinkSide, chain.Loop, agent != null ? agent.transform : body.transform, renderer, chain.Limit));
            }
            // The model's bones follow the body's pose, the arms with the game's reach.
            worn.Copy = Models.CopyPose(body, target, HumanRig.ArmReach, id)
                ?? throw new InvalidOperationException("the body's pose cannot be copied (ForgeCore logged why)");
            worn.Copy.Follow();
            // Held items stay visible; only the look is hidden.
            var hideOptions = new PersonHideOptions { Held = false, Look = true };
            worn.Hide = agent != null ? Persons.Hide(agent, Label, hideOptions) : Persons.Hide(body, Label, hideOptions);
            renderer.enabled = true;
            if (character.Materials.Exists(m => m.Shader == "toon"))
            {
                var surfaces = model.Descriptor.Submeshes;
                bool[] toon = new bool[surfaces.Count];
                IReadOnlyDictionary<string, float[]>[] parameters = new IReadOnlyDictionary<string, float[]>[surfaces.Count];
                for (var i = 0; i < toon.Length; i++)
                {
                    // A surface whose material index is out of range stays non-toon, without
                    // parameters.
                    if (surfaces[i].Material >= character.Materials.Count) continue;
                    if (character.Materials[surfaces[i].Material] is { Shader: "toon" } mat)
                        (toon[i], parameters[i]) = (true, mat.Params);
                }
                worn.Toon = ToonDress.Wear(renderer, toon, parameters);
                ShowToon(worn, id);
            }
            // Only the local player's character gets its own arms and the first-person cut.
            if (agent != null && agent.Owner is { IsLocal: true })
            {
                worn.Arms = Arms(skin, agent, id);
                // First person: the model's head and upper arms would only cover the camera.
                var cut = new List<Transform>();
                foreach (var joint in new[] { "head", "leftUpperArm", "rightUpperArm" })
                    if (target.Bone(Array.IndexOf(ClipRig.Names, joint)) is { } t) cut.Add(t);
                worn.Cut = Models.LeaveOutInFirstPerson(renderer, cut);
            }
            var offset = agent != null && agent.Owner is { IsLocal: true } ? $", eye {agent.EyePosition.y - agent.Position.y:0.00} m against the model's head {CharacterRig.Stature(character, model.Descriptor) * fit:0.00} m above the feet" : "";
            Info($"character {skin.Doc.Id} worn {where}: {target.Links.Count} links, {worn.Chains.Count} spring chains, scale {worn.Copy.Scale:0.###} (height {character.Height:0.###}), layer {worn.Model.layer} from {(game != null ? game.name : "none")}{(worn.Arms is not null ? ", own first-person arms" : "")}{offset}");
            return worn;
        }
        catch (Exception e)
        {
            worn.Release();
            Fail("skin-character-failed", $"character {skin.Doc.Id}: {e.Message}; the original person shows");
            return null;
        }
    }

    /// <summary>The model's scale that makes its height match the body's.</summary>
    static float Fit(Skin skin, Animator body)
    {
        var asked = skin.Doc.Character.Height;
        var own = CharacterRig.Stature(skin.Doc.Character, skin.Character.Descriptor);
        // The body's rest pose gives the heights of its bones; without them the height cannot be
        // taken from the body.
        var rest = SkinRebind.BindRest(body.transform);
        float? Y(HumanBodyBones bone)
        {
            var t = body.GetBoneTransform(bone);
            // m13 is the y translation of the bone's rest matrix.
            return t is not null && rest.TryGetValue(t.Pointer, out var m) ? m.m13 : null;
        }
        // Body height is the head's rest height minus the mean of the feet's, in world units, and
        // the scale maps the model's stature onto it times the asked height. For example, head 1.7
        // and feet 0.1 give 1.6; with lossy scale 1, stature 2.0 and Height 1.0, fit is 0.8, so
        // the 2.0 model stands 1.6.
        if (own > 0 && Y(HumanBodyBones.Head) is { } head && Y(HumanBodyBones.LeftFoot) is { } left
            && Y(HumanBodyBones.RightFoot) is { } right && head - (left + right) / 2f > 0)
            return (head - (left + right) / 2f) * body.transform.lossyScale.y / own * asked;
        Fail("skin-character-part-skipped", $"character {skin.Doc.Id}: the {(own > 0 ? "body's" : "model's")} height cannot be measured (the head must be mapped and rest above the feet, or above the model's floor without feet), so the model is not fitted to the body's height; it shows at its own size");
        // Without a measurement, the body's parent scale (lossy over local) times the asked height
        // is used. For example, lossy 2 and local 2 give 1 × Height. The Max keeps a zero local
        // scale from dividing by zero.
        return body.transform.lossyScale.x / Math.Max(0.0001f, body.transform.localScale.x) * asked;
    }

    /// <summary>
    /// The character's own arms on the local player's first-person model, leaving out whichever
    /// of its surfaces the skin marks to hide.
    /// </summary>
    static FirstPersonWear Arms(Skin skin, PlayerAgent agent, string label)
    {
        var character = skin.Doc.Character;
        var model = skin.Character;
        // A character's arms model of its own is not read yet: the model's own arms are worn instead.
        if (character.Arms?.Model is not null)
            Warn($"{skin.Doc.Id}: a separate first-person arms model is not read yet; the model's own arms are worn");
        var bones = CharacterRig.Arms(character, model.Descriptor);
        // With no upper-arm bones, the game's own arms show.
        if (bones.Length == 0)
        {
            Fail("skin-character-part-skipped", $"character {skin.Doc.Id} has no bone for one or both upper arms, which line its arms up with the game's first-person arms: the game's own arms show in first person");
            return null;
        }
        var leave = new List<int>();
        for (var m = 0; m < model.Descriptor.Submeshes.Count; m++)
            if (character.Hide?.Contains(model.Descriptor.Submeshes[m].Material) == true) leave.Add(m);
        var wear = Models.WearFirstPerson(agent, model.Spawn(null, label + " arms"),
            new FirstPersonWearOptions { Bones = bones, Hide = BodyParts.Arms, Descendants = true, LeaveOut = leave, Label = label + " arms" });
        // WearFirstPerson may return null; only a made wear is activated.
        wear?.Activate();
        return wear;
    }

    /// <summary>
    /// What the body is playing in its animator, for the log.
    /// </summary>
    static string Playing(Animator body)
    {
        try
        {
            var states = body.GetCurrentAnimatorClipInfo(0);
            if (states is null || states.Length == 0) return "no clip";
            var clips = new List<string>();
            foreach (var state in states) if (state.clip != null) clips.Add($"{state.clip.name} ({state.weight:0.00})");
            return clips.Count == 0 ? "no clip" : string.Join(", ", clips);
        }
        catch (Exception e) { return $"unknown ({e.Message})"; }
    }

    /// <summary>
    /// Every worn character's spring chains, described for the log and returned as a console answer.
    /// </summary>
    internal static string SpringChains()
    {
        var lines = new List<string>();
        void Add(string who, Worn worn)
        {
            if (worn.Released) return;
            var chains = worn.Skin.Doc.Character.Springs.Chains;
            lines.Add($"character {worn.Skin.Doc.Id} {who}: {worn.Bound}");
            for (var i = 0; i < worn.Chains.Count; i++)
                lines.Add($"  chain {(i < chains.Count ? chains[i].Id : i.ToString())}: {worn.Chains[i].Describe()}");
        }
        foreach (var (agent, worn) in ByAgent.Values) Add(agent != null && agent.Owner != null ? "on " + agent.Owner.NickName : "on a player", worn);
        foreach (var (_, worn) in InLobby.Values) Add("in the lobby", worn);
        foreach (var dressed in StandIns) if (!dressed.Released) { var p = dressed.Person; if (p != null) Add("on a stand-in", p); }
        string report = lines.Count == 0 ? "no character wears spring chains" : string.Join("\n", lines);
        Info("chains:\n" + report);
        return report;
    }

    /// <summary>
    /// Applies the changed toon setting to every worn character's toon materials.
    /// </summary>
    public static void ToonChanged()
    {
        foreach (var (_, worn) in ByAgent.Values) ShowToon(worn, $"{Label} {worn.Skin.Doc.Id}");
        foreach (var (_, worn) in InLobby.Values) ShowToon(worn, $"{Label} {worn.Skin.Doc.Id} in the lobby");
        foreach (var dressed in StandIns) if (!dressed.Released) { var p = dressed.Person; if (p != null) ShowToon(p, $"{Label} {p.Skin.Doc.Id} on a stand-in"); }
    }

    /// <summary>The local player back into its own pick, or into the base game's model, for this session.</summary>
    internal static string Bare(bool on)
    {
        _bare = on;
        // Makes the next tick reconcile; Wanted then returns none for the local player while bare.
        OwnLookChanged();
        return on ? "local player: original person (session only)" : $"local player: own pick {Skins.Own("character")?.Doc.Id ?? "none"}";
    }

    /// <summary>Sets the toon shader's lighting mode by name ("forward", "deferred" or "off").</summary>
    internal static string Toon(string mode)
    {
        // Mode names are matched without regard to case.
        if (!Enum.TryParse<ToonMode>(mode, true, out var chosen)) return "toon: forward, deferred or off";
        ForgeSkinPlugin.Toon.Value = chosen;
        return "toon " + chosen;
    }

    /// <summary>
    /// Makes a worn toon character's lighting follow the setting.
    /// </summary>
    static void ShowToon(Worn worn, string label)
    {
        if (worn.Released || worn.Toon is not { } toon) return;
        // Forward draws without lighting, Deferred with it, and any other mode turns the toon
        // lighting off.
        ToonLighting? choice = ForgeSkinPlugin.Toon.Value switch
        {
            ToonMode.Forward => ToonLighting.Without,
            ToonMode.Deferred => ToonLighting.With,
            _ => null,
        };
        // A false from Set means the toon shader is not loaded.
        if (!toon.Set(choice))
        {
            Fail("skin-character-failed", $"{label}: ForgeCore's toon shader is not loaded; its toon materials draw lit");
            return;
        }
        if (toon.Unknown.Count > 0)
            Warn($"{label}: toon parameters the shader does not have: {string.Join(", ", toon.Unknown)}");
    }

    /// <summary>
    /// A character worn on a body: its root on the body's, the model scaled onto it and its bones
    /// following the body's pose, and the body's own skin hidden.
    /// </summary>
    sealed class Worn
    {
        public Skin Skin;
        public GameObject Root;
        public GameObject Model;
        public PoseCopy Copy;
        public readonly List<ChainBinding> Chains = [];
        public string Bound = "";
        public ToonDress Toon;
        public PersonHide Hide;
        public FirstPersonWear Arms;
        public OwnBodyCut Cut;
        public bool Released;

        /// <summary>
        /// This can be called more than once and on a partly built Worn, since every part is
        /// null-checked. The root is destroyed last.
        /// </summary>
        public void Release()
        {
            if (Released) return;
            Released = true;
            Cut?.Dispose();
            Arms?.Destroy();
            foreach (var chain in Chains) chain.Release();
            Copy?.Release();
            Toon?.Dispose();
            Hide?.Release();
            if (!NativeObjects.Gone(Root)) GameObject.Destroy(Root);
        }
    }
}
