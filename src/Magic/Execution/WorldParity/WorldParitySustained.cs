/*
 * Runs the per-pulse step of three sustained spells, choosing the handler by spell id. The earth
 * pillar keeps its state in static fields across pulses. BeginPillar clears the rock, the next
 * pulse raises one under the caster and starts a movement operation, and later pulses regrow it
 * under the caster's feet and push them up until a stop condition is met. EndPillar releases the
 * movement token.
 */
using PRIRONOR.Foundation.Public.Movement;
using System;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity
{
    internal static class WorldParitySustained
    {
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
        private static Vector3 _pillarStart;
        private static float _lastDust;
        private static WorldRock _pillar;
        private static PillarOperation _pillarMove;
        private static IMovementToken _pillarToken;

        internal static SpellOutcome Pulse(Player p, Definitions.MagicSpellDefinition s, MagicCastContext ctx)
        {
            // A missing player or spell fails, and an unknown id returns Fired without doing
            // anything.
            if (p == null || s == null)
            {
                return SpellOutcome.Failed;
            }
            if (s.Id == "pilar_tierra")
            {
                return EarthPillarPulse(p, s, ctx);
            }
            if (s.Id == "relampago")
            {
                return WindSpells.ThunderLance(p, s, ctx);
            }
            if (s.Id == "electric")
            {
                return ElectricPulse(p, s, ctx);
            }
            return SpellOutcome.Fired;
        }
        internal static void BeginPillar()
        {
            _pillar = null;
        }
        internal static void EndPillar()
        {
            // The fields are cleared before Dispose, so a second call finds no token and does
            // nothing.
            IMovementToken token = _pillarToken;
            _pillarToken = null;
            _pillarMove = null;
            if (token != null) token.Dispose();
        }
        private static SpellOutcome EarthPillarPulse(Player p, Definitions.MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Only the first pulse after BeginPillar builds the rock; if Create returns null, the
            // field stays null and the next pulse tries again.
            if (_pillar == null)
            {
                Vector3 at = p.transform.position;
                RaycastHit first;
                // The ray starts 0.5 m above the caster, reaches 40 m down and ignores triggers;
                // without a hit, the caster's own position becomes the base.
                _pillarStart = Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out first, 40f, GroundMask, QueryTriggerInteraction.Ignore) ? first.point : at;
                if (!PrivateArea.CheckAccess(_pillarStart, 3f, true, false))
                {
                    p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magic_cant_raise_ground_here"));
                    return SpellOutcome.Failed;
                }
                _pillar = WorldRock.Create(_pillarStart, new Vector3(2.6f, 0.3f, 2.6f), false);
                if (_pillar == null)
                {
                    return SpellOutcome.Failed;
                }
                // Disposes any earlier token before a new operation takes its place; if Start
                // fails, _pillarMove stays null and only distance or height can end the pillar.
                EndPillar();
                _pillarMove = new PillarOperation();
                if (!WorldParityMovement.Start(_pillarMove, out _pillarToken))
                {
                    _pillarMove = null;
                }
                MagicFx.Visual("vfx_RockDestroyed", _pillarStart, 0.8f);
                MagicFx.Visual("sfx_rock_destroyed", _pillarStart);
                WorldStatusEffects.Restart(p, "MT_Magic_WorldEarthFall");
                MagicParticles.Earth(_pillarStart, 1.2f, 1.5f);
            }
            // Released turns true once the movement system calls Stop on the operation, and from
            // then on every pulse fails.
            if (_pillarMove != null && _pillarMove.Released)
            {
                return SpellOutcome.Failed;
            }
            Vector3 delta = p.transform.position - _pillarStart;
            delta.y = 0f;
            // More than 1.3 m of horizontal drift from the base ends the pillar; height plays no
            // part in this test.
            if (delta.sqrMagnitude > 1.3f * 1.3f)
            {
                return SpellOutcome.Failed;
            }
            float height = p.transform.position.y - _pillarStart.y;
            if (height >= 80f)
            {
                return SpellOutcome.Failed;
            }
            // The rock spans from 2 m under the base up to newHeight, which sits 0.05 m below the
            // feet and is never less than 0.3 m. Example: a caster 5 m above the base gives
            // newHeight 4.95, scale y 6.95 and centre y base+1.475, so bottom = base-2 and top =
            // base+4.95.
            float newHeight = Mathf.Max(0.3f, height - 0.05f);
            _pillar.Place(new Vector3(_pillarStart.x, _pillarStart.y + (newHeight - 2f) * 0.5f, _pillarStart.z), new Vector3(2.6f, newHeight + 2f, 2.6f));
            // Dust is throttled to one burst every 0.3 s, however often pulses arrive.
            if (Time.time >= _lastDust)
            {
                _lastDust = Time.time + 0.3f;
                MagicParticles.Earth(_pillarStart + UnityEngine.Random.insideUnitSphere * 0.6f, 1f, 0.5f);
            }
            // The upward push raises the height measured by the next pulse, so the column keeps
            // growing under the caster.
            p.ForceJump(Vector3.up * 4.5f);
            return SpellOutcome.Useful;
        }
        private static SpellOutcome ElectricPulse(Player p, Definitions.MagicSpellDefinition s, MagicCastContext ctx)
        {
            Vector3 origin = MagicFx.CastOrigin(p);
            Vector3 dir = MagicFx.AimDir(p);
            // The bolt reaches 30 m along the aim unless the ray meets something on these layers
            // first, characters included.
            Vector3 end = origin + dir * 30f;
            int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "character", "character_net");
            RaycastHit hit;
            if (Physics.Raycast(origin, dir, out hit, 30f, mask, QueryTriggerInteraction.Ignore))
            {
                end = hit.point;
            }
            ElectricArcVisual.Spawn(origin, end, new Color(0.62f, 0.88f, 1f), 0.4f, 0.28f, 0f);
            MagicFx.Visual("vfx_eikthyr_lightning", end);
            MagicFx.Visual("sfx_staff_lightning_fire", origin);
            // any is set before the damage lands, so Useful means a living enemy within 3.5 m of
            // the end point was struck, not that its health dropped.
            var enemies = MagicFx.EnemiesInRadius(p, end, 3.5f);
            bool any = false;
            for (int i = 0; i < enemies.Count; i++)
            {
                Character c = enemies[i];
                if (c == null || c.IsDead())
                {
                    continue;
                }
                any = true;
                HitData hit2 = new HitData();
                hit2.m_point = c.GetCenterPoint();
                hit2.m_dir = dir;
                hit2.m_damage = MagicFx.Damage(ctx.Power, 5f, 0f, 0f, 0f, 0f, Definitions.MagicPowerRules.Base(2) * 0.8f, 0f, 0f);
                hit2.m_pushForce = 20f;
                hit2.m_staggerMultiplier = 2f;
                hit2.SetAttacker(p);
                c.Damage(hit2);
                CharacterMagicVisuals.Electric(c, 2f);
            }
            if (!any)
            {
                return SpellOutcome.Fired;
            }
            return SpellOutcome.Useful;
        }
        /// <summary>
        /// Step keeps the operation alive until Stop flips Released, which EarthPillarPulse checks
        /// on every pulse.
        /// </summary>
        private sealed class PillarOperation : IMovementOperation
        {
            internal bool Released;

            public bool Step(float deltaTime)
            {
                return !Released;
            }

            public void Stop(MovementStopReason reason)
            {
                Released = true;
            }
        }
    }
}
