/*
 * Summons one timed skeleton into the caster's legion. It checks the prefab and the legion limit,
 * places the skeleton in a slot in front of the caster based on the current escort count, and
 * spawns it. It then tags its ZDO, rolls and applies a class, sets level and tamed state, and
 * attaches the escort behaviour. Goodbye visuals are scheduled just before the lifetime ends.
 */
using UnityEngine;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Magic.Talents;
using PRIRONOR.Foundation.Public.Npc;
namespace PRIRONOR.Magic.Execution.SupportParity;

internal static class SupportSkeletonLegion
{
    internal static SpellOutcome Cast(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        GameObject skeleton = MagicFx.Prefab("Skeleton");
        if (skeleton == null) { p.Message(MessageHud.MessageType.Center, Tr.Get("summon_unavailable")); return SpellOutcome.Failed; }
        // The current legion count both gates the summon and picks the new skeleton's sideways
        // slot.
        int escorts = SupportSummonCensus.Legion(p);
        if (!SkeletonLegionRules.CanSummon(escorts)) { p.Message(MessageHud.MessageType.TopLeft, Tr.Format("summon_legion_limit", 4)); return SpellOutcome.Failed; }
        MagicTalentModifiers talents = MagicTalentProvider.Instance.For(p, 8);
        float duration = 90f * talents.Duration;
        // The sideways offset is (escorts - 1.5) × 1.5. Counts of 0 to 3 give -2.25, -0.75, 0.75
        // and 2.25, so skeletons line up across the caster's front.
        Vector3 at = p.transform.position + p.transform.forward * (2.5f * talents.Range) + p.transform.right * ((escorts - 1.5f) * 1.5f);
        SummoningVisual.Circle(at, 1.5f, SummoningVisual.Arcane, 2.2f);
        SummoningVisual.Appear(at, 1.5f, SummoningVisual.Arcane);
        GameObject go = Object.Instantiate(skeleton, at, p.transform.rotation);
        Character body = go != null ? go.GetComponent<Character>() : null;
        ZNetView zn = go != null ? go.GetComponent<ZNetView>() : null;
        // A spawn without a Character or a valid ZNetView is destroyed through ZNetScene and the
        // cast fails.
        if (body == null || zn == null || !zn.IsValid()) { if (go != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go); return SpellOutcome.Failed; }
        SupportSummonLifetime.Set(go, duration, p.GetPlayerID());
        zn.GetZDO().Set("mt_legion", true);
        // The class is drawn from Random.value and stored in the ZDO next to the legion flag.
        int kind = SkeletonLegionRules.ClassFor(Random.value);
        zn.GetZDO().Set("MT_SkeletonClass", kind);
        SupportSkeletonEscort.ApplyClass(go, kind);
        int level = SkeletonLegionRules.Level(MagicProgressionRuntime.GetRank(p, MagicSchool.Summoning));
        // Level is only set above 1, so a result of 1 or less keeps the prefab's own level.
        if (level > 1) body.SetLevel(level);
        body.SetTamed(true);
        NpcAlliedTactics.Mark(body);
        MagicTalentSummon.Apply(p, body, false);
        SupportSkeletonEscort.Attach(go);
        // Fires 0.3 s before expiry, but never sooner than 0.5 s after the cast. For example, a 90
        // s duration triggers at 89.7 s.
        MagicScheduler.After(Mathf.Max(.5f, duration - .3f), delegate
        {
            if (go == null || body == null || body.IsDead()) return;
            SummoningVisual.Circle(go.transform.position, 1.5f, SummoningVisual.Arcane, 1.4f);
            SummoningVisual.Appear(go.transform.position, 1.5f, SummoningVisual.Arcane);
        });
        return SpellOutcome.Useful;
    }
}
