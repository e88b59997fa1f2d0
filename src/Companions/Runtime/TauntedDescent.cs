using PRIRONOR.Companions;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.Runtime;

/// <summary>
/// Walks a hostile ground actor whose taunter stands well below it down toward the taunter.
/// </summary>
/// <remarks>
/// While armed, the actor is pointed at the taunter again every second and pushed toward it at its own pace. When
/// flat progress stalls it jumps, and when it stalls for longer it is dropped onto free ground below.
/// </remarks>
[DefaultExecutionOrder(1000)]
internal sealed class TauntedDescent : MonoBehaviour
{
    private const string Rpc = "MT_Companions_Taunt";
    /// <summary>
    /// An armed descent lasts 8 seconds from the last Arm call.
    /// </summary>
    private const float Seconds = 8f;
    /// <summary>How far above the taunter the actor must stand for this to act.</summary>
    private const float Above = 1.8f;
    private const float Speed = 4.5f;
    private static readonly int GroundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
    private static readonly int BlockMask = LayerMask.GetMask("static_solid", "Default", "piece");
    /// <summary>Time without flat progress before jumping.</summary>
    private const float StuckAfter = 1.2f;
    private const float JumpEvery = 1.4f;
    /// <summary>How often the taunter is set as the actor's target again while armed.</summary>
    private const float RetargetEvery = 1f;
    /// <summary>Time without flat progress before the actor is dropped onto free ground below.</summary>
    private const float DropAfter = 3f;

    private static ZRoutedRpc _router;
    private Character _body;
    private MonsterAI _ai;
    private ZNetView _view;
    private Character _taunter;
    private float _until;
    private float _nextRetarget;
    private float _nextJump;
    private float _bestFlat = float.MaxValue;
    private float _progressAt;

    internal static void RegisterRpc()
    {
        ZRoutedRpc api = ZRoutedRpc.instance;
        if (api == null || api == _router)
        {
            return;
        }
        // Registration happens once per router instance; a new router after reconnect registers
        // again.
        api.Register(Rpc, (System.Action<long, ZDOID, ZDOID>)OnTaunt);
        _router = api;
    }

    /// <summary>
    /// Runs the request on the authoritative owner. Sent and registered as <c>(ZDOID, ZDOID)</c> on both ends.
    /// </summary>
    internal static void Send(Character enemy, Character taunter)
    {
        if (enemy == null || taunter == null)
        {
            return;
        }

        ZNetView view = enemy.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return;
        }

