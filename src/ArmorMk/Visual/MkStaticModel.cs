/*
 * Builds a non-skinned display model from each part's rig mesh. Each part is a child object
 * sharing the prefix's material. The combined bounds of all parts set a uniform scale that matches
 * the requested height. They also set an offset that centers the model on the parent's origin,
 * with its lowest point at zero.
 */
using PRIRONOR.ArmorMk.Equipment;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Visual
{
	internal static class MkStaticModel
	{
		internal static readonly string[] Parts = { "casco", "torso", "piernas" };

		internal static GameObject Attach(Transform parent, string prefix, string[] parts, float height)
		{
			GameObject root = new GameObject("MT_ArmorMk_StaticModel");
			root.transform.SetParent(parent, false);
			Bounds size = default(Bounds);
			bool first = true;
			for (int p = 0; p < parts.Length; p++)
			{
				Mesh mesh = MkModelAssets.Rig(prefix + "_" + parts[p]).Mesh;
				GameObject part = new GameObject(parts[p]);
				part.transform.SetParent(root.transform, false);
				part.AddComponent<MeshFilter>().sharedMesh = mesh;
				part.AddComponent<MeshRenderer>().sharedMaterial =
					MkModelAssets.Material(prefix, MkItemRegistration.Template);
				if (first)
				{
					size = mesh.bounds;
					first = false;
				}
				else
				{
					size.Encapsulate(mesh.bounds);
				}
			}
			// Example: bounds 2 tall with min y -0.2 and a requested height of 1 give scale 0.5
			// and local y 0.1. The 0.01 floor keeps flat or empty bounds from dividing by zero.
			float scale = height / Mathf.Max(0.01f, size.size.y);
			root.transform.localScale = Vector3.one * scale;
			root.transform.localPosition = -new Vector3(
				size.center.x, size.min.y, size.center.z) * scale;
			return root;
		}
	}
}
