// Stand-in for the game's members that the Teleport part calls and patches (wear states and destruction, ward effect, location lookup and placed locations ...): plain, single-player.
using System;
using UnityEngine;

public partial class WearNTear
{
    public Action m_onDestroyed;
    public GameObject m_new, m_worn, m_broken;
    public MeshRenderer m_snow, m_snowWorn, m_snowBroken;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>No structural support is computed in this flat world: every piece stands.</summary>
    private bool HaveSupport() => true;

    /// <summary>The piece is broken or removed: its listeners hear it, then its networked object goes.</summary>
    public void Destroy(HitData hitData = null, bool blockDrop = false) { m_onDestroyed?.Invoke(); ZNetScene.instance.Destroy(gameObject); }
}

public static partial class ZDOVars
{
    public static readonly int s_dead = "dead".GetStableHashCode();
}

public partial class PrivateArea
{
    public EffectList m_activateEffect = new EffectList();
}

/// <summary>A location standing in the world is the placed location instance of its zone, as when the game places it there.</summary>
public partial class Location
{
    private void Start()
    {
        Vector2s at = ZoneSystem.GetZone(transform.position);
        var zone = new Vector2i(at.x, at.y);
        if (ZoneSystem.instance == null || ZoneSystem.instance.m_locationInstances.ContainsKey(zone)) return;
        ZoneSystem.instance.m_locationInstances[zone] = new ZoneSystem.LocationInstance
        {
            m_location = new ZoneSystem.ZoneLocation { m_prefabName = Utils.GetPrefabName(gameObject.name) }, m_position = transform.position, m_placed = true
        };
    }
}

public partial class ZoneSystem
{
    /// <summary>The placed or unplaced instance of the named location nearest to the point.</summary>
    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.PositiveInfinity;
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            float distance = instance.m_location != null && instance.m_location.m_prefabName == name ? Vector3.Distance(instance.m_position, point) : float.PositiveInfinity;
            if (distance < best) { best = distance; closest = instance; }
        }
        return best < float.PositiveInfinity;
    }

    /// <summary>A loaded zone here holds all of its objects.</summary>
    public bool IsZoneReadyForType(Vector2s zone, ZDO.ObjectType type) => IsZoneLoaded(zone);
}

/// <summary>The owner writes its object's position and rotation into the ZDO each frame, which other code reads.</summary>
public partial class ZSyncTransform
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate()
    {
        if (!m_syncPosition || m_nview == null || m_nview.GetZDO() == null || !m_nview.GetZDO().IsOwner()) return;
        m_nview.GetZDO().SetPosition(transform.position);
        m_nview.GetZDO().SetRotation(transform.rotation);
    }
}

public static partial class VanillaPrefabs
{
    /// <summary>For the lead's world start: the player, as in the game, syncs its transform to its ZDO. Call after Register.</summary>
    public static void RegisterTeleport(ZNetScene scene)
    {
        GameObject player = scene.GetPrefab("Player");
        if (player != null && player.GetComponent<ZSyncTransform>() == null) player.AddComponent<ZSyncTransform>();
        if (scene.GetPrefab("Hildir_plainsfortress") != null) return;
        var root = new GameObject("_VanillaPrefabs_Teleport");
        root.SetActive(false);
        // The game's locations whose sites the circles take: a fortress with a 12 m tower of flat roof, and Eikthyr's altar.
        foreach (string name in new[] { "Hildir_plainsfortress", "Eikthyrnir" })
        {
            var location = new GameObject(name);
            location.transform.SetParent(root.transform, false);
            location.AddComponent<Location>();
            scene.m_nonNetViewPrefabs.Add(location);
        }
        var tower = new GameObject("tower") { layer = LayerMask.NameToLayer("static_solid") };
        tower.transform.SetParent(scene.GetPrefab("Hildir_plainsfortress").transform, false);
        BoxCollider walls = tower.AddComponent<BoxCollider>();
        walls.center = new Vector3(0f, 6f, 0f);
        walls.size = new Vector3(10f, 12f, 10f);
    }
}
