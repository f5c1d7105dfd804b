// Stand-in for UnityEngine.Graphics, GL, ImageConversion and ScreenCapture. Nothing is drawn: blits
// and copies move the pixels the textures hold (nearest sample, mip 0), a command buffer's clears fill
// its target, and PNG files are written from the pixels held (the screen holds none, so a capture of
// it is black).
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public static class Graphics
{
    public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

    /// <summary>Fills dest by sampling source at uv * scale + offset.</summary>
    public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
    {
        if (dest == null) return;
        if (source.Pixels == null) { dest.Pixels = null; return; }
        var p = dest.WritablePixels();
        for (var y = 0; y < dest.height; y++)
            for (var x = 0; x < dest.width; x++)
            {
                var u = (x + 0.5f) / dest.width * scale.x + offset.x;
                var v = (y + 0.5f) / dest.height * scale.y + offset.y;
                p[y * dest.width + x] = Sample(source, u, v);
            }
    }

    private static Color32 Sample(Texture t, float u, float v)
    {
        if (t.wrapMode == TextureWrapMode.Repeat)
        {
            u -= MathF.Floor(u);
            v -= MathF.Floor(v);
        }
        return t.Read((int)MathF.Floor(u * t.width), (int)MathF.Floor(v * t.height));
    }

    /// <summary>Copies a region of one mip level into another texture.</summary>
    public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
        Texture dst, int dstElement, int dstMip, int dstX, int dstY)
    {
        if (srcX < 0 || srcY < 0 || srcX + srcWidth > src.width || srcY + srcHeight > src.height ||
            dstX < 0 || dstY < 0 || dstX + srcWidth > dst.width || dstY + srcHeight > dst.height)
            throw new UnityException("Graphics.CopyTexture called with region not fitting in source or destination element");
        if (srcMip != 0 || dstMip != 0) return;
        if (src.Pixels == null)
        {
            if (srcWidth == dst.width && srcHeight == dst.height) dst.Pixels = null;
            return;
        }
        var p = dst.WritablePixels();
        for (var y = 0; y < srcHeight; y++)
            Array.Copy(src.Pixels, (srcY + y) * src.width + srcX, p, (dstY + y) * dst.width + dstX, srcWidth);
    }

    public static void ExecuteCommandBuffer(CommandBuffer buffer)
    {
        foreach (var command in buffer.Commands.ToList()) command();
    }
}

public static class GL
{
    /// <summary>The projection as the device uses it; the stand-in device takes the engine's own convention.</summary>
    public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
}

public static class ImageConversion
{
    /// <summary>A PNG (8-bit RGBA) of the texture's pixels.</summary>
    public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex) => Png(tex.width, tex.height, tex.Pixels);

    internal static byte[] Png(int width, int height, Color32[]? pixels)
    {
        var raw = new byte[(width * 4 + 1) * height];
        for (var y = 0; y < height && pixels != null; y++)
        {
            // PNG rows run from the top; the pixels from the bottom.
            var row = (height - 1 - y) * width;
            var o = y * (width * 4 + 1) + 1;
            for (var x = 0; x < width; x++, o += 4)
                (raw[o], raw[o + 1], raw[o + 2], raw[o + 3]) = (pixels[row + x].r, pixels[row + x].g, pixels[row + x].b, pixels[row + x].a);
        }
        if (pixels == null)
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++) raw[y * (width * 4 + 1) + 1 + x * 4 + 3] = 255;
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        (header[8], header[9]) = (8, 6);
        Chunk(png, "IHDR", header);
        var data = new MemoryStream();
        using (var z = new ZLibStream(data, CompressionLevel.Fastest, true)) z.Write(raw);
        Chunk(png, "IDAT", data.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var b = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b, data.Length);
        s.Write(b);
        var typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(typed);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b, Crc(typed));
        s.Write(b);
    }

    private static uint Crc(byte[] bytes)
    {
        var c = 0xFFFFFFFFu;
        foreach (var x in bytes)
        {
            c ^= x;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return c ^ 0xFFFFFFFFu;
    }
}

public static class ScreenCapture
{
    internal static readonly List<string> Pending = new();

    /// <summary>Writes the screen to a PNG file at the end of the frame.</summary>
    public static void CaptureScreenshot(string filename)
    {
        lock (Pending) Pending.Add(filename);
    }

    internal static void WritePending()
    {
        string[] files;
        lock (Pending) { files = Pending.ToArray(); Pending.Clear(); }
        foreach (var f in files) File.WriteAllBytes(f, ImageConversion.Png(Screen.width, Screen.height, null));
    }
}
