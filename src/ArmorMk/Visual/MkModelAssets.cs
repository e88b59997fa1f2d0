/*
 * Loads armor meshes and materials from files in the plugin's Models folder and caches them in
 * static tables keyed by name, so each file is parsed once until Clear runs. Rig reads a
 * gzip-compressed text format of bone, joint, vertex and triangle records into a skinned mesh. Obj
 * reads a Wavefront OBJ file. Both build their mesh through MakeMesh. Material copies one shared
 * base material per color key; the base is built from a caller-supplied template on first use and
 * packs metallic, roughness and normal images into custom channel layouts. Clear destroys every
 * tracked mesh, material and texture together.
 */
using PRIRONOR.ArmorMk.Configuration;
using PRIRONOR.ArmorMk.Equipment;
using PRIRONOR.ArmorMk.Kernel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.ArmorMk.Visual
{
	internal static class MkModelAssets
	{
		/// <summary>
		/// Rig cache keyed by the name passed to Rig; an entry is added only after its file was
		/// fully parsed.
		/// </summary>
		private static readonly Dictionary<string, MkRigAsset> Rigs = new Dictionary<string, MkRigAsset>();
		private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
		private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
		/// <summary>
		/// Textures that Clear must destroy. Drop removes intermediate images that are destroyed
		/// early.
		/// </summary>
		private static readonly List<Texture2D> Textures = new List<Texture2D>();
		/// <summary>
		/// Invariant culture so decimal points in the model files parse the same under any system
		/// locale.
		/// </summary>
		private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
		/// <summary>
		/// Shared base material created by Base; it is null until first use and again after Clear.
		/// </summary>
		private static Material _base;

		private static string ModelPath(string file)
		{
			return Path.Combine(ArmorMkPlugin.AssetDirectory, "Models", file);
		}

		/// <summary>
		/// Returns the cached rig or parses "&lt;name&gt;_rig.txt.gz". The first token selects the
		/// record. B appends a bone name. J adds a joint with name, parent and position. V adds one
		/// vertex with position, normal, UV and four bone index and weight pairs. T adds one
		/// triangle. Triangle and bone indices are used as written, so they are zero-based
		/// positions in V and B order. Lines with fewer than two tokens, and unknown keys, are
		/// skipped. If reading throws, nothing is cached and the next call retries.
		/// </summary>
		internal static MkRigAsset Rig(string name)
		{
			if (Rigs.TryGetValue(name, out var cached))
			{
				return cached;
			}

			MkRigAsset rig = new MkRigAsset();
			List<string> bones = new List<string>();
			List<Vector3> positions = new List<Vector3>();
			List<Vector3> normals = new List<Vector3>();
			List<Vector2> uvs = new List<Vector2>();
			List<BoneWeight> weights = new List<BoneWeight>();
			List<int> triangles = new List<int>();
			using (FileStream stream = File.OpenRead(ModelPath(name + "_rig.txt.gz")))
			using (GZipStream gzip = new GZipStream(stream, CompressionMode.Decompress))
			using (StreamReader reader = new StreamReader(gzip))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					// Fields are split on single spaces with empty entries kept, so records need
					// exactly one space between fields for the indices below to line up.
					string[] parts = line.Split(' ');
					if (parts.Length < 2)
					{
						continue;
					}
					if (parts[0] == "B")
					{
						bones.Add(parts[1]);
					}
					else if (parts[0] == "J")
					{
						rig.Joints.Add(new MkJoint
						{
							Name = parts[1],
							Parent = parts[2],
							Position = new Vector3(F(parts[3]), F(parts[4]), F(parts[5]))
						});
					}
					else if (parts[0] == "V")
					{
						positions.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
						normals.Add(new Vector3(F(parts[4]), F(parts[5]), F(parts[6])));
						uvs.Add(new Vector2(F(parts[7]), F(parts[8])));
						weights.Add(new BoneWeight
						{
							boneIndex0 = int.Parse(parts[9], Culture), weight0 = F(parts[10]),
							boneIndex1 = int.Parse(parts[11], Culture), weight1 = F(parts[12]),
							boneIndex2 = int.Parse(parts[13], Culture), weight2 = F(parts[14]),
							boneIndex3 = int.Parse(parts[15], Culture), weight3 = F(parts[16])
						});
					}
					else if (parts[0] == "T")
					{
						triangles.Add(int.Parse(parts[1], Culture));
						triangles.Add(int.Parse(parts[2], Culture));
						triangles.Add(int.Parse(parts[3], Culture));
					}
				}
			}
			rig.Mesh = MakeMesh(name, positions, normals, uvs, triangles);
			// One weight entry was collected per V record, so the array length equals the vertex
			// count that MakeMesh just set.
			rig.Mesh.boneWeights = weights.ToArray();
			rig.Bones = bones.ToArray();
			Rigs.Add(name, rig);
			return rig;
		}

		/// <summary>
		/// Returns the cached mesh or parses "&lt;name&gt;.obj". The v, vn and vt records fill raw
		/// lists. Each f record copies its corners into new vertices that no other face shares, so
		/// F triangular faces give 3F vertices. A corner with no UV gets zero. A corner with no
		/// normal gets Vector3.up. Other record types are ignored.
		/// </summary>
		internal static Mesh Obj(string name)
		{
			if (Meshes.TryGetValue(name, out var cached))
			{
				return cached;
			}
			List<Vector3> raw = new List<Vector3>();
			List<Vector3> rawNormals = new List<Vector3>();
			List<Vector2> rawUvs = new List<Vector2>();
			List<Vector3> vertices = new List<Vector3>();
			List<Vector3> normals = new List<Vector3>();
			List<Vector2> uvs = new List<Vector2>();
			List<int> triangles = new List<int>();
			foreach (string line in File.ReadLines(ModelPath(name + ".obj")))
			{
				// Empty entries are removed, so repeated spaces and blank lines are tolerated
				// here, unlike in the rig format.
				string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0)
				{
					continue;
				}
				if (parts[0] == "v")
				{
					raw.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
				}
				else if (parts[0] == "vn")
				{
					rawNormals.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
				}
				else if (parts[0] == "vt")
				{
					rawUvs.Add(new Vector2(F(parts[1]), F(parts[2])));
				}
				else if (parts[0] == "f")
				{
					// Index of this face's first new vertex, which the fan triangles below use as
					// their shared corner.
					int first = vertices.Count;
					for (int idx = 1; idx < parts.Length; idx++)
					{
						// A corner is v, v/vt, v//vn or v/vt/vn. In "3//5" split[1] is empty, so
						// the default UV is chosen.
						string[] split = parts[idx].Split('/');
						vertices.Add(raw[Index(split[0], raw.Count)]);
						uvs.Add(split.Length > 1 && split[1].Length > 0 ? rawUvs[Index(split[1], rawUvs.Count)] : Vector2.zero);
						normals.Add(split.Length > 2 && split[2].Length > 0 ? rawNormals[Index(split[2], rawNormals.Count)] : Vector3.up);
					}
					// Fan triangulation: n corners give parts.Length n+1 and n-2 triangles.
					// Example: "f 1 2 3 4" gives local triangles (0,1,2) and (0,2,3). A face with
					// fewer than three corners adds vertices but no triangles.
					for (int tri = 1; tri < parts.Length - 2; tri++)
					{
						triangles.Add(first);
						triangles.Add(first + tri);
						triangles.Add(first + tri + 1);
					}
				}
			}
			Mesh mesh = MakeMesh(name, vertices, normals, uvs, triangles);
			Meshes.Add(name, mesh);
			return mesh;
		}

		/// <summary>
		/// Converts an OBJ index to zero-based. Positive values are one-based, so 1 becomes 0.
		/// Negative values count back from the entries read so far, so -1 with count 10 becomes 9.
		/// </summary>
		private static int Index(string text, int count)
		{
			int value = int.Parse(text, Culture);
			return value >= 0 ? value - 1 : count + value;
		}

		private static float F(string text)
		{
			return float.Parse(text, Culture);
		}

		/// <summary>
		/// A 32-bit index format lets meshes exceed 65535 vertices, which matters because Obj never
		/// shares vertices. Tangents are derived from the normals and UVs just set, for use by
		/// normal-mapped materials.
		/// </summary>
		private static Mesh MakeMesh(string name, List<Vector3> vertices, List<Vector3> normals, List<Vector2> uv, List<int> triangles)
		{
			Mesh mesh = new Mesh
			{
				name = name,
				indexFormat = IndexFormat.UInt32
			};
			mesh.SetVertices(vertices);
			mesh.SetNormals(normals);
			mesh.SetUVs(0, uv);
			mesh.SetTriangles(triangles, 0);
			mesh.RecalculateBounds();
			mesh.RecalculateTangents();
			return mesh;
		}

		/// <summary>
		/// The cache is keyed by color name, not by prefix: "mk1" and "mk2" map to their fixed
		/// "_cuerpo_color" names and any other prefix maps to "&lt;prefix&gt;_color". The key is
		/// also the color image's file name. If that image is missing, the base camouflage texture
		/// stays. A "&lt;prefix&gt;_normal.png" replaces the base normal map. The template only
		/// matters while no base exists.
		/// </summary>
		internal static Material Material(string prefix, Material template)
		{
			string key = prefix == "mk1" ? "mk1_cuerpo_color" : prefix == "mk2" ? "mk2_cuerpo_color" : prefix + "_color";
			if (Materials.TryGetValue(key, out var cached))
			{
				return cached;
			}
			Material material = new Material(Base(template)) { name = "MT_ArmorMk_" + prefix };
			if (File.Exists(ModelPath(key + ".png")))
			{
				material.SetTexture("_MainTex", Texture(key, false, false));
			}
			// The normal image is loaded readable so NormalAG can read its pixels; NormalAG then
			// destroys that source.
			Texture2D normal = File.Exists(ModelPath(prefix + "_normal.png"))
				? NormalAG(Texture(prefix + "_normal", true, true))
				: null;
			if (normal != null)
			{
				material.SetTexture("_BumpMap", normal);
				material.EnableKeyword("_NORMALMAP");
			}
			Materials.Add(key, material);
			return material;
		}

		/// <summary>
		/// Built once and returned for every later template. Tint, Metallic and Glossiness are read
		/// from ArmorMkConfig only here, so later config changes apply only after Clear forces a
		/// rebuild. Throws when no base exists yet and the template is null.
		/// </summary>
		private static Material Base(Material template)
		{
			if (_base != null)
			{
				return _base;
			}
			if (template == null)
			{
				throw new InvalidOperationException("Armor material template is missing.");
			}
			_base = new Material(template) { name = "MT_ArmorMk_Base" };
			_base.SetTexture("_MainTex", Texture("mk1_Camouflage", false, false));
			_base.SetColor("_Color", ArmorMkConfig.Tint.Value);
			_base.SetFloat("_UseStyles", 0f);
			_base.DisableKeyword("_USESTYLES_ON");
			_base.SetTexture("_StyleTex", null);
			_base.SetFloat("_Cutoff", 0f);
			_base.SetFloat("_Metallic", ArmorMkConfig.Metallic.Value);
			_base.SetFloat("_GlossMapScale", 1f);
			_base.SetFloat("_UseGlossmap", 1f);
			_base.SetFloat("_BumpScale", 0.65f);
			// Both images are loaded readable because MetalSmooth reads their pixels. A missing or
			// undecodable file makes Texture throw.
			Texture2D metallic = MetalSmooth(
				Texture("mk1_Metallic", true, true),
				Texture("mk1_Roughness", true, true),
				ArmorMkConfig.Metallic.Value,
				ArmorMkConfig.Glossiness.Value);
			// Null when the metallic and roughness images differ in size; the base then gets no
			// metallic gloss map.
			if (metallic != null)
			{
				_base.SetTexture("_MetallicGlossMap", metallic);
				_base.EnableKeyword("_METALLICGLOSSMAP");
			}
			Texture2D normal = NormalAG(Texture("mk1_Normal", true, true));
			if (normal != null)
			{
				_base.SetTexture("_BumpMap", normal);
				_base.EnableKeyword("_NORMALMAP");
			}
			return _base;
		}

		/// <summary>
		/// Packs both maps into one linear RGBA32 texture. Red is metallic red times metal. Alpha
		/// is (255 - roughness red) times gloss, turning roughness into smoothness. Green and blue
		/// are zero. Example: metallic red 200 with metal 0.5 gives 100; roughness red 55 with
		/// gloss 1 gives alpha 200. Returns null on a size mismatch. Both sources are destroyed in
		/// either case.
		/// </summary>
		private static Texture2D MetalSmooth(Texture2D metallic, Texture2D rough, float metal, float gloss)
		{
			Texture2D texture = null;
			if (metallic.width == rough.width && metallic.height == rough.height)
			{
				Color32[] baseTexels = metallic.GetPixels32();
				Color32[] roughTexels = rough.GetPixels32();
				for (int i = 0; i < baseTexels.Length; i++)
				{
					baseTexels[i] = new Color32(
						(byte)Mathf.Clamp(baseTexels[i].r * metal, 0f, 255f),
						0,
						0,
						(byte)Mathf.Clamp((255 - roughTexels[i].r) * gloss, 0f, 255f));
				}
				texture = new Texture2D(metallic.width, metallic.height, TextureFormat.RGBA32, true, true)
				{
					name = "MT_ArmorMk_MetalSmooth"
				};
				texture.SetPixels32(baseTexels);
				Finish(texture);
			}
			Drop(metallic);
			Drop(rough);
			return texture;
		}

		private static Texture2D NormalAG(Texture2D normal)
		{
			Color32[] texels = normal.GetPixels32();
			for (int i = 0; i < texels.Length; i++)
			{
				// The X component moves from red into alpha and Y stays in green; red and blue are
				// filled with 255.
				texels[i] = new Color32(255, texels[i].g, 255, texels[i].r);
			}
			Texture2D result = new Texture2D(normal.width, normal.height, TextureFormat.RGBA32, true, true)
			{
				name = normal.name + "_AG"
			};
			result.SetPixels32(texels);
			// Uploads with mipmaps and drops the CPU copy. Unlike Finish, this does not compress
			// the texture.
			result.Apply(true, true);
			Textures.Add(result);
			Drop(normal);
			return result;
		}

		/// <summary>
		/// LoadImage replaces the 2x2 placeholder size with the image's real size and throws
		/// InvalidDataException on undecodable data. The linear flag is set for data maps and
		/// cleared for color images. Readable textures stay uncompressed with CPU pixels for later
		/// processing. Others are compressed and uploaded by Finish.
		/// </summary>
		private static Texture2D Texture(string name, bool linear, bool readable)
		{
			Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name };
			if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(ModelPath(name + ".png"))))
			{
				throw new InvalidDataException(name);
			}
			texture.wrapMode = TextureWrapMode.Repeat;
			texture.anisoLevel = 4;
			if (!readable)
			{
				Finish(texture);
			}
			Textures.Add(texture);
			return texture;
		}

		private static void Finish(Texture2D texture)
		{
			// Compresses only when both sides are multiples of 4, since block compression works on
			// 4x4 blocks. For example, 1024x512 compresses but 1022x512 does not.
			if (texture.width % 4 == 0 && texture.height % 4 == 0)
			{
				texture.Compress(true);
			}
			// Generates mipmaps and releases the CPU copy, so the pixels cannot be read
			// afterwards.
			texture.Apply(true, true);
			if (!Textures.Contains(texture))
			{
				Textures.Add(texture);
			}
		}

		/// <summary>
		/// Used for intermediate source images once their pixels have been copied into a new
		/// texture.
		/// </summary>
		private static void Drop(Texture2D texture)
		{
			Textures.Remove(texture);
			UnityEngine.Object.Destroy(texture);
		}

		/// <summary>
		/// Destroys every cached asset and empties the caches, so later calls reload from disk and
		/// Base rereads the config. Meshes and materials handed out earlier become destroyed
		/// objects.
		/// </summary>
		internal static void Clear()
		{
			foreach (MkRigAsset rig in Rigs.Values)
			{
				UnityEngine.Object.Destroy(rig.Mesh);
			}
			foreach (Mesh mesh in Meshes.Values)
			{
				UnityEngine.Object.Destroy(mesh);
			}
			foreach (Material material in Materials.Values)
			{
				UnityEngine.Object.Destroy(material);
			}
			for (int i = 0; i < Textures.Count; i++)
			{
				UnityEngine.Object.Destroy(Textures[i]);
			}
			if (_base != null)
			{
				UnityEngine.Object.Destroy(_base);
			}
			_base = null;
			Rigs.Clear();
			Meshes.Clear();
			Materials.Clear();
			Textures.Clear();
		}
	}
}
