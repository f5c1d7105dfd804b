// Host-only settings and outputs of the ForgeCore stand-in (no counterpart in the framework mod): the folder
// the network stand-in shares with other host processes. Namespace GameHost, so the plug-in cannot reach it.
namespace GameHost;

public static class Network
{
    /// <summary>The folder shared by the host processes that play together; null uses FORGECORE_NET or
    /// &lt;BepInEx root&gt;/ForgeCore/net.</summary>
    public static string? Folder { get; set; }
}

/// <summary>The sounds the framework's audio stand-in was asked to play, in order, for the host to print.</summary>
public static class Speakers
{
    private static readonly List<string> Plays = new();

    /// <summary>Raised with each play's description.</summary>
    public static event Action<string>? Played;

    /// <summary>Takes the plays recorded since the last call.</summary>
    public static string[] Take()
    {
        lock (Plays)
        {
            var taken = Plays.ToArray();
            Plays.Clear();
            return taken;
        }
    }

    internal static void Record(string play)
    {
        lock (Plays) Plays.Add(play);
        Played?.Invoke(play);
    }
}
