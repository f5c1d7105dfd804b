// Stand-in for ForgeCore's FNV hashing (the framework mod cannot be had here).
using System.Text;

namespace ForgeCore;

public static class Fnv
{
    public const uint Offset32 = 2166136261;
    public const uint Prime32 = 16777619;
    public const ulong Prime64 = 1099511628211;

    /// <summary>FNV-1a, 32 bits, over the string's UTF-8 bytes.</summary>
    public static uint Hash32(string text)
    {
        var hash = Offset32;
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            hash = (hash ^ b) * Prime32;
        }
        return hash;
    }

    /// <summary>One FNV-1a 64-bit step.</summary>
    public static ulong Mix64(ulong hash, byte b) => (hash ^ b) * Prime64;
}
