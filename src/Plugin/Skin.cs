using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ForgeAudio;
using ForgeCore;
using ForgeSkin.Format;
using ForgeVisual;
using UnityEngine;

namespace ForgeSkin.Plugin;

/// <summary>what one skin file holds, read on a thread and dressed later</summary>
internal sealed class Skin
{
	public readonly uint Number;
	public SkinState State { get; private set; }

	readonly Dictionary<string,Texture2D> _textures = new();
	/// <summary>which textures came out of the shared cache, and under which key</summary>
	readonly Dictionary<string,string> _held = new();
	readonly Dictionary<string,Mesh> _meshes = new();
	readonly Dictionary<string,string> _cues = new(StringComparer.OrdinalIgnoreCase);
	readonly List<ImageJob> _jobs = new();
	readonly Stopwatch _watch = new();
	/// <summary>
	/// Painted copies are kept per owner with the picks version they were made for, and Unload
	/// leaves them in place.
	/// </summary>
	readonly Dictionary<ulong,(int version,SkinDocument doc)> _painted = new();
	Task<Contents>? _reading;
	Task<ulong>? _hashing;
	/// <summary>
	/// Counts texture and mesh jobs still out for the current load; the skin is Ready only after
	/// this reaches zero.
	/// </summary>
	int _decoding;
	/// <summary>
	/// The load generation: Pump and Unload both raise it, so callbacks from an earlier load see a
	/// different number and step aside.
	/// </summary>
	int _loads;
	Exception? _failure;

	/// <summary>what a skin's file holds once it has been read on a worker thread</summary>
	sealed class Contents
	{
		public ImportedModelDescriptor? Model;
		/// <summary>
		/// Data is null whenever Dds is set, so only one form of the bytes travels to the update.
		/// </summary>
		public readonly List<(string Path,TextureChannel Channel,bool Compress,byte[]? Data,Dds? Dds,string? Shared)> Textures = new();
		public readonly Dictionary<string,ForgeSkinMesh> Meshes = new();
		public readonly Dictionary<string,byte[]> Sounds = new(StringComparer.OrdinalIgnoreCase);
		public byte[] Mesh = Array.Empty<byte>();
		public readonly List<byte[]> ModelTextures = new();
	}

	/// <summary>the skin's file was replaced between reading it and unpacking it</summary>
	public sealed class StaleException : IOException
	{
		public StaleException(string file) : base(Path.GetFileName(file)+" changed since it was read") { }
	}

	ImportedModels? _models;
	/// <summary>the read contents of a character model, kept until the model is built</summary>
	Contents? _model;
	public ImportedModel? Character { get; private set; }
	public PoseLink[]? Links { get; private set; }

	/// <summary>the latest hash of this skin's bytes, from a worker thread; owned by the skin, and
	/// left alone by Unload</summary>
	public ulong? ContentHash()
	{
		if (_hashing is { IsFaulted: true }) _hashing = null;	// a failed file is worth retrying
		_hashing ??= Task.Run(()=>
		{
			// Starts from the 64-bit FNV offset basis; the file is read afresh on each hashing,
			// with no stamp check.
			var hash = 14695981039346656037ul;
			var buffer = new byte[65536];
			using var stream = System.IO.File.OpenRead(File);
			int read;
			while((read = stream.Read(buffer,0,buffer.Length))>0)
				for(var i = 0; i<read; i++) hash = Fnv.Mix64(hash,buffer[i]);
			Skins.NoteHashed();
			return hash;
		});
		// Null while hashing runs or after it failed; a failed task is dropped on the next call,
		// so the hash is tried again.
		return _hashing.IsCompletedSuccessfully ? _hashing.Result : null;
	}

	/// <summary>the picture under a gear path, by its channel and compression</summary>
	public Texture2D Texture(string path,bool linear)	=> _textures[(linear?"L:":"S:")+path];
	public Mesh Mesh(string path) => _meshes[path];
	/// <summary>
	/// Throws when the skin declares no sounds, because the library is then never made.
	/// </summary>
	public AudioCue Sound(string path)	=> _sounds!.Cue(_cues[path]);

	/// <summary>read the skin's manifest now, on the caller's thread; no picture is decoded and
	/// no object is created</summary>
	public static Skin Read(string file,DateTime stamp)
	{
		using var pack = SkinPack.Open(file);
		// a field the bundled reader does not know is dressed with what it does know, and said so
		foreach(var field in pack.UnknownFields)
			ForgeSkinPlugin.Fail("skin-field-unknown",$"{Path.GetFileName(file)}: skin {pack.Manifest.Id}: field {field} is not read by this version of the plugin, so it is ignored; update ForgeSkin");
		return new(pack.Manifest,file,stamp,pack.HasInspect){Motions=pack.Motions};
	}

