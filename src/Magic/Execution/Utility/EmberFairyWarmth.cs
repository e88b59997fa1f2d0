/*
 * Keeps the player and nearby allies warm and melts ice and snow around the player, on two timers
 * driven by the caller's Tick. Every 0.25 s the warmth pass clears freezing, cold and frost from
 * the player and from every non-enemy character within the radius, and shortens the player's Wet
 * effect. Every 1 s the melt pass reduces snow on building pieces, hands terrain melting to
 * FireSnowTerrain, and deals fire damage to fire-weak ice objects. The query buffers are static,
 * so all instances share them, and each pass empties them before use.
 */
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Runtime;

namespace PRIRONOR.Magic.Execution.Utility
{
    internal sealed class EmberFairyWarmth:MonoBehaviour
    {
        /// <summary>
        /// The collider buffer holds 64 entries, so OverlapSphereNonAlloc reports at most 64
        /// colliders per melt pass, and any others in range are left out.
        /// </summary>
        private static readonly List<Piece> TempPieces=new List<Piece>(128);
        private static readonly Collider[] TempColliders=new Collider[64];
        private static readonly int IceLayerMask=
            LayerMask.GetMask("Default","static_solid","piece_nonsolid");
        private Player _player;
        /// <summary>
        /// Both timers start at zero, so the first Tick after creation or Clear runs both passes at
        /// once.
        /// </summary>
        private float _nextWarmth,_nextMelt;

        private void Awake()=>_player=GetComponent<Player>();

        internal static EmberFairyWarmth Attach(Player player) =>
            player.GetComponent<EmberFairyWarmth>()??player.gameObject.AddComponent<EmberFairyWarmth>();

        internal void Tick(float dt,float radius)
        {
            if(_player==null||_player.IsDead()||_player.IsTeleporting()) return;
            float now=Time.time;
            if(now>=_nextWarmth)
            {
                // Example: a tick at t=5.1 sets the next warmth pass for t=5.35.
                _nextWarmth=now+.25f;
                ApplyWarmth(_player);
                ApplyWarmthToAllies(radius);
            }
            if(now>=_nextMelt)
            {
                _nextMelt=now+1f;
                Vector3 center=_player.transform.position;
                MeltPieces(center,radius);
                MeltTerrain(center,radius);
                MeltIceObjects(center,radius);
            }
        }

        private static void ApplyWarmth(Player player)
        {
            if(player==null) return;
            player.OnNearFire(player.transform.position);
            SEMan se=player.GetSEMan();
            if(se==null) return;
            se.RemoveStatusEffect(SEMan.s_statusEffectFreezing,true);
            se.RemoveStatusEffect(SEMan.s_statusEffectCold,true);
            se.RemoveStatusEffect(SEMan.s_statusEffectFrost,true);
            if(se.HaveStatusEffect(SEMan.s_statusEffectWet))
            {
                StatusEffect wet=se.GetStatusEffect(SEMan.s_statusEffectWet);
                if(wet!=null)
                {
                    // Each warmth pass cuts the Wet ttl by 1.5, and at four passes a second that
                    // is 6 per second. Wet is removed once its ttl reaches zero or below.
                    wet.m_ttl-=1.5f;
                    if(wet.m_ttl<=0)se.RemoveStatusEffect(SEMan.s_statusEffectWet,true);
                }
            }
        }

        private void ApplyWarmthToAllies(float radius)
        {
            float radius2=radius*radius;
            Vector3 center=_player.transform.position;
            List<Character> all=MagicQuery.All;
            for(int i=0;i<all.Count;i++)
            {
                Character ally=all[i];
                // Characters that BaseAI.IsEnemy reports as enemies of the player are skipped, so
                // only non-hostile characters lose their cold effects.
                if(ally==null||ally==_player||ally.IsDead()||BaseAI.IsEnemy(_player,ally)) continue;
                // Squared distances avoid a square root. A radius of 5 compares against 25.
                if((ally.transform.position-center).sqrMagnitude>radius2) continue;
                SEMan se=ally.GetSEMan();
                if(se!=null)
                {
                    se.RemoveStatusEffect(SEMan.s_statusEffectFreezing,true);
                    se.RemoveStatusEffect(SEMan.s_statusEffectCold,true);
                    se.RemoveStatusEffect(SEMan.s_statusEffectFrost,true);
                }
            }
        }

