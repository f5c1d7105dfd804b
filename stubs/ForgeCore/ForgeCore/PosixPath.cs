// Stand-in for ForgeCore's path helpers (the framework mod cannot be had here).
namespace ForgeCore;

public static class PosixPath
{
    /// <summary>A relative, forward-slashed path to a file that stays inside its root: no
    /// leading slash, no backslash or drive, no empty, "." or ".." segment.</summary>
    public static bool IsRelativeFile(string? path)
    {
        if (string.IsNullOrEmpty(path) || path.Contains('\\') || path.Contains(':') || path.Contains('\0'))
        {
            return false;
        }
        foreach (var segment in path.Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
            {
                return false;
            }
        }
        return true;
    }
}
