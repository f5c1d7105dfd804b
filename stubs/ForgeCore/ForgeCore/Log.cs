// Stand-in for ForgeCore's per-mod logs (Log.For -> ModLog): lines go to the loader's log under the
// mod's name. Safe to call from any thread.
using BepInEx.Logging;

namespace ForgeCore;

public static class Log
{
    private static readonly Dictionary<string, ModLog> Logs = new();

    /// <summary>The log of the mod <paramref name="owner"/>, the same one on every call.</summary>
    public static ModLog For(string owner)
    {
        lock (Logs)
        {
            if (!Logs.TryGetValue(owner, out var log)) Logs[owner] = log = new ModLog(owner);
            return log;
        }
    }
}

public sealed class ModLog
{
    private readonly ManualLogSource _source;
    private readonly HashSet<string> _said = new();

    internal ModLog(string owner) => _source = Logger.CreateLogSource(owner);

    /// <summary>An error line, written only the first time this text is given.</summary>
    public void ErrorOnce(string text)
    {
        lock (_said)
        {
            if (!_said.Add(text)) return;
        }
        _source.LogError(text);
    }

    /// <summary>An error line with its code.</summary>
    public void Error(string code, string text) => _source.LogError($"[{code}] {text}");
}
