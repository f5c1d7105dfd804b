using System.Buffers.Binary;

namespace ForgeSkin.Format;

/// <summary>
/// A packed colour map: a DDS file with the DX10 header, block compressed as BC1
/// (no alpha) or BC3 (alpha), sRGB or linear, with its full mip chain. The pixel blocks start
/// at byte 148: the magic "DDS " (4), the header (124) and the DX10 header (20). Only the
/// facts the loader needs are read; <see cref="Data"/> is the whole file.
/// </summary>
public sealed class Dds
{
    public const int DataOffset = 148;

    // DXGI formats: BC1 and BC3, each linear and sRGB.
    private const uint Bc1 = 71, Bc1Srgb = 72, Bc3 = 77, Bc3Srgb = 78;

    public byte[] Data { get; private init; }
    public int Width { get; private init; }
    public int Height { get; private init; }
    /// <summary>BC3, with alpha; BC1 otherwise.</summary>
    public bool Alpha { get; private init; }

    public bool Srgb { get; private init; }

    public static bool IsDds(byte[] head) =>
        head.Length >= 4 && head[0] == 'D' && head[1] == 'D' && head[2] == 'S' && head[3] == ' ';

    /// <summary>The header of a DDS the loader can upload as is, or a bad-image failure.</summary>
    public static Dds Read(byte[] data, string path)
    {
        void Bad(string why) => throw new SkinFormatException("bad-image", $"{path}: {why}");
        if (data.Length < DataOffset || !IsDds(data) || U32(data, 4) != 124)
        {
            Bad("not a DDS file");
        }
        if (U32(data, 84) != 0x30315844) // "DX10"
        {
            Bad("a DDS without the DX10 header; save it as BC1 or BC3 with DX10");
        }
        var format = U32(data, 128);
        if (format is not (Bc1 or Bc1Srgb or Bc3 or Bc3Srgb))
        {
            Bad($"DXGI format {format}; BC1 or BC3 only");
        }
        int height = (int)U32(data, 12), width = (int)U32(data, 16), mips = Math.Max(1, (int)U32(data, 28));
        if (width < 4 || height < 4 || width % 4 != 0 || height % 4 != 0 || width > 16384 || height > 16384)
        {
            Bad($"{width}x{height}; each side a multiple of 4, up to 16384");
        }
        var alpha = format is Bc3 or Bc3Srgb;
        // The whole chain, down to 1x1; each level's blocks are 8 (BC1) or 16 (BC3) bytes.
        var full = 1 + (int)Math.Log2(Math.Max(width, height));
        long size = 0;
        for (int level = 0, w = width, h = height; level < full; level++, w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
        {
            size += (long)((w + 3) / 4) * ((h + 3) / 4) * (alpha ? 16 : 8);
        }
        if (mips != full || data.Length < DataOffset + size)
        {
            Bad($"{mips} mip levels in {data.Length} bytes; the full chain of {full} is needed");
        }
        return new Dds
        {
            Data = data,
            Width = width,
            Height = height,
            Alpha = alpha,
            Srgb = format is Bc1Srgb or Bc3Srgb,
        };
    }

    private static uint U32(byte[] data, int at) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
}
