using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ForgeCore;
using ForgeVisual;

namespace ForgeSkin.Format;

/// <summary>
/// Which skin a player's character or gear carries, and the changes she
/// made to its colours and effects. It does not store the artwork, only
/// its hash, and not what the changes are called, which are the
/// document's to say.
///
/// A colour is stored as its bytes and an effect value as a sixteen bit
/// step of its range between the document's bounds.
/// </summary>
public class LookSkin
{
    /// <summary>A skin number: the FNV of its id.</summary>
    public uint Skin;

    /// <summary>The hash of her copy of it.</summary>
    public ulong Hash;

    /// <summary>Whose it is (what its folders are called).</summary>
    public string Pack = "";

    /// <summary>What she changed.</summary>
    public readonly List<LookTweak> Tweaks = [];
}

/// <summary>
/// A piece of gear with its skin. The stream refuses gear whose skin number is zero.
/// </summary>
public sealed class LookGear : LookSkin
{
    public uint GearId;

    /// <summary>
    /// Written as a single byte, as is.
    /// </summary>
    public byte Wear;
}

/// <summary>
/// What changed. The slot is the skin's effect index, the name the index
/// of the value within it, and the value is the colour's bytes or the
/// change's sixteen bit step between its bounds, depending on the kind.
/// </summary>
public readonly record struct LookTweak(
    LookChange Kind, ushort Slot, ushort Name, uint Value)
{
    /// <summary>
    /// Slot and name are cut to 16 bits, so callers keep them below MaxIndex.
    /// </summary>
    public static LookTweak Of(int slot, LookChange kind, int name,
        uint value) => new(kind, (ushort)slot, (ushort)name, value);

    /// <summary>A kind's width in the stream.</summary>
    public static int Size(LookChange kind) => kind switch
    {
        LookChange.EffectColor => 4,
        LookChange.PlayerColor => 3,
        _ => 2,
    };
}

/// <summary>
/// The stream is little-endian. It holds the version, a zero byte and the character's u32 skin
/// number (0 for none), followed by a character's skin block and changes. Then comes a gear count
/// byte, and for each gear its u32 id, u32 skin, skin block, wear byte and changes. A skin block is
/// an 8 byte hash, a length byte and that many UTF-8 pack bytes. Changes are a u16 count, then for
/// each change a kind byte, u16 slot, u16 name and a value of LookTweak.Size bytes.
/// </summary>
public sealed class Look
{
    public const byte Version = 1;

    /// <summary>
    /// Encode throws past this size and Decode returns null.
    /// </summary>
    public const int MaxBytes = 65536;

    public const int MaxGear = 8;
    public const int MaxPackName = 64;
    /// <summary>
    /// One past the largest ushort, so any index below it fits in a slot or name.
    /// </summary>
    public const int MaxIndex = ushort.MaxValue + 1;

    /// <summary>Her character, or none at all.</summary>
    public LookSkin Character;

    public readonly List<LookGear> Gear = [];

    /// <summary>
    /// A result of zero reads as no character and is refused for gear.
    /// </summary>
    public static uint SkinNumber(string skinId) => Fnv.Hash32(skinId);