        // On the owner, or offline without a router, the descent starts locally instead of being
        // sent.
        if (view.IsOwner() || ZRoutedRpc.instance == null)
        {
            Begin(enemy, taunter);
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), Rpc, new object[] { enemy.GetZDOID(), taunter.GetZDOID() });
    }

    private static void OnTaunt(long sender, ZDOID enemyId, ZDOID taunterId)
    {
        if (ZNetScene.instance == null)
        {
            return;
        }

        GameObject enemyGo = ZNetScene.instance.FindInstance(enemyId);
        GameObject taunterGo = ZNetScene.instance.FindInstance(taunterId);
        Character enemy = enemyGo != null ? enemyGo.GetComponent<Character>() : null;
        Character taunter = taunterGo != null ? taunterGo.GetComponent<Character>() : null;
        if (enemy == null || taunter == null)
        {
            return;
        }

        // Requests for an enemy more than 40 units from the taunter are ignored.
        if ((enemy.transform.position - taunter.transform.position).sqrMagnitude > 40f * 40f)
        {
            return;
        }

        Begin(enemy, taunter);
    }

    private static void Begin(Character enemy, Character taunter)
    {
        ZNetView view = enemy.GetComponent<ZNetView>();
        // Only the owner moves the actor; dead, boss and flying actors are never walked down.
        if (view == null || !view.IsValid() || !view.IsOwner() || enemy.IsDead() || enemy.IsBoss() || enemy.IsFlying())
        {
            return;
        }

        // Only an actor hostile to the taunter is walked toward it.
        if (!BaseAI.IsEnemy(enemy, taunter))
        {
            return;
        }

        // A component already on the enemy is re-armed, restarting its time, progress and retarget
        // clocks.
        TauntedDescent walker = enemy.GetComponent<TauntedDescent>() ?? enemy.gameObject.AddComponent<TauntedDescent>();
        walker.Arm(enemy, view, taunter);
    }

    private void Arm(Character body, ZNetView view, Character taunter)
    {
        _body = body;
        _view = view;
        _ai = body.GetComponent<MonsterAI>();
        _taunter = taunter;
        _until = Time.time + Seconds;
        _bestFlat = float.MaxValue;
        _progressAt = Time.time;
        _nextRetarget = 0f;
        enabled = true;
    }

    private void Update()
    {
        if (!enabled || _body == null || _taunter == null)
        {
            return;
        }
        Vector3 delta = _taunter.transform.position - _body.transform.position;
        // Update only steers; it does nothing unless the actor stands at least 1.8 above the
        // taunter and is not attacking.
        if (-delta.y < Above || _body.InAttack())
        {
            return;
        }
        delta.y = 0f;
        // Within 0.3 flat distance the actor is close enough and is left alone.
        if (delta.sqrMagnitude < 0.3f * 0.3f)
        {
            return;
        }
        _body.SetMoveDir(delta.normalized);
        _body.SetRun(true);
    }

    /// <summary>Looks ahead for free ground well below and places the actor on it.</summary>
    private bool TryDrop(Vector3 dir)
    {
        Vector3 self = _body.transform.position;
        // Probes run from 2 to 14 units ahead, one per unit, and the first usable spot wins.
        for (float step = 2f; step <= 14f; step += 1f)
        {
            Vector3 probe = self + dir * step + Vector3.up * 1.5f;
            if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 60f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            // A hit less than 1.8 below the actor is not a real drop and is skipped.
            if (self.y - hit.point.y < Above)
            {
                continue;
            }
            // The capsule from 0.6 to 1.6 above the hit must be free of solids and pieces, so the
            // actor is not placed inside a structure.
            if (Physics.CheckCapsule(hit.point + Vector3.up * 0.6f, hit.point + Vector3.up * 1.6f, 0.35f, BlockMask, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            // The actor lands 0.1 above the hit so it does not start inside the ground.
            Vector3 land = hit.point + Vector3.up * 0.1f;
            Rigidbody body = ValheimFields.Body(_body);

            if (body != null)
            {
                body.position = land;
                body.velocity = Vector3.zero;
            }
            _body.transform.position = land;
            return true;
        }
        return false;
    }

    private void FixedUpdate()
    {
        if (_body == null || _taunter == null || _body.IsDead() || _taunter.IsDead())
        {
            enabled = false;
            return;
        }
        float now = Time.time;
        // Expiry or lost ownership disables the walker; another client must not keep moving it.
        if (now > _until || _view == null || !_view.IsValid() || !_view.IsOwner())
        {
            enabled = false;
            return;
        }

        if (_ai != null && now >= _nextRetarget)
        {
            _nextRetarget = now + RetargetEvery;
            // Retargeting every second keeps the AI from drifting to another target during the
            // descent.
            NpcTargetRequests.Set(_ai, _taunter, NpcAlertChange.Alert);
        }

        Vector3 delta = _taunter.transform.position - _body.transform.position;
        float above = -delta.y;
        delta.y = 0f;
        float flat = delta.magnitude;
        if (above < Above)
        {
            enabled = false;
            return;
        }
        if (_body.InAttack() || _body.IsStaggering() || flat < 0.3f)
        {
            return;
        }

        Rigidbody body = ValheimFields.Body(_body);
        Vector3 dir = delta / flat;
        if (body != null && _body.IsOnGround())
        {
            // Keep the vertical velocity and replace only the horizontal part.
            Vector3 gravity = body.velocity;
            body.velocity = new Vector3(dir.x * Speed, gravity.y, dir.z * Speed);
        }
        _body.SetMoveDir(dir);
        _body.SetRun(true);
        _body.SetLookDir(dir, 0f);

        // Only a gain of more than 0.4 in flat distance counts as progress and resets the stall
        // clock.
        if (flat < _bestFlat - 0.4f)
        {
            _bestFlat = flat;
            _progressAt = now;
            return;
        }
        // After 3 seconds of stall a drop is tried before another jump; a successful drop ends the
        // walk.
        if (now - _progressAt > DropAfter && TryDrop(dir))
        {
            enabled = false;
            return;
        }
        // Between 1.2 seconds of stall and a drop, the actor jumps at most every 1.4 seconds and
        // only from the ground.
        if (now - _progressAt > StuckAfter && now >= _nextJump && _body.IsOnGround())
        {
            _body.ForceJump(new Vector3(dir.x * Speed, 7f, dir.z * Speed), false);
            _nextJump = now + JumpEvery;
        }
    }
}
