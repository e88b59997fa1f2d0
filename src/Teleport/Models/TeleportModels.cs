/*
 * Replaces a prefab's visuals with a cached custom model. It disables the existing renderers and
 * removes LOD groups and the WearNTear snow overlays. It then adds a child holding the mesh and
 * materials, scaled so the model's world size follows the given scale whatever the prefab's scale,
 * tagged with its asset name. With collision, non-trigger colliders are disabled in favour of a
 * box fitted to the mesh, and a pulsing point light is added.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Teleport.Models;

internal static class TeleportModels
{
    internal static void Apply(GameObject prefab, string name, float scale, bool collision)
    {
        TeleportModelAssets.Model asset = TeleportModelAssets.LoadAtRegistration(name);
        // Renderers are only disabled, so the components stay on the prefab.
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
            UnityEngine.Object.DestroyImmediate(lod);
        WearNTear wear = prefab.GetComponent<WearNTear>();
        if (wear != null)
        {
            // A snow renderer on the root or on a new, worn or broken state object loses only its
            // renderer; any other snow child is removed whole.
            foreach (MeshRenderer renderer in new[] { wear.m_snow, wear.m_snowWorn, wear.m_snowBroken })
            {
                if (renderer == null)
                    continue;
                GameObject child = renderer.gameObject;
                if (child == prefab || child == wear.m_new || child == wear.m_worn || child == wear.m_broken)
                    UnityEngine.Object.DestroyImmediate(renderer);
                else
                    UnityEngine.Object.DestroyImmediate(child);
            }
                // Nulling the fields leaves WearNTear with no references to the removed snow
                // objects.
                wear.m_snow = wear.m_snowWorn = wear.m_snowBroken = null;
        }
        if (collision)
        {
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                // Trigger colliders stay active; only solid ones give way to the new box.
                if (!collider.isTrigger)
                    collider.enabled = false;
            }
        }
        GameObject model = new GameObject("MT_Modelo_" + name);
        model.layer = prefab.layer;
        model.transform.SetParent(prefab.transform, false);
        Vector3 src = prefab.transform.lossyScale;
        // With a prefab lossy scale of 2 and scale 4, the local scale is 2, giving a world size of
        // 4; the 0.001 floor prevents division by zero.
        model.transform.localScale = new Vector3(
            scale / Mathf.Max(0.001f, src.x),
            scale / Mathf.Max(0.001f, src.y),
            scale / Mathf.Max(0.001f, src.z));
        model.AddComponent<MeshFilter>().sharedMesh = asset.Mesh;
        if (!GUIManager.IsHeadless())
            model.AddComponent<MeshRenderer>().sharedMaterials = asset.Materials;
        model.AddComponent<TeleportModelAssetLifetime>().Initialize(name);
        if (collision)
        {
            BoxCollider collider = model.AddComponent<BoxCollider>();
            Bounds bounds = asset.Mesh.bounds;
            // The box is cut short by up to 0.05 at the bottom and keeps its top. A mesh 0.1 tall
            // gives trim 0.025, height 0.075 and a center raised by 0.0125.
            float trim = Mathf.Min(0.05f, bounds.size.y * 0.25f);
            collider.center = bounds.center + Vector3.up * (trim / 2f);
            // The box never gets smaller than 0.05 by 0.03 by 0.05.
            collider.size = Vector3.Max(
                new Vector3(bounds.size.x, bounds.size.y - trim, bounds.size.z),
                new Vector3(0.05f, 0.03f, 0.05f));
            if (!GUIManager.IsHeadless())
            {
                GameObject lightObject = new GameObject("MT_Circulo_Luz");
                lightObject.transform.SetParent(prefab.transform, false);
                // The light sits 0.8 above the prefab origin, casts no shadows and gets a
                // CircleBreathingLight.
                lightObject.transform.localPosition = Vector3.up * 0.8f;
                Light light = lightObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.45f, 0.85f, 1.0f);
                light.range = 9f;
                light.intensity = 2.2f;
                light.shadows = LightShadows.None;
                lightObject.AddComponent<CircleBreathingLight>();
            }
        }
    }
}
