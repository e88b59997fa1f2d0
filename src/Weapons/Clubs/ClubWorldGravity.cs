/*
 * Applies the club gravity burst to the world around its caster. Begin attaches or reuses one
 * component per caster. Launch records the centre and radius, fells up to 12 trees in range at
 * once and enables physics updates. For 1.8 seconds FixedUpdate rescans every 0.25 seconds for
 * loose tree logs, claims their network ownership and drives their horizontal velocity toward or
 * away from the centre. The speed comes from NpcGravityRules.LogSpeed. Up to 16 logs are tracked,
 * and all are dropped when time runs out, the caster dies or ownership is lost.
 */
using System.Collections.Generic;
using PRIRONOR.Weapons.Npc;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    internal sealed class ClubWorldGravity : MonoBehaviour
    {
        private const float ScanInterval = 0.25f;
        /// <summary>
        /// Overlap buffer shared by every instance. Hits beyond 192 colliders are not returned, and
        /// each slot is nulled after reading so no collider stays referenced.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[192];
        /// <summary>
        /// A tree can own several colliders, so the set ensures it is hit once per launch. The set
        /// is cleared before and after use.
        /// </summary>
        private static readonly HashSet<TreeBase> SeenTrees = new HashSet<TreeBase>();
        private static readonly int Mask = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "piece_nonsolid",
            "item",
            "vehicle");
        /// <summary>
        /// Parallel arrays, where _views[i] is the network view of the log in _logs[i].
        /// </summary>
        private readonly Rigidbody[] _logs = new Rigidbody[16];
        private readonly ZNetView[] _views = new ZNetView[16];
        private int _logCount;
        private Humanoid _caster;
        private Vector3 _center;
        private float _radius;
        private float _age;
        private float _nextScan;
        private bool _inward;

        /// <summary>
        /// Does nothing for a missing, dead or non-owner caster or a non-positive radius. Calling
        /// it again on the same caster restarts the existing component and drops the logs it was
        /// moving.
        /// </summary>
        internal static void Begin(Humanoid caster, float radius, bool inward)
        {
            if (caster == null || caster.IsDead() || !caster.IsOwner() || radius <= 0f)
            {
                return;
            }
            ClubWorldGravity gravity = caster.GetComponent<ClubWorldGravity>()
                ?? caster.gameObject.AddComponent<ClubWorldGravity>();
            gravity.Launch(caster, radius, inward);
        }

        private void Launch(Humanoid caster, float radius, bool inward)
        {
            _caster = caster;
            _center = caster.transform.position;
            _radius = radius;
            _inward = inward;
            _age = 0f;
            _nextScan = 0f;
            Clear();
            enabled = true;
            FellTrees();
        }

        private void FellTrees()
        {
            // Trigger colliders are included here, while the log scan ignores them.
            int count = Physics.OverlapSphereNonAlloc(_center, _radius, Buffer, Mask, QueryTriggerInteraction.Collide);
            SeenTrees.Clear();
            // admitted counts trees actually hit, up to 12, while index walks all returned
            // colliders.
            for (int admitted = 0, index = 0; index < count && admitted < 12; index++)
            {
                TreeBase tree = Buffer[index] != null ? Buffer[index].GetComponentInParent<TreeBase>() : null;
                Buffer[index] = null;
                if (tree == null || !SeenTrees.Add(tree))
                {
                    continue;
                }
                Vector3 offset = Vector3.ProjectOnPlane(tree.transform.position - _center, Vector3.up);
                // An inward burst leaves trees within 6 flat units of the centre standing.
                if (_inward && offset.magnitude < 6f)
                {
                    continue;
                }
                // A tree almost exactly at the centre falls back to the caster's forward as its
                // direction.
                Vector3 direction = offset.sqrMagnitude > 0.01f
                    ? offset.normalized : _caster.transform.forward;
                HitData hit = new HitData();
                hit.m_point = tree.transform.position + Vector3.up;
                // An inward hit points toward the centre, and an outward hit points away from it.
                hit.m_dir = _inward ? -direction : direction;
                hit.m_toolTier = 10;
                hit.m_skill = Skills.SkillType.Swords;
                hit.m_damage.m_chop = 100000f;
                hit.SetAttacker(_caster);
                tree.Damage(hit);
                admitted++;
            }
            SeenTrees.Clear();
        }

        private void FixedUpdate()
        {
            if (_caster == null || _caster.IsDead() || !_caster.IsOwner())
            {
                Finish();
                return;
            }
            float delta = Time.fixedDeltaTime;
            _age += delta;
            // Lifetime is counted in fixed steps, so the burst ends after 1.8 seconds of physics
            // time.
            if (_age >= 1.8f)
            {
                Finish();
                return;
            }
            // _nextScan starts at 0, so the first fixed step scans at once. After that the scan
            // runs every ScanInterval.
            if (_age >= _nextScan)
            {
                _nextScan = _age + ScanInterval;
                ScanLogs();
            }
            for (int index = 0; index < _logCount; index++)
            {
                Rigidbody body = _logs[index];
                if (body == null)
                {
                    continue;
                }
                ZNetView view = _views[index];
                // A log whose view is gone or no longer owned is dropped. Its slot stays counted
                // in _logCount, so the slot is not reused until the next Launch.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    _logs[index] = null;
                    _views[index] = null;
                    continue;
                }
                Vector3 offset = Vector3.ProjectOnPlane(body.position - _center, Vector3.up);
                float distance = offset.magnitude;
                float speed = NpcGravityRules.LogSpeed(distance, _inward, _radius);
                // Zero speed from LogSpeed leaves the log alone. The distance check also prevents
                // dividing by zero for a log at the centre.
                if (speed <= 0f || distance < 0.01f)
                {
                    continue;
                }
                // offset divided by distance is a unit direction, reversed for an inward burst.
                Vector3 velocity = (_inward ? -offset : offset) / distance * speed;
                // One short vertical lift; afterwards the horizontal field
                // does all the carrying.
                velocity.y = _age < 0.4f ? Mathf.Max(body.linearVelocity.y, 3f) : body.linearVelocity.y;
                body.linearVelocity = velocity;
                body.WakeUp();
            }
        }

        private void ScanLogs()
        {
            // Once all 16 slots are taken, no further overlap query is made.
            if (_logCount >= _logs.Length)
            {
                return;
            }
            float range = _radius + 2f;
            int count = Physics.OverlapSphereNonAlloc(_center, range, Buffer, Mask, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; index++)
            {
                Collider collider = Buffer[index];
                Buffer[index] = null;
                if (_logCount >= _logs.Length)
                {
                    continue;
                }
                Rigidbody body = collider != null ? collider.attachedRigidbody : null;
                // Only non-kinematic bodies carrying TreeLog that are not already tracked are
                // admitted.
                if (body == null || body.isKinematic || body.GetComponent<TreeLog>() == null
                    || Admitted(body))
                {
                    continue;
                }
                ZNetView view = body.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // Ownership is claimed so this peer drives the log's velocity. FixedUpdate drops
                // any log whose view is not owned.
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }
                _views[_logCount] = view;
                _logs[_logCount++] = body;
            }
        }

        /// <summary>
        /// A linear search, bounded by the 16 tracked slots.
        /// </summary>
        private bool Admitted(Rigidbody body)
        {
            for (int index = 0; index < _logCount; index++)
            {
                if (_logs[index] == body)
                {
                    return true;
                }
            }
            return false;
        }

        private void Clear()
        {
            for (int index = 0; index < _logs.Length; index++)
            {
                _logs[index] = null;
                _views[index] = null;
            }
            _logCount = 0;
        }

        /// <summary>
        /// Setting enabled to false also triggers OnDisable, which clears again.
        /// </summary>
        private void Finish()
        {
            Clear();
            enabled = false;
        }

        private void OnDisable()
        {
            // Clears whenever the component is disabled by any path, so no log references remain
            // while it is idle.
            Clear();
        }
    }
}
