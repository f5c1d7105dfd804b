// Stand-in for the framework's audio module (ForgeAudio: AudioKit, AudioLibrary, AudioCue, PlayOptions): clips
// are checked as real Ogg Vorbis files (pages, CRC, identification header, length from the last granule
// position); a library keeps its cues and nothing is heard: each play is handed to the host to print
// (GameHost.Speakers.Played).
using System.Text.Json;
using UnityEngine;

namespace ForgeAudio;

/// <summary>What is wrong with a clip or a library, as a sentence.</summary>
public sealed record AudioFlaw(string Detail);

/// <summary>How a cue is played: its gain, and whether it is the local player's own sound (2D).</summary>
public struct PlayOptions
{
    public float Gain;
    public bool IsSelf;
}

public static class AudioKit
{
    /// <summary>Null when <paramref name="data"/> is an Ogg Vorbis clip of at most <paramref name="maxSeconds"/>;
    /// otherwise what is wrong.</summary>
    public static AudioFlaw? CheckClip(byte[] data, double maxSeconds)
    {
        var clip = OggVorbis.Read(data);
        if (clip.Flaw != null) return new AudioFlaw(clip.Flaw);
        if (clip.Seconds > maxSeconds)
            return new AudioFlaw($"it is {clip.Seconds:0.##} s long, longer than the {maxSeconds:0.##} s allowed.");
        return null;
    }

    /// <summary>The game's own sound event <paramref name="name"/> as a cue.</summary>
    public static AudioCue Event(string name) => new(null, name, "game", "2d", "follow", 0);

    /// <summary>A library of cues from <paramref name="json"/> ({"buses": {name: {category}}, "cues": {id: {bus,
    /// place: {self, other}}}}); cue id's clip is the file "id.ogg". A library that cannot load has Error set.</summary>
    public static AudioLibrary Load(string prefix, string json, Dictionary<string, byte[]> files, double maxSeconds)
    {
        var library = new AudioLibrary(prefix);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var buses = new HashSet<string>();
            if (doc.RootElement.TryGetProperty("buses", out var busList))
                foreach (var bus in busList.EnumerateObject()) buses.Add(bus.Name);
            if (!doc.RootElement.TryGetProperty("cues", out var cues) || cues.ValueKind != JsonValueKind.Object)
                return library.Fail("the library has no cues.");
            foreach (var cue in cues.EnumerateObject())
            {
                var bus = cue.Value.TryGetProperty("bus", out var b) ? b.GetString() ?? "" : "";
                if (!buses.Contains(bus)) return library.Fail($"cue {cue.Name} names the bus '{bus}', which is not declared.");
                string self = "2d", other = "follow";
                if (cue.Value.TryGetProperty("place", out var place))
                {
                    if (place.TryGetProperty("self", out var s)) self = s.GetString() ?? "";
                    if (place.TryGetProperty("other", out var o)) other = o.GetString() ?? "";
                }
                if (self is not ("2d" or "follow" or "at") || other is not ("2d" or "follow" or "at"))
                    return library.Fail($"cue {cue.Name} has an unknown placement ({self}, {other}).");
                var file = cue.Name + ".ogg";
                if (!files.TryGetValue(file, out var data)) return library.Fail($"{file} is missing.");
                if (CheckClip(data, maxSeconds) is { } flaw) return library.Fail($"{file}: {flaw.Detail}");
                library.Add(new AudioCue(library, cue.Name, bus, self, other, OggVorbis.Read(data).Seconds));
            }
        }
        catch (JsonException e)
        {
            return library.Fail($"the library's definition is not valid JSON ({e.Message}).");
        }
        return library;
    }
}

public sealed class AudioLibrary : IDisposable
{
    private readonly Dictionary<string, AudioCue> _cues = new();

    internal AudioLibrary(string prefix) => Prefix = prefix;

    internal string Prefix { get; }

    internal bool Disposed { get; private set; }

    /// <summary>Why the library did not load, or null.</summary>
    public AudioFlaw? Error { get; private set; }

    internal AudioLibrary Fail(string detail)
    {
        Error = new AudioFlaw(detail);
        _cues.Clear();
        return this;
    }

    internal void Add(AudioCue cue) => _cues[cue.Id] = cue;

    /// <summary>The cue <paramref name="id"/>.</summary>
    public AudioCue Cue(string id) =>
        _cues.TryGetValue(id, out var cue) ? cue : throw new KeyNotFoundException($"{Prefix} has no cue {id}");

