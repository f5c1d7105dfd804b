// Stand-in for the loader's logging (BepInEx.Logging): a named source whose lines go to the listeners,
// by default one that writes them to the console.
namespace BepInEx.Logging;

/// <summary>
/// Passes each logged line from a named source to every listener; unlike BepInEx, whose LogLevel
/// also has Fatal, Message, Info and Debug, this one has only Error and Warning.
/// </summary>
public enum LogLevel { Error = 2, Warning = 4 }

public interface ILogListener
{
    void LogEvent(ManualLogSource source, LogLevel level, string text);
}

public sealed class ConsoleLogListener : ILogListener
{
    public void LogEvent(ManualLogSource source, LogLevel level, string text)
    {
        lock (this) Console.WriteLine($"[{level,-7}:{source.SourceName,10}] {text}");
    }
}

public static class Logger
{
    public static List<ILogListener> Listeners { get; } = new() { new ConsoleLogListener() };

    public static ManualLogSource CreateLogSource(string name) => new(name);
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void Log(LogLevel level, object data)
    {
        string text = data?.ToString() ?? "";
        ILogListener[] listeners;
        lock (Logger.Listeners) listeners = Logger.Listeners.ToArray();
        foreach (var l in listeners) l.LogEvent(this, level, text);
    }

    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
}
