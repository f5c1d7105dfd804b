// Stand-in for ForgeCore's network channels (Net, NetChannel, NetLobbyValue, PlayerStateSlot): instead of the
// game's lobby, each player's lobby rows and player states are files in a shared folder, named by the player's
// lookup (SNet.LocalPlayer.Lookup), written atomically and polled every frame. Two host processes given the
// same folder are two players who see each other's rows. No sockets. The folder is GameHost.Network.Folder,
// else the FORGECORE_NET environment variable, else <BepInEx root>/ForgeCore/net.
using System.Text.Json;
using SNetwork;

namespace ForgeCore;

public static class Net
{
    private static readonly Dictionary<string, NetChannel> Channels = new();

    internal static string Root =>
        GameHost.Network.Folder
        ?? Environment.GetEnvironmentVariable("FORGECORE_NET")
        ?? Path.Combine(BepInEx.Paths.BepInExRootPath, "ForgeCore", "net");

    /// <summary>The local player's lookup, or 0 while there is none.</summary>
    internal static ulong Self => SNet.LocalPlayer is { } local ? local.Lookup : 0UL;

    /// <summary>The channel <paramref name="name"/>, the same one on every call.</summary>
    public static NetChannel Open(string name)
    {
        lock (Channels)
        {
            if (Channels.TryGetValue(name, out var channel)) return channel;
            Channels[name] = channel = new NetChannel(name);
            if (Channels.Count == 1)
            {
                Frame.Internal(Poll);
                Frame.OnQuit("ForgeCore", Leave);
            }
            return channel;
        }
    }

    private static void Poll()
    {
        NetChannel[] all;
        lock (Channels) all = Channels.Values.ToArray();
        foreach (var channel in all) channel.Poll();
    }

    // Leaving the game takes this player's rows and states out of the lobby.
    private static void Leave()
    {
        NetChannel[] all;
        lock (Channels) all = Channels.Values.ToArray();
        foreach (var channel in all) channel.Leave();
    }
}

public sealed class NetChannel
{
    private readonly string _name;
    private readonly Dictionary<string, IShared> _values = new();

    internal NetChannel(string name) => _name = name;

    /// <summary>A value each player sets in the lobby (one row per player).</summary>
    public NetLobbyValue Lobby(string key) => Get(key, () => new NetLobbyValue(Folder("lobby", key)));

    /// <summary>A state each player publishes with its time.</summary>
    public PlayerStateSlot<T> PlayerState<T>(string key) => Get(key, () => new PlayerStateSlot<T>(Folder("state", key)));

    private TV Get<TV>(string key, Func<TV> make) where TV : class, IShared
    {
        lock (_values)
        {
            if (_values.TryGetValue(key, out var had))
                return (TV)had;
            var made = make();
            _values[key] = made;
            return made;
        }
    }

    private string Folder(string kind, string key) => Path.Combine(Net.Root, _name, kind, key);

    internal void Poll()
    {
        IShared[] all;
        lock (_values) all = _values.Values.ToArray();
        foreach (var value in all) value.Poll();
    }

    internal void Leave()
    {
        IShared[] all;
        lock (_values) all = _values.Values.ToArray();
        foreach (var value in all) value.Leave();
    }
}

internal interface IShared
{
    void Poll();
    void Leave();
}

/// <summary>The rows of one folder: this player's own file, written when set, and the others' files, read when
/// they change.</summary>
internal sealed class Rows
{
    private readonly string _folder, _extension;
    private readonly Dictionary<ulong, (long Length, DateTime Written, byte[] Bytes)> _seen = new();
    private byte[]? _own;
    private ulong _ownLookup;
    private bool _ownDue;

    public Rows(string folder, string extension)
    {
        _folder = folder;
        _extension = extension;
    }

    public byte[]? Own => _own;

    public void SetOwn(byte[]? bytes)
    {
        _own = bytes;
        _ownDue = true;
        WriteOwn();
    }

    public bool TryGet(ulong lookup, out byte[] bytes)
    {
        if (lookup != 0 && lookup == Net.Self && _own != null)
        {
            bytes = _own;
            return true;
        }
        if (_seen.TryGetValue(lookup, out var row))
        {
            bytes = row.Bytes;
            return true;
        }
        bytes = null!;
        return false;
    }

    private string FileOf(ulong lookup) => Path.Combine(_folder, lookup + _extension);