        private void MeltPieces(Vector3 center,float radius)
        {
            // The shared list is cleared before the query and again after it, so entries from an
            // earlier call never mix in and no piece references are held between passes.
            TempPieces.Clear();
            Piece.GetAllPiecesInRadius(center,radius,TempPieces);
            for(int i=0;i<TempPieces.Count;i++)
            {
                Piece piece=TempPieces[i];
                if(piece==null) continue;
                WearNTear wnt=piece.GetComponent<WearNTear>();
                // ShouldMeltSnow decides from the current buildup whether the piece qualifies.
                // Each pass then lowers snow by 1 and refreshes the visual.
                if(wnt!=null&&EmberFairyRules.ShouldMeltSnow(wnt.m_snowBuildup))
                {
                    wnt.ChangeSnow(-1f);
                    wnt.UpdateSnowVisual();
                }
            }
            TempPieces.Clear();
        }

        private void MeltTerrain(Vector3 center,float radius)=>FireSnowTerrain.Melt(_player,center,radius);

        private void MeltIceObjects(Vector3 center,float radius)
        {
            // Each collider is handled on its own, so an object with several colliders in range
            // takes one hit per collider.
            int count=Physics.OverlapSphereNonAlloc(center,radius,TempColliders,IceLayerMask,QueryTriggerInteraction.Ignore);
            for(int i=0;i<count;i++)
            {
                Collider collider=TempColliders[i];
                if(collider==null) continue;

                Destructible destructible=collider.GetComponentInParent<Destructible>();
                // A Destructible is hit only if its type is Default, its fire modifier is Weak or
                // VeryWeak, and its name contains "ice", "stalagmite" or "hielo", ignoring case.
                if(destructible!=null&&destructible.m_destructibleType==DestructibleType.Default)
                {
                    HitData.DamageModifiers modifiers=destructible.m_damages;
                    bool fireWeak=modifiers.m_fire==HitData.DamageModifier.Weak||modifiers.m_fire==HitData.DamageModifier.VeryWeak;
                    string name=destructible.gameObject.name;
                    bool looksItem=name.IndexOf("ice",System.StringComparison.OrdinalIgnoreCase)>=0||
                        name.IndexOf("stalagmite",System.StringComparison.OrdinalIgnoreCase)>=0||
                        name.IndexOf("hielo",System.StringComparison.OrdinalIgnoreCase)>=0;
                    if(fireWeak&&looksItem)
                    {
                        HitData hit=new HitData();
                        hit.m_damage.m_fire=25f;
                        hit.m_point=collider.bounds.center;
                        // The direction points from the player outward to the collider's centre.
                        // If the two points match, normalized gives a zero vector.
                        hit.m_dir=(collider.bounds.center-center).normalized;
                        if(_player!=null) hit.SetAttacker(_player);
                        destructible.Damage(hit);
                        // Once the Destructible is damaged, the MineRock5 check for the same
                        // collider is skipped.
                        continue;
                    }
                }

                MineRock5 rock=collider.GetComponentInParent<MineRock5>();
                if(rock!=null)
                {
                    HitData.DamageModifiers modifiers=rock.m_damageModifiers;
                    bool fireWeak=modifiers.m_fire==HitData.DamageModifier.Weak||modifiers.m_fire==HitData.DamageModifier.VeryWeak;
                    string name=rock.gameObject.name;
                    // Mine rocks use a narrower name test than destructibles, with no
                    // "stalagmite", but the same fire-weak rule and the same 25 fire damage.
                    bool icey=name.IndexOf("ice",System.StringComparison.OrdinalIgnoreCase)>=0||
                        name.IndexOf("hielo",System.StringComparison.OrdinalIgnoreCase)>=0;
                    if(fireWeak&&icey)
                    {
                        HitData hit=new HitData();
                        hit.m_damage.m_fire=25f;
                        hit.m_point=collider.bounds.center;
                        hit.m_dir=(collider.bounds.center-center).normalized;
                        if(_player!=null) hit.SetAttacker(_player);
                        rock.Damage(hit);
                    }
                }
            }
        }
        internal void Clear()
        {
            // Resetting the timers makes the next Tick run both passes immediately. The shared
            // list is also emptied.
            _nextWarmth=_nextMelt=0f;
            TempPieces.Clear();
        }
        private void OnDisable()=>Clear();
    }
}
