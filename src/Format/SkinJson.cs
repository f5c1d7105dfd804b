using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ForgeSkin.Format;

/// <summary>
/// The manifest.json reader and writer. Keys are camel case, enums are camel case names (a
/// number naming a member is read too), texture channels key their maps by name, and "NaN" or
/// "Infinity" read as numbers so the rules can refuse them by name. Whatever the text does wrong
/// is a <see cref="SkinFormatException"/> with the code "bad-json".
/// </summary>
public static class SkinJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase), new ChannelMaps() },
    };

    public static SkinDocument Read(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<SkinDocument>(json, Options)
                ?? throw new SkinFormatException("bad-json", "manifest.json holds null, not a skin");
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException
            or NotSupportedException or ArgumentException)
        {
            throw new SkinFormatException("bad-json", "manifest.json: " + e.Message);
        }
    }

    /// <summary>The manifest's text; <see cref="Read"/> gives the same document back.</summary>
    public static string Write(SkinDocument doc) => JsonSerializer.Serialize(doc, Options);

    /// <summary>The paths of keys no member reads, such as "materials[0].finsh"; empty for text
    /// that is no JSON at all (Read reports that).</summary>
    public static IReadOnlyList<string> Unknown(string json)
    {
        var found = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            Walk(doc.RootElement, typeof(SkinDocument), "", found);
        }
        catch (JsonException)
        {
        }
        return found;
    }

    private static void Walk(JsonElement e, Type type, string path, List<string> found)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        // A type with its own converter reads the keys it wants; strings and numbers have none.
        if (type.GetCustomAttribute<JsonConverterAttribute>() is not null || type == typeof(string) || type.IsPrimitive)
        {
            return;
        }
        if (e.ValueKind == JsonValueKind.Array && Element(type) is { } item)
        {
            var i = 0;
            foreach (var value in e.EnumerateArray())
            {
                Walk(value, item, $"{path}[{i++}]", found);
            }
        }
        else if (e.ValueKind == JsonValueKind.Object && type.IsGenericType
            && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            // The keys are data; only the values have members.
            foreach (var entry in e.EnumerateObject())
            {
                Walk(entry.Value, type.GetGenericArguments()[1], Join(path, entry.Name), found);
            }
        }
        else if (e.ValueKind == JsonValueKind.Object && type.IsClass)
        {
            var members = Members(type);
            foreach (var entry in e.EnumerateObject())
            {
                if (members.TryGetValue(entry.Name, out var member))
                {
                    Walk(entry.Value, member, Join(path, entry.Name), found);
                }
                else
                {
                    found.Add(Join(path, entry.Name));
                }
            }
        }
    }

    private static string Join(string path, string name) => path.Length == 0 ? name : path + "." + name;

    private static Type Element(Type type) =>
        type.IsArray ? type.GetElementType()
        : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0]
        : null;

    /// <summary>The JSON names the reader fills, with their types.</summary>
    private static Dictionary<string, Type> Members(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.SetMethod is { IsPublic: true })
            .ToDictionary(p => JsonNamingPolicy.CamelCase.ConvertName(p.Name), p => p.PropertyType, StringComparer.Ordinal);

    /// <summary>Maps keyed by texture channel, written with the channels' manifest names.</summary>
    private sealed class ChannelMaps : JsonConverterFactory
    {
        public override bool CanConvert(Type type) =>
            type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)
            && type.GetGenericArguments()[0] == typeof(TextureChannel);

        public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(ChannelMap<>).MakeGenericType(type.GetGenericArguments()[1]));
    }

    private sealed class ChannelMap<T> : JsonConverter<Dictionary<TextureChannel, T>>
    {
        private static readonly Dictionary<string, TextureChannel> ByName =
            Enum.GetValues<TextureChannel>().ToDictionary(Name, c => c, StringComparer.OrdinalIgnoreCase);

        private static string Name(TextureChannel channel) => JsonNamingPolicy.CamelCase.ConvertName(channel.ToString());

        public override Dictionary<TextureChannel, T> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("a map of texture channels is an object");
            }
            var map = new Dictionary<TextureChannel, T>();
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var key = reader.GetString();
                if (!ByName.TryGetValue(key, out var channel))
                {
                    throw new JsonException($"{key} is no texture channel; {string.Join(", ", ByName.Values.Select(Name))}");
                }
                reader.Read();
                map[channel] = JsonSerializer.Deserialize<T>(ref reader, options);
            }
            return map;
        }

        public override void Write(Utf8JsonWriter writer, Dictionary<TextureChannel, T> map, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            foreach (var (channel, value) in map)
            {
                writer.WritePropertyName(Name(channel));
                JsonSerializer.Serialize(writer, value, options);
            }
            writer.WriteEndObject();
        }
    }
}
