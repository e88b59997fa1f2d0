/*
 * Registers the "hada_sanadora" spell effect, which summons the healing fairy by calling Spawn
 * with raven set to false. Spawn checks that the caster is the local player with no session
 * already running for the spell. It then picks a spawn point beside the caster, checks the summon
 * slot limits and line of sight, and instantiates the prefab. It sets health and writes the
 * caster, summoner and expiry keys that FamiliarFlight reads, then hands a FamiliarBehavior to
 * UtilitySpellSession with fam.Dismiss as the end callback. Any failure after instantiation
 * dismisses the familiar again.
 */
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.Vfx;

namespace PRIRONOR.Magic.Execution.Utility
{
    internal static class FamiliarSpells
    {
        internal static void Register() =>
            SpellEffectRegistry.Register("hada_sanadora",
                (p,s,c) => Spawn(p,s,c,false));

        private static SpellOutcome Spawn(Player p,MagicSpellDefinition spell,
            MagicCastContext ctx,bool raven)
        {
            if(p==null||p!=Player.m_localPlayer||ZNet.instance==null||
               UtilitySpellSession.Has(p,spell.Id)) return SpellOutcome.Failed;
            // Example: a player at the origin facing +z, so right is +x, spawns the familiar at
            // (1, 2, 0).
            Vector3 near=p.transform.position+Vector3.up*2+p.transform.right;
            Vector3 anchor=raven?MagicFx.AimPoint(p,FamiliarRules.RavenRange(ctx.SchoolRank)):near;
            if(raven)
            {
                float ground=MagicFx.GroundY(anchor);
                // Example: ground at 10 and an aim point at y=20 gives y=16. An aim point at y=11
                // gives 13.
                anchor.y=Mathf.Clamp(anchor.y,ground+3f,ground+6f);
            }
            float duration=FamiliarRules.Duration(raven,ctx.SchoolRank);
            // The raven path also fails indoors, when the spawn point is hidden, when the anchor
            // is out of range, when CanReturn rejects the round trip of twice the distance, or
            // when the flight route is blocked.
            if(raven&&(p.InInterior()||
               !FamiliarFlight.ClearSight(p.GetCenterPoint(),near)||
               Vector3.Distance(near,anchor)>FamiliarRules.RavenRange(ctx.SchoolRank)||
               !FamiliarRules.CanReturn(Vector3.Distance(near,anchor)*2,duration)||
               !FamiliarFlight.ClearRoute(near,anchor)))
                return SpellOutcome.Failed;
            // Asks for one slot against the summons already sharing the caster's slots at this
            // school rank.
            if(!SupportParityRules.CanSummon(SupportSummonCensus.SharedSlots(p),1,false,
                ctx.SchoolRank)) return SpellOutcome.Failed;
            GameObject prefab=MagicFx.Prefab(raven?FamiliarPrefabs.RavenName
                :FamiliarPrefabs.FairyName);
            if(prefab==null||!FamiliarFlight.ClearSight(p.GetCenterPoint(),near))
                return SpellOutcome.Failed;
            GameObject go=Object.Instantiate(prefab,near,Quaternion.identity);
            FamiliarFlight fam=go.GetComponent<FamiliarFlight>();
            // This peer must own the new object right away, or it is destroyed and the cast fails.
            if(fam==null||!fam.IsLiveOwner)
            {
                if(go!=null&&ZNetScene.instance!=null) ZNetScene.instance.Destroy(go);
                return SpellOutcome.Failed;
            }
            fam.Body.SetTamed(true);
            fam.Body.SetMaxHealth(FamiliarRules.Health(raven,ctx.SchoolRank));
            fam.Body.SetHealth(fam.Body.GetMaxHealth());
            ZDO zdo=fam.View.GetZDO();
            zdo.Set("mt_summoner",p.GetPlayerID());
            zdo.Set(FamiliarFlight.CasterKey,p.GetZDOID());
            // The expiry is in milliseconds of network time, the same units
            // FamiliarFlight.FixedUpdate compares against.
            zdo.Set(FamiliarFlight.ExpiryKey,(long)((ZNet.instance.GetTimeSeconds()+duration)*1000));
            var behavior=new FamiliarBehavior(p,fam,spell,ctx.Power,raven,anchor,duration);
            // A null session means the session could not start, so the familiar just spawned is
            // dismissed.
            if(UtilitySpellSession.Start(p,spell,ctx,duration,raven?1f:1.2f,behavior.Tick,
                fam.Dismiss)==null)
            {
                fam.Dismiss();
                return SpellOutcome.Failed;
            }
            SummoningVisual.Appear(near,.8f,raven?new Color(.3f,.25f,.4f):new Color(.4f,.9f,.6f));
            return SpellOutcome.Fired;
        }
    }
}
