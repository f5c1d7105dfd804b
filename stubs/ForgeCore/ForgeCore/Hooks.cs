// Stand-in for ForgeCore's hooks on the game (Bracket<TCall>, GameHooks, Hooks): each bracket is a Harmony patch
// on a method of the stand-in game, found by name and installed when first subscribed; subscribing throws when
// the method is missing or cannot be patched. Handlers run around the game's own call, on its thread.
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ForgeCore;

public static class Hooks
{
    /// <summary>Null when <paramref name="method"/> can be patched, otherwise why not.</summary>
    public static string? Unsupported(MethodBase? method)
    {
        if (method == null) return "no such method";
        if (method.IsAbstract) return "abstract, it has no body";
        if (method.ContainsGenericParameters || method.DeclaringType is { ContainsGenericParameters: true })
            return "open generic";
        var flags = method.GetMethodImplementationFlags();
        if ((flags & (MethodImplAttributes.InternalCall | MethodImplAttributes.Native)) != 0) return "implemented by the runtime";
        if ((flags & MethodImplAttributes.AggressiveInlining) != 0) return "inlined into its callers";
        if (method.GetMethodBody() == null) return "no body";
        return null;
    }
}

/// <summary>One hook point: handlers before the game's call, after it (with whether it ran), or both.</summary>
public sealed class Bracket<TCall>
{
    private readonly string _type, _method;
    private readonly Func<object?, object?[], TCall> _call;
    private readonly object _lock = new();
    private Action<TCall>[] _before = Array.Empty<Action<TCall>>();
    private Action<TCall, bool>[] _after = Array.Empty<Action<TCall, bool>>();
    private IAround[] _around = Array.Empty<IAround>();
    private bool _installed;

    internal Bracket(string module, string type, string method, Func<object?, object?[], TCall> call)
    {
        Module = module;
        _type = type;
        _method = method;
        _call = call;
    }

    /// <summary>The hook's name, for messages.</summary>
    public string Module { get; }

    public IDisposable Before(Action<TCall> handler)
    {
        Install();
        lock (_lock) _before = _before.Append(handler).ToArray();
        return new Unsubscribe(() => { lock (_lock) _before = _before.Where(h => h != handler).ToArray(); });
    }

    /// <summary><paramref name="handler"/> gets the call and whether the game's method ran (false when another
    /// patch skipped it).</summary>
    public IDisposable After(Action<TCall, bool> handler)
    {
        Install();
        lock (_lock) _after = _after.Append(handler).ToArray();
        return new Unsubscribe(() => { lock (_lock) _after = _after.Where(h => h != handler).ToArray(); });
    }

    /// <summary><paramref name="before"/>'s result is handed to <paramref name="after"/> for the same call;
    /// <paramref name="fallback"/> is handed on when <paramref name="before"/> threw.</summary>
    public IDisposable Around<TS>(Func<TCall, TS> before, Action<TCall, TS, bool> after, TS fallback = default!)
    {
        Install();
        var around = new AroundHandler<TS>(before, after, fallback);
        lock (_lock) _around = _around.Append(around).ToArray();
        return new Unsubscribe(() => { lock (_lock) _around = _around.Where(h => h != around).ToArray(); });
    }

    private void Install()
    {
        lock (_lock)
        {
            if (_installed) return;
            var method = GameMethods.Find(_type, _method);
            if (method == null) throw new MissingMethodException($"{Module}: the game has no {_type}.{_method}");
            if (Hooks.Unsupported(method) is { } reason) throw new NotSupportedException($"{Module}: {_type}.{_method} cannot be patched ({reason})");
            BracketPatch.Add(method, Enter, Leave);
            _installed = true;
        }
    }

    private object? Enter(object? instance, object?[] args)
    {
        TCall call = default!;
        if (!Guard(() => call = _call(instance, args))) return null;
        foreach (var handler in _before) Guard(() => handler(call));
        var around = _around;
        var states = new object?[around.Length];
        for (var i = 0; i < around.Length; i++)
        {
            var index = i;
            if (!Guard(() => states[index] = around[index].Enter(call))) states[i] = around[i].Fallback;
        }
        return new Pending(call, around, states);
    }