	Skin(SkinDocument doc,string file,DateTime stamp,bool inspect)
	{
		Doc = doc;
		File = file;
		Stamp = stamp;
		Number = Look.SkinNumber(doc.Id);
		HasInspect = inspect;
	}

	public readonly SkinDocument Doc;
	public string Pack = "";
	public IReadOnlyList<(string File,string Name)> Motions = Array.Empty<(string,string)>();
	public readonly DateTime Stamp;
	public readonly string File;
	/// <summary>whether the pack ships a file at the inspect camera slot</summary>
	public readonly bool HasInspect;
	public bool Retired;
	public float LastUsed;
	public int ReadFailures;
	AudioLibrary? _sounds;

	/// <summary>starts reading the skin's file on a worker thread, unless it is already loading
	/// or loaded</summary>
	public void Request(float now)
	{
		LastUsed = now;
		// Asking again while loading or loaded only refreshes LastUsed.
		if(State!=SkinState.Unloaded) return;
		State = SkinState.Loading;
		_watch.Restart();
		// The worker thread gets its own copies rather than reading the skin's fields.
		var file = File;
		var stamp = Stamp;
		var doc = Doc;
		_reading = Task.Run(()=>ReadContents(file,stamp,doc));
		ForgeSkinPlugin.Info($"loading skin {Doc.Id} from {Path.GetFileName(File)}");
	}

	static Contents ReadContents(string file,DateTime stamp,SkinDocument doc)
	{
		// the bytes on the thread are the bytes that were read before, or nothing at all is dressed
		if(System.IO.File.GetLastWriteTimeUtc(file)!=stamp) throw new StaleException(file);
		using var pack = SkinPack.Open(file);
		// A second check catches a write that landed while the pack was being opened.
		if(System.IO.File.GetLastWriteTimeUtc(file)!=stamp) throw new StaleException(file);
		var result = new Contents();
		var seen = new HashSet<string>();
		void texture(string path,TextureChannel channel,bool compress)
		{
			// One read per path and linearity; the first use decides whether the path is
			// compressed.
			if(!seen.Add((TextureChannels.IsLinear(channel)?"L:":"S:")+path)) return;
			var data = pack.ReadBytes(path);
			// DDS bytes are taken as such only for compressed slots; anything else goes to the
			// ordinary decoder.
			var dds = compress&&Dds.IsDds(data) ? TextureChannels.ReadDds(channel,data,path) : null;
			// a picture in the shared bank is decoded once rather than once per skin
			string? key = null;
			var shared = pack.SharedKey(path);
			// The key carries linearity and compression, e.g. L:C: plus the bank key, so the same
			// bank picture decoded two ways is never mixed up.
			if(shared!=null) key = (TextureChannels.IsLinear(channel)?"L:":"S:")+(compress?"C:":"R:")+shared;
			result.Textures.Add((path,channel,compress,dds is null ? data : null,dds,key));
		}
		void mesh(string? path)
		{
			if(path is not null&&!result.Meshes.ContainsKey(path))
				result.Meshes[path] = ForgeSkinMesh.Read(pack.ReadBytes(path));
		}
		foreach(var outfit in doc.Materials)
		{
			foreach(var (channel,path) in outfit.Textures) texture(path,channel,true);
			foreach(var stage in outfit.Wear??new()) foreach(var (channel,path) in stage.Textures) texture(path,channel,true);
			foreach(var layer in outfit.Layers) texture(layer.Atlas.Path,layer.Channel,false);
		}
		foreach(var attachment in doc.Attachments)
		{
			mesh(attachment.Mesh);
			if(attachment.Material is not null)
				foreach(var (channel,path) in attachment.Material.Textures) texture(path,channel,true);
			// The text and border meshes may be null; mesh() skips them.
			foreach(var glyphs in (attachment.Screen?.GlyphMeshes??Array.Empty<string>())
				.Append(attachment.Screen?.TextMesh).Append(attachment.Screen?.BorderMesh)) mesh(glyphs);
		}
		foreach(var part in doc.Parts) mesh(part.Mesh);
		foreach(var sound in doc.Sounds) if(!result.Sounds.ContainsKey(sound.File))
			result.Sounds[sound.File] = pack.ReadBytes(sound.File);
		// a character is a model, not a mesh beside a skeleton: its textures travel with it
		var character = doc.Character;
		if(character is not null)
		{
			var model = ImportedModelDescriptor.Parse(System.Text.Encoding.UTF8.GetString(pack.ReadBytes(character.Model.Descriptor)),out var failure);
			if(model is null) throw new SkinFormatException("bad-character-model",$"{character.Model.Descriptor}: {failure}");
			result.Model = model;
			result.Mesh = pack.ReadBytes(character.Model.Mesh);
			foreach(var path in character.Model.Textures) result.ModelTextures.Add(pack.ReadBytes(path));
			// checked on the thread, where a bad file is one ordinary failure
			var mismatch = CharacterRig.Matches(model,result.Mesh,result.ModelTextures);
			if(mismatch!=null) throw new SkinFormatException("bad-character-model",mismatch);
			var missing = CharacterRig.Check(character,model);
			if(missing is {Length: >0}) throw new SkinFormatException("bad-character-bones",missing);
		}
		return result;
	}

