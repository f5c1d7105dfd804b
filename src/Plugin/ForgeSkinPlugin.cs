/*
 * Runs the skin plugin: Load binds the settings, opens forgeskin.log, starts watching the skin
 * folders, registers the skin components, installs the Harmony patches of every type in this
 * assembly and hooks a per-frame Update. Messages go through Info, Warn, Note and Fail, which
 * share one author-log writer guarded by OwnLock; Fail also reports to the game log, once per code
 * or line. Previews loads picker pictures: bytes are read on a worker, then decoded from Tick on
 * the main thread. Readback dumps part poses to JSON. Shells lends skinned guns casing pools
 * appended after the game's; PoolsSetUp must run before Use or Redirect do anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ForgeCore;
using ForgeSkin.Format;
using Gear;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeSkin.Plugin;

[BepInPlugin(Guid, "ForgeSkin", "1.0.9")]
[BepInDependency("EvtaNix.ForgeCore", ">=1.0.9")]
[BepInProcess("GTFO.exe")]
public sealed class ForgeSkinPlugin : BasePlugin
{
    /// <summary>
    /// Also the key for the logger, the settings, the Harmony instance and the frame hooks.
    /// </summary>
    public const string Guid = "ForgeSkin";

    /// <summary>
    /// Set first in Load; Fail and AuthorLog call it, so they must not run earlier.
    /// </summary>
    internal static ModLog Logger;
    static ManualLogSource _bepInEx;
    /// <summary>
    /// Null until AuthorLog opens it, and again after a failed write; every read and write goes
    /// through OwnLock.
    /// </summary>
    static StreamWriter _own;
    static bool _verbose;
    static readonly object OwnLock = new();

    // Codes about a skin's content: shown once each as a warning, not as an error.
    static readonly HashSet<string> ContentNotices = new(StringComparer.Ordinal)
    {
        "skin-character-part-skipped",
        "skin-hand-fingers-skipped",
        "skin-reticle-skipped",
        "skin-sight-skipped",
        "skin-look-missing",
        "skin-material-yielded",
        "skin-motion-colour-skipped",
        "skin-inspect-reach-short",
        "skin-field-unknown",
        "skin-picture-skipped",
    };
    /// <summary>
    /// Keyed by the whole line, message included, so one code with two different messages warns
    /// twice.
    /// </summary>
    static readonly HashSet<string> Warned = new(StringComparer.Ordinal);

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> HologramShader;
    internal static ConfigEntry<bool> ClothPhysics;
    internal static ConfigEntry<bool> Charms;
    internal static ConfigEntry<bool> MovingParts;
    internal static ConfigEntry<bool> Development;
    internal static ConfigEntry<ToonMode> Toon;

    // Author mode is on and forgeskin.log is open.
    internal static bool Logging => _verbose && _own != null;

    internal static void Info(string message)
    {
        // The message is already built before this check; the AuthorLine overload below skips
        // building it.
        if (Logging) Own("info", message);
    }

    internal static void Info(ref AuthorLine message)
    {
        // Open was taken when the handler was built, so Text is only called on a handler that
        // holds a string.
        if (message.Open) Own("info", message.Text());
    }

    // Written to forgeskin.log whether or not author mode is on.
    internal static void Note(string message) => Own("info", message);

    internal static void Warn(string message)
    {
        if (Logging) Own("warn", message);
    }

    internal static void Warn(ref AuthorLine message)
    {
        if (message.Open) Own("warn", message.Text());
    }

    /// <summary>
    /// For example, code "skin-hook-unavailable", message "hook X not installed" and an exception
    /// give "skin-hook-unavailable: hook X not installed: " followed by the exception text.
    /// </summary>
    internal static void Fail(string code, string message, Exception error = null)
    {
        string line = code + ": " + (error != null ? message + ": " + error : message);
        // Codes outside ContentNotices go to ForgeCore's error-once log; content codes become a
        // game-log warning the first time each exact line appears.
        if (!ContentNotices.Contains(code)) Logger.ErrorOnce(line);
        else if (FirstWarning(line)) _bepInEx.LogWarning(line);
        // The author log gets only the message, without the code or exception, even when author
        // mode is off.
        Own("warn", message);
    }

    static bool FirstWarning(string text)
    {
        // HashSet.Add returns false for a line already present, so this is true only the first
        // time.
        lock (Warned) return Warned.Add(text);
    }

    static void Own(string level, string message)
    {
        // A cheap early exit; inside the lock _own is read again because a failed write may have
        // cleared it meanwhile.
        if (_own == null) return;
        lock (OwnLock)
        {
            try
            {
                // Each line is a round-trip UTC timestamp, the level and the message.
                _own?.WriteLine($"{DateTime.UtcNow:O} {level} {message}");
            }
            catch (IOException)
            {
                // After one failed write, every later line is dropped for the session.
                _own = null;
            }
        }
    }

    static void AuthorLog()
    {
        lock (OwnLock)
        {
            // A second call does nothing.
            if (_own != null) return;
            try
            {
                // The file is overwritten each session, and AutoFlush puts every line on disk as
                // it is written.
                _own = new StreamWriter(SkinFolders.AuthorLog(Paths.BepInExRootPath), false) { AutoFlush = true };
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only I/O and permission failures are caught; any other exception leaves Load.
                Logger.Error("skin-author-log-unavailable", "forgeskin.log cannot be written, the editor shows nothing from this game: " + e);
            }
        }
    }

    /// <summary>
    /// Invariant culture with up to four decimals and no trailing zeros: (1.5, 0, 2.25) prints as
    /// "(1.5, 0, 2.25)".
    /// </summary>
    internal static string Vec(Vector3 v) => FormattableString.Invariant($"({v.x:0.####}, {v.y:0.####}, {v.z:0.####})");

    public override void Load()
    {
        // Both loggers are set before anything below can log.
        Logger = ForgeCore.Log.For(Guid);
        _bepInEx = Log;
        Settings.Adopt(Guid, Config);
        // Bound before the others so _verbose is set before AuthorLog. Turning it on later toggles
        // author detail and hot reload, but the log file stays open either way.
        Development = Settings.Bind<bool>(Guid, "General", "Development", false,
            "Author mode, for skin mod authors: also reload the skins whenever a skin mod in the plugins folder changes, and write every detail to forgeskin.log. The skins folder the editor installs into is followed, and what loaded or failed logged, either way.",
            on =>
            {
                _verbose = on;
                Skins.HotReload(on);
            });
        string root = Paths.BepInExRootPath;
        Directory.CreateDirectory(SkinFolders.Root(root));
        bool hot = Development.Value;
        _verbose = hot;
        AuthorLog();

        // The change callback is Skins.Enable; the start value is copied into Skins.Enabled just
        // below.
        Enabled = Settings.Bind<bool>(Guid, "General", "Enabled", true,
            "Show the installed skins on gear (yours, and teammates' that wear skins you have). Off: all gear keeps its original look; picks and colours are kept.",
            Skins.Enable);
        Skins.Enabled = Enabled.Value;
        if (!Skins.Enabled) Info("skins off in ForgeSkin.cfg");

        // No change callback: this is read once at load. While Readback.Directory stays null,
        // Readback.Write returns at once.
        if (Settings.Bind<bool>(Guid, "General", "Readback", false,
                "Write each assembled gear's vanilla part poses to BepInEx/ForgeSkin/readback/<gearId>.json.", null).Value)
            Readback.Directory = SkinFolders.Readback(root);

        CodeEffects.Catalog = ForgeVisual.Procedural.Catalog;
        string skins = SkinFolders.Skins(root);
        // Skins in the old folder are not loaded; Picker.OldFolder is set only when that folder
        // has skins.
        if (OldSkinFolder.HasSkins(root))
        {
            Picker.OldFolder = OldSkinFolder.Of(root);
            Info($"skins in the old folder {Picker.OldFolder} are not loaded; opening the ForgeSkin editor once moves them to {skins}");
        }
        Skins.Watch(skins, Paths.PluginPath,
            Path.Combine(Paths.ConfigPath, "ForgeSkin.choices.json"),
            Path.Combine(Paths.ConfigPath, "ForgeSkin.colours.json"),
            hot);
        Icons.Load(Path.Combine(Paths.ConfigPath, "ForgeSkin.icons.json"));
        Picker.Register();
        Looks.Register();
        // Takes Looks.Channel, so Looks is registered first.
        Inspect.Register(Looks.Channel);
        Characters.Register();

        HologramShader = Settings.Bind<bool>(Guid, "General", "HologramShader", true,
            "Draw holograms with the game's hologram shader (Cell/Player/Display_Hologram). Off: the gear shader's plain unlit glow.",
            on =>
            {
                Holograms.UseShader = on;
                Skins.Reapply();
            });
        // The start value is applied directly; later changes also reapply every skin.
        Holograms.UseShader = HologramShader.Value;

        // Only a change callback is given; nothing in Load reads Toon.Value.
        Toon = Settings.Bind<ToonMode>(Guid, "General", "Toon", ToonMode.Deferred,
            "How materials a skin's author marked toon are drawn on this machine (only here, never sent to anyone). Deferred: lit by the game, seen by the thermal sight; Forward: lit by ForgeSkin itself, a cleaner toon look the thermal sight does not see; Off: drawn like every other material.",
            _ =>
            {
                Characters.ToonChanged();
                Skins.Reapply();
            });

        ClothPhysics = Settings.Bind<bool>(Guid, "General", "ClothPhysics", true,
            "Move character skins' cloth, hair and straps with physics on this machine (only here, never sent to anyone). Off: they keep the model's own shape and follow the body.",
            on =>
            {
                ForgeVisual.Chains.Enabled = on;
                Note("cloth and hair physics " + (on ? "on" : "off"));
            });
        // At load only the physics switch is set; charms and moving parts below get a note and
        // nothing else.
        ForgeVisual.Chains.Enabled = ClothPhysics.Value;
        if (!ClothPhysics.Value) Note("cloth and hair physics off in ForgeSkin.cfg");

        Charms = Settings.Bind<bool>(Guid, "General", "Charms", true,
            "Show the charms of weapon skins (pendants hanging on a rope) on this machine (only here, never sent to anyone). Off hides them on every gun you see.",
            on =>
            {
                Note("weapon charms " + (on ? "on" : "off"));
                Skins.Reapply();
            });
        if (!Charms.Value) Note("weapon charms off in ForgeSkin.cfg");

        MovingParts = Settings.Bind<bool>(Guid, "General", "MovingParts", true,
            "Show the moving parts of weapon skins (parts that spin, orbit, bob, pulse or push, such as a turning muzzle) on this machine (only here, never sent to anyone). Off hides them on every gun you see; a sight lens stays.",
            on =>
            {
                Note("weapon moving parts " + (on ? "on" : "off"));
                Skins.Reapply();
            });
        if (!MovingParts.Value) Note("weapon moving parts off in ForgeSkin.cfg");

        SharedHooks.Subscribe();
        ForgeVisual.GunMount.Mounting += SkinnedGear.Mounting;

        // Each type is patched on its own, so a class whose patch throws is reported as
        // skin-hook-unavailable while the other types still install.
        var harmony = new Harmony(Guid);
        foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(ForgeSkinPlugin).Assembly))
        {
            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception e)
            {
                Fail("skin-hook-unavailable", "hook " + type.Name + " not installed", e);
            }
        }
        // Lists every method this Harmony instance patched; Info writes only in author mode.
        foreach (MethodBase method in harmony.GetPatchedMethods())
            Info($"hooked {method.DeclaringType?.Name}.{method.Name}");

        // Update runs each frame; the colours are saved when the game quits.
        Frame.OnUpdate(Guid, Update);
        Frame.OnQuit(Guid, Skins.SaveColours);
        Info($"loaded, skins folder {skins}, hot reload {(hot ? "on" : "off")}");
    }

    static void Update()
    {
        // Skinned gear gets both the unscaled time and the game time.
        SkinnedGear.Tick(Frame.UnscaledTime, Frame.GameTime);
        Inspect.Tick();
    }

    // Builds an author-log line only when author mode would write it.
    [InterpolatedStringHandler]
    internal ref struct AuthorLine
    {
        DefaultInterpolatedStringHandler _text;
        public readonly bool Open;

        /// <summary>
        /// When open is false, the language skips every Append call, so the interpolated arguments
        /// are never formatted.
        /// </summary>
        public AuthorLine(int literalLength, int formattedCount, out bool open)
        {
            open = Open = Logging;
            // A closed handler keeps a default buffer that is never appended to or read.
            _text = open ? new DefaultInterpolatedStringHandler(literalLength, formattedCount) : default;
        }

        public void AppendLiteral(string value) => _text.AppendLiteral(value);

        public void AppendFormatted<T>(T value) => _text.AppendFormatted(value);

        public void AppendFormatted<T>(T value, string format) => _text.AppendFormatted(value, format);

        /// <summary>
        /// ToStringAndClear returns the text and releases the buffer, so it is called once per
        /// line.
        /// </summary>
        public string Text() => _text.ToStringAndClear();
    }
}

static class Previews
{
    // At most this many skins' pictures are held at once.
    public const int Kept = 24;

    // Decodes up to this size per axis.
    const int MaxSide = 2048;

    // Pictures read or decoded at once.
    const int AtOnce = 8;

    /// <summary>
    /// A Picture whose Done is false is still reading or decoding, and Tick counts it as running.
    /// </summary>
    static readonly Dictionary<Skin, Picture> Made = new();
    /// <summary>
    /// Reads whose bytes Tick has not handled yet; the Picture instance is compared with Made to
    /// spot stale reads.
    /// </summary>
    static readonly List<(Skin Skin, Picture Taken)> Reading = new();
    static readonly List<Skin> Wanted = new();
    /// <summary>
    /// These skins are not tried again until they are retired, when Want drops them.
    /// </summary>
    static readonly HashSet<Skin> Failed = new();
    /// <summary>
    /// Tells Tick to look for wanted skins that have no picture started.
    /// </summary>
    static bool _due;

    sealed class Picture
    {
        public Sprite Sprite;
        public bool Done;
        public Task<byte[]> Reading;
        public ImageJob Decoding;
    }

    /// <summary>
    /// The skin's own picture, else its character's; null means there is none.
    /// </summary>
    static string PathOf(Skin skin) => skin.Doc.Picture ?? skin.Doc.Character?.Picture;

    // The cached picture, or null while it arrives; coming says a picture of
    // this skin is on its way.
    public static Sprite Of(Skin skin, out bool coming)
    {
        coming = false;
        // No picture or a failed one: null, and coming stays false.
        if (PathOf(skin) == null || Failed.Contains(skin)) return null;
        if (Made.TryGetValue(skin, out Picture held) && held.Done)
        {
            // A destroyed sprite is reported and read again.
            if (held.Sprite != null) return held.Sprite;
            Skins.DeadAsset("a skin picture", "picture of " + skin.Doc.Id);
            Made.Remove(skin);
            // The entry is dropped and _due set, so Tick reads the picture again if the skin is
            // still wanted.
            _due = true;
        }
        coming = true;
        return null;
    }

    // Keeps pictures for the first Kept of these skins and frees the rest.
    public static void Want(IEnumerable<Skin> skins)
    {
        // Retired skins leave Failed so the set does not keep them.
        Failed.RemoveWhere(s => s.Retired);
        Wanted.Clear();
        foreach (Skin skin in skins)
        {
            // The first Kept distinct eligible skins in order win: with 30 pictured skins, the
            // first 24 are wanted and the other six are freed below.
            if (Wanted.Count >= Kept) break;
            if (skin.Retired || PathOf(skin) == null || Failed.Contains(skin) || Wanted.Contains(skin)) continue;
            Wanted.Add(skin);
        }
        // ToList copies the entries so Made can be changed inside the loop.
        foreach ((Skin skin, Picture held) in Made.ToList())
        {
            if (Wanted.Contains(skin)) continue;
            Made.Remove(skin);
            Free(held);
        }
        _due = true;
    }

    // Only the bytes are read on a worker; the decode is queued from the main thread.
    static void Start(Skin skin, string path)
    {
        string file = skin.File;
        // The skin file is taken before Task.Run; the worker opens the pack, reads the bytes and
        // disposes it, one pack per picture.
        var picture = new Picture { Reading = Task.Run(() => { using SkinPack pack = SkinPack.Open(file); return pack.ReadBytes(path); }) };
        Made[skin] = picture;
        Reading.Add((skin, picture));
    }

    // Starts up to AtOnce pictures at a time until every wanted skin has one,
    // and queues the decode of each one read.
    public static void Tick()
    {
        // Counts pictures not Done, then starts wanted skins without an entry until AtOnce are
        // running. With 8 already running none starts, and _due is set again so the next Tick
        // retries.
        if (_due)
        {
            _due = false;
            int running = 0;
            foreach (Picture began in Made.Values)
                if (!began.Done) running++;
            foreach (Skin skin in Wanted)
            {
                if (Made.ContainsKey(skin) || Failed.Contains(skin)) continue;
                if (running >= AtOnce) { _due = true; break; }
                Start(skin, PathOf(skin));
                running++;
            }
        }
        // Walked backwards so RemoveAt does not skip an element.
        for (int i = Reading.Count - 1; i >= 0; i--)
        {
            (Skin skin, Picture taken) = Reading[i];
            Task<byte[]> reading = taken.Reading;
            // The pattern also skips a null task.
            if (reading is not { IsCompleted: true }) continue;
            Reading.RemoveAt(i);
            // A freed or replaced picture's read is only dropped from Reading; its bytes are
            // ignored.
            if (Made.GetValueOrDefault(skin) != taken) continue;
            if (reading.IsFaulted)
            {
                // The fault's first inner exception gives the reason; the skin is marked failed
                // and the picker is told, so it shows the default icon.
                ForgeSkinPlugin.Fail("skin-picture-skipped",
                    $"picture of {skin.Doc.Id}: not read, the picker shows the default icon ({reading.Exception.InnerException.Message})");
                Failed.Add(skin);
                Made.Remove(skin);
                _due = true;
                Picker.Changed();
                continue;
            }
            // The decode is queued with MaxSide as the size limit, and its callback is Decoded.
            taken.Decoding = Images.Queue(reading.Result, (texture, failure) => Decoded(skin, taken, texture, failure), false, false, MaxSide, false, false);
        }
    }

    static void Decoded(Skin skin, Picture taken, Texture2D texture, string failure)
    {
        // Done is set first so this picture stops counting as running, and _due lets Tick fill the
        // freed place.
        taken.Done = true;
        _due = true;
        // Freed or replaced before the decode finished.
        if (!Made.TryGetValue(skin, out Picture held) || held != taken)
        {
            // A result for a freed or replaced picture is destroyed rather than kept.
            if (texture != null) Object.Destroy(texture);
            return;
        }
        if (texture == null)
        {
            ForgeSkinPlugin.Fail("skin-picture-skipped",
                $"picture of {skin.Doc.Id}: not decoded, the picker shows the default icon ({failure})");
            Failed.Add(skin);
            Made.Remove(skin);
        }
        else taken.Sprite = Assets.Keep(Sprite.Create(Assets.Keep(texture), new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
        Picker.Changed();
    }

    static void Free(Picture p)
    {
        // A pending decode is cancelled; a read still running is not, and Tick drops its result
        // because Made no longer holds this picture.
        p.Decoding?.Cancel();
        if (p.Sprite == null) return;
        Object.Destroy(p.Sprite.texture);
        Object.Destroy(p.Sprite);
    }

    // A key names a gear range, or as "item:N" an item by its data block id.
    // Null while a gear icon is not drawn yet, and for any other key.
    public static Sprite GameIcon(string key)
    {
        // A gear range key gives its drawn icon by checksum, or null while it is not drawn yet.
        if (SkinnedGear.RangeOf(key) is { } range)
            return ForgeUI.GearIcons.TryGetDrawn(range.GetChecksum(), out Sprite icon) ? icon : null;
        const string prefix = "item:";
        // "item:42" looks up item block 42; "item:x" or "item:-1" fail to parse and fall through
        // to null.
        if (key.StartsWith(prefix, StringComparison.Ordinal) && uint.TryParse(key.AsSpan(prefix.Length), out uint id))
            return ForgeUI.ItemModelIcons.Of(GameData.GameDataBlockBase<GameData.ItemDataBlock>.GetBlock(id));
        return null;
    }
}

// Writes each assembled gear's part poses, relative to the gear's root, for skin authors.
static class Readback
{
    /// <summary>
    /// Null turns readback off.
    /// </summary>
    public static string Directory;
    static readonly HashSet<uint> Written = new();

    // Written once per gear per session.
    public static void Write(GearPartHolder holder, uint gearId)
    {
        // Gear id 0 is skipped, and Written.Add is false on a repeat, so each id writes one file
        // per session.
        if (Directory == null || gearId == 0 || !Written.Add(gearId)) return;
        string file = Path.Combine(Directory, gearId + ".json");
        var watch = new Watch
        {
            root = holder.transform,
            inverse = Quaternion.Inverse(holder.transform.rotation),
            rootScale = holder.transform.lossyScale,
            nodes = new(),
        };
        // Each part pairs a name with a getter on the holder; a part the gear lacks returns null
        // and is skipped.
        foreach ((string part, Func<GearPartHolder, GameObject> parent) in SkinnedGear.Parts)
        {
            GameObject parented = parent(holder);
            if (parented != null) Descend(part, null, parented.transform, ref watch);
        }
        // The JSON holds the gear id, its public name (empty without a range) and the nodes in
        // visit order.
        ForgeCore.Store.WriteText(file, System.Text.Json.JsonSerializer.Serialize(
            new { gearId, gear = holder.GearIDRange?.PublicGearName ?? "", nodes = watch.nodes },
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        ForgeSkinPlugin.Info($"readback {holder.GearIDRange?.PublicGearName}: wrote {file}");
    }

    struct Watch
    {
        public Transform root;
        public Quaternion inverse;
        public Vector3 rootScale;
        public List<object> nodes;
    }

    /// <summary>
    /// Depth-first, each node before its children. The part's top node has a null path, then
    /// "child", then "child/grandchild".
    /// </summary>
    static void Descend(string part, string path, Transform t, ref Watch watch)
    {
        // Position is in the root's local space, so the root's scale is divided out too.
        Vector3 position = watch.root.InverseTransformPoint(t.position);
        Quaternion rot = watch.inverse * t.rotation;
        // Scale is lossy scale over the root's per axis: a node at 0.5 under a root at 0.25 writes
        // 2.
        Vector3 scale = t.lossyScale;
        watch.nodes.Add(new
        {
            part,
            path,
            position = new[] { position.x, position.y, position.z },
            rotation = new[] { rot.x, rot.y, rot.z, rot.w },
            scale = new[] { scale.x / watch.rootScale.x, scale.y / watch.rootScale.y, scale.z / watch.rootScale.z },
        });
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            Descend(part, path == null ? child.name : $"{path}/{child.name}", child, ref watch);
        }
    }
}

// Ejected casings in a skin's look: pools are appended after the game's shell
// pools, and a skinned gun's casing type is pointed at its own pool.
static class Shells
{
    ///<summary>How many skinned guns' casings have a pool at once.</summary>
    const int Slots = 4;
    ///<summary>Casings per pool.</summary>
    const int Count = 50;
    ///<summary>Seconds before a casing is disabled.</summary>
    const float Lifetime = 20f;

    // Where the appended pools begin; -1 before the pools are set up.
    static int _base = -1;

    /// <summary>
    /// The item pointer holding each slot; zero marks a free slot.
    /// </summary>
    static readonly nint[] Owners = new nint[Slots];
    /// <summary>
    /// Slots in the order they were taken, oldest first, so the oldest is evicted when all are
    /// taken.
    /// </summary>
    static readonly List<int> InUse = new();
    static readonly GameObjectPool[] Pools = new GameObjectPool[Slots];
    /// <summary>
    /// The casing type whose game pool goes back into the slot when it is freed.
    /// </summary>
    static readonly int[] Vanilla = new int[Slots];

    // Appends the skinned pools after the game's own, each first holding the game's pool 0.
    public static void PoolsSetUp(WeaponShellManager wsm)
    {
        // Every slot is forgotten when the pools are set up again.
        Array.Clear(Owners);
        Array.Clear(Pools);
        Array.Clear(Vanilla);
        InUse.Clear();
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObjectPool> old = wsm.m_shellPools;
        // With 4 game pools, _base is 4 and the new array has 8 entries; entries 4 to 7 hold pool
        // 0 until a skinned gun takes them.
        _base = old.Length;
        var grown = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObjectPool>((long)(_base + Slots));
        for (int i = 0; i < _base + Slots; i++)
            Il2CppArrays.Store(grown, i, old[i < _base ? i : 0]);
        wsm.m_shellPools = grown;
        ForgeSkinPlugin.Info($"shells: {Slots} pools for skinned casings after the game's {_base}");
    }

    // A copy of the gun's casing with its materials swapped for the skin's look.
    public static bool Use(ItemEquippable item, Func<Material, Material> look, string label)
    {
        WeaponShellManager wsm = WeaponShellManager.Current;
        // Nothing happens without a manager, before PoolsSetUp, or for an item without casing
        // data.
        if (wsm == null || _base < 0 || item.ShellCasingData == null) return false;
        GameObject vanillaPrefab = item.ShellCasingData.ShellCasingType switch
        {
            ShellTypes.Shell_9mm => wsm.m_shell_9mm_prefab,
            ShellTypes.Shell_45_ACP => wsm.m_shell_45_ACP_prefab,
            ShellTypes.Shell_338 => wsm.m_shell_338_prefab,
            ShellTypes.Shell_12_Gauge => wsm.m_shell_12_Gauge_prefab,
            _ => null,
        };
        // Only the four mapped casing types are skinned.
        if (vanillaPrefab == null) return false;
        GameObject prefab = Object.Instantiate(vanillaPrefab);
        prefab.name = "ForgeSkin casing " + label;
        int swaps = 0;
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material> mats = renderer.sharedMaterials;
            bool dirty = false;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                Material skinned = look(mats[i]);
                // A null from look keeps that material.
                if (skinned is null) continue;
                mats[i] = skinned;
                dirty = true;
                swaps++;
            }
            // The changed array is assigned back so the renderer uses it.
            if (dirty) renderer.sharedMaterials = mats;
        }
        // A copy with no material swapped is destroyed and gets no pool.
        if (swaps == 0) { Object.Destroy(prefab); return false; }
        // The gun's previous pool is freed first, so one gun holds at most one slot.
        Release(item.Pointer); // one gun, one casing pool
        int slot = Array.IndexOf(Owners, IntPtr.Zero); // a free slot, else the oldest one taken
        // With all four slots taken, InUse[0], the oldest, is freed and reused.
        if (slot < 0) { slot = InUse[0]; Free(slot); }
        var pool = new GameObjectPool();
        // Each of the 50 casings is disabled Lifetime seconds after use.
        pool.Setup(prefab, Count, GameObjectPoolType.ELEMENT, "ForgeSkin casings " + label);
        pool.GetRootObject().transform.SetParent(wsm.m_root.transform);
        foreach (GameObject casing in pool.GetAllObjects())
            casing.AddComponent<DisableAfterDelay>().delay = Lifetime;
        // The template is parked inactive under the pool root, so destroying that root in Free
        // removes it too.
        prefab.transform.SetParent(pool.GetRootObject().transform, false);
        prefab.SetActive(false);
        Pools[slot] = pool;
        // The casing type's number is used as an index into the pool array when the slot is freed.
        Vanilla[slot] = (int)item.ShellCasingData.ShellCasingType;
        // Redirect later points the gun's casing type at this index.
        Il2CppArrays.Store(wsm.m_shellPools, _base + slot, pool);
        Owners[slot] = item.Pointer;
        InUse.Add(slot);
        ForgeSkinPlugin.Info($"{label}: ejected casings ({item.ShellCasingData.ShellCasingType}) skinned, {swaps} material slots, pool {_base + slot}");
        return true;
    }

    // Frees the pool an item holds, if any.
    public static void Release(nint item)
    {
        int slot = Array.IndexOf(Owners, item);
        if (slot >= 0) Free(slot);
    }

    static void Free(int slot)
    {
        Owners[slot] = IntPtr.Zero;
        InUse.Remove(slot);
        // If the manager is gone or its array is too short, the entry is not restored, but the
        // slot is still cleared.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObjectPool> pools = WeaponShellManager.Current?.m_shellPools;
        if (pools is not null && _base >= 0 && _base + slot < pools.Length)
            Il2CppArrays.Store(pools, _base + slot, pools[Vanilla[slot]]);
        GameObject live = Pools[slot]?.GetRootObject();
        // The first check catches a missing pool, the second a destroyed root object.
        if (live is not null && live != null) Object.Destroy(live);
        Pools[slot] = null;
    }

    // Points a skinned item's casing type at its own pool; original is the type it had.
    public static bool Redirect(ItemEquippable item, out ShellTypes original)
    {
        // Original is 0 when nothing is redirected.
        original = 0;
        if (_base < 0 || item.ShellCasingData == null) return false;
        int slot = Array.IndexOf(Owners, item.Pointer);
        if (slot < 0) return false;
        original = item.ShellCasingData.ShellCasingType;
        // The casing data is changed in place: with _base 4 and slot 2 the type becomes 6, the
        // slot's pool index.
        item.ShellCasingData.ShellCasingType = (ShellTypes)(_base + slot);
        return true;
    }
}