    public byte[] Encode()
    {
        if (Gear.Count > MaxGear)
            throw new InvalidOperationException(
                $"{Gear.Count} gear; at most {MaxGear}");
        // The second byte is always written as zero, and Decode skips it unread.
        var b = new List<byte>(256) { Version, 0 };
        void PutU32(uint v)
        {
            for (var s = 0; s < 32; s += 8) b.Add((byte)(v >> s));
        }
        void PutSkin(LookSkin s)
        {
            for (var off = 0; off < 64; off += 8) b.Add((byte)(s.Hash >> off));
            var pack = Encoding.UTF8.GetBytes(s.Pack);
            // A pack name over the bound goes out empty rather than failing the look. Its length
            // then fits one byte and stays within Decode's bound.
            if (pack.Length > MaxPackName) pack = [];
            b.Add((byte)pack.Length);
            b.AddRange(pack);
        }
        void PutTweaks(LookSkin s)
        {
            if (s.Tweaks.Count > ushort.MaxValue)
                throw new InvalidOperationException(
                    $"{s.Tweaks.Count} changes");
            b.Add((byte)s.Tweaks.Count);
            b.Add((byte)(s.Tweaks.Count >> 8));
            foreach (var (kind, slot, name, value) in s.Tweaks)
            {
                b.Add((byte)kind);
                b.Add((byte)slot);
                b.Add((byte)(slot >> 8));
                b.Add((byte)name);
                b.Add((byte)(name >> 8));
                var size = LookTweak.Size(kind);
                // Only the kind's width is written, low byte first. Any higher bytes of the value
                // are dropped.
                for (var i = 0; i < size; i++) b.Add((byte)(value >> 8 * i));
            }
        }
        // Zero stands for no character, so nothing more is written for one with skin number zero.
        PutU32(Character?.Skin ?? 0);
        if (Character is { Skin: not 0 } character)
        {
            PutSkin(character);
            PutTweaks(character);
        }
        b.Add((byte)Gear.Count);
        foreach (var g in Gear)
        {
            // Decode refuses a zero skin number, so it is refused here too.
            if (g.Skin == 0)
                throw new InvalidOperationException(
                    $"gear {g.GearId} without a skin");
            PutU32(g.GearId);
            PutU32(g.Skin);
            PutSkin(g);
            b.Add(g.Wear);
            PutTweaks(g);
        }
        // Checked once the whole stream is built.
        if (b.Count > MaxBytes)
            throw new InvalidOperationException(
                $"{b.Count} bytes; at most {MaxBytes}");
        return [.. b];
    }

