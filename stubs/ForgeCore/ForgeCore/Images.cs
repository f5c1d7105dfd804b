// Stand-in for ForgeCore's image jobs (Images, ImageJob): PNG/JPEG files are decoded on a worker thread with
// StbImageSharp and become Texture2Ds on the main thread during the frame updates, a few per frame; raw (DDS)
// data and other main-thread steps are queued the same way.
using System.Diagnostics;
using StbImageSharp;
using UnityEngine;

namespace ForgeCore;

/// <summary>A queued decode or step; cancelling drops its result and its callback.</summary>
public sealed class ImageJob
{
    internal Task<Func<(Texture2D? Texture, string Failure)>>? Work;
    internal Func<(Texture2D? Texture, string Failure)>? Step;
    internal Action<Texture2D?, string>? Done;
    internal volatile bool Cancelled;

    public void Cancel() => Cancelled = true;
}

public static class Images
{
    private const double BudgetMs = 8;
    private static readonly List<ImageJob> Pending = new();

    /// <summary>Decodes <paramref name="data"/> (PNG or JPEG) into an RGBA32 texture no larger than
    /// <paramref name="maxSide"/> (halved until it fits); <paramref name="done"/> gets the texture, or null and
    /// why.</summary>
    public static ImageJob Queue(byte[] data, Action<Texture2D?, string> done, bool linear, bool compress, int maxSide,
        bool normalMap, bool mipmaps)
    {
        var job = new ImageJob { Done = done };
        job.Work = Task.Run<Func<(Texture2D?, string)>>(() =>
        {
            if (job.Cancelled) return () => (null, "cancelled");
            var (pixels, width, height) = Decode(data, maxSide, normalMap && compress);
            return () =>
            {
                var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps, linear);
                texture.LoadRawTextureData(pixels);
                texture.Apply(mipmaps, false);
                return (texture, "");
            };
        });
        return Add(job);
    }

    /// <summary>Makes a texture of <paramref name="format"/> from the bytes of <paramref name="data"/> after
    /// <paramref name="offset"/>, as they are (e.g. DXT blocks of a DDS file).</summary>
    public static ImageJob QueueRaw(byte[] data, int offset, int width, int height, TextureFormat format, bool mipmaps,
        bool linear, Action<Texture2D?, string> done)
    {
        var job = new ImageJob { Done = done };
        job.Step = () =>
        {
            var needed = RawSize(width, height, format);
            if (width <= 0 || height <= 0) return (null, $"bad size {width}x{height}");
            if (offset < 0 || data.Length - offset < needed)
                return (null, $"{Math.Max(0, data.Length - offset)} bytes of {format} data for {width}x{height}, {needed} needed");
            var texture = new Texture2D(width, height, format, mipmaps, linear);
            texture.LoadRawTextureData(data.AsSpan(offset).ToArray());
            texture.Apply(false, false);
            return (texture, "");
        };
        return Add(job);
    }

    /// <summary>Runs <paramref name="step"/> on the main thread during a frame update; <paramref name="done"/>
    /// gets "" or what the step threw.</summary>
    public static ImageJob QueueStep(Action step, Action<string> done)
    {
        var job = new ImageJob { Done = (_, failure) => done(failure) };
        job.Step = () =>
        {
            step();
            return (null, "");
        };
        return Add(job);
    }

    private static ImageJob Add(ImageJob job)
    {
        lock (Pending) Pending.Add(job);
        Frame.Internal(Pump);
        return job;
    }

    // Finished jobs complete in queue order, while the frame's budget lasts (at least one per frame).
    private static void Pump()
    {
        var clock = Stopwatch.StartNew();
        var ran = 0;
        while (ran == 0 || clock.Elapsed.TotalMilliseconds < BudgetMs)
        {
            ImageJob? job;
            lock (Pending)
            {
                Pending.RemoveAll(j => j.Cancelled);
                job = Pending.FirstOrDefault(j => j.Work == null || j.Work.IsCompleted);
                if (job == null) return;
                Pending.Remove(job);
            }
            ran++;
            Texture2D? texture;
            string failure;
            try
            {
                (texture, failure) = job.Work != null ? job.Work.Result() : job.Step!();
            }
            catch (Exception e)
            {
                var inner = e is AggregateException { InnerException: { } i } ? i : e;
                (texture, failure) = (null, inner.Message.Length > 0 ? inner.Message : inner.GetType().Name);
            }
            if (job.Cancelled)
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
                continue;
            }
            job.Done!(texture, failure);
        }
    }

    private static (byte[] Pixels, int Width, int Height) Decode(byte[] data, int maxSide, bool normalMap)
    {
        var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        var (pixels, width, height) = (image.Data, image.Width, image.Height);
        while (Math.Max(width, height) > maxSide && Math.Max(width, height) > 1) (pixels, width, height) = Half(pixels, width, height);
        // Rows go bottom-up in the engine's textures.
        var flipped = new byte[pixels.Length];
        var row = width * 4;
        for (var y = 0; y < height; y++) Buffer.BlockCopy(pixels, y * row, flipped, (height - 1 - y) * row, row);
        if (normalMap)
        {
            // Compressed normal maps keep X in alpha and Y in green.
            for (var i = 0; i < flipped.Length; i += 4)
            {
                flipped[i + 3] = flipped[i];
                flipped[i] = 255;
                flipped[i + 2] = 255;
            }
        }
        return (flipped, width, height);
    }

    // A box filter to half size (odd edges keep their last row/column).
    private static (byte[], int, int) Half(byte[] pixels, int width, int height)
    {
        int w = Math.Max(1, width / 2), h = Math.Max(1, height / 2);
        var half = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        for (var c = 0; c < 4; c++)
        {
            int x0 = Math.Min(x * 2, width - 1), x1 = Math.Min(x * 2 + 1, width - 1);
            int y0 = Math.Min(y * 2, height - 1), y1 = Math.Min(y * 2 + 1, height - 1);
            var sum = pixels[(y0 * width + x0) * 4 + c] + pixels[(y0 * width + x1) * 4 + c]
                + pixels[(y1 * width + x0) * 4 + c] + pixels[(y1 * width + x1) * 4 + c];
            half[(y * w + x) * 4 + c] = (byte)((sum + 2) / 4);
        }
        return (half, w, h);
    }

    // Bytes of the top level of a DXT1 or DXT5 texture (the formats the DDS data comes in).
    private static long RawSize(int width, int height, TextureFormat format) =>
        (long)((width + 3) / 4) * ((height + 3) / 4) * (format == TextureFormat.DXT1 ? 8 : 16);
}