	/// <summary>moves a load along on an update: hands what the thread read to the image queue,
	/// and reports a failure once, with the skin unloaded</summary>
	public Exception? Pump(out bool finished)
	{
		finished = false;
		if(State!=SkinState.Loading) return null;
		if(_reading is not null)
		{
			if(!_reading.IsCompleted) return null;
			var task = _reading;
			_reading = null;
			// Task.Run wraps the thread's exception, so the inner one is reported.
			if(task.IsFaulted) return Abort(task.Exception.InnerException!,out finished);
			var contents = task.Result;
			// sounds are loaded on an update, not on the reading thread
			try{ if(Doc.Sounds.Count>0) _sounds = SkinSounds.Load(Doc.Sounds,file=>contents.Sounds[file],_cues); }
			catch(Exception e){ return Abort(e,out finished); }
			if(contents.Model is not null) _model = contents;
			// Cache hits below count this back down, since no job runs for them.
			_decoding = contents.Textures.Count+contents.Meshes.Count;
			// a thread that finished later finds its generation gone and quits without decoding
			var load = ++_loads;
			_longestMesh = 0;
			// Border meshes stay readable after upload; every other mesh drops its vertex data.
			var borders = Doc.Attachments.Select(a=>a.Screen?.BorderMesh).Where(b=>b is not null).ToHashSet()!;
			foreach(var (path,data) in contents.Meshes)
			{
				var source = path; var m = data;
				_jobs.Add(Images.QueueStep(()=>
				{
					// A job from an earlier or abandoned load builds nothing.
					if(load!=_loads||State!=SkinState.Loading) return;
					var clock = Stopwatch.StartNew();
					_meshes[source] = ToMesh(m,source,borders.Contains(source));
					_longestMesh = Math.Max(_longestMesh,clock.Elapsed.TotalMilliseconds);
				},failure=>
				{
					if(load!=_loads||State!=SkinState.Loading) return;
					_decoding--;
					// Only the first failure is kept and reported.
					if(failure.Length>0&&_failure is null) _failure = new SkinFormatException("bad-mesh",source+": "+failure);
				}));
			}
			foreach(var (path,channel,compress,data,dds,shared) in contents.Textures)
			{
				var source = path; var linear = TextureChannels.IsLinear(channel);
				var key = shared;
				// a picture another skin already decoded is reused rather than decoded again
				if(key is not null)
				{
					var cached = SharedTextures.Use(key);
					// A cache hit is recorded in _held so that Unload releases it instead of
					// destroying it.
					if(cached is not null) { _textures[(linear?"L:":"S:")+source] = cached; _held[(linear?"L:":"S:")+source] = key; _decoding--; continue; }
				}
				void onto(Texture2D? texture,string failure)=>Decoded(load,source,channel,compress,key,texture,failure);
				_jobs.Add(dds is not null
					? Images.QueueRaw(dds.Data,Dds.DataOffset,dds.Width,dds.Height,dds.Alpha?TextureFormat.DXT5:TextureFormat.DXT1,true,!dds.Srgb,onto)
					: Images.Queue(data!,onto,linear,compress,16384,channel==TextureChannel.Normal&&compress,compress));
			}
		}
		// Any failure unloads the whole skin, including what already decoded.
		if(_failure is not null)
		{
			var failure = _failure;
			_failure = null;
			return Abort(failure,out finished);
		}
		if(_decoding>0) return null;
		// the rest of a character waits here until the character model has dressed
		if(_model is not null)
		{
			var built = BuildCharacter();
			if(built is not null) return Abort(built,out finished);
			// BuildCharacter also returns null while not yet ready; _model is cleared once the model
			// is built or its shader is missing, so a non-null value means trying again next update.
			if(_model is not null) return null;
		}
		// Jobs are kept until now so that Unload can cancel them.
		_jobs.Clear();
		State = SkinState.Ready;
		finished = true;
		ForgeSkinPlugin.Info($"loaded skin {Doc.Id}: {(Character is not null ? "its character model, " : "")}{_textures.Count}"
			+$" gear textures, {_meshes.Count} gear meshes (the longest {_longestMesh:0.0} ms in one frame), {_cues.Count} sounds in {_watch.ElapsedMilliseconds} ms");
		return null;
	}

