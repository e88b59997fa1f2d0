/*
 * Sits on every Character and routes support and control operations, such as heals, shields, stone
 * skin, cleanses, seals, slows, stagger, flash and ice prison, to the peer that owns the target.
 * Send applies the caster's talent scaling. It then runs Apply directly when this client owns the
 * target, or packs the values into an RPC. Receive runs on the owner, checks the packet's caster,
 * ranges, distance and ally or enemy relation, and then calls Apply, which performs the operation
 * on the local character. A Harmony postfix on Character.Awake adds this component along with
 * other per-character magic endpoints.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Npc;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Talents;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    internal sealed class SupportTargetAuthority : MonoBehaviour
    {
        private const string RpcName = "MT_Magic_SupportParity_v1";
        /// <summary>
        /// Cleanse removes any of these effects the target has; the first entry must stay Poison,
        /// because CleansePoison removes only index 0.
        /// </summary>
        private static readonly int[] CleanseHashes =
        {
            "Poison".GetStableHashCode(), "Burning".GetStableHashCode(),
            "Frost".GetStableHashCode(), "Cold".GetStableHashCode(),
            "Freezing".GetStableHashCode(), "Wet".GetStableHashCode(),
            "Tared".GetStableHashCode(), "Smoked".GetStableHashCode()
        };
        /// <summary>
        /// Layers that block line of sight for ice prison; a hit on any of them between caster and
        /// target cancels the prison.
        /// </summary>
        private static readonly int IcePrisonObstacles =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                "vehicle");
        private Character _character;
        private ZNetView _view;
        internal float NextBarrierStagger;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            // RPC handlers are registered only for a valid network view, so characters without one
            // can never receive support operations.
            if (_view != null && _view.IsValid())
            {
                _view.Register<ZPackage>(RpcName, Receive);
                _view.Register<long>("MT_Magic_ShadowDispel_v1", ReceiveShadowDispel);
                FlashShadowDispel.Restore(_character, _view);
            }
        }

        private void ReceiveShadowDispel(long sender, long ends)
            => FlashShadowDispel.Receive(_character, _view, sender, ends);

        /// <summary>
        /// Returns true only when the operation was applied on this client; for a remote target the
        /// RPC is sent and false is returned, because the outcome is decided on the owner.
        /// </summary>
        internal static bool Send(Character caster, Character target, SupportOperation operation,
            SupportStatusKind kind = SupportStatusKind.Shield, float value = 0f,
            float duration = 0f)
        {
            if (caster == null || target == null || target.IsDead()) return false;
            // Talent scaling happens here on the sender, so Receive and Apply get final values and
            // never apply talents again.
            if (caster is Player casterPlayer)
            {
                if (operation == SupportOperation.Status)
                    MagicTalentEffects.Status(casterPlayer, target, kind, ref value, ref duration);
                else if (operation == SupportOperation.Heal)
                    value = MagicTalentEffects.DirectHealing(casterPlayer, target, value);
                else if (operation == SupportOperation.StoneSkin)
                {
                    MagicTalentModifiers stone = MagicTalentProvider.Instance.For(casterPlayer,
                        MagicSchool.Earth);
                    // Focus adds 0.10 to the Earth Power multiplier; with Power 1.0 and Focus on,
                    // a shield value of 50 becomes 55.
                    value *= stone.Power + (stone.Focus ? 0.10f : 0f);
                    duration *= stone.Duration;
                }
            }

            var authority = target.GetComponent<SupportTargetAuthority>();
            // Targets without this component or with an invalid view are rejected, and no RPC is
            // sent.
            if (authority == null || authority._view == null
                || !authority._view.IsValid()) return false;
            if (authority._view.IsOwner())
                return authority.Apply(caster, operation, kind, value, duration);
            // Packet field order is caster id, operation, kind, value, duration; Receive must read
            // them back in exactly this order.
            var package = new ZPackage();
            package.Write(caster.GetZDOID());
            package.Write((int)operation);
            package.Write((int)kind);
            package.Write(value);
            package.Write(duration);
            authority._view.InvokeRPC(RpcName, package);
            return false;
        }

        private void Receive(long sender, ZPackage packet)
        {
            // Only the owner acts on a packet; other peers drop it.
            if (_view == null || !_view.IsValid() || !_view.IsOwner()
                || ZNetScene.instance == null) return;
            ZDOID casterId = packet.ReadZDOID();
            var casterObject = ZNetScene.instance.FindInstance(casterId);
            Character caster = casterObject != null
                ? casterObject.GetComponent<Character>() : null;
            var casterView = casterObject != null ? casterObject.GetComponent<ZNetView>() : null;
            // The caster object must exist, be alive and be owned by the peer that sent the
            // packet, so a packet is honored only from the client that controls the named caster.
            if (caster == null || caster.IsDead() || casterView == null
                || casterView.GetZDO() == null
                || casterView.GetZDO().GetOwner() != sender) return;
            var operation = (SupportOperation)packet.ReadInt();
            var kind = (SupportStatusKind)packet.ReadInt();
            float value = packet.ReadSingle();
            float duration = packet.ReadSingle();
            // The range checks rely on enum order, with Heal first and HealPulse last among
            // operations and Shield to Blind among kinds. Values must be finite and within 0 to
            // 100000, durations within 0 to 216, and the caster within 80 units (squared distance
            // 6400).
            if ((int)operation < (int)SupportOperation.Heal
                || (int)operation > (int)SupportOperation.HealPulse
                || (int)kind < (int)SupportStatusKind.Shield
                || (int)kind > (int)SupportStatusKind.Blind
                || float.IsNaN(value) || float.IsInfinity(value)
                || float.IsNaN(duration) || float.IsInfinity(duration)
                || value < 0f || duration < 0f || duration > 216f || value > 100000f
                || (caster.transform.position - transform.position).sqrMagnitude > 6400f) return;
            // These operations are meant for foes and need an enemy target; every other operation
            // needs an ally.
            bool enemyOperation = operation == SupportOperation.Seal
                || operation == SupportOperation.Stagger || operation == SupportOperation.Slow
                || operation == SupportOperation.Flash
                || operation == SupportOperation.IcePrison;
            // Player casters are checked with the player ally and enemy rules; non-player casters
            // may only use ally operations, on targets that NpcSupportTargets counts as their
            // allies.
            if (caster is Player casterPlayer
                ? !(enemyOperation ? SupportSpellTargets.IsEnemy(casterPlayer, _character)
                    : SupportSpellTargets.IsAlly(casterPlayer, _character))
                : enemyOperation || !NpcSupportTargets.IsAlly(caster, _character)) return;
            Apply(caster, operation, kind, value, duration);
        }

        private bool Apply(Character caster, SupportOperation operation,
            SupportStatusKind kind, float value, float duration)
        {
            // The owner check is repeated here because Send calls Apply directly on its local
            // path.
            if (_character == null || _character.IsDead() || !_view.IsOwner()) return false;
            if (operation == SupportOperation.IcePrison)
            {
                var toTarget = caster.GetCenterPoint() - _character.GetCenterPoint();
                // Ice prison fails beyond 32 units or when a blocking layer lies between the two
                // center points.
                if (toTarget.sqrMagnitude > 32f * 32f || Physics.Linecast(caster.GetCenterPoint(),
                    _character.GetCenterPoint(), IcePrisonObstacles,
                    QueryTriggerInteraction.Ignore)) return false;
                var hit = new HitData
                {
                    m_point = _character.GetCenterPoint(),
                    m_skill = Skills.SkillType.ElementalMagic,
                    m_statusEffectHash = IceChillStatusEffect.Hash
                };
                // Frost damage is the value clamped to 1..120, with 30 used when the value is 0 or
                // less; a value of 200 deals 120.
                hit.m_damage.m_frost = Mathf.Clamp(value > 0f ? value : 30f, 1f, 120f);
                hit.SetAttacker(caster);
                _character.Damage(hit);
                return true;
            }
            if (operation == SupportOperation.Flash)
            {
                return ApplyFlash(caster, duration);
            }
            if (operation == SupportOperation.StoneSkin)
            {
                // If AddStatusEffect returns null, the existing stone skin is reused, so its
                // duration is refreshed instead of the cast failing.
                StatusEffect stone = _character.GetSEMan().AddStatusEffect(
                    StoneSkinStatusEffect.Hash, true, 0, value) ?? _character.GetSEMan()
                    .GetStatusEffect(StoneSkinStatusEffect.Hash);
                if (stone == null) return false;
                stone.m_ttl = duration;
                if (stone is StoneSkinStatusEffect defence)
                    defence.ConfigureDuration(duration);
                return true;
            }
            if (operation == SupportOperation.Heal
                || operation == SupportOperation.HealPulse)
            {
                // The wounded test is taken before healing; the result reports whether the heal
                // did anything, using a 0.01 tolerance below max health.
                bool wasWounded = _character.GetHealth() < _character.GetMaxHealth() - 0.01f;
                SupportCareHealing.Apply(caster, _character, value);
                if (operation == SupportOperation.HealPulse)
                {
                    CharacterMagicVisuals.Heal(_character, 1f);
                    return wasWounded;
                }
                // A wounded target with a positive duration gets the networked lingering heal
                // visual; otherwise it gets an instant glow, larger for heals of 60 or more.
                if (wasWounded && duration > 0f)
                {
                    ElementalVfxRpc.Send(ElementalVisual.FairyHeal,
                        _character.transform.position, Vector3.zero, duration, 0f, 0f, 0f,
                        default(Color), default(Color), "", _character.GetZDOID(),
                        default(ZDOID), true);
                }
                else
                {
                    CharacterMagicVisuals.Heal(_character, value >= 60f ? 2.5f : 1.5f);
                }

                // The potion sound plays only for instant heals with no duration.
                if (duration <= 0f)
                    MagicFx.Visual("sfx_Potion_health_medium", _character.transform.position + Vector3.up);
                return wasWounded;
            }
            if (operation == SupportOperation.Cleanse
                || operation == SupportOperation.CleansePoison)
            {
                // CleansePoison checks only the first hash; Cleanse walks the whole list and
                // reports whether anything was removed.
                int count = operation == SupportOperation.CleansePoison
                    ? 1 : CleanseHashes.Length;
                bool removed = false;
                for (int index = 0; index < count; index++)
                {
                    if (!_character.GetSEMan().HaveStatusEffect(CleanseHashes[index])) continue;
                    _character.GetSEMan().RemoveStatusEffect(CleanseHashes[index], false);
                    removed = true;
                }
                return removed;
            }
            if (operation == SupportOperation.Stagger)
            {
                _character.Stagger((_character.transform.position
                    - caster.transform.position).normalized);
                return true;
            }
            // Slow forces the Slow kind unless Blind was asked for, so one operation can apply
            // either effect.
            if (operation == SupportOperation.Slow && kind != SupportStatusKind.Blind)
                kind = SupportStatusKind.Slow;
            if (operation == SupportOperation.Seal)
            {
                kind = SupportStatusKind.Seal;
                if (_character is Player sealedPlayer)
                {
                    // The sealed player's highest rank over all schools up to Summoning feeds the
                    // default control resistance, 0.05 per rank; at rank 4 that is 0.2.
                    int rank = 0; for (int index = 0; index <= (int)MagicSchool.Summoning; index++)
                        rank = Math.Max(rank, MagicProgressionRuntime.GetRank(
                            sealedPlayer, (MagicSchool)index));
                    float control = SupportParitySpells.PlayerControlResistance != null
                        ? SupportParitySpells.PlayerControlResistance(sealedPlayer) : rank * .05f;
                    duration = SupportParityRules.PlayerSealDuration(duration, control);
                }
                else if (!_character.IsTamed())
                {
                    var tameable = _character.GetComponent<Tameable>();
                    if (tameable != null)
                    {
                        ZDO ZDO = _view.GetZDO();
                        // On untamed tameable creatures the seal sets back taming progress by the
                        // value, clamped to 0..1, times the full taming time; with value 0.25 and
                        // taming time 1800, 450 is taken from the time left, never going below 0.
                        float left = ZDO.GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime);
                        ZDO.Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f,
                            left - Mathf.Clamp01(value) * tameable.m_tamingTime));
                    }
                }
                _character.Stagger((_character.transform.position
                    - caster.transform.position).normalized);
            }
            var manager = _character.GetSEMan();
            // As with stone skin, a null add falls back to the effect already present so repeated
            // casts refresh it.
            StatusEffect status = manager.AddStatusEffect(
                SupportStatusEffects.Hash(kind), true, 0, value) ?? manager.GetStatusEffect(
                SupportStatusEffects.Hash(kind));
            if (status == null) return false;
            if (status is SupportParityStatusEffect care) care.CareSource = caster;
            // A duration of 0 keeps the status effect's own time to live; visuals then use
            // whatever time to live the effect ends up with.
            if (duration > 0f) status.m_ttl = duration;
            if (operation == SupportOperation.Seal)
                SupportParityVisuals.Seal(_character, status.m_ttl);
            else if (SupportParityStatusEffect.IsBarrier(kind))
                SupportParityVisuals.BarrierShell(_character, kind, status.m_ttl);
            return true;
        }

        private bool ApplyFlash(Character caster, float duration)
        {
            // Flash needs a living player caster, an enemy target, a finite duration from 6 to 9,
            // and a distance within 40 units; anything else does nothing.
            if (!(caster is Player) || caster.IsDead()
                || !SupportSpellTargets.IsEnemy((Player)caster, _character)
                || float.IsNaN(duration) || float.IsInfinity(duration)
                || duration < 6f || duration > 9f
                || (caster.transform.position - transform.position).sqrMagnitude
                > 40f * 40f) return false;
            // Targets that FlashShadowDispel counts as shadows are handled by the dispel path and
            // are not blinded.
            if (FlashShadowDispel.IsShadow(_character))
                return FlashShadowDispel.Begin(_character, _view);
            int blindness = SupportStatusEffects.Hash(SupportStatusKind.Blind);
            var manager = _character.GetSEMan();
            var status = manager.AddStatusEffect(blindness, true) ?? manager.GetStatusEffect(blindness);
            if (status == null) return false;
            status.m_ttl = duration;
            // Besides the Blind effect, the target loses its current target and is staggered away
            // from the caster.
            FlashBlindness.LoseTarget(_character);
            _character.Stagger((_character.transform.position
                - caster.transform.position).normalized);
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class SupportTargetAuthorityRegistration
    {
        /// <summary>
        /// Runs after every Character.Awake, attaching the per-character magic endpoints and then
        /// restoring summon lifetime and skeleton escort state.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            AlliedAnimalBuff.Attach(__instance);
            PRIRONOR.Magic.Execution.Net.TransfusionDamageRpc.Endpoint(__instance);
            PRIRONOR.Magic.Execution.Net.VitalLinkAuthority.Endpoint(__instance);
            PRIRONOR.Magic.Presentation.Vfx.LifeTetherView.Attach(__instance);
            // The component is added only if missing, so its Awake registers the RPC handlers once
            // per character.
            if (__instance.GetComponent<SupportTargetAuthority>() == null)
                __instance.gameObject.AddComponent<SupportTargetAuthority>();
            SupportSummonLifetime.Restore(__instance.gameObject);
            SupportSkeletonEscort.Restore(__instance);
        }
    }
}