public static class MeshArrays
{
    /// <summary>A mesh from flat arrays: positions and normals xyz, uv0 uv, tangents xyzw, triangle indices,
    /// colours rgba (any of normals, uv0, tangents, colours may be null or empty).</summary>
    public static Mesh Build(string name, float[] positions, float[]? normals, float[]? uv0, float[]? tangents, int[] indices,
        float[]? colours)
    {
        if (positions.Length % 3 != 0) throw new ArgumentException($"{name}: {positions.Length} position floats, not a multiple of 3");
        var count = positions.Length / 3;
        Check(name, "normal", normals, count, 3);
        Check(name, "uv", uv0, count, 2);
        Check(name, "tangent", tangents, count, 4);
        Check(name, "colour", colours, count, 4);
        if (indices.Length % 3 != 0) throw new ArgumentException($"{name}: {indices.Length} indices, not whole triangles");
        foreach (var index in indices)
            if (index < 0 || index >= count) throw new ArgumentException($"{name}: index {index} outside {count} vertices");
        var mesh = new Mesh { name = name };
        var v = new Vector3[count];
        for (var i = 0; i < count; i++) v[i] = new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
        mesh.vertices = v;
        if (normals is { Length: > 0 })
        {
            var n = new Vector3[count];
            for (var i = 0; i < count; i++) n[i] = new Vector3(normals[i * 3], normals[i * 3 + 1], normals[i * 3 + 2]);
            mesh.normals = n;
        }
        if (uv0 is { Length: > 0 })
        {
            var uv = new Vector2[count];
            for (var i = 0; i < count; i++) uv[i] = new Vector2(uv0[i * 2], uv0[i * 2 + 1]);
            mesh.uv = uv;
        }
        if (tangents is { Length: > 0 })
        {
            var t = new Vector4[count];
            for (var i = 0; i < count; i++) t[i] = new Vector4(tangents[i * 4], tangents[i * 4 + 1], tangents[i * 4 + 2], tangents[i * 4 + 3]);
            mesh.tangents = t;
        }
        if (colours is { Length: > 0 })
        {
            var c = new Color[count];
            for (var i = 0; i < count; i++) c[i] = new Color(colours[i * 4], colours[i * 4 + 1], colours[i * 4 + 2], colours[i * 4 + 3]);
            mesh.colors = c;
        }
        mesh.triangles = indices;
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Check(string name, string what, float[]? values, int count, int size)
    {
        if (values is { Length: > 0 } && values.Length != count * size)
            throw new ArgumentException($"{name}: {values.Length} {what} floats for {count} vertices");
    }
}
