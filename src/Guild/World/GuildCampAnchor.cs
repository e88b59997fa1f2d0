/*
 * Registers the Guild camp prefabs and runs each camp's startup logic. The registrar clones the
 * vanilla banner twice: a hidden, collisionless anchor that carries GuildCampAnchor, and a visible
 * flag. Both are marked so players cannot remove them. When an anchor starts, every peer keeps the
 * ground, clears gateways and begins polling for the lore message. Only the server that owns the
 * anchor's ZDO then upgrades the site, sets the cell's global key and spawns the garrison, which
 * happens once per anchor ZDO.
 */
namespace PRIRONOR.Guild.World
{
    using Jotunn.Entities;
    using Jotunn.Managers;
    using BepInEx.Logging;
    using PRIRONOR.Foundation.Public.World;
    using PRIRONOR.Embedded;
    using PRIRONOR.Guild.Models;
    using UnityEngine;

    internal sealed class GuildCampAnchor : MonoBehaviour
    {
        const string GarrisonCreatedKey = "mt_guild_garrison_v2";
        /// <summary>
        /// Stored in the local player's m_customData, not on the anchor, so the check only looks
        /// for the key and the value "1" is never read back.
        /// </summary>
        const string SanctuaryLoreKey = "mt_guild_sanctuary_lore";

