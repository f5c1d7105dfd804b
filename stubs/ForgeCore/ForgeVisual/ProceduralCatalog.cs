// Stand-in for ForgeVisual's procedural programme catalogue (ProceduralCatalog, ProceduralProgram,
// ProceduralParam, ProceduralColour, ProceduralLabel): the framework mod cannot be had here. The
// catalogue ships as the embedded resource ForgeVisual.Data.fx-programs.json (Data/fx-programs.json):
//   { "transform": [ param ... ],             named as TransformNames, any order
//     "programs": [ { "name": "flowLines", "params": [ param ... ], "colours": [ colour ... ] } ] }
//   param:  { "name", "label": { "en", "zh" }, "min", "max", "step", "default" }
//   colour: { "name", "label": { "en", "zh" }, "default": [r, g, b, a] }
// A param's or colour's Index is its position in its list (up to 8 params and 4 colours); a
// transform entry's Index is its name's position in TransformNames.
using System.Text.Json;

namespace ForgeVisual;

/// <summary>A name shown to the player, in English and Chinese.</summary>
public sealed class ProceduralLabel
{
    public string En { get; init; } = "";
    public string Zh { get; init; } = "";
}

public sealed class ProceduralParam
{
    public string Name { get; init; } = "";
    public ProceduralLabel Label { get; init; } = new();
    public int Index { get; init; }
    public float Min { get; init; }
    public float Max { get; init; }
    public float Step { get; init; }
    public float Default { get; init; }

    /// <summary>The value within Min to Max; a value that is not a number gives the default.</summary>
    public float Clamp(float value) => float.IsNaN(value) ? Default : Math.Clamp(value, Min, Max);
}

public sealed class ProceduralColour
{
    public string Name { get; init; } = "";
    public ProceduralLabel Label { get; init; } = new();
    public int Index { get; init; }

    /// <summary>Red, green, blue, alpha, 0 to 1.</summary>
    public IReadOnlyList<float> Default { get; init; } = [0, 0, 0, 1];
}

public sealed class ProceduralProgram
{
    public const int MaxParams = 8, MaxColours = 4;

    public string Name { get; init; } = "";
    public IReadOnlyList<ProceduralParam> Params { get; init; } = [];
    public IReadOnlyList<ProceduralColour> Colours { get; init; } = [];

    public ProceduralParam? Param(string name) => Params.FirstOrDefault(p => p.Name == name);
}

public sealed class ProceduralCatalog
{
    /// <summary>The rider transform every program takes, in the order of its slots.</summary>
    public static readonly string[] TransformNames = ["scale", "rotation", "spin", "intensity"];

    readonly Dictionary<string, ProceduralProgram> _byName;

    ProceduralCatalog(List<ProceduralProgram> programs, List<ProceduralParam> transform)
    {
        Programs = programs;
        Transform = transform;
        _byName = programs.ToDictionary(p => p.Name, StringComparer.Ordinal);
    }

    public IReadOnlyList<ProceduralProgram> Programs { get; }

    /// <summary>The rider transform's ranges, one entry per TransformNames name.</summary>
    public IReadOnlyList<ProceduralParam> Transform { get; }

    public ProceduralProgram? Find(string name) =>
        name is not null && _byName.TryGetValue(name, out var p) ? p : null;

    /// <summary>Reads a catalogue; a malformed one throws InvalidDataException.</summary>
    public static ProceduralCatalog Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var transform = root.GetProperty("transform").EnumerateArray()
                .Select(t => Param(t, Array.IndexOf(TransformNames, t.GetProperty("name").GetString()))).ToList();
            if (transform.Any(t => t.Index < 0) || transform.Select(t => t.Index).Distinct().Count() != TransformNames.Length
                || transform.Count != TransformNames.Length)
                throw new InvalidDataException($"the transform names each of {string.Join(", ", TransformNames)} once");
            transform.Sort((a, b) => a.Index.CompareTo(b.Index));
            var programs = new List<ProceduralProgram>();
            foreach (var p in root.GetProperty("programs").EnumerateArray())
            {
                var name = p.GetProperty("name").GetString() ?? "";
                var ps = p.TryGetProperty("params", out var pa) ? pa.EnumerateArray().Select(Param).ToList() : [];
                var cs = p.TryGetProperty("colours", out var ca) ? ca.EnumerateArray().Select((c, i) => new ProceduralColour
                {
                    Name = c.GetProperty("name").GetString() ?? "", Label = Label(c), Index = i,
                    Default = c.GetProperty("default").EnumerateArray().Select(x => x.GetSingle()).ToArray(),
                }).ToList() : [];
                if (name.Length == 0 || programs.Exists(q => q.Name == name))
                    throw new InvalidDataException($"program {name}: an empty or repeated name");
                if (ps.Count > ProceduralProgram.MaxParams || cs.Count > ProceduralProgram.MaxColours)
                    throw new InvalidDataException($"program {name}: at most {ProceduralProgram.MaxParams} params and {ProceduralProgram.MaxColours} colours");
                if (ps.Any(x => !(x.Min <= x.Default && x.Default <= x.Max)) || cs.Any(c => c.Default.Count != 4))
                    throw new InvalidDataException($"program {name}: a default outside its range or a colour not of four numbers");
                programs.Add(new ProceduralProgram { Name = name, Params = ps, Colours = cs });
            }
            return new ProceduralCatalog(programs, transform);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException("procedural catalogue: " + e.Message, e);
        }
    }

    static ProceduralParam Param(JsonElement p, int index) => new()
    {
        Name = p.GetProperty("name").GetString() ?? "", Label = Label(p), Index = index,
        Min = p.GetProperty("min").GetSingle(), Max = p.GetProperty("max").GetSingle(),
        Step = p.TryGetProperty("step", out var s) ? s.GetSingle() : 0,
        Default = p.GetProperty("default").GetSingle(),
    };

    static ProceduralLabel Label(JsonElement o)
    {
        var name = o.GetProperty("name").GetString() ?? "";
        if (!o.TryGetProperty("label", out var l)) return new ProceduralLabel { En = name, Zh = name };
        var en = l.TryGetProperty("en", out var e) ? e.GetString() ?? name : name;
        return new ProceduralLabel { En = en, Zh = l.TryGetProperty("zh", out var z) ? z.GetString() ?? en : en };
    }
}