	double _longestMesh;

	/// <summary>builds the character model once its pictures and meshes are prepared; null while
	/// it is not far enough along or once it is built, else the failure</summary>
	Exception? BuildCharacter()
	{
		// Prepare returns false while it is still working, and the build is tried again on the
		// next update.
		if(!(_models ??= new(0L,true)).Prepare(_model!.Model!,_model.Mesh,_model.ModelTextures)) return null;	// materials later
		var picturesAt = _watch.ElapsedMilliseconds;
		var clock = Stopwatch.StartNew();
		var built = _models.Create(_model.Model!,_model.Mesh,_model.ModelTextures);
		// a shader this installation lacks is not held against the skin: it loads without its model
		if(built.Failure.Code=="imported-model-shader-unavailable") { _model = null; return null; }
		ForgeSkinPlugin.Info($"character model of {Doc.Id}: pictures and meshes ready {picturesAt} ms after the load began, materials in {clock.ElapsedMilliseconds} ms; the longest step in one frame {_models.LongestStepMs:0.0} ms");
		if(built.Model is not {Skinned:true} model)
			return new SkinFormatException(built.Failure.Code=="imported-model-cutout-unsupported" ? "unsupported-character-material" : "bad-character-model",built.Failure.ToString());
		// the binding is checked against this model's bones
		try{ Links = CharacterRig.Links(Doc.Character!,_model.Model!); }
		catch(ArgumentException e){ return new SkinFormatException("bad-character-bones",e.Message); }
		// a part without a bone keeps its rest pose
		var unposed = HumanRig.Unposed(Links,false);
		if(unposed.Length>0) ForgeSkinPlugin.Fail("skin-character-part-skipped",$"character {Doc.Id} has no bone for {string.Join(", ",unposed)}: those parts keep their rest pose and move with the bone above them");
		// Only parts not already warned about above are listed here.
		var uncovered = HumanRig.Unposed(Links,true).Except(unposed).ToArray();
		if(uncovered is {Length:>0}) ForgeSkinPlugin.Info($"character {Doc.Id} has no bone for {string.Join(", ",uncovered)}, which many skeletons lack: the bone above carries those parts");
		Character = model;
		_model = null;
		return null;
	}

	/// <summary>hands a decoded picture to the skin, unless the load it was read for is gone:
	/// Unload may run again while Images is still finishing the picture it was told to stop,
	/// and a late finish would otherwise fill the new load's fields</summary>
	void Decoded(int load,string path,TextureChannel channel,bool compress,string? shared,Texture2D? texture,string failure)
	{
		// A picture from an old load has no owner, so it is destroyed here.
		if(load!=_loads||State!=SkinState.Loading) { if(texture!=null) UnityEngine.Object.Destroy(texture); return; }
		_decoding--;
		if(texture==null)
		{
			if(_failure is null) _failure = new SkinFormatException("bad-image",path+": "+failure);
			return;
		}
		texture.name = "ForgeSkin "+path;
		var at = (TextureChannels.IsLinear(channel)?"L:":"S:")+path;
		texture = Assets.Keep(texture);
		// another skin may have put the same picture in the cache meanwhile
		if(shared is not null) { texture = SharedTextures.Add(shared,texture); _held[at] = shared; }
		_textures[at] = texture;
		if(compress&&(texture.width%4!=0||texture.height%4!=0))
			ForgeSkinPlugin.Warn($"{path}: {texture.width}x{texture.height} is not a multiple of 4, left uncompressed");
		ForgeSkinPlugin.Info($"{path} ({channel}): {texture.width}x{texture.height} {texture.format}");
	}

	Exception? Abort(Exception e,out bool finished)
	{
		// Finished is set so that the caller stops pumping; everything is unloaded before the
		// failure is handed back.
		finished = true;
		Unload();
		return e;
	}

