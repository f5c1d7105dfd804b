// Stand-in for ForgeCore's frame callbacks (Frame): per-owner update, late update, pre-cull and quit callbacks
// and the clocks, driven by the stand-in engine's frame step as the game's player loop would drive them.
using UnityEngine;

namespace ForgeCore;

public static class Frame
{
    private static readonly List<Entry> Updates = new(), LateUpdates = new(), PreCulls = new(), Quits = new();
    private static readonly List<Action> Own = new();
    private static bool _attached;

    private sealed class Entry : IDisposable
    {
        public string Owner = "";
        public List<Entry> List = null!;
        public Action<Camera?> Step = null!;

        public void Dispose()
        {
            lock (List) List.Remove(this);
        }
    }

    /// <summary>Seconds since start, not scaled by the game's time scale.</summary>
    public static float UnscaledTime => Time.unscaledTime;

    /// <summary>The game's clock (scaled).</summary>
    public static float GameTime => Time.time;

    /// <summary>Frames since start.</summary>
    public static int Count => Time.frameCount;

    /// <summary>Runs <paramref name="step"/> every frame on the main thread, until disposed.</summary>
    public static IDisposable OnUpdate(string owner, Action step) => Add(Updates, owner, _ => step());

    /// <summary>Runs <paramref name="step"/> every frame after the game's late update.</summary>
    public static IDisposable OnLateUpdate(string owner, Action step) => Add(LateUpdates, owner, _ => step());

    /// <summary>Runs <paramref name="step"/> before each camera culls (once per enabled camera).</summary>
    public static IDisposable OnPreCull(string owner, Action step) => Add(PreCulls, owner, _ => step());

    /// <summary>Runs <paramref name="step"/> with each enabled camera before it culls.</summary>
    public static IDisposable OnPreCull(string owner, Action<Camera?> step) => Add(PreCulls, owner, step);

    /// <summary>Runs <paramref name="step"/> once when the game quits.</summary>
    public static IDisposable OnQuit(string owner, Action step) => Add(Quits, owner, _ => step());

    /// <summary>ForgeCore's own per-frame work, run before the mods' updates (each action once).</summary>
    internal static void Internal(Action step)
    {
        lock (Own)
        {
            if (!Own.Contains(step)) Own.Add(step);
        }
        Attach();
    }

    private static IDisposable Add(List<Entry> list, string owner, Action<Camera?> step)
    {
        var entry = new Entry { Owner = owner, List = list, Step = step };
        lock (list) list.Add(entry);
        Attach();
        return entry;
    }

    private static void Attach()
    {
        if (_attached) return;
        _attached = true;
        GameHost.Engine.Update += Update;
        GameHost.Engine.LateUpdate += () => Run(LateUpdates, null);
        GameHost.Engine.PreCull += camera => Run(PreCulls, camera);
        GameHost.Engine.Quit += () => Run(Quits, null);
    }

    private static void Update()
    {
        Action[] own;
        lock (Own) own = Own.ToArray();
        foreach (var step in own)
        {
            try { step(); }
            catch (Exception e) { Log.For("ForgeCore").ErrorOnce("frame step failed: " + e); }
        }
        Run(Updates, null);
    }

    // A callback that throws is logged under its owner; the others still run.
    private static void Run(List<Entry> list, Camera? camera)
    {
        Entry[] entries;
        lock (list) entries = list.ToArray();
        foreach (var entry in entries)
        {
            try { entry.Step(camera); }
            catch (Exception e) { Log.For(entry.Owner).ErrorOnce($"a frame callback of {entry.Owner} failed: {e}"); }
        }
    }
}
