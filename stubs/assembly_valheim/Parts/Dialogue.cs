// Stand-in for the game's members that the Dialogue part calls (map pins, messages, weather and day, world biome, emotes, character points and states): plain, one-biome world.
using System.Collections.Generic;
using UnityEngine;

namespace Splatform
{
    public partial struct PlatformUserID
    {
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The world's biome layout: rings about the start, Meadows first, the others farther out, the rings again
/// every 3 km to the world's edge; a zone lies wholly in the ring of its centre.</summary>
public partial class WorldGenerator
{
    private static WorldGenerator s_instance;
    private static readonly float[] s_ringEdges = { 1000f, 1300f, 1600f, 1900f, 2200f, 2500f, 2750f, 3000f };
    private static readonly Heightmap.Biome[] s_rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    public static WorldGenerator instance => s_instance ??= new WorldGenerator();

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        float distance = new Vector2(zone.x, zone.y).magnitude * 64f % 3000f;
        int ring = 0;
        while (distance >= s_ringEdges[ring]) ring++;
        return s_rings[ring];
    }
}

public partial class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isFreezing;
}

/// <summary>Day count and day/night from the network time; one clear environment.</summary>
public partial class EnvMan
{
    private readonly EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };
    private float m_windIntensity;

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public float GetWindIntensity() => m_windIntensity;

    public float GetDayFraction() => ZNet.instance == null ? 0.5f : (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => ZNet.instance == null ? 0 : (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);

    public static bool IsNight()
    {
        if (instance == null) return false;
        float fraction = instance.GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }
}

public partial class AnimalAI : BaseAI
{
}

public partial class MonsterAI
{
    public bool m_passiveAggresive;
}

public partial class Ship : MonoBehaviour
{
}

public static partial class ZDOVars
{
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_emoteID = "emoteID".GetStableHashCode();
}

public partial class ZDO
{
    public void Set(int hash, int value, bool okForNotOwner) => Set(hash, value);
}

public partial class Chat
{
    public void AddString(string text) => Debug.Log("[Chat] " + text);
}

public partial class Inventory
{
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);
}

public partial class VisEquipment
{
    public int GetModelIndex() => m_modelIndex;
}

public partial class Character
{
    public Transform m_head;
    public Transform m_eye;
    protected HitData m_lastHit;

    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : GetEyePoint();

    public Vector3 GetTopPoint()
    {
        Collider collider = GetComponent<Collider>();
        return collider != null ? new Vector3(transform.position.x, collider.bounds.max.y, transform.position.z) : transform.position + Vector3.up * 2f;
    }

    /// <summary>The walking or running speed that the fixed step moves the body with.</summary>
    public Vector3 GetVelocity()
    {
        if (IsDead() || !CanMove() || m_moveDir.sqrMagnitude <= 0.0001f) return Vector3.zero;
        float speed = IsSwimming() ? m_swimSpeed : (m_run ? m_runSpeed : m_speed);
        return new Vector3(m_moveDir.x, 0f, m_moveDir.z).normalized * speed * Mathf.Min(1f, m_moveDir.magnitude);
    }

    public bool InInterior() => false;

    /// <summary>Sitting is the "sit" emote that the character's ZDO holds.</summary>
    public bool IsSitting() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_emote, "") == "sit";
}

public partial class Player
{
    public float m_maxStamina = 50f;
    public float m_maxCarryWeight = 300f;
    private float m_stamina = 50f;
    private int m_emoteID;
    private bool m_placeMode;
    private bool m_attachedToShip;
    private Ship m_standingOnShip;

    public static Player GetPlayer(long playerID) => s_players.Find(p => p != null && p.GetPlayerID() == playerID);

    public bool InBed() => IsSleeping();
    public bool InPlaceMode() => m_placeMode;
    public bool IsAttachedToShip() => m_attachedToShip;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public float GetStaminaPercentage() => m_maxStamina <= 0f ? 0f : m_stamina / m_maxStamina;

    public bool IsEncumbered()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) weight += item.m_shared.m_weight * item.m_stack;
        return weight > m_maxCarryWeight;
    }

    /// <summary>Starts an emote: its name and a new id go into the player's ZDO, which the next update plays.</summary>
    public void StartEmote(string emote, bool oneshot = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1);
        zdo.Set(ZDOVars.s_emote, emote);
    }

    /// <summary>Takes up an emote id that changed in the ZDO and plays its animation trigger.</summary>
    private void UpdateEmote()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        int id = zdo.GetInt(ZDOVars.s_emoteID, 0);
        if (id == m_emoteID) return;
        m_emoteID = id;
        string emote = zdo.GetString(ZDOVars.s_emote, "");
        if (m_zanim != null && emote.Length > 0) m_zanim.SetTrigger("emote_" + emote);
    }
}
