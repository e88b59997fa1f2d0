/*
 * Defines six weapon art forms, each an iterator that WeaponArtRuntime steps from a coroutine. A
 * form yields null to wait one frame, or a cached WaitForSeconds to pause between pulses. Forms
 * with Moves set to true drive the player through e.Movement. They queue a Jump or Warp and then
 * poll Pending until the movement step has consumed it. Every loop and wait rechecks e.ValidNow,
 * so a form stops once its execution is no longer valid. Visuals come from WeaponArtVfx, and hits
 * are passed to the execution's Radius, Cone and Hit helpers.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts;

internal sealed class DragonForm : WeaponArtForm {
    /// <summary>
    /// Returning true makes WeaponArtRuntime.Start acquire a movement token and attach a
    /// WeaponArtMovement. Without it e.Movement stays null and the null-forgiving dereferences
    /// below would throw.
    /// </summary>
    internal override bool Moves => true;

    internal override System.Collections.IEnumerator Execute(WeaponArtExecution e) {
        WeaponArtVfx.Curls(e.Position + Vector3.up * 0.3f, Vector3.up, 5, e.Def.Color, 1.2f);
        // Each movement step then resets the tracked peak altitude to the current height, so the
        // top of the leap is not recorded as a fall height.
        e.Movement!.SuppressFall = true;
        // Queued only; the velocity of 22 forward and 13 up is applied on the next movement Step.
        e.Movement.Jump(e.Forward * 22f + Vector3.up * 13f);
        while (e.Movement.Pending && e.ValidNow) yield return null;
        // The ground check is ignored for the first 0.25 s, because the player is still grounded
        // at takeoff. The loop gives up after 1.6 s. For example, grounded at 0.1 s keeps waiting,
        // grounded at 0.5 s exits, and at 1.6 s it exits even in midair.
        float start = Time.time;
        while (e.ValidNow && Time.time - start < 1.6f && (Time.time - start < 0.25f || !e.Player.IsOnGround()))
            yield return null;
        if (!e.ValidNow) yield break;
        // The slam is centred where the player is now, on landing or at the timeout, not where the
        // art began.
        Vector3 ground = e.Player.transform.position;
        WeaponArtVfx.Wave(ground + Vector3.up * 0.15f, Vector3.up, e.Def.Color, e.Range);
        WeaponArtVfx.Spin(ground + Vector3.up * 0.5f, e.Range * 0.9f, 8, 1f, e.Def.Color, 1.4f);
        WeaponArtVfx.Beam(ground + Vector3.up * 6f, ground, e.Def.Color);
        // Skipped when no camera instance exists.
        GameCamera.instance?.AddShake(ground, 18f, 0.8f, false);
        e.Radius(ground, e.Range);
    }
}

internal sealed class SpearGuardForm : WeaponArtForm {
    /// <summary>
    /// Static, so one 0.5 s wait object is shared by every execution of this form.
    /// </summary>
    private static readonly WaitForSeconds Delay = new(0.5f);
    internal override System.Collections.IEnumerator Execute(WeaponArtExecution e) {
        // EquipmentChanged and WeaponArtRuntime.Dispose remove this same effect hash.
        e.Player.GetSEMan()?.AddStatusEffect(SpearGuardEffect.Hash, resetTime: true);
        WeaponArtVfx.Wave(e.Chest + e.Forward * 0.8f, e.Forward, e.Def.Color, 1.4f);
        // With zero Pulses, only the status effect and the opening wave happen.
        for (int i = 0; i < e.Def.Pulses && e.ValidNow; i++) {
            // Re-read every pulse from the player's current facing, so the cone follows the player
            // turning between pulses.
            Vector3 dir = WeaponArtExecution.Flat(e.Player.transform.forward, e.Forward);
            // Chest height is 1.1 above the feet, the same offset the other forms use.
            Vector3 chest = e.Player.transform.position + Vector3.up * 1.1f;
            WeaponArtVfx.Fan(chest, dir, e.Range, 3, e.Def.Color, 0.7f);
            e.Cone(chest, dir, e.Range, e.Def.Width);
            yield return Delay;
        }
    }
}

internal sealed class KnifeCounterForm : WeaponArtForm {
    internal override System.Collections.IEnumerator Execute(WeaponArtExecution e) {
        e.Player.GetSEMan()?.AddStatusEffect(KnifeCounterEffect.Hash, resetTime: true);
        WeaponArtVfx.Spin(e.Chest, 0.9f, 4, 1f, e.Def.Color, 0.7f);
        WeaponArtVfx.Wave(e.Chest + e.Forward * 0.5f, e.Forward, e.Def.Color, 1f);
        // Makes the method an iterator that finishes on its first MoveNext, after the effect and
        // visuals above.
        yield break;
    }
}

internal sealed class WindmillForm : WeaponArtForm {
    private static readonly WaitForSeconds Delay = new(0.4f);
    internal override System.Collections.IEnumerator Execute(WeaponArtExecution e) {
        for (int i = 0; i < e.Def.Pulses && e.ValidNow; i++) {
            // The centre is re-read each pulse, so the spin follows the player as they move.
            Vector3 center = e.Player.transform.position;
            WeaponArtVfx.Spin(center + Vector3.up * 1.1f, e.Range, 5, 1f, e.Def.Color, 1f);
            // The projectile-clearing radius is one unit larger than the strike radius. With Range
            // 3, projectiles within 4 of chest height are removed.
            WeaponArtProjectileInterception.Break(e.Player, center + Vector3.up * 1.1f, e.Range + 1f, e.Def.Color);
            e.Radius(center, e.Range);
            yield return Delay;
        }
    }
}

internal sealed class ReapForm : WeaponArtForm {
    private static readonly WaitForSeconds Delay = new(0.3f);
    internal override bool Moves => true;
    internal override System.Collections.IEnumerator Execute(WeaponArtExecution e) {
        for (int i = 0; i < e.Def.Pulses && e.ValidNow; i++) {
            // Every hop uses the same e.Forward. The wait only lasts until Step applies the jump,
            // so the strike point below is read then, not after landing.
            e.Movement!.Jump(e.Forward * 12f + Vector3.up * 2f);
            while (e.Movement.Pending && e.ValidNow) yield return null;
            Vector3 ground = e.Player.transform.position;
            WeaponArtVfx.Spin(ground + Vector3.up * 0.9f, e.Range, 6, 1f, e.Def.Color, 1.3f);
            e.Radius(ground, e.Range);
            yield return Delay;
        }
    }
}

internal sealed class ShadowForm : WeaponArtForm {
    private static readonly WaitForSeconds Telegraph = new(0.3f);
    private static readonly WaitForSeconds DashDelay = new(0.25f);
    internal override bool Moves => true;

    internal override System.Collections.IEnumerator Execute(WeaponArtExecution e) {
        // Flattened look direction, used both to pick a target and as the dash direction.
        Vector3 look = WeaponArtExecution.Flat(e.Player.GetLookDir(), e.Forward);
        Character? target = e.Target(look);
        // With no target, the form dashes 30 forward, waits 0.25 s, then checks a short 2.5 cone
        // from wherever the dash has carried the player.
        if (target == null) {
            e.Movement!.Jump(look * 30f + Vector3.up * 3f);
            WeaponArtVfx.Fan(e.Chest, look, 3f, 3, e.Def.Color);
            yield return DashDelay;
            if (!e.ValidNow) yield break;
            Vector3 chest = e.Player.transform.position + Vector3.up * 1.1f;
            e.Cone(chest, look, 2.5f, e.Def.Width);
            WeaponArtVfx.Wave(chest + look * 0.8f, look, e.Def.Color, 1.2f);
            yield break;
        }
        // Horizontal direction from the caster to the target, with look passed to Flat alongside
        // it.
        Vector3 dir = WeaponArtExecution.Flat(target.transform.position - e.Position, look);
        // Adding 1 to the target radius keeps the destination clear of its body. A radius of 0.5
        // puts the destination 1.5 from the target's centre.
        float radius = target.GetRadius() + 1f;
        // The first choice is the far side of the target from the caster.
        Vector3 destination = WeaponArtExecution.Ground(target.transform.position + dir * radius);
        // If obstacles block the line from the target's centre to that point, the near side is
        // used instead.
        if (Physics.Linecast(target.GetCenterPoint(), destination + Vector3.up,
                WeaponArtExecution.Obstacles))
            destination = WeaponArtExecution.Ground(target.transform.position - dir * radius);
        WeaponArtVfx.Smoke(destination, 0.8f, 0.6f);
        WeaponArtVfx.Wave(destination + Vector3.up * 1.1f, Vector3.up, e.Def.Color);
        // The smoke and wave mark the destination for 0.3 s before the teleport.
        yield return Telegraph;
        // The target may die or be destroyed during the telegraph, so it is checked again.
        if (!e.ValidNow || target == null || target.IsDead()) yield break;
        WeaponArtVfx.Beam(e.Player.transform.position + Vector3.up * 1.1f,
            destination + Vector3.up * 1.1f, e.Def.Color);
        WeaponArtVfx.Wave(e.Player.transform.position + Vector3.up * 1.1f, dir, e.Def.Color);
        // Faces -dir; in the far-side case that points back at the target.
        e.Movement!.Warp(destination, -dir);
        while (e.Movement.Pending && e.ValidNow) yield return null;
        // WeaponArtMovement.Step clears a refused warp too, so Pending goes false even when the
        // player did not move. The hit range check below then decides.
        if (!e.ValidNow) yield break;
        Vector3 arrival = destination + Vector3.up * 1.1f;
        WeaponArtVfx.Wave(arrival - dir * 0.8f, -dir, e.Def.Color, 1.3f);
        WeaponArtVfx.Fan(arrival, -dir, 2.5f, 4, e.Def.Color, 1.2f);
        // The target may have moved during the telegraph, so the hit needs it within its radius
        // plus 2.5 of the destination. A radius of 0.5 gives 3, compared as a squared distance of
        // 9.
        float hit = target.GetRadius() + 2.5f;
        if ((target.transform.position - destination).sqrMagnitude <= hit * hit)
            e.Hit(target, target.GetCenterPoint(), -dir);
    }
}
