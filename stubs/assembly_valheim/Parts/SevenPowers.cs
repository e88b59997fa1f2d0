// Stand-in for the game's cloth colliders (the MagicaCloth2 capsule the equipment's cloth collides with) and the game members the SevenPowers part reads.
using System;
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;

namespace MagicaCloth2
{
    public abstract partial class ColliderComponent : MonoBehaviour
    {
        public Vector3 center;
        protected Vector3 size;

        public void SetSize(float x, float y, float z) { size = new Vector3(x, y, z); }

        public Vector3 GetSize() { return size; }

        public float GetScale() { return transform.lossyScale.x; }
    }

    public partial class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction { X, Y, Z }

        public Direction direction;
        public bool reverseDirection;
        public bool alignedOnCenter = true;

        public Vector3 GetLocalDir()
        {
            Vector3 dir = direction == Direction.X ? Vector3.right : direction == Direction.Y ? Vector3.up : Vector3.forward;
            return reverseDirection ? -dir : dir;
        }
    }
}

public partial class VisEquipment
{
    private List<ColliderComponent> m_clothColliders = new List<ColliderComponent>();
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public enum AiTarget { Enemy, FriendHurt, Friend }

        public partial class SharedData
        {
            public float m_aiAttackRangeMin;
            public float m_aiAttackMaxAngle = 5f;
            public AiTarget m_aiTargetType;
        }
    }
}

public partial class Attack
{
    public float m_attackHeight = 1f;
    public float m_attackRayWidth;
    public float m_attackAngle = 90f;
}

public partial class SEMan
{
    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) RemoveStatusEffect(se.NameHash(), quiet);
    }
}

public partial class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public partial class Chat
{
    /// <summary>The local player says text: a chat line with the speaker's name.</summary>
    public void SendText(Talker.Type type, string text)
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        // The line only goes to this chat's own output, upper-cased for a shout, whereas the
        // game's SendText routes the message over the network to every player.
        AddString(name + ": " + (type == Talker.Type.Shout ? text.ToUpperInvariant() : text));
    }
}

public partial class ZoneSystem
{
    /// <summary>A key of the "name value" form: true when present, with the text after the name.</summary>
    public bool GetGlobalKey(string name, out string value)
    {
        string key = name.ToLowerInvariant();
        foreach (string entry in m_globalKeys)
        {
            if (entry == key) { value = ""; return true; }
            if (entry.StartsWith(key + " ", StringComparison.Ordinal)) { value = entry.Substring(key.Length + 1); return true; }
        }
        value = null;
        return false;
    }
}

public partial class WorldGenerator
{
    public Heightmap.Biome GetBiome(float wx, float wy) => GetBiome(wx, wy, 0.02f, false);
}

public partial class ZDOMan
{
    /// <summary>Collects the ZDOs of a prefab; a single pass here, so it reports the scan complete.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in AllZDOs())
            if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        // The index is only bumped, never read, so each call rescans every ZDO and appends its
        // matches again; two calls with one list leave each match in it twice.
        index++;
        return true;
    }
}

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

public partial class WearNTear
{
    public float m_health = 100f;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
}

public partial class MonsterAI
{
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public float m_randomCircleInterval = 2f;
    public bool m_fleeIfNotAlerted;
}

public partial class Inventory
{
    /// <summary>One new stack of the named item prefab, or null when the prefab is unknown or there is no room.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool ignoreInventorySize)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        // Unlike the game's AddItem, which records the crafter on the new item, this stub ignores
        // crafterID, crafterName, pickedUp and ignoreInventorySize, and the single-item AddItem
        // alone decides whether there is room.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        return AddItem(item) ? item : null;
    }
}

public partial class BaseAI
{
    protected StaticTarget FindClosestStaticPriorityTarget()
    {
        StaticTarget best = null;
        float bestDistance = float.MaxValue;
        foreach (StaticTarget target in UnityEngine.Object.FindObjectsByType<StaticTarget>(FindObjectsSortMode.None))
        {
            if (!target.m_primaryTarget) continue;
            float distance = Vector3.Distance(transform.position, target.transform.position);
            if (distance < bestDistance) { best = target; bestDistance = distance; }
        }
        return best;
    }

    protected StaticTarget FindRandomStaticTarget(float maxDistance)
    {
        var near = new List<StaticTarget>();
        foreach (StaticTarget target in UnityEngine.Object.FindObjectsByType<StaticTarget>(FindObjectsSortMode.None))
            if (target.m_randomTarget && Vector3.Distance(transform.position, target.transform.position) <= maxDistance) near.Add(target);
        return near.Count == 0 ? null : near[UnityEngine.Random.Range(0, near.Count)];
    }
}

public partial class WearNTear
{
    private List<Renderer> m_renderers = new List<Renderer>();

    /// <summary>
    /// The empty body drops every hit, so a piece here never loses health from damage sent to it,
    /// unlike the game's pieces.
    /// </summary>
    private void RPC_Damage(long sender, HitData hit) { }
}

public static partial class VanillaPrefabs
{
    private static readonly ItemRow[] SevenPowersItems =
    {
        new ItemRow("PlayerUnarmed", ItemDrop.ItemData.ItemType.Hands, 1, Skills.SkillType.Unarmed, 10f),
        new ItemRow("CapeFeather", ItemDrop.ItemData.ItemType.Shoulder, 1, Skills.SkillType.None, 0f, 1f),
    };

    /// <summary>The player's bare fists (its unarmed weapon) and the feather cape that the powers clone or wear.</summary>
    public static void RegisterSevenPowers(ZNetScene scene, ObjectDB db)
    {
        var root = new GameObject("_VanillaPrefabs_SevenPowers");
        root.SetActive(false);
        AddItems(SevenPowersItems, root.transform, scene, db);
        Humanoid player = scene.GetPrefab("Player").GetComponent<Humanoid>();
        if (player.m_unarmedWeapon == null) player.m_unarmedWeapon = scene.GetPrefab("PlayerUnarmed").GetComponent<ItemDrop>();
    }
}

public partial class BaseAI
{
    /// <summary>Walks after the object, running when it is far, and stops close to it.</summary>
    protected void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, distance > 10f);
    }
}
