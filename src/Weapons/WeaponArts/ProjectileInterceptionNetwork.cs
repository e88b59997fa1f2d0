/*
 * Destroys hostile projectiles near a player, across the network when needed. TryBreak destroys an
 * unnetworked or locally owned projectile at once, and otherwise sends an RPC to the projectile's
 * owner. On that owner, Receive re-resolves both objects, checks that the request came from the
 * caster's owner, and reapplies Eligible. It then destroys the projectile only when the caster
 * uses a sword or polearm. A Game.Start patch registers the RPC, and TryBreak registers it again
 * if needed.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;
using static Skills;

namespace PRIRONOR.Weapons.WeaponArts
{
    internal static class ProjectileInterceptionNetwork
    {
        private const string RpcName = "MT_Weapons_InterceptProjectile";
        /// <summary>
        /// Reads the projectile's private m_owner field, the character credited with firing it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> Owner =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        private static readonly int Obstacles = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// Maps each projectile to the time before which further destroy requests are ignored. It
        /// is cleared when a new router is registered and whenever it reaches 256 entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, double> Last =
            new Dictionary<ZDOID, double>();
        private static ZRoutedRpc _router;

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance)
                return;
            // Timestamps kept under the previous router are dropped along with it.
            Last.Clear();
            _router = ZRoutedRpc.instance;
            _router.Register<ZDOID, ZDOID>(RpcName, Receive);
        }

        internal static void TryBreak(Player player, Projectile projectile)
        {
            if (!Eligible(player, projectile))
                return;
            ZNetView view = projectile.GetComponent<ZNetView>();
            // Without a valid network view, the projectile is destroyed only on this peer.
            if (view == null || !view.IsValid())
            {
                Object.Destroy(projectile.gameObject);
                return;
            }
            if (view.IsOwner())
            {
                ZNetScene.instance?.Destroy(projectile.gameObject);
                return;
            }
            // Registers again if the router changed since the last registration; otherwise this
            // does nothing.
            Register();
            if (_router == null)
                return;
            SwordProfiler.CountRpc();
            // The request goes only to the peer owning the projectile and carries both ids so that
            // peer can check them again.
            _router.InvokeRoutedRPC(
                view.GetZDO().GetOwner(),
                RpcName,
                player.GetZDOID(),
                view.GetZDO().m_uid);
        }

        private static void Receive(long sender, ZDOID casterId, ZDOID projectileId)
        {
            if (ZNetScene.instance == null)
                return;
            GameObject casterObject = ZNetScene.instance.FindInstance(casterId);
            GameObject projectileObject = ZNetScene.instance.FindInstance(projectileId);
            Player player = casterObject != null ? casterObject.GetComponent<Player>() : null;
            Projectile projectile = projectileObject != null
                ? projectileObject.GetComponent<Projectile>()
                : null;
            ZNetView caster = casterObject != null ? casterObject.GetComponent<ZNetView>() : null;
            ZNetView view = projectileObject != null
                ? projectileObject.GetComponent<ZNetView>()
                : null;
            // Only the peer owning the caster may ask, and only the projectile's owner acts;
            // eligibility is checked again with this peer's positions.
            if (caster == null || !caster.IsValid() || sender != caster.GetZDO().GetOwner() ||
                view == null || !view.IsValid() || !view.IsOwner() ||
                !Eligible(player, projectile))
                return;
            // The weapon skill is checked only here, on the owner; requests from other skills are
            // ignored.
            SkillType skill = player.GetCurrentWeapon()?.m_shared?.m_skillType ?? SkillType.None;
            switch (skill)
            {
                case SkillType.Swords:
                case SkillType.Polearms:
                    double now = Time.timeAsDouble;
                    // Repeated requests for one projectile within 0.1 seconds are ignored, so a
                    // second request 0.05 seconds after the first does nothing.
                    if (Last.TryGetValue(projectileId, out double next) && now < next)
                        return;
                    if (Last.Count >= 256)
                        Last.Clear();
                    Last[projectileId] = now + 0.1;
                    ZNetScene.instance.Destroy(projectile.gameObject);
                    break;
            }
        }

        private static bool Eligible(Player player, Projectile projectile)
        {
            if (player == null || projectile == null || player.IsDead() || player.IsTeleporting())
                return false;
            Character owner = Owner(projectile);
            if (owner == null || owner == player || !BaseAI.IsEnemy(player, owner))
                return false;
            Vector3 playerCenter = player.GetCenterPoint();
            Vector3 position = projectile.transform.position;
            // Requires the projectile to be within 42 units of the player's center with no
            // obstacle layer between them, and its owner to be an enemy other than the player.
            return (position - playerCenter).sqrMagnitude <= 42f * 42f &&
                   !Physics.Linecast(
                       playerCenter,
                       position,
                       Obstacles,
                       QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>
    /// Registers the RPC each time Game.Start finishes.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class ProjectileInterceptionRegistration
    {
        private static void Postfix()
        {
            ProjectileInterceptionNetwork.Register();
        }
    }
}