    public void Dispose()
    {
        Disposed = true;
        _cues.Clear();
    }
}

public sealed class AudioCue
{
    private readonly AudioLibrary? _library;
    private readonly string _bus, _self, _other;

    internal AudioCue(AudioLibrary? library, string id, string bus, string self, string other, double seconds)
    {
        _library = library;
        Id = id;
        _bus = bus;
        _self = self;
        _other = other;
        Seconds = seconds;
    }

    internal string Id { get; }

    internal double Seconds { get; }

    /// <summary>Whether the cue can play (a game event, or its library is loaded and not disposed).</summary>
    public bool IsReady => _library == null || !_library.Disposed && _library.Error == null;

    /// <summary>Plays the cue where the listener is.</summary>
    public void Play(PlayOptions options) => Played(options, null);

    /// <summary>Plays the cue at <paramref name="at"/> (following it, or where it is, as the cue says).</summary>
    public void Play(Transform at, PlayOptions options) => Played(options, at);

    private void Played(PlayOptions options, Transform? at)
    {
        if (!IsReady) return;
        var place = options.IsSelf ? _self : _other;
        var where = at == null || place == "2d" ? "2d" : $"{place} {at.name} {at.position}";
        var name = _library == null ? "game event " + Id : $"{_library.Prefix}/{Id} ({Seconds:0.##} s)";
        GameHost.Speakers.Record($"{name}, bus {_bus}, gain {options.Gain:0.##}, {(options.IsSelf ? "self" : "other")}, {where}");
    }
}

/// <summary>Reads the Ogg pages of a Vorbis file: what is wrong with it, or its length.</summary>
internal static class OggVorbis
{
    private static readonly uint[] Crc = MakeCrc();

    public static (string? Flaw, double Seconds) Read(byte[] data)
    {
        if (data == null || data.Length < 27 || data[0] != 'O' || data[1] != 'g' || data[2] != 'g' || data[3] != 'S')
            return ("it is not an Ogg file.", 0);
        var at = 0;
        long lastGranule = -1;
        uint rate = 0;
        var first = true;
        uint serial = 0;
        while (at < data.Length)
        {
            if (data.Length - at < 27 || data[at] != 'O' || data[at + 1] != 'g' || data[at + 2] != 'g' || data[at + 3] != 'S')
                return ($"it has broken Ogg data at byte {at}.", 0);
            if (data[at + 4] != 0) return ($"it uses Ogg version {data[at + 4]}, not 0.", 0);
            var granule = BitConverter.ToInt64(data, at + 6);
            var pageSerial = BitConverter.ToUInt32(data, at + 14);
            var segments = data[at + 26];
            if (data.Length - at < 27 + segments) return ("it is cut short.", 0);
            var body = 0;
            for (var i = 0; i < segments; i++) body += data[at + 27 + i];
            var size = 27 + segments + body;
            if (data.Length - at < size) return ("it is cut short.", 0);
            if (BitConverter.ToUInt32(data, at + 22) != PageCrc(data, at, size))
                return ($"an Ogg page at byte {at} fails its checksum.", 0);
            if (first)
            {
                // The first page holds only the Vorbis identification header.
                var packet = at + 27 + segments;
                if (body < 30 || data[packet] != 1 || System.Text.Encoding.ASCII.GetString(data, packet + 1, 6) != "vorbis")
                    return ("it is Ogg but not Vorbis.", 0);
                var channels = data[packet + 11];
                rate = BitConverter.ToUInt32(data, packet + 12);
                if (channels == 0 || rate == 0) return ("its Vorbis header names no channels or no sample rate.", 0);
                serial = pageSerial;
                first = false;
            }
            else if (pageSerial == serial && granule != -1) lastGranule = granule;
            at += size;
        }
        if (lastGranule <= 0) return ("it holds no sound.", 0);
        return (null, lastGranule / (double)rate);
    }

    private static uint PageCrc(byte[] data, int at, int size)
    {
        uint crc = 0;
        for (var i = 0; i < size; i++)
        {
            // The checksum field itself counts as zero.
            var b = i is >= 22 and < 26 ? (byte)0 : data[at + i];
            crc = (crc << 8) ^ Crc[((crc >> 24) & 0xff) ^ b];
        }
        return crc;
    }

    private static uint[] MakeCrc()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var r = i << 24;
            for (var j = 0; j < 8; j++) r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04c11db7 : r << 1;
            table[i] = r;
        }
        return table;
    }
}
