/*
 * Throws nearby hostile non-player characters up and away from a caster, limiting how often each
 * one is thrown, and carries the throw to whichever peer owns that character. Pulse scans
 * MagicQuery.All, filters the characters, and tracks throw times in a dictionary the caller owns,
 * keyed by instance ID. Send sets the velocity directly when this peer owns the character's
 * ZNetView, and otherwise routes an RPC to the owner, whose OnLaunch checks the request and
 * applies it. A Harmony postfix on Game.Start calls Register, which registers once per router
 * instance.
 */
namespace PRIRONOR.Magic.Execution.Spells
{
    using Jotunn.Utils;
    using HarmonyLib;
    using System.Collections.Generic;
    using PRIRONOR.Magic.Execution.Net;
    using PRIRONOR.Magic.Runtime;
    using UnityEngine;

    internal static class WindCurtainLaunch
    {
        internal const float Radius = 3.5f, Speed = 13f, RepeatSeconds = 1.2f;
        private const string RpcName = "MT_Magic_WindCurtainLaunch_v1";
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static ZRoutedRpc _registeredRouter;

        internal static Vector3 Velocity(Vector3 caster, Vector3 enemy)
        {
            // The direction is flattened to the horizontal, then tilted 45 degrees upward. For an
            // enemy due east, (1,0,0) + up becomes about (0.707,0.707,0), which times 13 gives
            // about 9.19 units per second out and 9.19 up. An enemy at the caster's position falls
            // back to forward.
            var away = enemy - caster; away.y = 0f;
            away = away.sqrMagnitude > .0001f ? away.normalized : Vector3.forward;
            return (away + Vector3.up).normalized * Speed;
        }

        internal static int Pulse(Player caster, Dictionary<int, float> lastThrown)
        {
            if (caster == null || caster.IsDead()) return 0;
            int count = 0;
            float now = Time.time, radiusSq = Radius * Radius;
            Vector3 casterPos = caster.transform.position;
            foreach (var enemy in MagicQuery.All)
            {
                // Bosses, players, tamed and non-hostile characters, and anything beyond 3.5 units
                // are never thrown.
                if (enemy == null || enemy.IsDead() || enemy.IsPlayer() || enemy.IsTamed()
                    || enemy.IsBoss() || !BaseAI.IsEnemy(caster, enemy)
                    || (enemy.transform.position - casterPos).sqrMagnitude > radiusSq) continue;
                int id = enemy.GetInstanceID();
                // A character is thrown on first contact or once 1.2 s have passed since its last
                // throw. The return value counts only the throws sent in this pulse.
                if (!lastThrown.TryGetValue(id, out float previous) || now - previous >= RepeatSeconds)
                { lastThrown[id] = now; Send(enemy, Velocity(casterPos, enemy.transform.position)); count++; }
            }
            return count;
        }

        private static void Send(Character enemy, Vector3 velocity)
        {
            ZNetView view = enemy.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // Only the owner's copy of the body is written, so a peer that does not own the
            // character forwards the velocity to the owner's peer instead.
            if (view.IsOwner()) { Apply(enemy, velocity); return; }
            ZRoutedRpc router = ZRoutedRpc.instance;
            router?.InvokeRoutedRPC(view.GetZDO().GetOwner(), RpcName, view.GetZDO().m_uid, velocity);
        }

        private static void OnLaunch(long sender, ZDOID id, Vector3 velocity)
        {
            // Rejects a NaN x value, and any speed above about 15.9 (13 times the square root of
            // 1.5). Velocity always produces exactly 13.
            if (ZNetScene.instance == null || float.IsNaN(velocity.x) || velocity.sqrMagnitude > Speed * Speed * 1.5f) return;
            GameObject instance = ZNetScene.instance.FindInstance(id);
            Character enemy = instance != null ? instance.GetComponent<Character>() : null;
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            // Ownership is checked again on arrival, so a peer that no longer owns the character
            // ignores the request.
            if (enemy != null && view != null && view.IsOwner() && !enemy.IsDead()) Apply(enemy, velocity);
        }

        private static void Apply(Character enemy, Vector3 velocity)
        {
            var body = Body.Invoke(enemy);
            if (body != null) body.linearVelocity = velocity;
        }

        internal static void Register()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            // Registering again is skipped only for the same router object. A new ZRoutedRpc
            // instance is registered afresh.
            if (router == null || ReferenceEquals(router, _registeredRouter)) return;
            router.Register<ZDOID, Vector3>(RpcName, OnLaunch);
            _registeredRouter = router;
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class WindCurtainLaunchRegistrationPatch
    { private static void Postfix() => WindCurtainLaunch.Register(); }
}
