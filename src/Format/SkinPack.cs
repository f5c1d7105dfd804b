using System.IO.Compression;
using System.Text.Json;
using ForgeCore;
using ForgeVisual;

namespace ForgeSkin.Format;

/// <summary>A .forgeskin, opened for reading: the manifest, every asset entry, and the bytes.</summary>
public sealed class SkinPack : IDisposable
{
    public const string Extension = ".forgeskin";
    public const string ManifestName = "manifest.json";
    public const string PickExtension = ".pick";
    /// <summary>A looped sound is audible for at most this many seconds.</summary>
    public const double MaxSoundSeconds = 10;

    /// <summary>The inspection description sitting beside the meshes: the second
    /// number of the two a pack carries.</summary>
    public const string InspectName = "inspect.json";

    public const string InspectFolder = "inspect";

    private readonly ZipArchive _zip;
    private readonly ZipArchive _store;
    private readonly SharedIndex _shared;
    private readonly string _storePath;

    private SkinPack(
        string path,
        ZipArchive zip,
        ZipArchive store,
        SharedIndex shared,
        string storePath,
        SkinDocument manifest,
        bool inspect,
        IReadOnlyList<string> unknownFields
    )
    {
        FilePath = path;
        _zip = zip;
        _store = store;
        _shared = shared;
        _storePath = storePath;
        Manifest = manifest;
        HasInspect = inspect;
        UnknownFields = unknownFields;
        var motions = new List<(string, string)>();
        // Only the pack's own archive is scanned, so motions are never borrowed from the store.
        // The root inspect.json lacks the folder prefix and is not a motion. A nested file such as
        // "inspect/a/walk.json" is listed under its bare file name, "walk". Ordinal order keeps
        // the list identical on every machine.
        foreach (var entry in zip
            .Entries.Where(e =>
                e.FullName.StartsWith($"{InspectFolder}/", StringComparison.Ordinal)
                && e.FullName.EndsWith(".json", StringComparison.Ordinal))
            .OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            using var r = new StreamReader(entry.Open());
            motions.Add((Path.GetFileNameWithoutExtension(entry.Name), r.ReadToEnd()));
        }
        Motions = motions;
    }

    /// <summary>A named pack entry: its own, or one of the shared store's named by the pack's
    /// share list. An entry the pack carries itself always wins. The names are the
    /// pack's own and the store's: the store says nothing of what packs it is beside.</summary>
    private static ZipArchiveEntry Entry(ZipArchive zip, ZipArchive store, SharedIndex shared, string name)
    {
        var entry = zip.GetEntry(name);
        // The store is consulted only when the pack lacks the name. The share list maps the pack's
        // name to the store's member name, and the two may differ.
        if (entry is null && store is not null && shared.Entries.TryGetValue(name, out var member))
        {
            entry = store.GetEntry(member);
        }
        return entry;
    }

    private ZipArchiveEntry Entry(string name) => Entry(_zip, _store, _shared, name);

    /// <summary>Whether a named entry is here at all, the pack's or the shared store's.</summary>
    public bool Has(string name) => Entry(name) is not null;

    /// <summary>The host's cache key for a named entry the pack only borrows: a
    /// shared entry's loaded texture or mesh is the same object in every pack that borrows it,
    /// keyed on the store and the entry, so borrowing packs share it instead of holding a copy
    /// each. Null when the pack carries the entry itself, since then its content is its own
    /// and the pack's own path is the right key.</summary>
    public string SharedKey(string name)
    {
        // This asks the pack's archive directly, not Entry, so an entry the pack carries gives
        // null even when the share list also names it.
        if (_shared is not null
            && _zip.GetEntry(name) is null
            && _shared.Entries.TryGetValue(name, out var member))
        {
            // For example, store path "/mods/x.forgeskinshared" and member "tex/a.png" give
            // "/mods/x.forgeskinshared|tex/a.png". Every pack borrowing that member gets the same
            // key.
            return _storePath + "|" + member;
        }
        return null;
    }

    /// <summary>The name a store is given beside the packs that share it.</summary>
    public const string SharedName = "shared.json";

    /// <summary>The extension a shared store travels under: the packs list and the blobs behind
    /// them, extracted and wrapped once.</summary>
    public const string StoreExtension = ".forgeskinshared";

