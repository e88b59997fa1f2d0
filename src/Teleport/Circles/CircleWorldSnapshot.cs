/*
 * Scans the server's ZDO table for objects of the two circle prefabs and turns each into a
 * CircleInfo record. Get returns every circle sorted by id, Find resolves an id or a nearby
 * position back to a ZDO, and FromZdo builds the record. FromZdo works out the owner, biome and
 * display name. The first time a circle is read by its owner or the server, FromZdo also gives it
 * a GUID stored on the ZDO. Ids have the form "worldUID:guid", and Find splits them at the first
 * colon. Both scans read ZDOMan's private object dictionary through a Harmony field reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PRIRONOR.Teleport.Localization;
using PRIRONOR.Teleport.Public;
using PRIRONOR.Teleport.Rules;
using UnityEngine;

namespace PRIRONOR.Teleport.Circles;

internal static class CircleWorldSnapshot
{
    internal const string UniqueIdKey = "mt_circulo_uid";
    /// <summary>
    /// Field reference to ZDOMan's private m_objectsByID dictionary; both scans enumerate the live
    /// dictionary through it.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> AllObjects =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

    internal static IReadOnlyList<CircleInfo> Get()
    {
        // Clients, and a game with no network or ZDO manager yet, get an empty list, so only the
        // server enumerates.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            return Array.Empty<CircleInfo>();
        List<CircleInfo> results = new List<CircleInfo>();
        // ZDOs store their prefab as this stable hash, so comparing against GetPrefab identifies
        // both circle kinds.
        int ancientPrefab = StringExtensionMethods.GetStableHashCode("MT_CirculoAntiguo");
        int gremioPrefab = StringExtensionMethods.GetStableHashCode("MT_PortalGremio");
        foreach (KeyValuePair<ZDOID, ZDO> pair in AllObjects(ZDOMan.instance))
        {
            ZDO zdo = pair.Value;
            if (zdo == null || (zdo.GetPrefab() != ancientPrefab && zdo.GetPrefab() != gremioPrefab))
                continue;
            // Only the ancient prefab is passed as a world circle; built circles go through the
            // player/guild branch of FromZdo.
            results.Add(FromZdo(zdo, zdo.GetPrefab() == ancientPrefab));
        }
        // Ordinal sorting on id gives the same order on every call, whatever order the dictionary
        // enumerates in.
        results.Sort((left, right) => string.CompareOrdinal(left.Id, right.Id));
        return results.AsReadOnly();
    }

    private static string UniqueId(ZDO zdo)
    {
        string value = zdo.GetString(UniqueIdKey, "");
        if (value.Length > 0)
            return value;
        // Without ownership or server rights no GUID is written, and the empty result leaves the
        // id ending in ":", which makes Find fall back to position.
        if (!zdo.IsOwner() && (ZNet.instance == null || !ZNet.instance.IsServer()))
            return "";
        // The "N" format gives 32 hex digits with no dashes. Storing it on the ZDO keeps the id
        // the same on later reads.
        value = Guid.NewGuid().ToString("N");
        zdo.Set(UniqueIdKey, value);
        return value;
    }

    internal static ZDO Find(string id, Vector3 position)
    {
        if (ZDOMan.instance == null)
            return null;
        // For an id such as "123:abc" the unique part is "abc". A null id, an id with no colon, or
        // one ending in ":" leaves it empty, so only position is matched.
        int separator = id != null ? id.IndexOf(':') : -1;
        string uniqueId = separator >= 0 ? id.Substring(separator + 1) : "";
        int ancientPrefab = StringExtensionMethods.GetStableHashCode("MT_CirculoAntiguo");
        int gremioPrefab = StringExtensionMethods.GetStableHashCode("MT_PortalGremio");
        ZDO nearest = null;
        // The value is compared against squared distance, so the search radius is 2 units: a
        // circle 1.5 units away (2.25) qualifies, one 2.5 away (6.25) does not.
        float nearestDistance = 4f;
        foreach (KeyValuePair<ZDOID, ZDO> pair in AllObjects(ZDOMan.instance))
        {
            ZDO zdo = pair.Value;
            if (zdo == null || (zdo.GetPrefab() != ancientPrefab && zdo.GetPrefab() != gremioPrefab))
                continue;
            // A GUID match returns at once, whatever the distance. With no GUID match, the nearest
            // circle within the radius is returned, or null.
            if (uniqueId.Length > 0 && zdo.GetString(UniqueIdKey, "") == uniqueId)
                return zdo;
            float distance = (zdo.GetPosition() - position).sqrMagnitude;
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = zdo;
            }
        }
        return nearest;
    }

    internal static CircleInfo FromZdo(ZDO zdo, bool isWorld)
    {
        Vector3 position = zdo.GetPosition();
        // World UID is 0 when no network instance exists.
        long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
        int cellX = CircleWorldRules.Cell(CircleWorldRules.Zone(position.x));
        int cellZ = CircleWorldRules.Cell(CircleWorldRules.Zone(position.z));
        // A built circle with no creator recorded (creator 0) is treated as antiguo and defaults
        // to guild ownership.
        bool antiguo = !isWorld && zdo.GetLong(ZDOVars.s_creator, 0L) == 0L;
        // Fallback owner: a world circle is Guild when CircleWorldRules marks its cell as guild,
        // otherwise World; other circles are Guild if antiguo, else Player.
        CircleOwner fallback = isWorld
            ? CircleWorldRules.IsGuild(world, cellX, cellZ)
                ? CircleOwner.Guild
                : CircleOwner.World
            : antiguo
                ? CircleOwner.Guild
                : CircleOwner.Player;
        int ownerValue = zdo.GetInt("mt_circulo_dueno", (int)fallback);
        // A stored owner value outside 0 to 2 is ignored in favour of the fallback.
        CircleOwner owner = ownerValue >= 0 && ownerValue <= 2 ? (CircleOwner)ownerValue : fallback;
        Heightmap.Biome biome = WorldGenerator.instance != null
            ? WorldGenerator.instance.GetBiome(position.x, position.z, 0.02f, false)
            : Heightmap.Biome.None;
        // World circles are named from their cell's rune plus the biome; other circles get a
        // biome-only name.
        string name = isWorld
            ? Tr.Get("tele_circulo_nombre_runa", CircleWorldRules.Rune(world, cellX, cellZ), Tr.Biome(biome))
            : Tr.Get("tele_circulo_nombre_bioma", Tr.Biome(biome));
        // The two trailing longs come from mt_circulo_vendedor and mt_circulo_venta_orden, 0 when
        // unset.
        return new CircleInfo(
            world.ToString(CultureInfo.InvariantCulture) + ":" + UniqueId(zdo), position,
            zdo.GetRotation(), name, biome, isWorld, antiguo, owner,
            zdo.GetLong("mt_circulo_vendedor", 0L), zdo.GetLong("mt_circulo_venta_orden", 0L));
    }
}
