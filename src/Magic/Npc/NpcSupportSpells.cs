using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.WorldParity;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Runtime;

namespace PRIRONOR.Magic.Npc
{
    // Hechizos de apoyo del propio NPC. Cada uno aplica su efecto y su visual al destino (el propio
    // lanzador o su aliado), sin tiempo de lanzamiento.
    internal static class NpcSupportSpells
    {
        // Lanza un apoyo del NPC sobre 'target'. Devuelve true si el objetivo era válido.
        internal static bool Cast(Humanoid actor, Character target, string id, float power)
        {
            // Every spell is first checked against the target. A dead or null target returns false
            // before any effect.
            if (!NpcSupportTargets.IsAlly(actor, target)) return false;
            switch (id)
            {
                case "curar":           Heal(actor, target, NpcMagicRules.HealAmount(20f * power, 0.15f * power, target.GetMaxHealth())); return true;
                case "curacion_mayor":  Heal(actor, target, NpcMagicRules.HealAmount(50f * power, 0.30f * power, target.GetMaxHealth())); return true;
                // Regeneration and the minor shield always apply to the caster as well. The target
                // check stops the caster from getting the effect twice.
                case "regeneracion":    Status(actor, actor, SupportStatusKind.Regeneration, 4f * power); if (target != actor) Status(actor, target, SupportStatusKind.Regeneration, 4f * power); return true;
                case "escudo_menor":    Status(actor, actor, SupportStatusKind.Shield, NpcSupportRules.BarrierCapacity(id, power)); if (target != actor) Status(actor, target, SupportStatusKind.Shield, NpcSupportRules.BarrierCapacity(id, power)); return true;
                case "piel_piedra":     SupportTargetAuthority.Send(actor, target, SupportOperation.StoneSkin, SupportStatusKind.Shield, 300f * power, 30f); return true;
                case "antidoto":        SupportTargetAuthority.Send(actor, target, SupportOperation.Cleanse, SupportStatusKind.Shield); return true;
                case "santuario":       NpcSanctuary.Create(actor, power); return true;
                // La purga absoluta daña a los enemigos del área y además limpia a los aliados alcanzados.
                case "purga_absoluta":  PurgeEnemies(actor, power); break;
            }
            // Radii: curacion_total, renacer and fortaleza_divina use 10, the purge uses its own
            // area, barrera_sagrada uses 6, and every other id uses 8. An id with no case in
            // either switch still returns true without any effect.
            float area = id == "curacion_total" || id == "renacer" ? 10f :
                         id == "fortaleza_divina" ? 10f :
                         id == "purga_absoluta" ? SupportSpellRules.PurgeArea(1f) :
                         id == "barrera_sagrada" ? 6f : 8f;
            var list = MagicQuery.All;
            for (int i = 0; i < list.Count; i++)
            {
                Character other = list[i];
                if (!NpcSupportTargets.IsAreaAlly(other)) continue;
                // Distances are compared squared to avoid a square root. A radius of 8 compares
                // against 64.
                if ((other.transform.position - actor.transform.position).sqrMagnitude > area * area) continue;
                switch (id)
                {
                    case "curacion_area": Heal(actor, other, NpcMagicRules.HealAmount(35f * power, 0.20f * power, other.GetMaxHealth())); break;
                    case "curacion_total": Status(actor, other, SupportStatusKind.Vigor, 35f); Heal(actor, other, other.GetMaxHealth()); Status(actor, other, SupportStatusKind.Regeneration, 4f * power); break;
                    case "escudo_grupo": Status(actor, other, SupportStatusKind.Shield, NpcSupportRules.BarrierCapacity(id, power)); break;
                    case "barrera_sagrada": Status(actor, other, SupportStatusKind.SacredBarrier, NpcSupportRules.BarrierCapacity(id, power)); break;
                    case "resistencia": Status(actor, other, SupportStatusKind.Resistance); break;
                    case "purificacion_area": SupportTargetAuthority.Send(actor, other, SupportOperation.Cleanse, SupportStatusKind.Shield); break;
                    case "renacer": Heal(actor, other, other.GetMaxHealth()); Status(actor, other, SupportStatusKind.Rebirth); break;
                    case "purga_absoluta": SupportTargetAuthority.Send(actor, other, SupportOperation.Cleanse, SupportStatusKind.Shield); break;
                    case "fortaleza_divina": Status(actor, other, SupportStatusKind.Fortress, Definitions.SupportParityRules.ScaledBarrier(1500f, power, 2f, 6, other.GetMaxHealth())); break;
                    case "aura_sagrada": Status(actor, other, SupportStatusKind.Shield, NpcSupportRules.BarrierCapacity(id, power)); Status(actor, other, SupportStatusKind.Regeneration, 4f * power); break;
                }
            }
            return true;
        }