        /// <summary>
        /// Called every 2 seconds by InvokeRepeating on every peer, because it reads only the local
        /// player. A null, dead or data-less player returns without cancelling, so polling
        /// continues until the lore is shown or is found already seen.
        /// </summary>
        void TellSanctuaryLore()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.m_customData == null) return;
            // A character who already has the key stops this anchor's polling at its first tick.
            if (player.m_customData.ContainsKey(SanctuaryLoreKey)) { CancelInvoke("TellSanctuaryLore"); return; }
            // Only a visitor near the threshold in front of the hall gets the lore
            // line, and only once per character.
            GuildCampExpansion.Layout(base.transform, out Vector3 center, out Quaternion rotation);
            // The target point is 8 units along the layout's rotated local +z axis from the layout
            // center, not the anchor's own position.
            Vector3 destination = center + rotation * new Vector3(0f, 0f, 8f);
            Vector3 delta = player.transform.position - destination;
            // Only horizontal distance counts, squared against 25, so height is ignored. For
            // example, a delta of (3, any, 4) gives 25, which is not greater, so the message is
            // shown.
            if (delta.x * delta.x + delta.z * delta.z > 5f * 5f) return;
            player.m_customData[SanctuaryLoreKey] = "1";
            player.Message(MessageHud.MessageType.Center, Localization.Tr.Get("guild_camp_sanctuary_lore"));
            CancelInvoke("TellSanctuaryLore");
        }

        void Start()
        {
            // These three steps run on every peer that instantiates the anchor, before the owner
            // and server checks below.
            NaturalGroundKeeper.Keep(gameObject, 13f);
            GuildCampExpansion.ClearStaticGateways(base.transform);
            InvokeRepeating("TellSanctuaryLore", 3f, 2f);
            ZNetView view = GetComponent<ZNetView>();
            // Everything after this runs only on a server peer that owns this anchor's ZDO and has
            // the scene and zone system available.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZoneSystem.instance == null) return;
            GuildCampMailboxUpgrade.Ensure(view);
            // A prefab is normally instantiated after its ZDO loads, so this self-repair
            // also upgrades camps placed by older builds.
            GuildCampExpansion.Layout(base.transform, out Vector3 center, out Quaternion rotation);
            // GuildCampAccess.Obsolete is the predicate for old pieces, with 19 as the size
            // argument around the layout center. It runs after the mailbox upgrade and before the
            // expansion and fixes are ensured.
            GeneratedSiteUpgrade.Apply(view, center, rotation, 19f, GuildCampAccess.Obsolete, false, false);
            GuildCampExpansion.Ensure(view);
            GuildCampFixes.Ensure(view);
            Vector3 flag = base.transform.position;
            // The cell comes from the anchor's world position. For example, x = 1000 gives zone
            // floor(1032 / 64) = 16, then cell floor(16 / 8) = 2. The key is set on every server
            // start, whether or not it already exists.
            int cellX = GuildCampCellRules.Cell(GuildCampCellRules.Zone(flag.x));
            int cellZ = GuildCampCellRules.Cell(GuildCampCellRules.Zone(flag.z));
            ZoneSystem.instance.SetGlobalKey(GuildCampCellRules.GlobalKey(cellX, cellZ));
            var infantry = ZNetScene.instance.GetPrefab("MT_Guild_Guard_Infantry");
            var archer = ZNetScene.instance.GetPrefab("MT_Guild_Guard_Archer");
            // A missing guard prefab returns before the marker is set, so a later start with the
            // prefabs registered can still spawn the garrison.
            if (infantry == null || archer == null) return;
            // A small ZDO marker keeps the garrison from being spawned again after restarts.
            ZDO root = view.GetZDO();
            if (root.GetBool(GarrisonCreatedKey, false)) return;
            // The marker is written before any spawn and also covers the adventurers below. If
            // MT_Aventurero is missing on this run, they are never spawned for this anchor.
            root.Set(GarrisonCreatedKey, true);
            Transform anchor = base.transform;
            // The infantry spawns 2 units to the anchor's right and the archer 2 units to its
            // left, both 1.5 units forward and facing the anchor's rotation.
            ZNetScene.instance.SpawnObject(anchor.position + anchor.right * 2f + anchor.forward * 1.5f, anchor.rotation, infantry);
            ZNetScene.instance.SpawnObject(anchor.position - anchor.right * 2f + anchor.forward * 1.5f, anchor.rotation, archer);
            var prefab = ZNetScene.instance.GetPrefab("MT_Aventurero");
            if (prefab == null) return;
            // The two adventurers stand 3.5 units behind the anchor and 2 units to each side.
            // Their yaws are fixed world angles of 90 and 270 degrees, not relative to the
            // anchor's rotation.
            ZNetScene.instance.SpawnObject(anchor.position + anchor.forward * -3.5f + anchor.right * -2f, Quaternion.Euler(0f, 90f, 0f), prefab);
            ZNetScene.instance.SpawnObject(anchor.position + anchor.forward * -3.5f + anchor.right * 2f, Quaternion.Euler(0f, 270f, 0f), prefab);
        }
    }

    internal static class GuildCampAnchorPrefabRegistrar
    {
        internal const string PrefabName = "MT_Guild_Camp_Banner_v2";
        internal const string FlagPrefabName = "MT_Guild_Camp_Flag_v2";

        internal static bool Register(ManualLogSource logger)
        {
            // Registration is idempotent on the anchor name alone; if the anchor exists, the flag
            // is not checked.
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null) return true;
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "piece_banner01");
            if (prefab == null) { logger.LogWarning("Guild camp banner could not be cloned from vanilla piece_banner01."); return false; }
            // Players cannot remove the camp banner.
            Piece visibleBanner = prefab.GetComponent<Piece>();
            if (visibleBanner != null) visibleBanner.m_canBeRemoved = false;
            // Renderers and colliders are disabled after the model is applied. That hides anything
            // present in the hierarchy at that point, including inactive children.
            GuildPieceModel.Apply(prefab, "gremio_estandarte", false, logger, false);
            // The anchor itself is hidden and has no collision.
            foreach (var material in prefab.GetComponentsInChildren<Renderer>(true)) material.enabled = false;
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            prefab.AddComponent<GuildCampAnchor>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
            // The flag gets the same model and removal lock but keeps its renderers and colliders
            // and has no GuildCampAnchor. If cloning it fails, the method still returns true.
            GameObject flag = PrefabManager.Instance.CreateClonedPrefab(FlagPrefabName, "piece_banner01");
            if (flag != null)
            {
                Piece visibleFlag = flag.GetComponent<Piece>();
                if (visibleFlag != null) visibleFlag.m_canBeRemoved = false;
                GuildPieceModel.Apply(flag, "gremio_estandarte", false, logger, false);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(flag, true));
            }
            logger.LogInfo("Registered Guild camp banner anchor for its persistent garrison.");
            return true;
        }
    }
}
