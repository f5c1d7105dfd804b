// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and Sprite. A texture has its size,
// format and settings; its pixels are kept (as 8-bit RGBA) once something writes them: SetPixel,
// LoadRawTextureData of an uncompressed format, ReadPixels, or a copy/blit from a texture that has them.
// Compressed data gives no pixels.
namespace UnityEngine;

public class Texture : Object
{
    private int _width, _height;
    /// <summary>The pixels, row by row from the bottom; null until written.</summary>
    internal Color32[]? Pixels;

    public int width => _width;
    public int height => _height;
    public TextureWrapMode wrapMode { get; set; }
    public virtual int mipmapCount => 1;

    internal void Size(int w, int h)
    {
        _width = w;
        _height = h;
    }

    internal override void Copied()
    {
        if (Pixels != null) Pixels = (Color32[])Pixels.Clone();
    }

    internal Color32[] WritablePixels() => Pixels ??= new Color32[_width * _height];

    internal Color32 Read(int x, int y)
    {
        if (Pixels == null || _width == 0 || _height == 0) return default;
        x = Math.Clamp(x, 0, _width - 1);
        y = Math.Clamp(y, 0, _height - 1);
        return Pixels[y * _width + x];
    }

    internal void Fill(Color c) => Array.Fill(WritablePixels(), (Color32)c);

    internal static int Mips(int w, int h) => 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(w, h))));
}

public sealed class Texture2D : Texture
{
    private readonly bool _mipChain;
    private static Texture2D? _white, _black;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

    /// <summary>
    /// linear is ignored, so every texture is treated alike, while in Unity it marks the data as
    /// linear rather than sRGB.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        Size(width, height);
        format = textureFormat;
        _mipChain = mipChain;
        isReadable = true;
    }

    public TextureFormat format { get; private set; }
    public bool isReadable { get; private set; }
    public override int mipmapCount => _mipChain ? Mips(width, height) : 1;

    public static Texture2D whiteTexture => _white ??= Solid("UnityWhite", new Color32(255, 255, 255, 255));
    public static Texture2D blackTexture => _black ??= Solid("UnityBlack", new Color32(0, 0, 0, 255));

    private static Texture2D Solid(string name, Color32 c)
    {
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        Array.Fill(t.WritablePixels(), c);
        return t;
    }

    public void SetPixel(int x, int y, Color color)
    {
        Readable();
        if (x < 0 || y < 0 || x >= width || y >= height) return;
        WritablePixels()[y * width + x] = color;
    }

    public Color GetPixel(int x, int y)
    {
        Readable();
        // Coordinates out of range are always clamped to the edge through Read, whatever wrapMode
        // says, while Unity clamps or repeats them according to the texture's wrap mode.
        return Read(x, y);
    }

    public void Apply() => Apply(true, false);

    public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
    {
        Readable();
        if (makeNoLongerReadable) isReadable = false;
    }

    /// <summary>Takes the bytes of the texture's format; uncompressed ones become its pixels, compressed ones none.</summary>
    public void LoadRawTextureData(byte[] data)
    {
        var bpp = format switch
        {
            TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 => 4,
            TextureFormat.RGB24 => 3,
            TextureFormat.Alpha8 or TextureFormat.R8 => 1,
            _ => 0,
        };
        if (bpp == 0) { Pixels = null; return; }
        if (data.Length < width * height * bpp)
            throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
        var p = WritablePixels();
        for (var i = 0; i < p.Length; i++)
        {
            var o = i * bpp;
            p[i] = format switch
            {
                TextureFormat.RGBA32 => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]),
                TextureFormat.ARGB32 => new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]),
                TextureFormat.BGRA32 => new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]),
                TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                TextureFormat.Alpha8 => new Color32(255, 255, 255, data[o]),
                _ => new Color32(data[o], 0, 0, 255),
            };
        }
    }

    /// <summary>Copies a rectangle of the active render texture into this one at (destX, destY).</summary>
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var from = RenderTexture.active;
        if (from == null) throw new UnityException("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame.");
        var p = WritablePixels();
        for (var y = 0; y < (int)source.height; y++)
            for (var x = 0; x < (int)source.width; x++)
            {
                int tx = destX + x, ty = destY + y;
                if (tx < width && ty < height) p[ty * width + tx] = from.Read((int)source.x + x, (int)source.y + y);
            }
    }

    private void Readable()
    {
        if (!isReadable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
    }
}

public sealed class RenderTexture : Texture
{
    private bool _created;

    public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { }

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
    {
        Size(width, height);
        this.format = format;
        // Default always counts as sRGB here, while in Unity Default follows the project's colour
        // space, so in a gamma project it gives no sRGB conversion.
        sRGB = readWrite != RenderTextureReadWrite.Linear;
    }

    public static RenderTexture? active { get; set; }

    public RenderTextureFormat format { get; set; }
    public bool sRGB { get; }
    public bool useMipMap { get; set; }
    public bool autoGenerateMips { get; set; } = true;
    public override int mipmapCount => useMipMap ? Mips(width, height) : 1;

    public bool Create() => _created = true;
    public bool IsCreated() => _created;

    public void Release()
    {
        _created = false;
        Pixels = null;
    }

    public void GenerateMips()
    {
        if (!useMipMap || autoGenerateMips) throw new UnityException("GenerateMips needs useMipMap on and autoGenerateMips off.");
    }
}

public sealed class Sprite : Object
{
    private Sprite(Texture2D texture) => this.texture = texture;

    public Texture2D texture { get; }

    /// <summary>
    /// rect and pivot are ignored, while a Unity sprite keeps them as its rect and pivot.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new(texture);
}

public class UnityException : Exception
{
    public UnityException(string message) : base(message) { }
}

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BGRA32 = 14, R8 = 63 }

public enum RenderTextureFormat { ARGB32 = 0 }

public enum RenderTextureReadWrite { Default, Linear, sRGB }

public enum TextureWrapMode { Repeat, Clamp }