        private static void PurgeEnemies(Humanoid actor, float power)
        {
            float area = SupportSpellRules.PurgeArea(1f);
            var list = MagicQuery.All;
            for (int i = 0; i < list.Count; i++)
            {
                Character other = list[i];
                // Enemies are filtered separately from the allies the area loop reaches, so the
                // purge never hurts an ally.
                if (other == null || other == actor || other.IsDead() || !BaseAI.IsEnemy(actor, other)) continue;
                if ((other.transform.position - actor.transform.position).sqrMagnitude > area * area) continue;
                var target = other.GetSEMan();
                NpcGodSpells.Hit(actor, other, MagicFx.Damage(MagicPowerRules.CastPower(power, 1f, 6), 0f, 0f, 0f, 0f, 0f, 0f, 0f, Definitions.SupportSpellRules.PurgeSpirit(
                    target.HaveStatusEffect("Poison".GetStableHashCode()), target.HaveStatusEffect("Burning".GetStableHashCode()))), 0f, 1f);
                MagicFx.Visual("fx_DvergerMage_Support_start", other.GetCenterPoint());
            }
        }

        // Curación: visual en el destino, envío a su autoridad y efecto de mano luminosa delante de
        // quien la canaliza.
        private static void Heal(Character actor, Character target, float amount)
        {
            MagicFx.Visual("sfx_Potion_health_medium", target.transform.position + Vector3.up);
            SupportTargetAuthority.Send(actor, target, SupportOperation.Heal, SupportStatusKind.Shield, amount);
            CharacterMagicVisuals.HealHand(actor.transform.position + Vector3.up * 1.5f + actor.transform.forward * 0.9f);
        }
        // Barrera/estado: lo envía a la autoridad del objetivo.
        private static void Status(Character actor, Character target, SupportStatusKind kind, float value = 0f) { SupportTargetAuthority.Send(actor, target, SupportOperation.Status, kind, value); }
    }

    // El santuario de un NPC: un área que regenera a los aliados durante veinte segundos.
    // Es un objeto con su propio reloj.
    internal sealed class NpcSanctuary : MonoBehaviour
    {
        private Humanoid _actor;
        private float _power, _elapsed, _tick;

        internal static void Create(Humanoid actor, float power)
        {
            SanctuaryTotemVisual.Create(actor.transform.position, 8f, 20f);
            GameObject go = new GameObject("MT_NpcSanctuary");
            go.transform.position = actor.transform.position;
            var zone = go.AddComponent<NpcSanctuary>();
            zone._actor = actor;
            zone._power = power;
        }

