using System.IO;

namespace ForgeSkin.Plugin;

/// <summary>skin packs that other plugins hand over to be read</summary>
public static class SkinPacks
{
	/// <summary>the marker file of a skin pack</summary>
	public const string Marker = "forgeskin.forge";

	/// <summary>adds a pack, by its full path, to the ones the skins are read from</summary>
	public static void Register(string pack)
	{
		// The list itself is the lock; the path is made full so that a relative path is resolved
		// once, here.
		lock(Skins.Registered)
			Skins.Registered.Add(Path.GetFullPath(pack));
		// Read on the next settle, also when the skins were read before.
		Skins.Rescan();
	}
}
