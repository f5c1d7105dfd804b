using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ForgeCore;
using ForgeSkin.Format;
using UnityEngine;

namespace ForgeSkin.Plugin;

// Every loaded pack and who wears it, the watchers on the skins and plugins
// folders, and the player's picks and colours behind the picker.
internal static class Skins
{
	public static readonly Dictionary<string, Skin> ById = new();
	public static readonly Dictionary<uint, Skin> ByNumber = new();
	// target key -> skin id: the base selection with the player's picks applied
	// on top (see Resolve).
	public static readonly Dictionary<string, string> Targets = new();
	// target key -> every pack that may be worn there.
	public static readonly Dictionary<string, List<Skin>> Candidates = new();
	static Dictionary<string, string> _base = new();

	// The named pick per target ("" for the original look), saved to the
	// choices file.
	static readonly Dictionary<string, string> Choices = new();

	// skin id -> colour or tweak id -> values, saved to the colours file.
	static readonly Dictionary<string, Dictionary<string, float[]>> Colours = new();
	static string _choicesFile = "";
	static string _coloursFile = "";

	// The targets picked or recoloured since the last Poll; _pickedAll when
	// every look changed.
	static readonly HashSet<string> PickedKeys = new();
	static bool _picked;
	static bool _pickedAll;
	static int _colourVersion;
	static int _hashedFlag;

	static float _coloursDue = -1f;

	// Files that could not be read at launch; they are never written over.
	static readonly HashSet<string> Unreadable = new(StringComparer.OrdinalIgnoreCase);
	static readonly Dictionary<string, Skin> ByFile = new(StringComparer.OrdinalIgnoreCase);
	static readonly Dictionary<string, (DateTime Stamp, string Text)> Rejected = new(StringComparer.OrdinalIgnoreCase);
	public static readonly List<(string File, string Text)> Failed = new();
	static string _dir = "";
	static string _plugins = "";
	internal static readonly HashSet<string> Registered = new(StringComparer.OrdinalIgnoreCase);

	static FileSystemWatcher _skinsWatcher;
	static FileSystemWatcher _pluginsWatcher;
	static int _events;
	static int _seen;
	static int _busyRetries;
	static float _due;
	static bool _full = true;
	static readonly HashSet<string> _changed = new(StringComparer.OrdinalIgnoreCase);
	static Task<Scanned> _scan;
	static Dictionary<string, string> _activeTargets = new();
	static string _globalsReported = "";
	static bool _readOnce;
	public static bool Enabled = true;
	const float KeepUnused = 30f;

	public static int Version { get; private set; }
	// The targets picked or recoloured since the last turn; null when every
	// look changed.
	public static HashSet<string> Changed { get; private set; }
	static void Picked(string key)
	{
		_picked = true;
		if (key == null) _pickedAll = true; else PickedKeys.Add(key);
	}

	internal static void NoteHashed() => Interlocked.Exchange(ref _hashedFlag, 1);
	/// <summary>
	/// The exchange reads and clears in one step, so a NoteHashed from another thread cannot fall
	/// between the two.
	/// </summary>
	public static bool Hashed() => Interlocked.Exchange(ref _hashedFlag, 0) == 1;

	public static IReadOnlyDictionary<string, float[]> ColoursOf(string skinId)
		=> Colours.GetValueOrDefault(skinId);
	public static SkinDocument Painted(Skin skin) =>
		skin.Painted(0, ColoursOf(skin.Doc.Id), _colourVersion);

	// The folder directly under plugins that a pack sits in; "" for a pack
	// outside the plugins folder.
	static string PackOf(string file)
	{
		// Example: with plugins at P, P/Foo/x/a.forgeskin gives "Foo" and P/a.forgeskin gives "",
		// because its tail holds no separator.
		var root = Path.GetFullPath(_plugins) + Path.DirectorySeparatorChar;
		var full = Path.GetFullPath(file);
		if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return "";
		var tail = full[root.Length..];
		var slash = tail.IndexOf(Path.DirectorySeparatorChar);
		return slash > 0 ? tail[..slash] : "";
	}