        private void Update()
        {
            // Only the owner keeps the zone alive. If the caster dies, goes missing or loses
            // ownership, the zone is removed.
            if (_actor == null || _actor.IsDead() || !_actor.IsOwner()) { Destroy(gameObject); return; }
            // Accumulated time is capped at the seconds left out of 20, so a long frame cannot add
            // ticks beyond the twentieth. For example, with elapsed = 19.5 and deltaTime = 2, only
            // 0.5 is added.
            _tick += Mathf.Min(Time.deltaTime, Mathf.Max(0f, 20f - _elapsed));
            _elapsed += Time.deltaTime;
            // A while loop rather than an if, so a frame longer than a second can still apply
            // every whole tick.
            while (_tick >= 1f)
            {
                _tick -= 1f;
                var list = MagicQuery.All;
                for (int i = 0; i < list.Count; i++)
                {
                    Character ally = list[i];
                    if (!NpcSupportTargets.IsAreaAlly(ally)) continue;
                    if ((ally.transform.position - transform.position).sqrMagnitude > 8f * 8f) continue;
                    ally.Heal(NpcMagicRules.HealAmount(8f * _power, 0.02f * _power, ally.GetMaxHealth()));
                    CharacterMagicVisuals.Heal(ally);
                }
            }
            // Removal happens after the ticks, so the last second still heals.
            if (_elapsed >= 20f) Destroy(gameObject);
        }

        // Si el componente se desactiva de otra manera, se retira el área.
        private void OnDisable() { Destroy(gameObject); }
    }

    // Viabilidad y amenaza de los aliados y del propio actor, compartida por el juicio de apoyo y
    // las utilidades. Todo es local y O(n) sobre los personajes en carga, sin persistencia.
    internal static class NpcSupportTargets
    {
        private static readonly int Poison = "Poison".GetStableHashCode();
        private static readonly int Burning = "Burning".GetStableHashCode();

        // El jugador de cuya pandilla es aliado el NPC (0 si no tiene).
        internal static long Leader(Character actor)
        {
            ICompanionPartyService party; long leader;
            // Without a party service, or without a leader, the result is 0, which callers treat
            // as having no party.
            return Foundation.Kernel.MTFoundationPlugin.TryGetCompanionParty(out party) && party.TryGetLeaderId(actor, out leader) ? leader : 0L;
        }

        // ¿Es un objetivo legítimo de apoyo? Uno mismo, cualquier aliado de área o alguien de su
        // misma pandilla (de su misma facción si no tiene líder).
        internal static bool IsAlly(Character actor, Character target)
        {
            if (target == null || target.IsDead()) return false;
            if (actor == target || IsAreaAlly(target)) return true;
            long party = Leader(actor);
            // With no leader, any character of the same faction counts as an ally.
            if (party == 0) return actor.m_faction == target.m_faction;
            var player = target as Player;
            // A player is matched by their player id against the leader. Anyone else counts if
            // they share the same leader.
            return player == null ? Leader(target) == party : player.GetPlayerID() == party;
        }
        // ¿Lo alcanza una curación o purificación grupal? Un jugador, un domado o un personaje con
        // líder, siempre que esté vivo.
        internal static bool IsAreaAlly(Character target)
        {
            return target != null && !target.IsDead() && (target.IsPlayer() || target.IsTamed() || Leader(target) != 0L);
        }

        // ¿Hay una amenaza real al alcance? Un jugador enemigo solo cuenta dentro del 60 % del radio;
        // cualquier otro enemigo, solo si ya tiene al actor por objetivo.
        internal static bool IsThreatened(Character actor, float radius)
        {
            float limit = radius * radius;
            var list = MagicQuery.All;
            for (int i = 0; i < list.Count; i++)
            {
                Character other = list[i];
                if (other == null || other == actor || other.IsDead() || !BaseAI.IsEnemy(actor, other)) continue;
                float distance = (other.transform.position - actor.transform.position).sqrMagnitude;
                if (distance > limit) continue;
                if (other is Player)
                {
                    // 0.36 on the squared limit equals 60% of the radius. For example, a radius of
                    // 10 gives 100, and 36 is 6 squared.
                    if (distance <= limit * 0.36f) return true;
                }
                else
                {
                    MonsterAI mob = other.GetComponent<MonsterAI>();
                    // A non-player enemy counts as a threat only when it is already targeting this
                    // actor, not just by being close.
                    if (mob != null && mob.GetTargetCreature() == actor) return true;
                }
            }
            return false;
        }

        internal static bool HasAilment(Character actor) { SEMan se = actor.GetSEMan(); return se.HaveStatusEffect(Poison) || se.HaveStatusEffect(Burning); }
    }
}
