// Stand-in for the game's building and world members that the Blueprints part uses (Piece creator, Sign, WearNTear, Door, GameCamera, WorldGenerator, zone loading, TextInput ...): pieces keep their ZDO data, the zones around the player are flat land.
using System.Collections.Generic;
using UnityEngine;

namespace Splatform
{
    public partial struct PlatformUserID { }
}

public partial class Piece
{
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsOwner()) view.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public void OnPlaced() { }
}

public partial class WearNTear : MonoBehaviour
{
    public void OnPlaced() { }
}

public partial class Door : MonoBehaviour { }

/// <summary>A sign's text lives in its ZDO under "text".</summary>
public partial class Sign : MonoBehaviour
{
    private void SetText(string text)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsOwner()) view.GetZDO().Set("text", text);
    }
}

/// <summary>
/// The game's zone loading: the zones around the local player are loaded, each a flat land 4 m above the water (a
/// Heightmap of the zone's biome and its collider on the terrain layer), and the location of the zone is placed there;
/// terrain modifiers change the Heightmap's height, not the collider.
/// </summary>
public partial class ZoneSystem
{
    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        Vector2s center = GetZone(Player.m_localPlayer.transform.position);
        for (int x = center.x - 1; x <= center.x + 1; x++)
            for (int y = center.y - 1; y <= center.y + 1; y++)
                if (!m_zones.ContainsKey(new Vector2s(x, y))) m_zones[new Vector2s(x, y)] = SpawnZone(x, y);
    }

    private GameObject SpawnZone(int x, int y)
    {
        var zone = new GameObject("Zone " + x + "," + y);
        zone.transform.SetParent(transform, false);
        zone.transform.position = new Vector3(x * m_zoneSize, 0f, y * m_zoneSize);
        zone.layer = LayerMask.NameToLayer("terrain");
        Heightmap heightmap = zone.AddComponent<Heightmap>();
        heightmap.m_width = (int)(m_zoneSize / 2f);
        heightmap.m_baseHeight = m_waterLevel + 4f;
        heightmap.m_biome = WorldGenerator.instance.GetBiome(zone.transform.position);
        BoxCollider ground = zone.AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, heightmap.m_baseHeight, 0f);
        ground.size = new Vector3(m_zoneSize, 0f, m_zoneSize);
        PlaceLocations(new Vector2i(x, y));
        return zone;
    }
}

public static partial class VanillaPrefabs
{
    /// <summary>For the lead's world start: each of the game's pieces carries its WearNTear and a mesh the size of its collider.</summary>
    public static void AddPieceParts(ZNetScene scene)
    {
        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab == null || prefab.GetComponent<Piece>() == null || prefab.GetComponent<WearNTear>() != null) continue;
            prefab.AddComponent<WearNTear>();
            BoxCollider box = prefab.GetComponent<BoxCollider>();
            prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = box != null ? new Bounds(box.center, box.size) : new Bounds(Vector3.zero, Vector3.one) };
        }
    }
}
