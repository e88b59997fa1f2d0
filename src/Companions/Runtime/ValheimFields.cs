/*
 * Binds private Valheim members once at load as fast accessors.
 */
namespace PRIRONOR.Companions.Runtime;

using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

/// <summary>Valheim private fields/methods this module resolves once.</summary>
internal static class ValheimFields
{
    /// <summary>
    /// The first parameter receives the instance, because the method is bound as an open delegate.
    /// </summary>
    internal delegate bool MoveToFn(BaseAI ai, float dt, Vector3 point, float distance, bool run);

    private static MoveToFn CreateMoveTo()
    {
        var method = AccessTools.Method(typeof(BaseAI), "MoveTo", [typeof(float), typeof(Vector3), typeof(float), typeof(bool)]);
        // MoveTo is null when this overload is not found, so callers must test it before calling.
        return method != null ? AccessTools.MethodDelegate<MoveToFn>(method) : null;
    }

    internal static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = ValheimAi.TargetCreature;
    internal static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    internal static readonly AccessTools.FieldRef<Character, CapsuleCollider> Collider = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
    internal static readonly MoveToFn MoveTo = CreateMoveTo();
}
