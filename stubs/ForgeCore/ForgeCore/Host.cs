// Host-only settings and outputs of the ForgeCore stand-in (no counterpart in the framework mod): the folder
// the network stand-in shares with other host processes. Namespace GameHost, so the plug-in cannot reach it.
namespace GameHost;

public static class Network
{
    /// <summary>The folder shared by the host processes that play together; null uses FORGECORE_NET or
    /// &lt;BepInEx root&gt;/ForgeCore/net.</summary>
    public static string? Folder { get; set; }
}

/// <summary>The sounds the framework's audio stand-in was asked to play, for the host to print.</summary>
public static class Speakers
{
    /// <summary>Raised with each play's description.</summary>
    public static event Action<string>? Played;

    internal static void Record(string play) => Played?.Invoke(play);
}