    /// <summary>Opens a pack, reads the manifest and verifies every entry it names. An invalid
    /// pack is an exception, never a pack that half works.</summary>
    public static SkinPack Open(string path)
    {
        var zip = ZipFile.OpenRead(path);
        ZipArchive store = null;
        SharedIndex shared = null;
        try
        {
            var jsonEntry = zip.GetEntry(ManifestName)
                ?? throw new SkinFormatException("no-manifest", $"{path}: {ManifestName} missing");
            using var reader = new StreamReader(jsonEntry.Open());
            var json = reader.ReadToEnd();
            var doc = SkinJson.Read(json);
            // The shared store: a pack carrying shared.json physically lacks the
            // wrapped blobs, so every reader resolves self-then-store through the one lookup until
            // extraction. A pack naming an absent store fails as a missing file, like any hole.
            string storePath = null;
            var sharedEntry = zip.GetEntry(SharedName);
            if (sharedEntry is not null)
            {
                using var sr = new StreamReader(sharedEntry.Open());
                try
                {
                    shared = JsonSerializer.Deserialize<SharedIndex>(sr.ReadToEnd(), SharedIndex.Json);
                }
                catch (JsonException fault)
                {
                    throw new SkinFormatException("bad-shared", $"{path}: {SharedName}: {fault.Message}");
                }
                // A JSON literal null deserialises to a null index, and a missing "store" key
                // leaves the default empty string, so both are rejected here. The extension test
                // ignores case.
                if (shared is null || shared.Store.Length == 0
                    || Path.GetFileName(shared.Store) != shared.Store
                    || !shared.Store.EndsWith(StoreExtension, StringComparison.OrdinalIgnoreCase))
                {
                    throw new SkinFormatException(
                        "bad-shared", $"{path}: {SharedName} names no {StoreExtension} file beside the pack");
                }
                // The store name has already been shown to have no directory part and the store
                // extension, so it always resolves to a sibling of the pack. For example,
                // "x.forgeskinshared" beside "/mods/a.forgeskin" becomes
                // "/mods/x.forgeskinshared". A name like "sub/x.forgeskinshared" fails the test
                // above, because its file name differs from the name itself.
                storePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), shared.Store);
                if (!File.Exists(storePath))
                {
                    throw new SkinFormatException(
                        "missing-file", $"{path}: its shared store {shared.Store} missing");
                }
                store = ZipFile.OpenRead(storePath);
            }
            // Validation uses the same self-then-store lookup as later reads. A borrowed entry
            // therefore counts as present, and its header is checked like one the pack carries.
            Validate(doc, name => Head(Entry(zip, store, shared, name)));
            return new SkinPack(
                path,
                zip,
                store,
                shared,
                storePath,
                doc,
                Entry(zip, store, shared, InspectName) is not null,
                SkinJson.Unknown(json)
            );
        }
        catch
        {
            // Any failure, a format error included, releases both archives before the rethrow. On
            // success the returned pack owns them and releases them in Dispose.
            zip.Dispose();
            store?.Dispose();
            throw;
        }
    }

    /// <summary>The first bytes of an entry, enough to recognise PNG, JPEG and DDS, or EOF for a
    /// long asset path. Reads exactly like <see cref="ReadBytes"/> does: an
    /// empty entry is an empty array, not null, so a zero-length file is "not an image", not
    /// "missing" (the tests pin both readings).</summary>
    private static byte[] Head(ZipArchiveEntry entry)
    {
        if (entry is null)
        {
            return null;
        }
        using var stream = entry.Open();
        var buffer = new byte[8];
        var filled = 0;
        int n;
        // Stream.Read may return fewer bytes than asked, notably from a compressed entry, so the
        // loop reads until 8 bytes are in or the stream ends.
        while (filled < buffer.Length && (n = stream.Read(buffer, filled, buffer.Length - filled)) > 0)
        {
            filled += n;
        }
        // A short entry gives a short array, and an empty entry gives an empty one, which every
        // format test below rejects.
        return buffer.Take(filled).ToArray();
    }

    /// <summary>
    /// The PNG test demands 8 bytes though it compares only four; the JPEG test needs 3.
    /// </summary>
    public static bool IsImage(byte[] head) =>
        (head.Length >= 8 && head[0] == 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G')
        || (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF);

    public static bool IsOgg(byte[] head) =>
        head.Length >= 4 && head[0] == 'O' && head[1] == 'g' && head[2] == 'g' && head[3] == 'S';

    /// <summary>Every inspection motion of the pack, by name, in ordinal order, each its file's
    /// own text.</summary>
    public IReadOnlyList<(string Name, string Json)> Motions { get; }

    public byte[] ReadBytes(string name)
    {
        var entry = Entry(name)
            ?? throw new SkinFormatException("missing-file", $"{FilePath}: {name} missing");
        using var stream = entry.Open();
        using var memory = new MemoryStream((int)entry.Length);
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>Whether the pack borrows entries from a shared store.</summary>
    public bool UsesStore => _store is not null;

    public void Dispose()
    {
        // The store is null for a pack without a share list.
        _zip.Dispose();
        _store?.Dispose();
    }

    /// <summary>The manifest, validated.</summary>
    public SkinDocument Manifest { get; }

    public string FilePath { get; }

    /// <summary>Whether the pack carries an inspect model: the same rules as a gear
    /// model, under their own folder, a complete second number alongside the first. Its absence
    /// is always legal, and a pack without one behaves exactly as afore.</summary>
    public bool HasInspect { get; }

    /// <summary>Manifest-looking keys parsed at no level: more model files, a skeleton hint, a
    /// rig description. The parser survives them and tells the user; nothing reads them.</summary>
    public IReadOnlyList<string> UnknownFields { get; }

    public static void RequirePath(string path, string where)
    {
        if (!PosixPath.IsRelativeFile(path))
        {
            throw new SkinFormatException("bad-path", $"{path}: illegal path in {where}");
        }
    }

    public static void Validate(SkinDocument doc, Func<string, byte[]> head)
    {
        if (doc.Schema != 1)
        {
            throw new SkinFormatException("schema", $"Unsupported schema {doc.Schema}");
        }
        if (string.IsNullOrWhiteSpace(doc.Id))
        {
            throw new SkinFormatException("no-id", "Skin id is empty");
        }
        // The kind and its content agree: a character skin carries the character and
        // its character only, a gear skin everything a gear does.
        var characterTarget = doc.Target.Weapon == "character";
        // The rule holds both ways: a character block without the character target fails, and so
        // does the target without the block.
        if (characterTarget != (doc.Character is not null)
            || (characterTarget && (doc.Target.GearId is not null || doc.Target.ItemId is not null
                || doc.Materials.Count > 0 || doc.Attachments.Count > 0 || doc.Parts.Count > 0
                || doc.Sounds.Count > 0 || (doc.CodeEffects?.Count ?? 0) > 0 || doc.Sight is not null)))
        {
            throw new SkinFormatException(
                "bad-character-target", "a character skin has the target character and its character only, nothing of a gear");
        }
        // Exactly one of the two ids is allowed, so both or neither fails. A skin with no weapon
        // target skips this check.
        if (!characterTarget && doc.Target.Weapon is not null
            && (doc.Target.GearId is null) == (doc.Target.ItemId is null))
        {
            throw new SkinFormatException(
                "no-gear", $"Weapon {doc.Target.Weapon} needs exactly one of a gear id and an item id");
        }

        void LoadChecks(string path, string where, bool image, bool audio, bool asset, bool packed = false)
        {
            // A null path means the field is absent, which is legal here; each caller decides
            // separately whether the field is required.
            if (path is null)
            {
                return;
            }
            // The path is checked before any lookup, so an illegal path is reported as such
            // whether or not an entry exists for it.
            RequirePath(path, where);
            // A missing file comes back null and reports missing-file. An empty file passes this
            // point and fails later as the wrong type.
            var header = head(path) ?? throw new SkinFormatException("missing-file", $"{where}: {path} missing");
            if (image && !IsImage(header))
            {
                // Packed colour maps arrive as DDS; a plain image still may not.
                if (!packed || !Dds.IsDds(header))
                {
                    throw new SkinFormatException(
                        "bad-image", $"{where}: {path} is not a PNG or JPEG{(packed ? " or DDS" : "")}");
                }
            }
            if (audio && !IsOgg(header))
            {
                throw new SkinFormatException("bad-audio", $"{where}: {path} is not an Ogg Vorbis file");
            }
            if (asset && !ForgeSkinMesh.IsMesh(header))
            {
                throw new SkinFormatException("bad-mesh", $"{where}: {path} is not a .forgeskinmesh");
            }
        }
        void Params(MaterialParams parameters, string where)
        {
            Vec(parameters.EmissiveColor, 3, where);
            Vec(parameters.Tint, 4, where);
            // Null parameters are absent and pass; only a present NaN or infinity fails.
            if (new float?[] { parameters.Metallic, parameters.Smoothness, parameters.EmissiveIntensity }
                .Any(v => v is { } x && !float.IsFinite(x)))
            {
                throw new SkinFormatException("bad-vector", $"{where}: metallic, smoothness and emissive intensity must be finite numbers");
            }
            foreach (var (channel, reticle) in parameters.Reticles ?? [])
            {
                if (!TextureChannels.IsReticle(channel)
                    || new float?[] { reticle.Intensity, reticle.Scale, reticle.Offset }
                        .Any(v => v is { } x && !float.IsFinite(x)))
                {
                    throw new SkinFormatException("bad-reticle", $"{where}: reticle {channel} needs a reticle channel (reticleA to reticleC) and finite numbers");
                }
                Vec(reticle.Color, 3, $"{where} reticle {channel}");
            }
        }

        // 0.0 and 1.0 are legal; NaN is false for every comparison.
        static bool Fraction(float fraction) => fraction >= 0f && fraction <= 1f;

        void BadSight(string why) => throw new SkinFormatException("bad-sight", "sight: " + why);

        var materials = new HashSet<string>();
        foreach (var mat in doc.Materials)
        {
            if (string.IsNullOrWhiteSpace(mat.Material))
            {
                throw new SkinFormatException("no-material", "Material override without a material name");
            }
            // Names compare ordinally, so "Body" and "body" are two different materials.
            if (!materials.Add(mat.Material))
            {
                throw new SkinFormatException("duplicate-material", $"{mat.Material}: more than one override");
            }
            var owner = mat.Attached();
            // A material tied to an attachment takes its textures from that attachment's own
            // material. It may therefore carry neither textures nor wear, and the attachment must
            // have a model.
            if (owner is not null && (!doc.Attachments.Exists(a => a.Id == owner && a.Mesh is not null)
                || mat.Textures.Count > 0 || mat.Wear is not null))
            {
                throw new SkinFormatException(
                    "bad-material-target",
                    $"{mat.Material}: names no attachment with a model, or has textures of its own (they belong to the attachment's material)");
            }
            foreach (var texture in mat.Textures.Values.Concat(mat.Wear?.SelectMany(w => w.Textures.Values) ?? []))
            {
                LoadChecks(texture, mat.Material, image: true, audio: false, asset: false, packed: true);
            }
            Params(mat.Params, mat.Material);
            // A gear material may leave its shader unset. Every toon parameter is one to four
            // finite numbers.
            if (mat.Shader is not (null or "lit" or "toon")
                || (mat.Toon ?? []).Values.Any(v => v.Length is < 1 or > 4 || !v.All(float.IsFinite)))
            {
                throw new SkinFormatException("bad-material-shader", $"{mat.Material}: shader lit or toon, each toon parameter one to four finite numbers");
            }
            foreach (var layer in mat.Layers)
            {
                // The check is written as a negation so that a NaN playSeconds fails too.
                if (layer.Play == PlayMode.LoopFor && !(layer.PlaySeconds > 0))
                {
                    throw new SkinFormatException("bad-trigger", $"{mat.Material}/{layer.Id}: loopFor needs playSeconds > 0");
                }
                if (!Fraction(layer.LowAmmoFraction))
                {
                    throw new SkinFormatException("bad-trigger", $"{mat.Material}/{layer.Id}: lowAmmoFraction 0 to 1");
                }
                // This comes before the load check below, which reads the atlas path.
                if (layer.Atlas is null)
                {
                    throw new SkinFormatException("no-atlas", $"{mat.Material}/{layer.Id}: layer not baked");
                }
                // A dynamic layer's visual is its atlas, and that atlas is decoded and shipped to
                // the peers in full; a layer answers to no limit the static visuals hold.
                // Its pictures may therefore be of any size.
                LoadChecks(layer.Atlas.Path, $"{mat.Material}/{layer.Id}", true, false, false);
                var atlas = layer.Atlas;
                // The target rect's length is tested before its third and fourth numbers are read,
                // so the short-circuit order turns a short array into a format error. The rect
                // must be at least one frame in each direction: frames 64 wide need TargetRect[2]
                // of 64 or more.
                if (atlas.FrameCount < 1
                    || atlas.Columns < 1
                    || atlas.TargetRect.Length != 4
                    || atlas.FrameWidth < 1
                    || atlas.FrameHeight < 1
                    || atlas.TargetRect[2] < atlas.FrameWidth
                    || atlas.TargetRect[3] < atlas.FrameHeight)
                {
                    throw new SkinFormatException("bad-atlas", $"{mat.Material}/{layer.Id}: bad atlas layout");
                }
            }
        }
        foreach (var layout in doc.Parts)
        {
            var where = layout.Part + "/" + layout.Path;
            if (string.IsNullOrWhiteSpace(layout.Part))
            {
                throw new SkinFormatException("no-anchor", "Part layout without a part id");
            }
            Vec(layout.Position, 3, where);
            Vec(layout.Rotation, 3, where);
            Vec(layout.Scale, 3, where);
            LoadChecks(layout.Mesh, where, image: false, audio: false, asset: true);
        }
        foreach (var sound in doc.Sounds)
        {
            if (sound.Trigger == Trigger.None
                || !Fraction(sound.Volume)
                || !Fraction(sound.LowAmmoFraction)
                || !(sound.Weight > 0 && sound.Weight <= 100)
                || (sound.EnemyId is not null && sound.Trigger != Trigger.Kill))
            {
                throw new SkinFormatException("bad-trigger", $"{sound.Id}: a sound needs an event trigger, a volume 0 to 1, a lowAmmoFraction 0 to 1, a weight above 0 up to 100 and an enemy only on Kill");
            }
            // A sound is its file, so an absent one is missing rather than legal.
            LoadChecks(sound.File ?? throw new SkinFormatException("missing-file", $"{sound.Id}: no sound file"),
                sound.Id, image: false, audio: true, asset: false);
        }
        foreach (var attachment in doc.Attachments)
        {
            if (string.IsNullOrWhiteSpace(attachment.Part))
            {
                throw new SkinFormatException("no-anchor", $"{attachment.Id}: no anchor part");
            }
            if (attachment.Mesh is null && attachment.Screen is null)
            {
                throw new SkinFormatException(
                    "empty-attachment", $"{attachment.Id}: neither mesh nor screen");
            }
            // An absent vector becomes an empty array, which fails the length check in Vec. An
            // attachment must therefore carry position, rotation and scale, and each effect below
            // a colour. Part layouts pass null straight to Vec and so may omit theirs.
            Vec(attachment.Position ?? [], 3, attachment.Id);
            Vec(attachment.Rotation ?? [], 3, attachment.Id);
            Vec(attachment.Scale ?? [], 3, attachment.Id);
            LoadChecks(attachment.Mesh, attachment.Id, image: false, audio: false, asset: true);
            foreach (var effect in attachment.Effects)
            {
                // The negation makes NaN seconds fail as well.
                if (effect.Trigger == Trigger.None || !(effect.Seconds > 0))
                {
                    throw new SkinFormatException("bad-trigger", $"{attachment.Id}: an effect needs an event trigger and seconds > 0");
                }
                Vec(effect.Color ?? [], 3, attachment.Id);
            }
            if (attachment.Hologram is { } hologram)
            {
                if (!Fraction(hologram.Flicker) || !Fraction(hologram.Opacity)
                    || !Fraction(hologram.Scanlines) || !Fraction(hologram.EdgeGlow))
                {
                    throw new SkinFormatException("bad-vector", $"{attachment.Id}: hologram flicker, opacity, scanlines and edge glow 0 to 1");
                }
                Vec(hologram.Color2, 3, attachment.Id);
            }
            if (attachment.Charm is { } charm)
            {
                // Written as "not in range" so that NaN fails too.
                if (charm.Length is not (>= 0.005f and <= 0.3f) || charm.Segments < 1
                    || charm.Weight is not (>= 0.1f and <= 3f) || !Fraction(charm.Damping) || !Fraction(charm.Stiffness)
                    || charm.Thickness is not (>= 0.0003f and <= 0.01f)
                    || !Enum.IsDefined(charm.Style))
                {
                    throw new SkinFormatException(
                        "bad-vector",
                        $"{attachment.Id}: charm length 0.005 to 0.3, segments 1 or more, weight 0.1 to 3, damping and stiffness 0 to 1, thickness 0.0003 to 0.01");
                }
                Vec(charm.Color, 3, attachment.Id);
            }
            if (attachment.Material is { } look)
            {
                // The look is the optic's faint baked face texture, not a sight model's surface,
                // and carries no field of view or angular size.
                if (look.Textures.Keys.Any(TextureChannels.IsReticle) || look.Params.Reticles is not null)
                {
                    throw new SkinFormatException("bad-reticle", $"{attachment.Id}: an attachment's material has no reticle layers");
                }
                foreach (var texture in look.Textures.Values)
                {
                    LoadChecks(texture, attachment.Id, true, false, false, packed: true);
                }
                Vec(look.Color, 4, attachment.Id);
                Params(look.Params, attachment.Id);
            }
            if (attachment.Screen is { } screen)
            {
                if (screen.Digits is < 0 or > 6)
                {
                    throw new SkinFormatException("bad-screen", $"{attachment.Id}: digits 0 (automatic) to 6");
                }
                // A bar fills toward a maximum, so its source must have one.
                if (screen.Style == ScreenStyle.Bar && !ScreenSources.Bounded(screen.Source))
                {
                    throw new SkinFormatException(
                        "bad-screen", $"{attachment.Id}: a bar needs a source with a maximum, not {screen.Source}");
                }
                if (!Fraction(screen.LowAmmoGradientStart) || !Fraction(screen.LowAmmoFraction))
                {
                    throw new SkinFormatException("bad-screen", $"{attachment.Id}: low-ammo fraction and gradient start 0 to 1");
                }
                Vec(screen.Size, 2, attachment.Id);
                Vec(screen.PanelColor, 4, attachment.Id);
                Vec(screen.BorderColor, 4, attachment.Id);
                Vec(screen.TextColor, 4, attachment.Id);
                Vec(screen.LowAmmoColor, 4, attachment.Id);
                // Any live source draws its digits from baked glyph meshes; only a static screen
                // may go without them.
                if (screen.Source != ScreenSource.Static && screen.GlyphMeshes is null)
                {
                    throw new SkinFormatException("no-glyphs", $"{attachment.Id}: glyph meshes not baked");
                }
                if (screen.GlyphMeshes is { } glyphs)
                {
                    const int digits = 13; // "0123456789 -%", the order the baker bakes in
                    if ((glyphs.Length is not (12 or digits) || !(screen.GlyphAspect > 0)))
                    {
                        throw new SkinFormatException("no-glyphs", $"{attachment.Id}: needs {digits} glyph meshes and their aspect");
                    }
                    foreach (var glyph in glyphs)
                    {
                        LoadChecks(glyph, attachment.Id, false, false, true);
                    }
                }
                LoadChecks(screen.TextMesh, attachment.Id, false, false, true);
                LoadChecks(screen.BorderMesh, attachment.Id, false, false, true);
            }
        }
        if (doc.Sight is { } sight)
        {
            if (sight.Lens is null && sight.Zoom is null)
            {
                BadSight("neither a lens nor a zoom");
            }
            // Zoom and style are nullable and null means absent, so only an explicit 0 fails.
            if (sight.Zoom == 0 || sight.Style == 0)
            {
                BadSight("a style or zoom is a sight part id above 0");
            }
            if (sight.Lens is { } lens)
            {
                if (sight.Style is null)
                {
                    BadSight("a lens needs a style");
                }
                // A lens has exactly one mount, so naming both or neither fails.
                if ((lens.Attachment is null) == string.IsNullOrWhiteSpace(lens.Part))
                {
                    BadSight("a lens is on exactly one of an attachment and a part");
                }
                if (lens.Attachment is not null
                    && (lens.Size is not null || lens.Path is not null
                        || !doc.Attachments.Exists(a => a.Id == lens.Attachment && a.Mesh is not null)))
                {
                    BadSight($"attachment {lens.Attachment} is no attachment with a model, or the lens names a node or size on it");
                }
                if (lens.Size is not null && (lens.Size.Length != 2
                    || !lens.Size.All(v => float.IsFinite(v) && v > 0)))
                {
                    BadSight("a pane's size is two finite numbers above 0");
                }
                // A lens with a size is a pane, and only a pane may be placed by position and
                // rotation.
                if (lens.Size is null && (lens.Position is not null || lens.Rotation is not null))
                {
                    BadSight("only a pane has a position and rotation");
                }
                Vec(lens.Position, 3, "sight lens");
                Vec(lens.Rotation, 3, "sight lens");
            }
            else if (sight.Style is not null)
            {
                BadSight("a style needs a lens");
            }
        }
        // Duplicate material names were rejected above, so this finds the only sight:lens material
        // if there is one.
        if (doc.Materials.Find(m => m.Material == "sight:lens") is { } lensMaterial)
        {
            // The look is the lens's, so the material needs one, and like the
            // attachment look above it is the optic's faint baked face.
            if (doc.Sight?.Lens is null)
            {
                throw new SkinFormatException("bad-sight", "sight:lens: the lens look needs a lens");
            }
            var look = lensMaterial.Params;
            // Only reticle channels may carry textures, and any other look setting that is present
            // fails.
            if (lensMaterial.Textures.Keys.Any(c => !TextureChannels.IsReticle(c)) || lensMaterial.Layers.Count > 0
                || lensMaterial.Finish is not null || lensMaterial.Livery?.Count > 0
                || look.EmissiveEnabled is not null || look.EmissiveColor is not null
                || look.EmissiveIntensity is not null || look.Metallic is not null
                || look.Smoothness is not null || look.Tint is not null)
            {
                throw new SkinFormatException("bad-sight", "sight:lens: the lens look carries reticles only");
            }
        }
        if (doc.Picture is not null)
        {
            LoadChecks(doc.Picture, "picture", true, false, false);
        }
        if (doc.Character is { } rig)
        {
            ValidateCharacter(rig, head, LoadChecks);
        }
        // Behaviour effects: grammar, triggers, value ranges, and per
        // action every reference the effect would change at all, or fail the skin now.
        CodeEffects.Validate(doc);
        ForgeSkin.Format.Motions.Validate(doc);
        // Player colour ids are gathered here, before the scheme loop, because a scheme may name
        // only ids in this set.
        var playerColors = new HashSet<string>();
        var driven = new HashSet<(ColorSlotKind, string, int)>();
        foreach (var colour in doc.PlayerColors ?? [])
        {
            // Bad always throws, so validation stops at the first fault found.
            void Bad(string why) =>
                throw new SkinFormatException("bad-player-color", $"player colour {colour.Id}: {why}");
            if (string.IsNullOrWhiteSpace(colour.Id) || !playerColors.Add(colour.Id))
            {
                Bad("empty or repeated id");
            }
            if (colour.Slots.Count == 0)
            {
                // The manifest rule of a colour: a drop must recolour something, not sit unused.
                Bad("drives no colour");
            }
            Vec(colour.Default, 3, "player colour " + colour.Id);
            foreach (var slot in colour.Slots)
            {
                if (doc.Character is { } character)
                {
                    // A character skin has no materials of its own to recolour: a player colour
                    // drives a colour's worth of the model's.
                    if (slot.Kind is not (ColorSlotKind.Tint or ColorSlotKind.Emissive)
                        || !character.Materials.Exists(x => x.Name == slot.Target))
                    {
                        Bad($"{slot.Kind} of {slot.Target} is not in this character");
                    }
                    // Character slots always key the index as 0, so each kind of each material has
                    // one driver.
                    if (!driven.Add((slot.Kind, slot.Target, 0)))
                    {
                        Bad($"{slot.Kind} of {slot.Target} is driven twice");
                    }
                    continue;
                }
                var (material, owner) = (
                    doc.Materials.Find(m => m.Material == slot.Target),
                    doc.Attachments.Find(a => a.Id == slot.Target));
                // Each kind must name something present in this skin, and an unknown kind falls to
                // the default arm and fails. An effect colour needs an index inside the
                // attachment's effects that points at a flash.
                if (slot.Kind switch
                {
                    ColorSlotKind.Tint or ColorSlotKind.Emissive => material is null,
                    ColorSlotKind.AttachmentColor => owner?.Mesh is null,
                    ColorSlotKind.ScreenText or ColorSlotKind.ScreenPanel
                        or ColorSlotKind.ScreenBorder => owner?.Screen is null,
                    ColorSlotKind.ScreenLowAmmo => owner?.Screen?.LowAmmoColor is null,
                    ColorSlotKind.EffectColor => owner is null || slot.Effect < 0
                        || slot.Effect >= owner.Effects.Count
                        || owner.Effects[slot.Effect].Action != EffectAction.Flash,
                    _ => true,
                })
                {
                    Bad($"{slot.Kind} of {slot.Target} is not in this skin");
                }
                // The effect index is part of the key only for effect colours. Two flash effects
                // on one attachment can thus be driven by different colours, while every other
                // kind allows one driver per target.
                if (!driven.Add((slot.Kind, slot.Target,
                    slot.Kind == ColorSlotKind.EffectColor ? slot.Effect : 0)))
                {
                    Bad($"{slot.Kind} of {slot.Target} is driven twice");
                }
            }
        }
        var schemes = new HashSet<string>();
        foreach (var scheme in doc.ColorSchemes ?? [])
        {
            if (string.IsNullOrWhiteSpace(scheme.Id) || !schemes.Add(scheme.Id))
            {
                throw new SkinFormatException("bad-color-scheme", $"colour scheme {scheme.Id}: empty or repeated id");
            }
            foreach (var (player, value) in scheme.Colors)
            {
                if (!playerColors.Contains(player))
                {
                    throw new SkinFormatException(
                        "bad-color-scheme", $"colour scheme {scheme.Id}: {player} is not a player colour of this skin");
                }
                Vec(value, 3, "colour scheme " + scheme.Id);
            }
        }
    }

    /// <summary>The character's block, checked to admit-or-refuse: every file it names
    /// exists and reads as what it is, every bone names a joint of the humanoid and is mapped
    /// once, every capsule sits on a mapped joint, every spring chain names an anchored bone.</summary>
    private static void ValidateCharacter(
        CharacterSkin character,
        Func<string, byte[]> head,
        Action<string, string, bool, bool, bool, bool> check)
    {
        static void Bad(string code, string why) => throw new SkinFormatException(code, why);
        void ModelFiles(CharacterModelFiles m, string where)
        {
            if (m is null)
            {
                return;
            }
            check(m.Descriptor, where, false, false, false, false);
            check(m.Mesh, where, false, false, false, false);
            // The mesh was checked above only as a present, legal path; its header is tested
            // against the model mesh format here.
            var meshHead = head(m.Mesh);
            if (meshHead is not null && !ImportedModelDescriptor.IsMeshFile(meshHead))
            {
                Bad("bad-character-model", $"{where}: {m.Mesh} is not a Forge model mesh");
            }
            foreach (var texture in m.Textures)
            {
                // Character textures may be DDS, like packed colour maps.
                check(texture, where, true, false, false, true);
            }
        }
        ModelFiles(character.Model, "character model");
        ModelFiles(character.Arms?.Model, "character arms");
        if (character.Picture is not null)
        {
            check(character.Picture, "character picture", true, false, false, false);
        }
        var joints = ClipRig.Names;
        foreach (var (joint, name) in character.Bones)
        {
            // Joints must come from the fixed humanoid list, and an empty bone name fails too.
            if (Array.IndexOf(joints, joint) < 0 || string.IsNullOrWhiteSpace(name))
            {
                Bad("bad-character-bones", $"{joint}: not a joint of the humanoid, or no bone");
            }
        }
        // Bone names compare ordinally. For example, {hips: "Root", spine: "Root"} has one
        // distinct value for two entries and fails.
        if (character.Bones.Values.Distinct(StringComparer.Ordinal).Count() != character.Bones.Count)
        {
            Bad("bad-character-bones", "one bone is mapped to two joints");
        }
        // Every joint the rig requires must be mapped; joints outside that list may be left out.
        var unmapped = CharacterRig.Required.Where(j => !character.Bones.ContainsKey(j)).ToList();
        if (unmapped.Count > 0)
        {
            Bad("bad-character-bones", $"no bone for {string.Join(", ", unmapped)}");
        }
        var springs = character.Springs.Chains;
        var springIds = new HashSet<string>();
        foreach (var chain in springs)
        {
            if (string.IsNullOrWhiteSpace(chain.Id) || !springIds.Add(chain.Id)
                || string.IsNullOrWhiteSpace(chain.Anchor) || !Enum.IsDefined(chain.Kind))
            {
                Bad("bad-character-spring", $"spring {chain.Id}: an id of its own, an anchor bone and a kind");
            }
            // A strand is a chain of bones, so it needs at least two.
            if (chain.Strands.Count < 1
                || chain.Strands.Any(b => b.Count < 2 || b.Any(string.IsNullOrWhiteSpace)))
            {
                Bad("bad-character-spring", $"spring {chain.Id}: one or more strands of two or more bones");
            }
            // An absent value counts as in range; a present one must fall within the bounds, ends
            // included.
            if (!InRange(chain.Weight, 0.1f, 3f) || !InRange(chain.Damping, 0f, 1f)
                || !InRange(chain.Stiffness, 0f, 1f) || !InRange(chain.Gravity, 0f, 3f)
                || !InRange(chain.Radius, 0f, CharacterSkin.MaxRadius))
            {
                Bad("bad-character-spring", $"spring {chain.Id}: weight 0.1 to 3, damping and stiffness 0 to 1, gravity 0 to 3, radius 0 to {CharacterSkin.MaxRadius}");
            }
            if (chain.Limits is { } limits)
            {
                // Limits mirror the strands exactly: one list per strand, each as long as its
                // strand.
                if (limits.Count != chain.Strands.Count
                    || limits.Where((l, k) => l is null || l.Count != chain.Strands[k].Count)
                        .Any())
                {
                    Bad("bad-character-spring", $"spring {chain.Id}: limits, one list per strand as long as it");
                    continue;
                }
                // Only the first fault found is reported.
                var fault = chain.Limits.SelectMany(l => l).Select(d => d?.Fault()).FirstOrDefault(f => f is not null);
                if (fault is not null)
                {
                    Bad("bad-character-spring", $"spring {chain.Id}: each limit {fault}");
                }
            }
        }
        foreach (var capsule in character.Springs.Capsules)
        {
            // The capsule's joint must be a key of the bone map. A NaN radius fails because no
            // comparison holds for it.
            if (!character.Bones.ContainsKey(capsule.Joint) || capsule.Radius is not (>= 0.005f and <= CharacterSkin.MaxRadius))
            {
                Bad("bad-character-capsule", $"capsule on {capsule.Joint}: a mapped joint and a radius 0.005 to {CharacterSkin.MaxRadius}");
            }
            Vec(capsule.A, 3, "capsule on " + capsule.Joint);
            Vec(capsule.B, 3, "capsule on " + capsule.Joint);
        }
        foreach (var material in character.Materials)
        {
            // Unlike a gear material, a character material must name its shader, so a null shader
            // fails.
            if (material.Shader is not ("lit" or "toon")
                || (material.Params ?? []).Values.Any(v => v.Length is < 1 or > 4 || !v.All(float.IsFinite)))
            {
                Bad("bad-character-material", $"material {material.Name}: shader lit or toon, each parameter one to four finite numbers");
            }
        }
    }

    /// <summary>Vectors of the wrong length or with non-finite numbers are invalid, not ignored:
    /// a pivot of NaN must never reach a transform.</summary>
    internal static void Vec(float[] v, int n, string where)
    {
        // Null means absent and passes. A present vector needs exactly n numbers, all finite.
        if (v is not null && (v.Length != n || v.Any(x => float.IsNaN(x) || float.IsInfinity(x))))
        {
            throw new SkinFormatException("bad-vector", $"{where}: expected {n} finite numbers");
        }
    }

    /// <summary>Whether a number falls inside a range, counting an absent one a yes.</summary>
    internal static bool InRange(float? v, float min, float max) => v is not { } x || x >= min && x <= max;

    /// <summary>The share list of a pack: the store it borrows from and, per entry name of the
    /// pack, the store's entry behind it.</summary>
    public sealed class SharedIndex
    {
        /// <summary>
        /// With camel case, the JSON keys are "store" and "entries".
        /// </summary>
        public static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        /// <summary>
        /// This defaults to empty, so a share list without a store fails the emptiness check in
        /// Open.
        /// </summary>
        public string Store { get; set; } = "";

        public Dictionary<string, string> Entries { get; set; } = new();
    }
}