	static Mesh ToMesh(ForgeSkinMesh m,string name,bool readable=false)
	{
		var mesh = Assets.Keep(MeshArrays.Build("ForgeSkin "+name,m.Positions,m.Normals,m.Uv0,m.Tangents,
			Array.ConvertAll(m.Indices,i=>(int)i),null));
		// the vertex data is dropped after the upload unless the mesh is read back later
		mesh.UploadMeshData(!readable);
		return mesh;
	}

	/// <summary>the document with an owner's picked player colours painted in, kept per owner
	/// until the version changes or the owner is forgotten</summary>
	public SkinDocument Painted(ulong owner,IReadOnlyDictionary<string,float[]>? picks,int version)
	{
		// When no pick matches a declared player colour, Doc itself is returned and nothing is
		// copied.
		if(picks is null or {Count:0} || Doc.PlayerColors is not {Count:>0} || !Doc.PlayerColors.Exists(c=>picks.ContainsKey(c.Id))) return Doc;
		if(_painted.TryGetValue(owner,out var kept)&&kept.version==version) return kept.doc;
		// A JSON round trip makes a deep copy, so painting never touches Doc.
		var copy = SkinJson.Read(SkinJson.Write(Doc));
		foreach(var ink in copy.PlayerColors) if(picks.TryGetValue(ink.Id,out var pick)) ink.Paint(copy,pick);
		// A newer version replaces the owner's earlier copy.
		_painted[owner] = (version,copy);
		return copy;
	}

	/// <summary>drops the painted copy kept for an owner</summary>
	public void Forget(ulong owner)=>_painted.Remove(owner);

	public void Unload()
	{
		foreach(var job in _jobs) job.Cancel();	// a stale bitmap never follows the loader to the next load
		_jobs.Clear();
		_reading = null;
		_loads++;		// a reading thread that finished too late finds nothing here
		// Jobs were cancelled, so nothing outstanding is counted any more.
		_decoding = 0;
		_failure = null;
		foreach(var (path,texture) in _textures)
		{
			// a shared picture is handed back to its cache rather than destroyed, so the next
			// skin can use it instead of decoding it again
			if(_held.TryGetValue(path,out var shared)) SharedTextures.Release(shared,texture);
			else UnityEngine.Object.Destroy(texture);
		}
		_held.Clear();
		foreach(var mesh in _meshes.Values) UnityEngine.Object.Destroy(mesh);
		_sounds?.Dispose();
		_models?.Dispose();
		_models = null;
		_model = null;
		Character = null;
		Links = null;
		_textures.Clear();
		_meshes.Clear();
		_cues.Clear();
		_sounds = null;
		State = SkinState.Unloaded;
	}

	/// <summary>notices a picture or mesh that was destroyed without the skin being told, which
	/// otherwise throws on the first draw that names it; the path in the message is the document's,
	/// so it is what the author has to look for in the file</summary>
	public string? Dead()
	{
		// Drops the two-character L: or S: prefix, e.g. S:body.png gives body.png.
		foreach(var (path,texture) in _textures) if(texture==null) return path[2..];
		foreach(var (path,mesh) in _meshes) if(mesh==null) return path;
		return null;
	}
}

/// <summary>decoded textures shared between skins, each counted by how many hold it</summary>
internal static class SharedTextures
{
	/// <summary>the picture under a key, its count rising a step, or null
	/// when the key holds nothing</summary>
	public static Texture2D? Use(string key)
	{
		if(!Loaded.TryGetValue(key,out var held)) return null;
		// the picture was destroyed elsewhere: forget it
		if(held.Texture==null) { Skins.DeadAsset("a shared skin texture",key); Loaded.Remove(key); return null; }
		// Each caller that gets the picture adds one to its count.
		Loaded[key] = (held.Texture,held.Count+1);
		return held.Texture;
	}

	/// <summary>hands back a picture already cached under the key, destroying the new one, or
	/// caches the new one</summary>
	public static Texture2D Add(string key,Texture2D texture)
	{
		// Going through Use counts this caller as a holder of the cached picture.
		if(Use(key) is {} held) { UnityEngine.Object.Destroy(texture); return held; }
		Loaded[key] = (texture,1);
		return texture;
	}

	public static void Release(string key,Texture2D texture)
	{
		// A picture that is no longer the one cached under the key is left alone, so a stale
		// release cannot lower another picture's count.
		if(!Loaded.TryGetValue(key,out var held)||!ReferenceEquals(held.Texture,texture)) return;
		if(held.Count>1) { Loaded[key] = (held.Texture,held.Count-1); return; }
		Loaded.Remove(key);
		// the last holder destroys the picture
		UnityEngine.Object.Destroy(held.Texture);
	}

	static readonly Dictionary<string,(Texture2D Texture,int Count)> Loaded = new();
}