	// The look fingerprint of a skin: its id, its pack's stamp and its colours,
	// sorted so the same paint always gives the same key.
	public static string LookOf(string id)
	{
		// The ticks are part of the key, so an edited pack with the same id and colours still
		// gives a new look.
		var mine = ById.TryGetValue(id, out var s) ? $"{id}@{s.Stamp.Ticks}" : id;
		// byte order, not culture order, and invariant numbers: colour keys are parts
		// of the look fingerprint, which has to be the same on every machine
		return mine
			+ string.Concat((ColoursOf(id) ?? new Dictionary<string, float[]>())
				.OrderBy(static c => c.Key, StringComparer.Ordinal)
				.Select(static c => "|" + c.Key + "=" + string.Join(",", c.Value.Select(static v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
	}

	public static void Colour(string skinId, string colourId, float[] rgb)
	{
		if (!Colours.TryGetValue(skinId, out var s)) Colours[skinId] = s = new();
		if (rgb == null) s.Remove(colourId); else s[colourId] = rgb;
		if (s.Count == 0) Colours.Remove(skinId);
		_colourVersion++;
		Version++;
		// Set even when no target wears the skin, so Poll still reports a turn, with an empty
		// Changed set.
		_picked = true;
		foreach (var (key, id) in Targets)
			if (id == skinId) Picked(key);
		ForgeSkinPlugin.Info($"colour {skinId}/{colourId}: {(rgb == null ? "default" : string.Join(", ", rgb))}");
		// arm the write so the colour survives a crash, not only the exit flush.
		_coloursDue = Time.unscaledTime + 0.5f;
	}

	// Tweak values per skin, stored beside the colours and saved the same way;
	// its own version bump so the change is seen too.
	public static int TweakVersion { get; private set; }

	public static void Tweak(string skinId, string key, float[] value)
	{
		if (!Colours.TryGetValue(skinId, out var s)) Colours[skinId] = s = new();
		if (value == null) s.Remove(key); else s[key] = value;
		if (s.Count == 0) Colours.Remove(skinId);
		// Unlike Colour, a tweak marks no target as picked; it shows only through the version
		// bumps.
		TweakVersion++;
		Version++;
		_coloursDue = Time.unscaledTime + 0.5f;
	}

	static void Save<T>(string file, T value, string code)
	{
		if (Unreadable.Contains(file))
		{
			ForgeSkinPlugin.Fail(code, Path.GetFileName(file) + " not written: it could not be read at launch and is kept as it is; the choice lasts until the game closes", null);
			return;
		}

		try { Store.WriteText(file, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true })); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ForgeSkinPlugin.Fail(code, Path.GetFileName(file) + " not written: " + e.Message + "; the choice lasts until the game closes", e); }
	}

	static void Load<T>(string file, Action<T> read, string code)
	{
		try
		{
			// A missing file starts empty without being marked unreadable. A file holding JSON
			// null throws inside read and is marked unreadable.
			if (File.Exists(file)) read(JsonSerializer.Deserialize<T>(File.ReadAllText(file)));
		}
		catch (Exception e)
		{
			// unreadable: start empty and keep the file, so the player's
			// (already unwritable) choices are not replaced by an empty write
			// at exit -- the intended start-empty must not erase the only copy.
			Unreadable.Add(file);
			ForgeSkinPlugin.Fail(code, Path.GetFileName(file) + ": " + e.Message + "; starts empty and the file is not written over", e);
		}
	}

	public static void Watch(string dir, string plugins, string choices, string colours, bool hotReload)
	{
		_dir = dir;
		_plugins = plugins;
		_choicesFile = choices;
		_coloursFile = colours;
		Directory.CreateDirectory(dir);
		Load<Dictionary<string, string>>(choices, read =>
			{ foreach (var (key, pick) in read) Choices[key] = pick; }, "skin-choices-unreadable");
		Load<Dictionary<string, Dictionary<string, float[]>>>(colours, read =>
			{ foreach (var (skin, cols) in read) Colours[skin] = cols.Where(static p => p.Value is { Length: 1 or >= 3 and <= 4 } && p.Value.All(float.IsFinite)).ToDictionary(static p => p.Key, static p => p.Value); }, "skin-colours-unreadable");
		_skinsWatcher = Watcher(_dir, plugins: false);
		HotReload(hotReload);
	}

	// Idempotent: the plugins watcher comes and goes with the setting.
	// Enabling rescans the whole folder at once.
	public static void HotReload(bool on)
	{
		if (on == (_pluginsWatcher != null)) return;
		_pluginsWatcher?.Dispose();
		_pluginsWatcher = null;
		if (!on) return;
		// Queued before the watcher starts, so changes made while hot reload was off are still
		// picked up.
		Rescan();
		_pluginsWatcher = Watcher(_plugins, plugins: true);
	}

	// Whole-folder rescan on the next settle: the watchers' error path, the
	// hot-reload toggle and a pack registered by another plugin.
	internal static void Rescan()
	{
		lock (_changed) _full = true;
		Interlocked.Increment(ref _events);
	}

	// A pack's file changed and the settle should re-read only it. Full
	// path so a pack under plugins is told apart from one with the same name
	// in the skins folder.
	static void Touched(string file)
	{
		lock (_changed) _changed.Add(Path.GetFullPath(file));
		Interlocked.Increment(ref _events);
	}

	// Game folder watched at its top level, plugins folder with every
	// subfolder: plugin packs sit several levels down. Any change under plugins
	// rescans the whole folder; a changed pack in the game folder names itself.
	static FileSystemWatcher Watcher(string folder, bool plugins)
	{
		var w = new FileSystemWatcher(folder)
		{
			IncludeSubdirectories = plugins,
			NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
		};
		void Input(string name, string path)
		{
			// A folder under plugins that goes or comes may hold packs: what is no file now rescans too.
			if (!SkinInput(name) && (!plugins || File.Exists(path))) return;
			// Under plugins every skin input asks for a full rescan. In the skins folder only a
			// .forgeskin names its file; active.json and .pick only bump the counter, which is
			// enough because every scan reads both.
			if (plugins) { Rescan(); return; }
			if (path.EndsWith(".forgeskin", StringComparison.OrdinalIgnoreCase)) Touched(path);
			else Interlocked.Increment(ref _events);
		}
		FileSystemEventHandler touch = (_, e) => Input(e.Name, e.FullPath);
		w.Changed += touch;
		w.Created += touch;
		w.Deleted += touch;
		// Both names are fed, so a file renamed into or out of a skin name counts either way.
		w.Renamed += (_, e) => { Input(e.OldName, e.OldFullPath); Input(e.Name, e.FullPath); };
		// An error means events may have been lost, so the whole folder is read again.
		w.Error += (_, _) => { Rescan(); };
		w.EnableRaisingEvents = true;
		return w;
	}

	// A skin input is a .forgeskin pack, a .pick command, active.json or the
	// forgeskin.forge marker, whichever folder it is under.
	static bool SkinInput(string name)
	{
		var n = Path.GetFileName(name ?? "");
		return n.EndsWith(".forgeskin", StringComparison.OrdinalIgnoreCase)
			|| n.EndsWith(".pick", StringComparison.OrdinalIgnoreCase)
			|| n.Equals("active.json", StringComparison.OrdinalIgnoreCase)
			|| n.Equals("forgeskin.forge", StringComparison.OrdinalIgnoreCase);
	}

	public static void SaveColours()
	{
		if (_coloursDue < 0) return;
		// Cleared before writing, so a failed write is not retried on every poll.
		_coloursDue = -1;
		ForgeSkinPlugin.Info("colour and code effect changes saved");
		Save(_coloursFile, Colours, "skin-colours-write-failed");
	}

	// Loads on the first poll, then after the file events' 300 ms settle; the
	// folder is read on a background task and applied here once it finishes.
	public static bool Poll(float now)
	{
		if (_coloursDue >= 0 && now >= _coloursDue) SaveColours();
		// A pick or colour change takes this turn and returns before a finished scan is looked at.
		// The scan is applied on a later poll.
		if (_picked)
		{
			Changed = _pickedAll ? null : new HashSet<string>(PickedKeys);
			_picked = _pickedAll = false; PickedKeys.Clear(); return true;
		}

		// Also null after Apply, which can change any target.
		Changed = null;

		Task<Scanned> task = _scan;
		if (task is { })
		{
			if (!task.IsCompleted) return false;
			_scan = null;
			if (task.IsCompletedSuccessfully)
			{
				_busyRetries = 0;
				Apply(task.Result);
				return true;
			}

			// Only IOException and JsonException are retried, at the next poll from 0.5 s on. The
			// count rises only for those, so 9 retries run and the 10th failure in a row is
			// reported.
			var e = task.Exception.GetBaseException();
			// The work this scan had taken is put back, so the retry or the next settle covers the
			// same files.
			lock (_changed)
			{
				_full |= task.AsyncState is true;
				if (task.AsyncState is HashSet<string> pending) _changed.UnionWith(pending);
			}

			// a usual transient (a file being copied or unzipped while it is
			// read): retry on the next settle instead of reporting, 10 tries
			// then the report again.
			if (e is IOException or JsonException && ++_busyRetries < 10) _due = now + 0.5f;
			else
			{
				// After a report the count starts over, and the work put back above waits for the
				// next file event.
				_busyRetries = 0;
				ForgeSkinPlugin.Fail("skin-folder-reload-failed", "skins folder: " + e.Message + "; the skins loaded before stay", e);
			}

			return false;
		}

		// Each new burst of events pushes the start 0.3 s past the poll that saw it, so a scan
		// starts only after the folders have been quiet that long. Events seen at 1.0 and 1.2 s
		// start the scan at the first poll from 1.5 s on.
		int ev = Volatile.Read(ref _events);
		if (ev != _seen)
		{
			_seen = ev;
			_due = now + 0.3f;
			return false;
		}

		if (_due < 0 || now < _due) return false;
		_due = -1;
		bool full; HashSet<string> named;
		lock (_changed)
		{
			// Taken and cleared under the lock, so events that arrive during the scan queue for
			// the next one.
			full = _full; named = new HashSet<string>(_changed, StringComparer.OrdinalIgnoreCase); _full = false; _changed.Clear();
		}

		ForgeSkinPlugin.Info($"reloading skins; texture quality limit {QualitySettings.masterTextureLimit}");
		var known = new Dictionary<string, Skin>(ByFile, StringComparer.OrdinalIgnoreCase);
		var rejected = Rejected.ToDictionary(kv => kv.Key, kv => kv.Value.Stamp, StringComparer.OrdinalIgnoreCase);
		// The scan runs on the thread pool against the copies taken just above, so Apply and Pump
		// can change the live dictionaries meanwhile. Its state (true for a full scan, else the
		// named files) is what a failed scan hands back to _changed.
		_scan = Task.Factory.StartNew(_ => Scan(full, named, known, rejected), full ? (object)true : named, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		return false;
	}

	sealed class Scanned
	{
		public readonly Dictionary<string, Skin> ByFile = new(StringComparer.OrdinalIgnoreCase);
		public readonly List<Skin> Read = new();
		public readonly List<(string File, DateTime Stamp, Exception Error)> Bad = new();
		public readonly Dictionary<string, string> Targets = new();
		public string[] Globals = Array.Empty<string>();
		public List<(string Pick, string Key, string Skin)> Picks = new();
		public readonly List<(string Id, string Detail)> Fails = new();
	}

	static Scanned Scan(bool full, HashSet<string> named, Dictionary<string, Skin> known, Dictionary<string, DateTime> rejected)
	{
		var scan = new Scanned();
		IEnumerable<string> files;
		if (full) files = Discover(scan.Fails);
		else
		{
			var set = new HashSet<string>(known.Keys, StringComparer.OrdinalIgnoreCase);
			set.UnionWith(rejected.Keys);
			// A named file that is gone leaves the set here. It is then missing from the new
			// ByFile, and Apply retires its old version.
			foreach (var file in named) if (File.Exists(file)) set.Add(file); else set.Remove(file);
			files = set;
		}

		foreach (var file in files)
		{
			known.TryGetValue(file, out var previous);
			// A partial scan carries every file it was not told about over without touching the
			// disk.
			if (!full && !named.Contains(file)) { if (previous is not null) scan.ByFile[file] = previous; continue; }
			// skip the (relatively expensive) read when nothing on disk changed
			var stamp = File.GetLastWriteTimeUtc(file);
			if (previous is not null && previous.Stamp == stamp) { scan.ByFile[file] = previous; continue; }
			// A file rejected at this same write time is not read again, so a broken pack is
			// reported once per change rather than on every pass.
			if (rejected.TryGetValue(file, out var previousFailure) && previousFailure == stamp) { if (previous is not null) scan.ByFile[file] = previous; continue; }

			// An IOException is not caught here. It faults the whole scan, which Poll then retries
			// as a transient. Any other read error rejects only this file and keeps its previous
			// version, if one was loaded.
			try
			{
				scan.ByFile[file] = Skin.Read(file, stamp);
				// a pack under plugins carries the folder it sits in there;
				// a game pack carries none
				scan.ByFile[file].Pack = PackOf(file);
			}
			catch (Exception e) when (e is not IOException) { scan.Bad.Add((file, stamp, e)); if (previous is not null) scan.ByFile[file] = previous; continue; }
			scan.Read.Add(scan.ByFile[file]);
		}

		// active.json's targets, and its global packs, which are never worn
		scan.Globals = ReadActive(scan.Targets);

		// the .pick commands the editor wrote
		scan.Picks = ReadPicks(scan.Fails);

		return scan;
	}

	// Takes a finished scan over: reports its failures, swaps in the new file
	// set, re-indexes and applies the editor's picks.
	static void Apply(Scanned scan)
	{
		var byFile = scan.ByFile;
		var read = scan.Read;
		var globals = scan.Globals;
		var targets = scan.Targets;
		var picks = scan.Picks;

		foreach (var (id, detail) in scan.Fails) ForgeSkinPlugin.Fail(id, detail, null);

		// packs that loaded this pass no longer carry their rejection, and a
		// rejected file that is gone is dropped too
		foreach (var pack in read) Rejected.Remove(pack.File);
		foreach (var file in Rejected.Keys.Where(f => !File.Exists(f)).ToList()) Rejected.Remove(file);
		// Recorded after the removals above, so a file that failed again in this pass keeps its
		// new write time.
		foreach (var (file, stamp, e) in scan.Bad) Reject(file, stamp, e);

		// An old pack that is absent from the new set, or replaced by another Skin object, is
		// retired, and Release frees it once nothing wears it. An object carried over unchanged
		// stays live.
		foreach (var (file, skin) in ByFile)
			if (!byFile.TryGetValue(file, out var now) || !ReferenceEquals(now, skin))
			{
				skin.Retired = true;
				if (now is null) ForgeSkinPlugin.Info($"removed {Path.GetFileName(file)}");
			}
		ByFile.Clear();
		foreach (var (file, skin) in byFile) ByFile[file] = skin;

		foreach (var skin in read)
		{
			ForgeSkinPlugin.Note($"found {Path.GetFileName(skin.File)}: id {skin.Doc.Id}, {skin.Doc.Materials.Count} materials, {skin.Doc.Attachments.Count} attachments, {skin.Doc.Sounds.Count} sounds (loaded when first worn)");
			if (skin.HasInspect) ForgeSkinPlugin.Note($"{Path.GetFileName(skin.File)}: its {"inspect.json"} is an older motion table and is not played; a pack's motions are {"inspect"}/<id>.json");
			Inspect.Learn(skin);
			if (skin.Doc.Target.Key() == null)
				ForgeSkinPlugin.Fail("skin-global-unsupported", Path.GetFileName(skin.File) + ": skin " + skin.Doc.Id + " names no gear (a skin for every gear); those are no longer supported, so it is not worn. Open it in the editor and make it a gun's skin", null);
		}
		var reported = string.Join(", ", globals);
		if (reported != _globalsReported)
			if ((_globalsReported = reported).Length > 0) ForgeSkinPlugin.Fail("skin-global-unsupported", "active.json lists skins for every gear (" + reported + "); those are no longer supported and are not worn. Open them in the editor and make each a gun's skin", null);

		// Index seeds _base from _activeTargets, so the new targets must be set before it runs.
		var previousTargets = _activeTargets;
		_activeTargets = targets;
		Index();

		Previews.Want(Picker.Wanted());

		// A committed editor pick applies now, and its command file is deleted
		// only after the choices are written.
		if (picks.Count > 0)
		{
			foreach (var (_, key, id) in
					 picks)
			{
				Choices[key] = id;
				ForgeSkinPlugin.Info($"picked {key}: {id} (applied from the editor)");
			}

			// Resolved before the save so the picks are worn at once. The command files are
			// deleted only after the write was attempted.
			Resolve();
			Save(_choicesFile, Choices, "skin-choices-write-failed");
			// a command whose delete failed stays for the next rescan;
			// its pick is already applied and saved above
			foreach (var (file, _, _) in
					 picks)
				try { File.Delete(file); }
				catch (Exception e) when (e is IOException or UnauthorizedAccessException)
				{
					ForgeSkinPlugin.Warn($"{Path.GetFileName(file)} not deleted: {e.Message}");
				}
		}

		var firstLook = !_readOnce;
		_readOnce = true;

		// a changed active.json target that the player's own pick overrides is
		// reported; the first read at startup is not a change.
		foreach (var (key, id) in targets)
		{
			if (Enabled && !firstLook && previousTargets.GetValueOrDefault(key) != id &&
				ById.ContainsKey(id) && Targets.GetValueOrDefault(key) != id && Choices.TryGetValue(key, out var picked))
				ForgeSkinPlugin.Warn($"{key}: active.json now picks {id}, but the in-game picker's choice ({(picked == "" ? "original look" : picked)}) goes first; choose {id} in the picker to wear it");
		}
	}

	// The .pick commands the editor writes, one target and skin each; a file
	// that is not one is reported and deleted.
	static List<(string Pick, string Key, string Skin)> ReadPicks(List<(string, string)> fails)
	{
		var picks = new List<(string, string, string)>();
		// Sorted by name so that, of two commands for one target, the later name is applied last
		// and wins: a.pick and b.pick leave b's skin.
		foreach (var file in Directory.GetFiles(_dir, "*.pick").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
		{
			// A read error here faults the scan, and Poll retries it like any other transient.
			var text = File.ReadAllText(file);
			JsonDocument doc = null;
			try { doc = JsonDocument.Parse(text); }
			catch (JsonException) { doc = null; }
			// using accepts a null document and then has nothing to dispose.
			using (doc)
			{
				if (doc != null && doc.RootElement.ValueKind == JsonValueKind.Object
					&& doc.RootElement.TryGetProperty("target", out var t) && t.ValueKind == JsonValueKind.String
					&& doc.RootElement.TryGetProperty("skin", out var s) && s.ValueKind == JsonValueKind.String)
				{
					picks.Add((file, t.GetString(), s.GetString()));
					continue;
				}
				fails.Add(("skin-active-entry-invalid", Path.GetFileName(file) + ": not a target and skin; ignored"));
				// Deleted so a bad command is not reported again on every pass.
				File.Delete(file);
			}
		}
		return picks;
	}

	static void Reject(string file, DateTime stamp, Exception e)
	{
		var code = e is SkinFormatException f ? f.Code : e.GetType().Name;
		// Maps the failure to the picker's message key. Any IOException maps to the locked text,
		// and codes not listed fall back to the damaged text.
		Rejected[file] = (stamp, code switch { "schema" => "picker.failedVersion", "bad-character-bones" => "picker.failedBones", "unsupported-character-material" => "picker.failedUnsupported", _ when e is IOException => "picker.failedLocked", _ => "picker.failedDamaged" });
		// A format error's message is enough, so only other exceptions pass their stack.
		ForgeSkinPlugin.Fail("skin-pack-rejected", $"{Path.GetFileName(file)}: {code}: {e.Message}; skin not loaded", e is SkinFormatException ? null : e);
	}

	// ById / Targets / Candidates from the current files. Of two packs that
	// share an id the newest wins, then the skins folder's, then the first by
	// path. _base starts from active.json's targets; plugin packs add their
	// own target where none is set yet.
	static void Index()
	{
		// A copy, so the TryAdd calls below fill _base without writing into _activeTargets.
		var prior = new Dictionary<string, string>(_activeTargets);
		ById.Clear(); ByNumber.Clear();
		var own = Path.GetFullPath(_dir) + Path.DirectorySeparatorChar;
		// The first pack seen keeps the id. Packs are seen newest write time first, then
		// skins-folder packs before others, then by path ignoring case. Two packs with equal
		// stamps, one in the skins folder and one under plugins: the skins folder's wins.
		foreach (var (file, skin) in ByFile
			.OrderByDescending(static kv => kv.Value.Stamp)
			.ThenBy(kv => (Path.GetFullPath(kv.Key).StartsWith(own, StringComparison.OrdinalIgnoreCase) ? 0 : 1, kv.Key), Comparer<(int, string)>.Create((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : StringComparer.OrdinalIgnoreCase.Compare(x.Item2, y.Item2))))
			if (ById.TryGetValue(skin.Doc.Id, out var clash))
			{
				string where(string f) => Path.GetFullPath(f).StartsWith(own, StringComparison.OrdinalIgnoreCase) ? "the skins folder's " + Path.GetFileName(f) : "plugins/" + Path.GetRelativePath(_plugins, f).Replace('\\', '/');
				ForgeSkinPlugin.Fail("skin-pack-duplicate-id", $"two packs share id {skin.Doc.Id}; {where(clash.File)} ({clash.Stamp:yyyy-MM-dd HH:mm} UTC) is used, {where(file)} ({skin.Stamp:yyyy-MM-dd HH:mm} UTC) is ignored", null);
			}
			else { ById[skin.Doc.Id] = skin; ByNumber.TryAdd(skin.Number, skin); }

		Failed.Clear();
		// A rejection is listed only while the file still has the write time it failed with.
		foreach (var (file, failure) in Rejected)
			if (File.Exists(file) && File.GetLastWriteTimeUtc(file) == failure.Stamp) Failed.Add((Path.GetFileName(file), failure.Text)); // shown until the pack changes or leaves

		_base = prior;
		Candidates.Clear();
		// Path order keeps stable between reloads which plugin pack claims a target first.
		foreach (var (file, skin) in ByFile.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
		{
			var key = skin.Doc.Target.Key();
			if (key == null) continue; // global packs never reach the registry
			// candidates: every pack that won its id counts as wearable for
			// its gun; a pack an id collision skipped above is not one of them
			if (ReferenceEquals(ById[skin.Doc.Id], skin))
			{
				if (!Candidates.TryGetValue(key, out var list)) Candidates[key] = list = new();
				list.Add(skin);
			}
			// Only packs outside the skins folder claim a target on their own. A skins-folder pack
			// is worn through active.json or a pick.
			if (!Path.GetFullPath(file).StartsWith(own, StringComparison.OrdinalIgnoreCase))
			{
				if (_base.TryAdd(key, skin.Doc.Id)) ForgeSkinPlugin.Info($"{key}: {skin.Doc.Id} from {Path.GetFileName(Path.GetDirectoryName(file))} is active");
				else if (_base[key] != skin.Doc.Id) ForgeSkinPlugin.Info($"{key}: {skin.Doc.Id} from {Path.GetFileName(Path.GetDirectoryName(file))} not used, {_base[key]} is active");
			}
		}

		Resolve();
		ForgeSkinPlugin.Info($"active: {Targets.Count} target skins");
	}

	// Targets = the base selection for installed packs, with the player's
	// picks applied on top.
	static void Resolve()
	{
		// Bumped even with skins off, since clearing Targets is a change too.
		Version++;
		Targets.Clear();
		if (!Enabled) return;
		// A base target whose pack is not installed is dropped.
		foreach (var (key, id) in _base) if (ById.ContainsKey(id)) Targets[key] = id;
		// a pick applies only when it names an installed pack for this target
		foreach (var (key, pick) in Choices)
		{
			// the no-skin pick wears nothing
			if (pick == "") { Targets.Remove(key); continue; }
			// A pick naming a missing pack, or a pack made for another target, leaves the base
			// choice in place.
			if (ById.TryGetValue(pick, out var pack) && pack.Doc.Target.Key() == key) Targets[key] = pick;
		}
	}

	// With skins off no target is worn and every character is their stock look.
	public static void Enable(bool on)
	{
		if (Enabled == on) return;
		Enabled = on;
		Resolve(); Picked(null);
		ForgeSkinPlugin.Info($"skins {(on ? "on" : "off")}");
	}

	// Marks every look as changed so it is applied again.
	public static void Reapply() { Picked(null); }

	// The picker's commit: applies now and stores the pick ("" for the
	// original look).
	public static void Choose(string key, string id)
	{
		Choices[key] = id;
		Resolve();
		Picked(key);
		// a picked pack whose loaded assets were destroyed is read again
		var pack = ById.GetValueOrDefault(id);
		if (pack is not null) CheckDead(pack);
		ForgeSkinPlugin.Info($"picked {key}: {(id == "" ? "vanilla" : id)}");
		Save(_choicesFile, Choices, "skin-choices-write-failed");
	}

	public static List<Skin> Wanted(string key)
	{
		var skin = Own(key);
		return skin is null ? new List<Skin>() : new List<Skin> { skin };
	}

	// The skin worn on a target, or null.
	public static Skin Own(string key)
	{
		if (!Targets.TryGetValue(key, out var id)) return null;
		return ById.GetValueOrDefault(id);
	}

	// true when every wanted skin is loaded; the others are requested.
	public static bool Ready(List<Skin> wanted, float now)
	{
		var ready = true;
		foreach (var one in wanted) ready &= Loaded(one, now);
		return ready;
	}
	public static bool Ready(Skin weapon, float now) => weapon == null || Loaded(weapon, now);
	static bool Loaded(Skin skin, float now)
	{
		if (skin.State == SkinState.Ready) { skin.LastUsed = now; return true; }
		// A skin enters Resident once, on its first request from Unloaded. Request repeats on every
		// call until the skin is ready.
		if (skin.State == SkinState.Unloaded) Resident.Add(skin);
		skin.Request(now);
		return false;
	}

	// A resident skin's loaded assets can be destroyed by Unity without
	// telling us; a ready skin whose textures or meshes are gone is read again.
	public static void CheckResident()
	{
		// Walked backwards, because Reload can remove the current entry.
		for (int i = Resident.Count - 1; i >= 0; i--)
			CheckDead(Resident[i]);
	}

	static void CheckDead(Skin skin)
	{
		if (skin.State != SkinState.Ready) return;
		var dead = skin.Dead();
		if (dead != null) Reload(skin, "a loaded skin's texture or mesh", "skin " + skin.Doc.Id + ": " + dead);
	}

	// Forget a dead skin so the next request reads its pack again; reported
	// once per cause.
	internal static void Reload(Skin skin, string cause, string detail)
	{
		DeadAsset(cause, detail);
		// Only a ready skin is unloaded and dropped. Picked(null) makes every look apply again, so
		// the next request reads the pack anew.
		if (skin.State == SkinState.Ready) { skin.Unload(); Resident.Remove(skin); }
		Picked(null);
	}

	internal static void DeadAsset(string cause, string detail)
	{
		// DeadCauses is only ever added to, so each cause is reported once per session.
		if (DeadCauses.Add(cause))
			ForgeSkinPlugin.Fail("skin-asset-dead", cause + " was destroyed while ForgeSkin still kept it (" + detail + "); it is read again from its pack", null);
	}

	static readonly HashSet<string> DeadCauses = new();

	// Whether a pack load finished during the last Pump. A read retry still in
	// flight is not an arrival.
	static bool _arrived;

	public static bool Arrived()
	{
		var arrived = _arrived;
		_arrived = false;
		return arrived;
	}

	// Set while a level runs: packs are then kept resident until replaced or
	// removed.
	public static bool InLevel;
	static readonly List<Skin> Resident = new();

	// Finishes pack loads whose background reads landed.
	public static void Pump(float now)
	{
		// Walked backwards, because failed loads are removed by index.
		for (int i = Resident.Count - 1; i >= 0; i--)
		{
			var skin = Resident[i];
			if (skin.State != SkinState.Loading) continue;
			var fault = skin.Pump(out var done);
			if (done)
			{
				if (fault is null)
					_arrived = true;
				else
				{
					// A stale read always retries, without counting. An IOException retries up to
					// 4 times per skin, and the 5th is a failure. Touched queues only this file
					// for the next settle.
					Resident.RemoveAt(i);
					// a pack changed mid-read did not fail: read it again; an
					// unreadable file (retries exhausted) is a pack failure
					if (fault is Skin.StaleException || fault is IOException && ++skin.ReadFailures < 5)
					{
						ForgeSkinPlugin.Info($"skin {skin.Doc.Id}: {fault.Message}; reading the skins again");
						Touched(skin.File);
						continue;
					}
					_arrived = true;
					skin.Retired = true;
					Reject(skin.File, skin.Stamp, fault);
					// This runs only when this very Skin is still the file's entry, so a newer
					// version already swapped in is left alone. Index then drops its id and its
					// targets.
					if (ByFile.TryGetValue(skin.File, out var current) && ReferenceEquals(current, skin)) { ByFile.Remove(skin.File); Index(); Picked(null); }
				}
			}
		}
	}

	public static void Release(float now, HashSet<Skin> used)
	{
		// Walked backwards, because freed skins are removed by index.
		for (int i = Resident.Count - 1; i >= 0; i--)
		{
			var skin = Resident[i];
			// a worn pack stays, and in a level so does every current one; a
			// replaced or removed pack goes as soon as nothing wears it, others
			// after KeepUnused seconds unused
			if (used.Contains(skin)) skin.LastUsed = now;
			else if (InLevel && !skin.Retired) skin.LastUsed = now;
			else if (skin.Retired || now - skin.LastUsed >= KeepUnused) { skin.Unload(); Resident.RemoveAt(i); ForgeSkinPlugin.Info($"freed skin {skin.Doc.Id}{(skin.Retired ? " (replaced or removed)" : $", unused for {KeepUnused} s")}"); }
		}
	}

	// The game folder's packs, the plugins' own pack folders, and the packs
	// registered by other plugins; misplaced packs under plugins are reported.
	static string[] Discover(List<(string, string)> fails)
	{
		// This runs on the scan task, so Registered is locked while it is read.
		var files = new HashSet<string>(Directory.GetFiles(_dir, "*.forgeskin"),
			StringComparer.OrdinalIgnoreCase);
		foreach (var (_, file, detail) in SkinFolders.ModPacks(_plugins))
		{
			if (detail != null)
				fails.Add(("skin-marker-entry-invalid", detail));
			else files.Add(file);
		}
		lock (Registered)
		{
			foreach (var path in Registered)
			{
				if (File.Exists(path)) files.Add(path);
				else fails.Add(("skin-registered-pack-missing", "registered pack " + path + " not found"));
			}

			// A misplaced pack that was already picked up another way is not reported.
			foreach (var (name, detail) in SkinFolders.Misplaced(_plugins))
				if (!files.Contains(name)) fails.Add(("skin-pack-misplaced", detail));
		}

		return files.ToArray();
	}

	// Granular targets only: "global" packs are read along with their skin id
	// but never become a target.
	static string[] ReadActive(Dictionary<string, string> targets)
	{
		var active = Path.Combine(_dir, "active.json");
		if (!File.Exists(active)) return Array.Empty<string>();
		// A read or parse error here faults the whole scan; a JsonException is retried like a pack
		// still being copied.
		using var doc = JsonDocument.Parse(File.ReadAllText(active));
		if (doc.RootElement.TryGetProperty("targets", out var byTarget))
			foreach (var entry in byTarget.EnumerateObject())
			{
				if (entry.Value.ValueKind == JsonValueKind.String) targets[entry.Name] = entry.Value.GetString();
				else ForgeSkinPlugin.Fail("skin-active-entry-invalid", "active.json: bad target entry " + entry.Name, null);
			}
		// Global entries are kept only so they can be reported. A non-string entry is shown as its
		// raw JSON text.
		return doc.RootElement.TryGetProperty("global", out var globals) && globals.ValueKind == JsonValueKind.Array
			? globals.EnumerateArray().Select(id => id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText()).ToArray()
			: Array.Empty<string>();
	}
}
