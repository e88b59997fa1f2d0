/*
 * Adds a guild mailbox to a camp that lacks one, once per anchor object. Only the server-side
 * owner of the anchor acts. A flag in the anchor's ZDO records that the check was done, whether a
 * mailbox was found nearby or a new one was spawned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Guild.World
{
    internal static class GuildCampMailboxUpgrade
    {
        private const string UpgradeKey = "mt_guild_mailbox_v1";

        internal static void Ensure(ZNetView anchor)
        {
            if (anchor == null || !anchor.IsValid() || !anchor.IsOwner() || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            var zdo = anchor.GetZDO();
            if (zdo.GetBool(UpgradeKey, false)) return;
            var prefab = ZNetScene.instance.GetPrefab("MT_BuzonGremio");
            if (prefab == null) return;
            // Applying (2.5, 0, -9) in the anchor's frame turned 180° equals an offset of (-2.5,
            // 0, 9) in the anchor's own frame.
            var rotation = anchor.transform.rotation * Quaternion.Euler(0f, -180f, 0f);
            var position = anchor.transform.position + rotation * new Vector3(2.5f, 0f, -9f);
            var loaded = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(1, 0, true), loaded, null);
            var prefabHash = "MT_BuzonGremio".GetStableHashCode();
            // A mailbox already within 3 m of the target (squared distance under 9) counts as
            // present; the flag is set and nothing is spawned.
            for (var index = 0; index < loaded.Count; index++)
                if (loaded[index].GetPrefab() == prefabHash && (loaded[index].GetPosition() - position).sqrMagnitude < 9f)
                {
                    zdo.Set(UpgradeKey, true);
                    return;
                }
            // Ground height replaces the anchor's y when the zone system is available.
            if (ZoneSystem.instance != null)
                ZoneSystem.instance.GetGroundHeight(position, out position.y);
            ZNetScene.instance.SpawnObject(position, rotation, prefab);
            zdo.Set(UpgradeKey, true);
        }
    }
}
