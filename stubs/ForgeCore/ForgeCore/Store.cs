// Stand-in for ForgeCore's file store (Store): JSON values and text written atomically (temp file, then
// move), creating the folders on the way; reads say whether the file was there and readable.
using System.Text.Json;

namespace ForgeCore;

public enum StoreStatus
{
    Ok,
    Missing,
    Unreadable,
    Malformed,
}

public readonly struct Stored<T>
{
    public Stored(StoreStatus status, T? value)
    {
        Status = status;
        Value = value;
    }

    public StoreStatus Status { get; }

    /// <summary>The value read; default unless Status is Ok.</summary>
    public T? Value { get; }
}

public static class Store
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, IncludeFields = true };

    /// <summary>Reads the JSON file <paramref name="path"/> as a <typeparamref name="T"/>.</summary>
    public static Stored<T> Read<T>(string owner, string path)
    {
        string text;
        try
        {
            if (!File.Exists(path)) return new(StoreStatus.Missing, default);
            text = File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.For(owner).Error("store-unreadable", $"{path}: {e.Message}");
            return new(StoreStatus.Unreadable, default);
        }
        try
        {
            var value = JsonSerializer.Deserialize<T>(text, Json);
            if (value is null) return new(StoreStatus.Malformed, default);
            return new(StoreStatus.Ok, value);
        }
        catch (JsonException e)
        {
            Log.For(owner).Error("store-malformed", $"{path}: {e.Message}");
            return new(StoreStatus.Malformed, default);
        }
    }

    /// <summary>Writes <paramref name="value"/> as JSON to <paramref name="path"/>; false (logged) when it
    /// cannot be written.</summary>
    public static bool Write<T>(string owner, string path, T value)
    {
        try
        {
            WriteText(path, JsonSerializer.Serialize(value, Json));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.For(owner).Error("store-unwritable", $"{path}: {e.Message}");
            return false;
        }
    }

    /// <summary>Writes <paramref name="text"/> to <paramref name="path"/> in one step, creating its folder.</summary>
    public static void WriteText(string path, string text)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, full, true);
    }
}