    /// <summary>
    /// What a stream is, or null when it is not (wrong version, cut
    /// short, too long, or carrying an unknown change kind or a pack
    /// name past its bound).
    /// </summary>
    public static Look Decode(byte[] data)
    {
        // Two bytes is the least a stream can hold: the version and the zero byte.
        if (data.Length > MaxBytes || data.Length < 2 || data[0] != Version)
            return null;
        var at = 2;
        bool GetU32(out uint v)
        {
            // Read only when all four bytes are there; v is zero otherwise.
            v = Get(4) ? BinaryPrimitives.ReadUInt32LittleEndian(
                data.AsSpan(at - 4)) : 0;
            return at <= data.Length;
        }
        // The position advances even when it runs past the end, so once one read fails every later
        // read fails too. Each caller stops on the first false.
        bool Get(int n) => (at += n) <= data.Length;
        bool GetSkin(LookSkin s)
        {
            // Eight hash bytes plus the pack length byte.
            if (!Get(9)) return false;
            s.Hash = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(at - 9));
            var n = data[at - 1];
            if (n > MaxPackName || !Get(n)) return false;
            s.Pack = Encoding.UTF8.GetString(data, at - n, n);
            return true;
        }
        bool GetTweaks(LookSkin s)
        {
            if (!Get(2)) return false;
            for (var a = data[at - 2] | data[at - 1] << 8; a > 0; a--)
            {
                // A kind byte above 3 is refused before its width is looked up, since
                // LookTweak.Size gives 2 to any other kind.
                if (!Get(5) || data[at - 5] > 3)
                    return false;
                var kind = (LookChange)data[at - 5];
                var slot = (ushort)(data[at - 4] | data[at - 3] << 8);
                var name = (ushort)(data[at - 2] | data[at - 1] << 8);
                var size = LookTweak.Size(kind);
                if (!Get(size)) return false;
                var value = 0u;
                for (var i = 0; i < size; i++)
                    value |= (uint)data[at - size + i] << 8 * i;
                s.Tweaks.Add(new(kind, slot, name, value));
            }
            return true;
        }
        var look = new Look();
        if (!GetU32(out var skin)) return null;
        if (skin != 0)
        {
            look.Character = new() { Skin = skin };
            if (!GetSkin(look.Character) || !GetTweaks(look.Character))
                return null;
        }
        if (!Get(1)) return null;
        var count = data[at - 1];
        // The count byte could say up to 255.
        if (count > MaxGear) return null;
        for (var i = 0; i < count; i++)
        {
            var g = new LookGear();
            // Gear with skin number zero is refused, matching Encode.
            if (!GetU32(out g.GearId) || !GetU32(out g.Skin) || g.Skin == 0
                || !GetSkin(g) || !Get(1)) return null;
            g.Wear = data[at - 1];
            if (!GetTweaks(g)) return null;
            look.Gear.Add(g);
        }
        // Trailing bytes make the whole stream invalid.
        return at == data.Length ? look : null;
    }

    /// <summary>
    /// Whose character to show for a peer: hers when she sent one,
    /// otherwise the local pick when there is one, else the original.
    /// </summary>
    public static CharacterFrom CharacterSource(Look theirs, bool localPick)
        => theirs?.Character != null ? CharacterFrom.Theirs
            : localPick ? CharacterFrom.Local : CharacterFrom.Original;

    /// <summary>
    /// Whether what the peer says she is wearing can be put on. What the
    /// document says about each of her changes comes back with the pick;
    /// <paramref name="why"/> is the reason when there is none.
    /// </summary>
    public static LookFit Fit(LookSkin entry, SkinDocument doc, ulong hash,
        out Dictionary<string, float[]> picks, out string why)
    {
        // Both outs are set first, so every return leaves them defined.
        picks = null;
        why = null;
        if (doc == null) return LookFit.Missing;
        if (hash != entry.Hash) return LookFit.Mismatch;
        picks = Picks(doc, entry.Tweaks, out why);
        // An empty set of picks still fits. Null means Picks refused the look, and why holds the
        // reason.
        return picks != null ? LookFit.Fits : LookFit.BadValue;
    }

    /// <summary>
    /// NaN and infinities count as zero. A value of 0.5 gives 127.5, which rounds to even, 128.
    /// </summary>
    private static byte Byte(float v) => (byte)MathF.Round(
        Math.Clamp(float.IsFinite(v) ? v : 0f, 0f, 1f) * 255f);

    /// <summary>
    /// Red goes in the low byte, then green and blue. The top byte is zero here and holds alpha in
    /// Rgba.
    /// </summary>
    private static uint Rgb(float[] c)
        => (uint)(Byte(c[0]) | Byte(c[1]) << 8 | Byte(c[2]) << 16);

    private static uint Rgba(float[] c) => Rgb(c) | (uint)Byte(c[3]) << 24;

    /// <summary>
    /// Inverse of Byte at byte precision: 128 comes back as about 0.502.
    /// </summary>
    private static float[] Unpack(uint v, int channels)
    {
        var c = new float[channels];
        for (var i = 0; i < channels; i++)
            c[i] = (v >> 8 * i & 255) / 255f;
        return c;
    }

    /// <summary>
    /// The clamped value as a step of 65535 across the range. With a range of 0 to 2, a value of 1
    /// gives 32767.5, which rounds to even, 32768. An empty or inverted range gives 0.
    /// </summary>
    private static uint Q16(ProceduralParam p, float v)
        => p.Max > p.Min
            ? (uint)MathF.Round((p.Clamp(v) - p.Min) / (p.Max - p.Min)
                * 65535f) : 0u;

    /// <summary>
    /// Not exact: 32768 over a range of 0 to 2 comes back as about 1.00002. An empty range gives
    /// Min.
    /// </summary>
    private static float UnQ16(ProceduralParam p, uint q)
        => p.Max > p.Min
            ? p.Min + q / 65535f * (p.Max - p.Min) : p.Min;

    /// <summary>
    /// What a skin's document says she has changed, against its own
    /// values, compared at the precision they are stored at.
    /// </summary>
    public static void Tweaks(SkinDocument doc,
        IReadOnlyDictionary<string, float[]> picks, List<LookTweak> into)
    {
        // Cleared first, so no picks leave an empty list.
        into.Clear();
        if (picks == null || picks.Count == 0) return;
        var colors = doc.PlayerColors ?? [];
        // Player colours always use slot 0. A pick that rounds to the default's bytes is not sent.
        for (var i = 0; i < colors.Count && i < MaxIndex; i++)
            if (picks.TryGetValue(colors[i].Id, out var c) && c.Length == 3
                && Rgb(c) != Rgb(colors[i].Default))
                into.Add(LookTweak.Of(0, LookChange.PlayerColor, i, Rgb(c)));
        var effects = doc.CodeEffects ?? [];
        for (var s = 0; s < effects.Count && s < MaxIndex; s++)
        {
            var fx = effects[s];
            // Effects with no player tweaks or an unknown program are skipped, as Picks would
            // refuse them.
            if (fx.PlayerTweaks is not { } tw
                || CodeEffects.Catalog.Find(fx.Program) is not { } meta) continue;
            foreach (var p in meta.Params)
            {
                if (tw.Params.Contains(p.Name)
                    && picks.TryGetValue(CodeEffects.TweakKey(fx.Id,
                        TweakKind.Param, p.Name), out var v)
                    && v.Length == 1
                    && Q16(p, v[0])
                        != Q16(p, fx.Params.TryGetValue(p.Name, out var b)
                            ? b : p.Default))
                    into.Add(LookTweak.Of(
                        s, LookChange.Param, p.Index, Q16(p, v[0])));
            }
            foreach (var c in meta.Colours)
                if (tw.Colors.Contains(c.Name)
                    && picks.TryGetValue(CodeEffects.TweakKey(fx.Id,
                        TweakKind.Color, c.Name), out var v)
                    && v.Length == 4
                    && Rgba(v) != Rgba(fx.Colors.TryGetValue(c.Name, out var b)
                        ? b : c.Default.ToArray()))
                    into.Add(LookTweak.Of(
                        s, LookChange.EffectColor, c.Index, Rgba(v)));
            // Indexed by each transform entry's Index, so those indices must be 0 to 3 in this
            // order.
            var now = new[] { fx.Scale, fx.Rotation, fx.Spin, fx.Intensity };
            foreach (var p in CodeEffects.Catalog.Transform)
            {
                if (tw.Transform.Contains(p.Name)
                    && picks.TryGetValue(CodeEffects.TweakKey(fx.Id,
                        TweakKind.Transform, p.Name), out var v)
                    && v.Length == 1
                    && Q16(p, v[0]) != Q16(p, now[p.Index]))
                    into.Add(LookTweak.Of(
                        s, LookChange.Transform, p.Index, Q16(p, v[0])));
            }
        }
    }

    /// <summary>
    /// What a peer's tweaks say against this document, or null with the
    /// reason for refusing the whole look.
    /// </summary>
    public static Dictionary<string, float[]> Picks(SkinDocument doc,
        IReadOnlyList<LookTweak> tweaks, out string bad)
    {
        bad = null;
        var picks = new Dictionary<string, float[]>();
        // Missing lists count as empty, so any change naming them is refused.
        var colors = doc.PlayerColors ?? [];
        var effects = doc.CodeEffects ?? [];
        foreach (var (kind, slot, name, value) in tweaks)
        {
            if (kind == LookChange.PlayerColor)
            {
                // A player colour must carry slot 0, and a name past the list refuses the whole
                // look.
                if (slot != 0 || name >= colors.Count)
                {
                    bad = $"player colour {name}";
                    return null;
                }
                // A later change to the same key overwrites an earlier one.
                picks[colors[name].Id] = Unpack(value, 3);
                continue;
            }
            var fx = slot < effects.Count ? effects[slot] : null;
            var meta = fx == null ? null : CodeEffects.Catalog.Find(fx.Program);
            if (fx?.PlayerTweaks is not { } tw || meta == null)
            {
                bad = $"code effect {slot}";
                return null;
            }
            switch (kind)
            {
                case LookChange.Param:
                    // Looked up by the entry's Index, not its position. A change the document does
                    // not let players make is refused.
                    var param = meta.Params.FirstOrDefault(p => p.Index == name);
                    if (param != null && tw.Params.Contains(param.Name))
                    {
                        picks[CodeEffects.TweakKey(fx.Id,
                            TweakKind.Param, param.Name)] = [UnQ16(param, value)];
                        continue;
                    }
                    break;
                case LookChange.EffectColor:
                    var colour = meta.Colours.FirstOrDefault(c => c.Index == name);
                    if (colour != null && tw.Colors.Contains(colour.Name))
                    {
                        picks[CodeEffects.TweakKey(fx.Id,
                            TweakKind.Color, colour.Name)] = Unpack(value, 4);
                        continue;
                    }
                    break;
                case LookChange.Transform:
                    // Here name is read as a position in the catalog's transform list, while
                    // Tweaks writes each entry's Index, so the two must agree.
                    if (name < CodeEffects.Catalog.Transform.Count)
                    {
                        var move = CodeEffects.Catalog.Transform[name];
                        if (tw.Transform.Contains(move.Name))
                        {
                            picks[CodeEffects.TweakKey(fx.Id,
                                TweakKind.Transform, move.Name)]
                                = [UnQ16(move, value)];
                            continue;
                        }
                    }
                    break;
            }
            // One change that does not match refuses the whole look, not just that change.
            bad = $"code effect {fx.Id} change {kind} {name}";
            return null;
        }
        return picks;
    }
}
