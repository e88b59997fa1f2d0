/*
 * Loads a text rig from a file, or from its ".gz" twin, and rebuilds it as a Unity Mesh skinned to
 * a prefab's body renderer. Rig bone names are matched to body bones after cleaning, and extra
 * child bones are created with derived bindposes. Mount then attaches the mesh under the body. The
 * expected order is Load, then OnBody with the renderer from Body, then Mount. OnBody stores the
 * extended bone array per mesh in Mounts so Mount can find it. HideBaseLook switches off the
 * prefab's own visuals except objects named with "MT_".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PRIRONOR.SevenPowers
{
  internal static class PowerRigSkin
  {
    /// <summary>
    /// Keyed by mesh object, with the value being the full bone array for that mesh, body bones
    /// first and extras after. Entries are overwritten by Remember and never removed here.
    /// </summary>
    private static readonly Dictionary<Mesh, Transform[]> Mounts = new Dictionary<Mesh, Transform[]>();

    /// <summary>
    /// Bones lists names in file order, and each W entry indexes into it. The Extra name, parent
    /// and rest lists run in parallel, one entry per "X" line. MountBones, ExtraBones and ExtraBind
    /// are filled by OnBody.
    /// </summary>
    internal sealed class Rig
    {
      public string[] Bones;
      public Vector3[] V;
      public Vector3[] N;
      public Vector2[] UV;
      public BoneWeight[] W;
      public int[] T;
      public Transform[] MountBones;
      public Transform[] ExtraBones;
      public Matrix4x4[] ExtraBind;
      public List<string> ExtraNames = new List<string>();
      public List<string> ExtraParents = new List<string>();
      public List<Vector3> ExtraRest = new List<Vector3>();
    }

    /// <summary>
    /// Prefers the VisEquipment body model. Otherwise it picks the skinned renderer with the most
    /// bones, skipping renderers with a null bones array; on a tie the first found wins. Returns
    /// null if none qualifies.
    /// </summary>
    internal static SkinnedMeshRenderer Body(GameObject prefab)
    {
      VisEquipment equipment = prefab.GetComponent<VisEquipment>();
      if (equipment != null && equipment.m_bodyModel != null)
      {
        return equipment.m_bodyModel;
      }

      SkinnedMeshRenderer best = null;
      foreach (SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
      {
        if (renderer.bones == null)
        {
          continue;
        }
        if (best == null || renderer.bones.Length > best.bones.Length)
        {
          best = renderer;
        }
      }
      return best;
    }

    /// <summary>
    /// Keeps only the text after the last colon: "Armature:Hips" becomes "Hips" and "a:b:c" becomes
    /// "c". Names without a colon pass through.
    /// </summary>
    internal static string CleanBoneName(string n)
    {
      int colon = n.LastIndexOf(':');
      if (colon < 0)
      {
        return n;
      }
      return n.Substring(colon + 1);
    }

    internal static Mesh OnBody(Rig rig, SkinnedMeshRenderer body, string meshName)
    {
      // Maps each cleaned name to the first body bone index carrying it. Null bone slots are
      // skipped, and later duplicates are ignored.
      Dictionary<string, int> index = new Dictionary<string, int>();
      for (int i = 0; i < body.bones.Length; i++)
      {
        if (body.bones[i] == null)
        {
          continue;
        }
        string boneName = CleanBoneName(body.bones[i].name);
        if (!index.ContainsKey(boneName))
        {
          index[boneName] = i;
        }
      }

      List<Transform> bones = new List<Transform>(body.bones);
      List<Matrix4x4> bindposes = new List<Matrix4x4>(body.sharedMesh.bindposes);
      // Extra bones are added before the name mapping and registered in index. A rig bone name may
      // therefore refer to an extra bone as well as to a body bone.
      if (!AddExtraBones(rig, body, index, bones, bindposes, meshName))
      {
        return null;
      }

      int[] map = new int[rig.Bones.Length];
      for (int i = 0; i < map.Length; i++)
      {
        if (!index.TryGetValue(CleanBoneName(rig.Bones[i]), out map[i]))
        {
          Debug.LogError("[PRIRONOR.SevenPowers] " + meshName + ": missing official bone " + rig.Bones[i]);
          return null;
        }
      }

      // Each vertex's four bone indices must lie between 0 and last, and its weight sum must be
      // positive and finite. A single bad vertex rejects the whole mesh.
      int last = map.Length - 1;
      BoneWeight[] weights = new BoneWeight[rig.W.Length];
      for (int i = 0; i < weights.Length; i++)
      {
        BoneWeight weight = rig.W[i];
        float total = weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3;
        if (weight.boneIndex0 < 0 || weight.boneIndex0 > last ||
            weight.boneIndex1 < 0 || weight.boneIndex1 > last ||
            weight.boneIndex2 < 0 || weight.boneIndex2 > last ||
            weight.boneIndex3 < 0 || weight.boneIndex3 > last ||
            total <= 0f || float.IsNaN(total) || float.IsInfinity(total))
        {
          Debug.LogError("[PRIRONOR.SevenPowers] " + meshName + ": invalid weights at vertex " + i.ToString());
          return null;
        }

        weight.boneIndex0 = map[weight.boneIndex0];
        weight.boneIndex1 = map[weight.boneIndex1];
        weight.boneIndex2 = map[weight.boneIndex2];
        weight.boneIndex3 = map[weight.boneIndex3];
        // Weights are rescaled to sum to 1. For example, 2, 1, 1, 0 with total 4 becomes 0.5,
        // 0.25, 0.25, 0.
        weight.weight0 /= total;
        weight.weight1 /= total;
        weight.weight2 /= total;
        weight.weight3 /= total;
        weights[i] = weight;
      }

      // UInt32 indices allow more than 65535 vertices. Vertices are assigned before triangles so
      // Unity can check the triangle indices against them. Normals and UVs have the same length as
      // vertices because Load adds one of each per "V" line.
      Mesh mesh = new Mesh
      {
        name = meshName,
        indexFormat = IndexFormat.UInt32,
        vertices = rig.V,
        normals = rig.N,
        uv = rig.UV,
        triangles = rig.T,
        boneWeights = weights,
        bindposes = bindposes.ToArray()
      };
      // The combined array is stored for Mount, since the mesh's bindposes now cover body bones
      // plus extras.
      rig.MountBones = bones.ToArray();
      Remember(mesh, rig.MountBones);
      mesh.RecalculateBounds();
      mesh.RecalculateTangents();
      return mesh;
    }

    internal static SkinnedMeshRenderer Mount(SkinnedMeshRenderer body, Mesh mesh, Material material, string name)
    {
      GameObject holder = new GameObject(name) { layer = body.gameObject.layer };
      holder.transform.SetParent(body.transform, false);
      SkinnedMeshRenderer renderer = holder.AddComponent<SkinnedMeshRenderer>();
      // With no extra bones the bindpose count equals the body's bone count, and the body bones
      // are reused directly. Otherwise the array remembered for this mesh is used, falling back to
      // the body bones if there is none.
      renderer.bones = mesh.bindposes.Length == body.bones.Length ? body.bones : MountBonesOf(body, mesh);
      renderer.rootBone = body.rootBone;
      renderer.sharedMesh = mesh;
      renderer.sharedMaterial = material;
      renderer.quality = SkinQuality.Bone4;
      return renderer;
    }

    private static Transform[] MountBonesOf(SkinnedMeshRenderer body, Mesh mesh)
    {
      Transform[] bones;
      if (!Mounts.TryGetValue(mesh, out bones))
      {
        return body.bones;
      }
      return bones;
    }

    /// <summary>
    /// For each "X" entry, the parent is found by cleaned name, which may be an extra bone added
    /// earlier in the loop. The parent's bindpose maps the rest point into parent space, giving the
    /// local position. An existing child of that name is reused; otherwise a new one is created
    /// under the live body hierarchy. Its bindpose is that local offset undone after the parent's
    /// bindpose. For example, with an identity parent bindpose and rest point (0,1,0), local is
    /// (0,1,0) and the bind shifts by (0,-1,0).
    /// </summary>
    private static bool AddExtraBones(Rig rig, SkinnedMeshRenderer body, Dictionary<string, int> index,
      List<Transform> bones, List<Matrix4x4> bindposes, string meshName)
    {
      int count = rig.ExtraNames.Count;
      rig.ExtraBones = new Transform[count];
      rig.ExtraBind = new Matrix4x4[count];
      for (int i = 0; i < count; i++)
      {
        string boneName = rig.ExtraNames[i];
        int parent;
        if (!index.TryGetValue(CleanBoneName(rig.ExtraParents[i]), out parent))
        {
          Debug.LogError("[PRIRONOR.SevenPowers] " + meshName + ": missing parent bone " + rig.ExtraParents[i]);
          return false;
        }

        Matrix4x4 parentBind = bindposes[parent];
        Vector3 local = parentBind.MultiplyPoint3x4(rig.ExtraRest[i]);
        Transform bone = bones[parent].Find(boneName);
        if (bone == null)
        {
          bone = new GameObject(boneName).transform;
          bone.SetParent(bones[parent], false);
        }
        bone.localPosition = local;
        bone.localRotation = Quaternion.identity;
        bone.localScale = Vector3.one;

        Matrix4x4 bind = Matrix4x4.Translate(-local) * parentBind;
        index[boneName] = bones.Count;
        bones.Add(bone);
        bindposes.Add(bind);
        rig.ExtraBones[i] = bone;
        rig.ExtraBind[i] = bind;
      }
      return true;
    }

    internal static void Remember(Mesh mesh, Transform[] bones)
    {
      if (mesh != null && bones != null)
      {
        Mounts[mesh] = bones;
      }
    }

    /// <summary>
    /// Disables every renderer whose name does not start with "MT_". It destroys the first
    /// LevelEffects found, and the whole GameObject of each particle system or light not named
    /// "MT_". DestroyImmediate is called with asset destruction allowed, so it also works when
    /// given a prefab asset. Child objects of a destroyed GameObject go with it.
    /// </summary>
    internal static void HideBaseLook(GameObject prefab)
    {
      foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
      {
        if (!renderer.name.StartsWith("MT_"))
        {
          renderer.enabled = false;
        }
      }

      LevelEffects levelEffects = prefab.GetComponentInChildren<LevelEffects>(true);
      if (levelEffects != null)
      {
        Object.DestroyImmediate(levelEffects, true);
      }

      foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
      {
        if (particles != null && !particles.name.StartsWith("MT_"))
        {
          Object.DestroyImmediate(particles.gameObject, true);
        }
      }

      foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
      {
        if (light != null && !light.name.StartsWith("MT_"))
        {
          Object.DestroyImmediate(light.gameObject, true);
        }
      }
    }

    /// <summary>
    /// A lazy iterator that prefers the gzip twin when it exists. The file stays open until
    /// enumeration ends or the enumerator is disposed.
    /// </summary>
    private static IEnumerable<string> Lines(string txt)
    {
      if (File.Exists(txt + ".gz"))
      {
        using (FileStream file = File.OpenRead(txt + ".gz"))
        using (GZipStream gzip = new GZipStream(file, CompressionMode.Decompress))
        using (StreamReader reader = new StreamReader(gzip))
        {
          string line;
          while ((line = reader.ReadLine()) != null)
          {
            yield return line;
          }
        }
      }
      else
      {
        foreach (string line in File.ReadLines(txt))
        {
          yield return line;
        }
      }
    }

    /// <summary>
    /// Each record is a space-separated line. "B name" adds a bone. "V" carries position, normal,
    /// uv and four bone index and weight pairs, 16 values in all. "X name parent x y z" adds an
    /// extra bone and needs at least six fields, while "T a b c" adds a triangle. Lines shorter
    /// than two characters and unknown tags are skipped. Numbers use the invariant culture. A B, V
    /// or T line with missing fields or a non-numeric field makes indexing or Parse throw.
    /// </summary>
    internal static Rig Load(string directory, string file)
    {
      string path = Path.Combine(directory, file);
      if (!File.Exists(path + ".gz") && !File.Exists(path))
      {
        return null;
      }

      CultureInfo culture = CultureInfo.InvariantCulture;
      List<string> boneNames = new List<string>();
      List<Vector3> vertices = new List<Vector3>();
      List<Vector3> normals = new List<Vector3>();
      List<Vector2> uvs = new List<Vector2>();
      List<BoneWeight> weights = new List<BoneWeight>();
      List<int> triangles = new List<int>();
      List<string> extraNames = new List<string>();
      List<string> extraParents = new List<string>();
      List<Vector3> extraRest = new List<Vector3>();

      foreach (string line in Lines(path))
      {
        if (line.Length < 2)
        {
          continue;
        }

        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.None);
        if (parts[0] == "B")
        {
          boneNames.Add(parts[1]);
        }
        else if (parts[0] == "V")
        {
          vertices.Add(new Vector3(float.Parse(parts[1], culture), float.Parse(parts[2], culture), float.Parse(parts[3], culture)));
          normals.Add(new Vector3(float.Parse(parts[4], culture), float.Parse(parts[5], culture), float.Parse(parts[6], culture)));
          uvs.Add(new Vector2(float.Parse(parts[7], culture), float.Parse(parts[8], culture)));
          weights.Add(new BoneWeight
          {
            boneIndex0 = int.Parse(parts[9], culture),
            weight0 = float.Parse(parts[10], culture),
            boneIndex1 = int.Parse(parts[11], culture),
            weight1 = float.Parse(parts[12], culture),
            boneIndex2 = int.Parse(parts[13], culture),
            weight2 = float.Parse(parts[14], culture),
            boneIndex3 = int.Parse(parts[15], culture),
            weight3 = float.Parse(parts[16], culture)
          });
        }
        else if (parts[0] == "X" && parts.Length >= 6)
        {
          extraNames.Add(parts[1]);
          extraParents.Add(parts[2]);
          extraRest.Add(new Vector3(float.Parse(parts[3], culture), float.Parse(parts[4], culture), float.Parse(parts[5], culture)));
        }
        else if (parts[0] == "T")
        {
          triangles.Add(int.Parse(parts[1], culture));
          triangles.Add(int.Parse(parts[2], culture));
          triangles.Add(int.Parse(parts[3], culture));
        }
      }

      Rig rig = new Rig
      {
        Bones = boneNames.ToArray(),
        V = vertices.ToArray(),
        N = normals.ToArray(),
        UV = uvs.ToArray(),
        W = weights.ToArray(),
        T = triangles.ToArray(),
        ExtraNames = extraNames,
        ExtraParents = extraParents,
        ExtraRest = extraRest
      };
      // A rig missing vertices, triangles or bones is logged and rejected. Mismatched counts are
      // not checked here.
      if (rig.V.Length == 0 || rig.T.Length == 0 || rig.Bones.Length == 0)
      {
        Debug.LogError("[PRIRONOR.SevenPowers] empty or invalid rig " + path);
        return null;
      }
      return rig;
    }

    /// <summary>
    /// The 2x2 texture is only a starting size, since LoadImage resizes it to the decoded image.
    /// Mipmaps are enabled. A missing file or an undecodable image returns null.
    /// </summary>
    internal static Texture2D LoadTexture(string directory, string file, string name)
    {
      string path = Path.Combine(directory, file);
      if (!File.Exists(path))
      {
        return null;
      }

      Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
      if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
      {
        return null;
      }
      texture.name = name;
      return texture;
    }
  }
}
