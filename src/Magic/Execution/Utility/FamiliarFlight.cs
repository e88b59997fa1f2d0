/*
 * Moves and ends a summoned flying familiar that is kept in sync over the network. Awake caches
 * the body, network view and colliders and registers the dismiss RPC. Start and OnCollisionEnter
 * stop the familiar from colliding with players. Only the owning peer steers it through Navigate
 * and checks the expiry time, in milliseconds of network time, stored in its ZDO. Dismiss destroys
 * the familiar on its owner, or sends the owner an RPC if the local player is its caster, and
 * ReceiveDismiss accepts that RPC only from the peer that owns the caster.
 */
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Magic.Runtime;

namespace PRIRONOR.Magic.Execution.Utility
{
    internal sealed class FamiliarFlight:MonoBehaviour
    {
        private static readonly int Solid=LayerMask.GetMask(
            "terrain","piece","static_solid","Default","Default_small","vehicle");
        private Character _body;
        private ZNetView _view;
        private Collider[] _colliders;
        /// <summary>
        /// Set to the spawn position here and not read anywhere in this class.
        /// </summary>
        internal Vector3 Destination;

        internal const string CasterKey="MT_Magic_FamiliarCaster";
        internal const string ExpiryKey="MT_Magic_FamiliarExpiry";
        internal const string DismissRpc="MT_Magic_FamiliarDismiss_v1";

        private void Awake()
        {
            _body=GetComponent<Character>();
            _view=GetComponent<ZNetView>();
            Destination=transform.position;
            _colliders=GetComponentsInChildren<Collider>();
            // The RPC is registered only if the view is already valid in Awake.
            if(_view!=null&&_view.IsValid()) _view.Register<ZDOID>(DismissRpc,ReceiveDismiss);
        }

        private void Start()
        {
            Collider[] own=GetComponentsInChildren<Collider>();
            List<Character> all=MagicQuery.All;
            for(int i=0;i<all.Count;i++)
            {
                // Only players present in MagicQuery.All at Start are handled here. Players who
                // arrive later are handled on first contact in OnCollisionEnter.
                if(!(all[i] is Player)) continue;
                Collider[] player=all[i].GetComponentsInChildren<Collider>();
                for(int a=0;a<own.Length;a++) for(int b=0;b<player.Length;b++)
                    Physics.IgnoreCollision(own[a],player[b]);
            }
        }

        internal bool IsLiveOwner=>_body!=null&&!_body.IsDead()&&_view!=null&&_view.IsValid()&&_view.IsOwner();
        internal Character Body=>_body;
        internal ZNetView View=>_view;

        internal bool Navigate(Vector3 destination)
        {
            // False only when this peer cannot drive the body. Reaching the destination and being
            // blocked both return true.
            if(!IsLiveOwner) return false;
            Vector3 to=destination-transform.position;
            // Within 0.35 m the familiar counts as arrived and stops.
            if(to.sqrMagnitude<0.35f*0.35f){_body.SetMoveDir(Vector3.zero);return true;}
            Vector3 dir=to.normalized;
            // The probe reaches at most 2 m. With a destination 5 m away, only the first 2 m are
            // checked.
            if(Physics.SphereCast(transform.position,0.3f,dir,out RaycastHit hit,
               Mathf.Min(2.0f,to.magnitude),Solid,QueryTriggerInteraction.Ignore))
            {
                // The direction is projected onto the obstacle surface so the familiar slides
                // along it. A head-on hit leaves almost nothing after projection, and the familiar
                // also stops if the slide direction is blocked within 1.5 m.
                Vector3 around=Vector3.ProjectOnPlane(dir,hit.normal).normalized;
                if(around.sqrMagnitude<0.1f||Physics.SphereCast(transform.position,0.3f,around,out _,
                   1.5f,Solid,QueryTriggerInteraction.Ignore)){_body.SetMoveDir(Vector3.zero);return true;}
                dir=around;
            }
            _body.SetLookDir(dir);
            _body.SetMoveDir(dir);
            return true;
        }

        private void FixedUpdate()
        {
            if(!IsLiveOwner||ZNet.instance==null) return;
            long expiry=_view.GetZDO().GetLong(ExpiryKey);
            // An expiry of 0 or below means none is set. Otherwise, expiry 120000 ends the
            // familiar once network time reaches 120 s.
            if(expiry>0&&ZNet.instance.GetTimeSeconds()*1000.0>=expiry) Dismiss();
        }

        internal void Dismiss()
        {
            if(_view==null||!_view.IsValid()||ZNetScene.instance==null) return;
            // Only the owner destroys. A non-owner may only ask, and only if the ZDO names the
            // local player as caster.
            if(_view.IsOwner()) ZNetScene.instance.Destroy(gameObject);
            else if(Player.m_localPlayer!=null&&
                    _view.GetZDO().GetZDOID(CasterKey)==Player.m_localPlayer.GetZDOID())
                _view.InvokeRPC(DismissRpc,Player.m_localPlayer.GetZDOID());
        }

        private void ReceiveDismiss(long sender,ZDOID casterId)
        {
            if(_view==null||!_view.IsValid()||!_view.IsOwner()||ZNetScene.instance==null||
               _view.GetZDO().GetZDOID(CasterKey)!=casterId) return;
            GameObject o=ZNetScene.instance.FindInstance(casterId);
            Player p=o!=null?o.GetComponent<Player>():null;
            // The sender must own the caster's player object, so another peer cannot dismiss
            // someone else's familiar by passing their id.
            if(p!=null&&p.GetOwner()==sender) Dismiss();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if(collision.collider.GetComponentInParent<Player>()==null) return;
            for(int i=0;i<_colliders.Length;i++)
                Physics.IgnoreCollision(_colliders[i],collision.collider);
        }

        internal static bool ClearSight(Vector3 origin,Vector3 target) =>
            !Physics.Linecast(origin,target,Solid,QueryTriggerInteraction.Ignore);

        internal static bool ClearRoute(Vector3 origin,Vector3 target)
        {
            Vector3 delta=target-origin;
            // A distance under 0.1 m (squared 0.01) counts as clear without casting.
            return delta.sqrMagnitude<0.01f||!Physics.SphereCast(origin,0.3f,
                delta.normalized,out _,delta.magnitude,Solid,QueryTriggerInteraction.Ignore);
        }
    }
}