    private void WriteOwn()
    {
        var self = Net.Self;
        if (self == 0) return;
        // A new lookup (another local player) leaves the old one's row behind no more.
        if (_ownLookup != 0 && _ownLookup != self) TryDelete(FileOf(_ownLookup));
        _ownLookup = self;
        var file = FileOf(self);
        if (_own == null) TryDelete(file);
        else
        {
            Directory.CreateDirectory(_folder);
            var temp = file + "." + Environment.ProcessId + ".tmp";
            File.WriteAllBytes(temp, _own);
            File.Move(temp, file, true);
        }
        _ownDue = false;
    }

    /// <summary>The lookups whose rows appeared, changed or went since the last poll.</summary>
    public List<ulong> Poll()
    {
        if (_ownDue || (_own != null && Net.Self != _ownLookup)) WriteOwn();
        var changed = new List<ulong>();
        var present = new HashSet<ulong>();
        if (Directory.Exists(_folder))
        {
            foreach (var file in Directory.EnumerateFiles(_folder, "*" + _extension))
            {
                if (!ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var lookup) || lookup == Net.Self) continue;
                var info = new FileInfo(file);
                if (!info.Exists) continue;
                present.Add(lookup);
                if (_seen.TryGetValue(lookup, out var row) && row.Length == info.Length && row.Written == info.LastWriteTimeUtc) continue;
                byte[] bytes;
                try { bytes = File.ReadAllBytes(file); }
                catch (IOException) { continue; }
                var same = row.Bytes != null && row.Bytes.AsSpan().SequenceEqual(bytes);
                _seen[lookup] = (info.Length, info.LastWriteTimeUtc, bytes);
                if (!same) changed.Add(lookup);
            }
        }
        foreach (var gone in _seen.Keys.Where(k => !present.Contains(k)).ToList())
        {
            _seen.Remove(gone);
            changed.Add(gone);
        }
        return changed;
    }

    public void Leave()
    {
        if (_ownLookup != 0) TryDelete(FileOf(_ownLookup));
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (IOException) { }
    }
}

public sealed class NetLobbyValue : IShared
{
    private readonly Rows _rows;

    internal NetLobbyValue(string folder) => _rows = new Rows(folder, ".bin");

    /// <summary>Another player's row appeared, changed or went (their lookup).</summary>
    public event Action<ulong>? Changed;

    /// <summary>This player's row, or null.</summary>
    public byte[]? Local => _rows.Own;

    /// <summary>The row of the player <paramref name="lookup"/>.</summary>
    public bool TryGet(ulong lookup, out byte[] bytes) => _rows.TryGet(lookup, out bytes);

    /// <summary>Sets this player's row; null clears it.</summary>
    public void Set(byte[]? bytes) => _rows.SetOwn(bytes == null ? null : (byte[])bytes.Clone());

    void IShared.Poll()
    {
        foreach (var lookup in _rows.Poll()) Changed?.Invoke(lookup);
    }

    void IShared.Leave() => _rows.Leave();
}

public sealed class PlayerStateSlot<T> : IShared
{
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    private readonly Rows _rows;

    internal PlayerStateSlot(string folder) => _rows = new Rows(folder, ".json");

    // Each process has its own game clock, where the game's is shared: a time goes out as its age on the
    // sender's clock when written, and is read back on the reader's clock, the wall-clock time since added.
    private sealed class Entry
    {
        public T Value = default!;
        public float Age;
        public DateTime Written;
    }

    /// <summary>Another player's state was published (true) or cleared (false).</summary>
    public event Action<ulong, bool>? Changed;

    /// <summary>Publishes this player's state, with the time it started.</summary>
    public void Publish(T value, float time) =>
        _rows.SetOwn(JsonSerializer.SerializeToUtf8Bytes(new Entry { Value = value, Age = Frame.GameTime - time, Written = DateTime.UtcNow }, Json));

    /// <summary>Clears this player's state.</summary>
    public void Clear() => _rows.SetOwn(null);

    /// <summary>The state the player <paramref name="lookup"/> published, and its time.</summary>
    public bool TryGet(ulong lookup, out T value, out float time)
    {
        value = default!;
        time = 0f;
        if (!_rows.TryGet(lookup, out var bytes)) return false;
        try
        {
            if (JsonSerializer.Deserialize<Entry>(bytes, Json) is not { } entry) return false;
            value = entry.Value;
            time = Frame.GameTime - entry.Age - (float)(DateTime.UtcNow - entry.Written).TotalSeconds;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    void IShared.Poll()
    {
        foreach (var lookup in _rows.Poll()) Changed?.Invoke(lookup, _rows.TryGet(lookup, out _));
    }

    void IShared.Leave() => _rows.Leave();
}
