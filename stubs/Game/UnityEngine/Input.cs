// Stand-in for UnityEngine.Input: the mouse buttons held, as the host's player presses them
// (GameHost.Engine.SetMouseButton).
namespace UnityEngine;

public static class Input
{
    internal static readonly HashSet<int> Held = new();

    /// <summary>True while the button is held (0 left, 1 right, 2 middle).</summary>
    public static bool GetMouseButton(int button)
    {
        lock (Held) return Held.Contains(button);
    }
}
