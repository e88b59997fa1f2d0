/*
 * Runs the elemental sword techniques for the local player: swamp, frost and fire bursts around
 * the player, and a timed line of lightning strikes. Each effect is shown and broadcast through
 * ElementalTechniqueVfx before damage is applied to hostile characters inside the radius. Damage
 * is a share of the current weapon's total damage. ElementalTechniqueVfx sends the effect to other
 * clients over a routed RPC, and receivers check size, ownership and bounds before showing it.
 */
using System.Collections;
using Jotunn.Managers;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Rules;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    internal sealed class ElementalTechniqueRuntime : System.IDisposable
    {
        /// <summary>
        /// One shared wait object is reused for every strike delay.
        /// </summary>
        private static readonly WaitForSeconds LightningDelay = new WaitForSeconds(0.12f);
        private readonly SwordPlayerSession _session;
        private readonly MonoBehaviour _host;
        private Coroutine _lightning;
        /// <summary>
        /// A single HitData is refilled for each target, so DamageRadius must set every field it
        /// needs on each hit.
        /// </summary>
        private readonly HitData _hit = new HitData();
        internal ElementalTechniqueRuntime(SwordPlayerSession session)
        {
            _session = session;
            _host = MTSwordPlugin.Current;
        }
        internal void Execute(SwordTechniqueDefinition definition, bool firstCharge = true)
        {
            // Only the local, owning, living, non-teleporting player runs techniques.
            Player player = _session.Player; if (!Valid(player)) return;
            ItemDrop.ItemData weapon = ((Humanoid)player).GetCurrentWeapon();
            if (weapon?.m_shared == null) return;
            float total = weapon.GetDamage().GetTotalDamage();
            if (definition.Id == "thunder_judgment")
            {
                // A new judgment restarts any strike sequence still running rather than running
                // two at once.
                if (_lightning != null) _host.StopCoroutine(_lightning);
                _lightning = _host.StartCoroutine(Strike(definition.Range, total * .6f));
                return;
            }
            Vector3 center = player.transform.position;
            float radius = definition.Range;
            HitData.DamageTypes damage = default;
            int hash = 0;
            int kind;
            float stagger = 0f;
            if (definition.Id == "swamp_fist")
            {
                center += player.transform.forward * 1.5f;
                radius = 4f;
                damage.m_poison = total * .5f;
                // Kind codes tell Show which effect to play: 0 swamp, 1 thunder, 2 ice, 3 and 4
                // wrath, where 4 marks the first charge.
                kind = 0;
            }
            else if (definition.Id == "frozen_tide")
            {
                damage.m_frost = total * .4f;
                hash = "Frost".GetStableHashCode();
                kind = 2;
                // Frost also opens a counter window on the session before the burst lands.
                _session.OpenCounter(true);
            }
            else if (definition.Id == "north_wrath")
            {
                damage.m_fire = total * .5f;
                stagger = 1.5f;
                kind = firstCharge ? 4 : 3;
            }
            else return;
            // Only wrath scales its spike count with the Swords skill; other kinds send 4.
            int spikes = kind >= 3
                ? SwordElementalVisuals.WrathSpikes(player.GetSkillLevel(Skills.SkillType.Swords))
                : 4;
            ElementalTechniqueVfx.Broadcast(player, kind, center, radius, spikes);
            DamageRadius(player, center, radius, damage, stagger, hash, weapon);
        }
        private IEnumerator Strike(float range, float damage)
        {
            try
            {
                Player player = _session.Player;
                // The look direction is flattened to the ground plane, so strikes march
                // horizontally.
                Vector3 direction = player.GetLookDir(); direction.y = 0f;
                direction.Normalize();
                int count = TechniqueParityRules.LightningCount(range);
                for (int i = 1; i <= count; i++)
                {
                    yield return LightningDelay;
                    if (!Valid(player)) yield break;
                    // Strikes are spaced evenly out to the full range: range 12 with 4 strikes
                    // lands at 3, 6, 9 and 12 units.
                    Vector3 point = player.transform.position + direction * (i * range / count);
                    // Each point is snapped to solid ground found from 10 units above, when the
                    // zone system can report it.
                    if (ZoneSystem.instance != null &&
                        ZoneSystem.instance.GetSolidHeight(point + Vector3.up * 10f,
                                                           out float ground, 20))
                        point.y = ground;
                    ElementalTechniqueVfx.Broadcast(player, 1, point, 2.5f);
                    HitData.DamageTypes hit = default; hit.m_lightning = damage;
                    DamageRadius(player, point, 2.5f, hit, 1f, 0, player.GetCurrentWeapon());
                }
            }
            finally { _lightning = null; }
        }
        private void DamageRadius(Player player, Vector3 center, float radius,
                                  HitData.DamageTypes damage, float stagger, int status,
                                  ItemDrop.ItemData weapon)
        {
            System.Collections.Generic.List<Character> targets = SwordQuery.All;
            for (int i = 0; i < targets.Count; i++)
            {
                Character target = targets[i];
                if (!SwordTechniqueManager.Hostile(player, target)) continue;
                // Distance is measured to the target's transform position, not its center point.
                if ((target.transform.position - center).sqrMagnitude > radius * radius) continue;
                PRIRONOR.Weapons.Techniques.AirSlash.AirSlashHitWriter.Fill(_hit, player, damage,
                    (short)(weapon?.m_shared?.m_toolTier ?? 0), target.GetCenterPoint(),
                    (target.transform.position - player.transform.position).normalized);
                // Elemental hits grant no skill experience and carry the status hash chosen by the
                // caller (frost, or none).
                _hit.m_statusEffectHash = status; _hit.m_skill = Skills.SkillType.None;
                _hit.m_staggerMultiplier = stagger;
                
                // If player is currently empowered, amplify this elemental hit by 25%
                if (MTSwordPlugin.Current?.Empowerment?.IsActive(player.GetPlayerID()) == true)
                    _hit.m_damage.Modify(1.25f);
            
                // Talents see the hit before the target takes it.
                PRIRONOR.Weapons.Talents.WeaponTalents.Hit(target, _hit, false);
                target.Damage(_hit);
            }
        }
        private static bool Valid(Player player)
        {
            return player != null && player == Player.m_localPlayer && player.IsOwner() &&
                !player.IsDead() && !player.IsTeleporting();
        }
        public void Dispose()
        {
            // Stops a running strike sequence when the runtime is torn down.
            if (_lightning != null && _host != null) _host.StopCoroutine(_lightning);
            _lightning = null;
        }
    }

    internal static class ElementalTechniqueVfx
    {
        private const string Rpc = "MT_Sword_ElementalPresentation_v2";
        private static ZRoutedRpc _router;
        internal static void Register()
        {
            // Registers once per ZRoutedRpc instance, and registers again when a new router
            // replaces the old one.
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            _router = ZRoutedRpc.instance;
            _router.Register<ZDOID, ZPackage>(Rpc, Receive);
        }
        internal static void Broadcast(Humanoid player, int kind, Vector3 point, float radius, int spikes = 4)
        {
            spikes = Mathf.Clamp(spikes, 1, 6);
            // Plays locally first, so the caster sees the effect even offline or when not owner.
            Show(kind, point, radius, player != null ? player.transform : null, spikes);
            if (player == null || !player.IsOwner() || ZRoutedRpc.instance == null) return;
            Register();
            ZPackage package = new ZPackage();
            package.Write(kind); package.Write(point); package.Write(radius); package.Write(spikes);
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, player.GetZDOID(), package);
        }
        private static void Receive(long sender, ZDOID id, ZPackage package)
        {
            // Drops the sender's own echo, headless servers and packets of any other size.
            if (ZNet.instance == null || sender == ZNet.GetUID() || package == null ||
                (package.Size() != 20 && package.Size() != 24) || GUIManager.IsHeadless()) return;
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            // The sender must own the ZDO of the named object, and that object must be a Humanoid.
            if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender ||
                instance.GetComponent<Humanoid>() == null) return;
            int kind, spikes = 4; Vector3 point; float radius;
            try
            {
                kind = package.ReadInt(); point = package.ReadVector3(); radius = package.ReadSingle();
                if (package.Size() == 24) spikes = package.ReadInt();
            }
            catch (System.IO.EndOfStreamException) { return; }
            // Rejects unknown kinds, non-finite values, radii outside (0, 8], and points more than
            // 40 units from the sender (1600 = 40²).
            if (kind < 0 || kind > 4 ||
                !Finite(point.x) || !Finite(point.y) || !Finite(point.z) || !Finite(radius) ||
                radius <= 0f || radius > 8f || (point - instance.transform.position).sqrMagnitude > 1600f) return;
            Show(kind, point, radius, instance.transform, Mathf.Clamp(spikes, 1, 6));
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static void Show(int kind, Vector3 point, float radius, Transform carrier, int spikes)
        {
            if (GUIManager.IsHeadless() || MTSwordPlugin.Current == null) return;
            if (kind == 0) SwordElementalVisuals.Swamp(point, radius);
            else if (kind == 1) SwordElementalVisuals.Thunder(point);
            else if (kind == 2) SwordElementalVisuals.Ice(point, radius, carrier);
            else if (kind == 3 || kind == 4)
                SwordElementalVisuals.Wrath(point, radius, spikes, kind == 4);
        }
    }
}
