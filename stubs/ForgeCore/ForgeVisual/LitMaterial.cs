// Stand-in for the framework mod's ForgeVisual.LitMaterial and SolidTextures: the first-person
// state of the game's lit materials (the keyword ENABLE_FPS_RENDERING), and shared one-colour
// textures. The framework cannot be had here.
using UnityEngine;

namespace ForgeVisual;

public static class LitMaterial
{
    public const string FirstPersonKeyword = "ENABLE_FPS_RENDERING";

    public static bool IsFirstPerson(Material m) => m != null && m.IsKeywordEnabled(FirstPersonKeyword);

    public static void SetFirstPerson(Material m, bool on)
    {
        if (m == null) return;
        if (on) m.EnableKeyword(FirstPersonKeyword);
        else m.DisableKeyword(FirstPersonKeyword);
    }
}

public static class SolidTextures
{
    private static Texture2D _white, _black;

    public static Texture2D White => _white != null ? _white : _white = Make("ForgeVisual white", Color.white);
    public static Texture2D Black => _black != null ? _black : _black = Make("ForgeVisual black", Color.black);

    private static Texture2D Make(string name, Color colour)
    {
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        for (var y = 0; y < 4; y++)
            for (var x = 0; x < 4; x++) t.SetPixel(x, y, colour);
        t.Apply(false, false);
        return t;
    }
}
