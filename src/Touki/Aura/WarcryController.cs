/*
 * Runs the gameplay side of the warcry. Release starts a per-frame coroutine that grows a wave
 * front from the caster's centre for 2.2 seconds; the first time an enemy falls inside it, that
 * enemy is staggered and given the WarcryOverwhelmed daze. The daze zeroes movement and jumping
 * and caps its own length on players, and a Harmony prefix on Humanoid.StartAttack blocks attacks
 * while it is present. The wave applies the effect by name hash, so RegisterStatus has to add it
 * through Jotunn's item manager first.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Touki.Progression;
using PRIRONOR.Visuals;

namespace PRIRONOR.Touki.Aura;

/// <summary>An expanding shockwave that staggers the enemies it reaches,
/// pushing them away from where it started, and leaves them dazed for a
/// while after.</summary>
internal sealed class WarcryController : MonoBehaviour
{
    private Coroutine _wave;
    /// <summary>
    /// Characters already hit by the current wave, so each one is staggered and dazed at most once
    /// per release.
    /// </summary>
    private readonly HashSet<Character> _touched = new();

    /// <summary>Registers the daze that Warcry leaves on whoever it
    /// hits.</summary>
    internal static void RegisterStatus()
    {
        WarcryOverwhelmed set = ScriptableObject.CreateInstance<WarcryOverwhelmed>();
        set.name = WarcryOverwhelmed.EffectName;
        set.m_name = "$mttouki_touki_overwhelmed";
        set.m_tooltip = "$mttouki_touki_overwhelmed_desc";
        // Default length only; SetLevel replaces it whenever the wave passes a positive duration.
        set.m_ttl = 2.5f;
        Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
            new Jotunn.Entities.CustomStatusEffect(set, false));
    }

    internal void Release(Player player, float level)
    {
        if (_wave != null) StopCoroutine(_wave);
        // Restarting clears the hit set, so a new release can hit the same targets again even if
        // the previous wave was cut short.
        _touched.Clear();
        _wave = StartCoroutine(Propagate(player, player.GetCenterPoint(), level));
    }

    private System.Collections.IEnumerator Propagate(
        Player player, Vector3 origin, float level)
    {
        float age = 0f;
        float radius = UniversalArtRules.WarcryReach(level);
        float duration = UniversalArtRules.WarcryDuration(level);
        const float Life = 2.2f;
        while (age < Life)
        {
            if (player == null || player.IsDead()) break;
            age = Mathf.Min(Life, age + Time.deltaTime);
            float front = UniversalArtRules.WaveFront(radius, age);
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c == player || c.IsDead() || c.IsTamed()
                    || _touched.Contains(c) || !BaseAI.IsEnemy(player, c)) continue;
                Vector3 off = c.GetCenterPoint() - origin;
                // Compares squared distances to avoid a square root; a target counts once its
                // centre is inside the current front.
                if (off.sqrMagnitude > front * front) continue;
                _touched.Add(c);
                // Targets within 0.1 units of the origin have no usable direction, so they are
                // pushed along the caster's facing instead.
                c.Stagger(off.sqrMagnitude > 0.01f
                    ? off.normalized : player.transform.forward);
                // The duration goes in as the skill level argument, which SetLevel turns into the
                // time to live.
                c.GetSEMan()?.AddStatusEffect(
                    WarcryOverwhelmed.Hash, resetTime: true, 0, duration);
            }
            yield return null;
        }
        _touched.Clear();
        _wave = null;
    }

    private void OnDisable()
    {
        StopAllCoroutines();
        _wave = null;
        _touched.Clear();
    }
}

/// <summary>Stands a dazed character still: movement speed and jump are
/// zeroed for the effect's duration. Players are held for at most 1.5
/// seconds.</summary>
public sealed class WarcryOverwhelmed : StatusEffect
{
    public const string EffectName = "MT_Sobrecogido";

    public static readonly int Hash =
        EffectName.GetStableHashCode();

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        base.SetLevel(itemLevel, skillLevel);
        if (skillLevel <= 0f) return;
        // For example, a duration of 4 gives a creature 4 seconds of daze but a player only 1.5.
        m_ttl = m_character is Player ? Mathf.Min(1.5f, skillLevel) : skillLevel;
    }

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (character is Player)
        {
            m_ttl = Mathf.Min(m_ttl > 0f ? m_ttl : 1.5f, 1.5f);
        }
    }

    public override void ModifySpeed(
        float baseSpeed, ref float speed, Character character, Vector3 dir)
        => speed = 0f;

    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        => jump = Vector3.zero;
}

/// <summary>Refuses to start an attack while the daze is active.</summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class WarcryAttackRestrictionPatch
{
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        // Returning false skips the original StartAttack and reports that no attack started.
        if (__instance.GetSEMan()?.HaveStatusEffect(
                WarcryOverwhelmed.Hash) != true) return true;
        __result = false;
        return false;
    }
}
