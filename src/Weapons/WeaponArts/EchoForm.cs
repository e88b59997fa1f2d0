/*
 * Drives a weapon art as a fixed number of timed pulses along one aim line. Each pulse draws a
 * line for every peer and tests all hostile characters against either a thrust capsule or a
 * horizontal arc. Execute reads the aim and pulse count once, then on each pulse takes the current
 * chest position, sends the line through EchoVfxRpc and runs HitPulse. EchoVfxRpc calls back into
 * Play on every peer, which bounds the received values before Show draws them. Subclasses change
 * the aim, count, silent display, drawing or per-target effect through the virtual members.
 */
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Spears;
using static Skills;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts
{
    /// Shared behaviour for the synchronized visible echoes. Each form
    /// supplies its aim and its repeat count; timing, hit checking, death and
    /// the common effect call are shared.
    internal class EchoForm : WeaponArtForm
    {
        /// <summary>
        /// Seconds between pulses; a three-pulse echo hits at 0, 0.16 and 0.32 seconds.
        /// </summary>
        internal const float Interval = 0.16f;
        /// <summary>
        /// Set at construction: true tests targets against a capsule along the aim, false tests
        /// them against a horizontal arc around the execution's forward.
        /// </summary>
        private readonly bool _thrust;
        internal EchoForm(bool thrust)
        {
            _thrust = thrust;
        }

        /// <summary>
        /// Read once per execution, so the direction stays fixed while the origin follows the
        /// player's chest on each pulse.
        /// </summary>
        protected virtual Vector3 Aim(WeaponArtExecution e)
        {
            return e.Forward;
        }

        protected virtual int PulseCount(WeaponArtExecution e)
        {
            return e.Pulses;
        }

        /// <summary>
        /// When true, the line is still sent for a silent execution; hits happen either way.
        /// </summary>
        protected virtual bool ShowsWhenSilent => false;

        /// <summary>
        /// Applied to each target that passed the shape and line-of-sight checks; overrides can
        /// replace the default hit.
        /// </summary>
        protected virtual void Strike(
            WeaponArtExecution e,
            Character target,
            Vector3 center,
            Vector3 direction)
        {
            e.Hit(target, center, direction);
        }

        internal override IEnumerator Execute(WeaponArtExecution e)
        {
            int pulses = PulseCount(e);
            Vector3 direction = Aim(e);
            // ValidNow is rechecked before every pulse, so an execution that becomes invalid stops
            // before its next hit.
            for (int pulse = 0; pulse < pulses && e.ValidNow; pulse++)
            {
                // Ends the whole echo once the player is more than 3 units (squared 9) from the
                // execution's position.
                if ((e.Player.transform.position - e.Position).sqrMagnitude > 9f)
                    yield break;

                Vector3 origin = e.Chest;
                Vector3 end = e.End(origin, direction, e.Range);
                if (!e.Silent || ShowsWhenSilent)
                    EchoVfxRpc.Send(e.Def.Id, e.Chest, end, pulse);

                HitPulse(e, origin, end, direction);
                // No wait follows the last pulse, so the coroutine ends right after its final hit.
                if (pulse + 1 < pulses)
                    yield return Delay;
            }
        }

        internal virtual void Play(
            WeaponArtDefinition d,
            Vector3 start,
            Vector3 end,
            int pulse)
        {
            // Play runs on every peer with received values, so a pulse outside 0 to Pulses - 1 or
            // a line longer than 12 units (squared 144) is dropped.
            if (pulse < 0 || pulse >= d.Pulses || (end - start).sqrMagnitude > 144f)
                return;
            Player player = Player.m_localPlayer;
            // Lines starting more than 100 units from the local player are not drawn; with no
            // local player this check is skipped.
            if (player != null && (player.transform.position - start).sqrMagnitude > 10000f)
                return;
            Show(d, start, end, pulse);
        }

        protected virtual void Show(
            WeaponArtDefinition d,
            Vector3 start,
            Vector3 end,
            int pulse)
        {
            Presentation.EchoVisualPool.Show(
                d.Skill == SkillType.Spears,
                start,
                end,
                d.Color,
                pulse,
                d.Width);

            // Sound needs a graphics device and the sound option; a skill-specific swing name is
            // passed first, with the sword swing as the second name.
            if (!Jotunn.Managers.GUIManager.IsHeadless() &&
                Presentation.SwordPresentationConfig.AbilitySounds)
                Presentation.SwordVanillaFx.SpawnFirst(
                    start,
                    null,
                    d.Skill == SkillType.Spears ? "sfx_spear_throw" :
                    d.Skill == SkillType.Axes ? "sfx_axe_swing" : "sfx_knife_swing",
                    "sfx_sword_swing");
        }

        /// Linear checks prevent a single swing from damaging one target
        /// several times without using several raycasts per nearby character.
        private void HitPulse(
            WeaponArtExecution e,
            Vector3 origin,
            Vector3 end,
            Vector3 direction)
        {
            List<Character> all = SwordQuery.All;
            Vector3 segment = end - origin;
            // Floored so the projection below never divides by zero when end equals origin.
            float lengthSq = Mathf.Max(0.0001f, segment.sqrMagnitude);
            // ValidNow is also checked per target, so an execution that ends partway through the
            // list hits no further targets.
            for (int i = 0; i < all.Count && e.ValidNow; i++)
            {
                Character target = all[i];
                if (!WeaponArtExecution.Hostile(e.Player, target))
                    continue;
                Vector3 center = target.GetCenterPoint();
                Vector3 toTarget = center - origin;
                if (Physics.Linecast(
                        origin,
                        center,
                        WeaponArtExecution.Obstacles,
                        QueryTriggerInteraction.Ignore))
                    continue;
                if (_thrust)
                {
                    // along is the distance ahead of the origin on the aim, and closest is the
                    // nearest point on the segment. For example, a target 2 units ahead and 0.5 to
                    // the side of a 4-unit segment gives along 2 and a squared offset of 0.25.
                    float along = Vector3.Dot(toTarget, direction);
                    Vector3 closest = origin + segment * Mathf.Clamp01(
                        Vector3.Dot(toTarget, segment) / lengthSq);
                    if (!EchoHitRules.InThrust(
                            along,
                            (center - closest).sqrMagnitude,
                            segment.magnitude,
                            e.Def.Width,
                            target.GetRadius()))
                        continue;
                }
                else
                {
                    // The arc test compares only the horizontal offset with the execution's
                    // forward and passes the vertical offset as height; the definition's Width is
                    // given as the arc's degrees.
                    Vector3 flatTarget = Vector3.ProjectOnPlane(toTarget, Vector3.up);
                    if (!EchoHitRules.InArc(
                            Vector3.Dot(flatTarget, e.Forward),
                            flatTarget.sqrMagnitude,
                            toTarget.y,
                            e.Range,
                            e.Def.Width,
                            target.GetRadius()))
                        continue;
                }
                Strike(e, target, center, direction);
            }
        }

        /// <summary>
        /// One cached wait object is reused by every pulse of every echo.
        /// </summary>
        private static readonly WaitForSeconds Delay = new WaitForSeconds(Interval);
    }
}