    private void Leave(object? instance, object?[] args, object? state, bool ran)
    {
        if (state is not Pending pending)
        {
            TCall call = default!;
            if (!Guard(() => call = _call(instance, args))) return;
            pending = new Pending(call, Array.Empty<IAround>(), Array.Empty<object?>());
        }
        for (var i = 0; i < pending.Around.Length; i++)
        {
            var index = i;
            Guard(() => pending.Around[index].Leave(pending.Call, pending.States[index], ran));
        }
        foreach (var handler in _after) Guard(() => handler(pending.Call, ran));
    }

    // A handler that throws is logged once and never reaches the game's call.
    private bool Guard(Action handler)
    {
        try
        {
            handler();
            return true;
        }
        catch (Exception e)
        {
            Log.For("ForgeCore").ErrorOnce($"{Module}: a handler failed: {e}");
            return false;
        }
    }

    private sealed record Pending(TCall Call, IAround[] Around, object?[] States);

    private interface IAround
    {
        object? Fallback { get; }
        object? Enter(TCall call);
        void Leave(TCall call, object? state, bool ran);
    }

    private sealed class AroundHandler<TS> : IAround
    {
        private readonly Func<TCall, TS> _before;
        private readonly Action<TCall, TS, bool> _after;

        public AroundHandler(Func<TCall, TS> before, Action<TCall, TS, bool> after, TS fallback)
        {
            _before = before;
            _after = after;
            Fallback = fallback;
        }

        public object? Fallback { get; }
        public object? Enter(TCall call) => _before(call);
        public void Leave(TCall call, object? state, bool ran) => _after(call, (TS)state!, ran);
    }
}

internal sealed class Unsubscribe : IDisposable
{
    private Action? _undo;

    public Unsubscribe(Action undo) => _undo = undo;

    public void Dispose() => Interlocked.Exchange(ref _undo, null)?.Invoke();
}

/// <summary>The game's methods by type name and method name.</summary>
internal static class GameMethods
{
    public static MethodBase? Find(string type, string method)
    {
        var types = AccessTools.GetTypesFromAssembly(typeof(ItemEquippable).Assembly);
        var found = types.FirstOrDefault(t => t.FullName == type) ?? types.FirstOrDefault(t => t.Name == type);
        return found == null ? null : AccessTools.DeclaredMethod(found, method);
    }
}

/// <summary>The one Harmony prefix/postfix pair every bracket's patch uses; it finds the bracket by the
/// patched method.</summary>
internal static class BracketPatch
{
    private sealed record Listener(Func<object?, object?[], object?> Enter, Action<object?, object?[], object?, bool> Leave);

    private static readonly Harmony Harmony = new("ForgeCore.GameHooks");
    private static readonly Dictionary<MethodBase, Listener[]> Listeners = new();

    public static void Add(MethodBase method, Func<object?, object?[], object?> enter, Action<object?, object?[], object?, bool> leave)
    {
        lock (Listeners)
        {
            var had = Listeners.TryGetValue(method, out var list);
            Listeners[method] = (list ?? Array.Empty<Listener>()).Append(new Listener(enter, leave)).ToArray();
            if (had) return;
            try
            {
                Harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(BracketPatch), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(BracketPatch), nameof(Postfix)));
            }
            catch
            {
                Listeners.Remove(method);
                throw;
            }
        }
    }

    private static Listener[] Of(MethodBase method)
    {
        lock (Listeners) return Listeners.TryGetValue(method, out var list) ? list : Array.Empty<Listener>();
    }

    private static void Prefix(MethodBase __originalMethod, object __instance, object[] __args, out object __state)
    {
        var listeners = Of(__originalMethod);
        var states = new object?[listeners.Length];
        for (var i = 0; i < listeners.Length; i++) states[i] = listeners[i].Enter(__instance, __args);
        __state = new Entered(listeners, states);
    }

    private sealed record Entered(Listener[] Listeners, object?[] States);

    private static void Postfix(MethodBase __originalMethod, object __instance, object[] __args, object __state, bool __runOriginal)
    {
        var entered = __state as Entered ?? new Entered(Of(__originalMethod), new object?[Of(__originalMethod).Length]);
        var (listeners, states) = (entered.Listeners, entered.States);
        for (var i = 0; i < listeners.Length; i++) listeners[i].Leave(__instance, __args, states[i], __runOriginal);
    }
}
