// Stand-in for the game's creature AI (BaseAI, MonsterAI, StaticTarget, NpcTalk): targets, hostility, sight and plain movement.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_avoidWater = true;
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;

    protected ZNetView m_nview;
    protected Character m_character;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (m_character != null && m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual bool UpdateAI(float dt) => true;

    public Character GetCharacter() => m_character;
    public bool IsAlerted() => m_alerted;
    public void Alert() => SetAlerted(true);
    protected virtual void SetAlerted(bool alert) => m_alerted = alert;
    public virtual void OnDamaged(float damage, Character attacker) { if (attacker != null) SetAlerted(true); }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        // A tamed creature sides with the players.
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction, fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == fb) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (fa == Character.Faction.PlayerSpawned && fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned && fa == Character.Faction.Players) return false;
        if (fa == Character.Faction.Dverger && fb == Character.Faction.Players || fb == Character.Faction.Dverger && fa == Character.Faction.Players) return false;
        return true;
    }

    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!IsEnemy(m_character, other) || other.IsDead()) continue;
            float distance = Vector3.Distance(transform.position, other.transform.position);
            if (distance < bestDistance && (distance < m_viewRange && CanSeeTarget(other) || distance < m_hearRange && CanHearTarget(other)))
            {
                best = other;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Sight here is distance alone, scaled by the target's stealth factor, unlike the game, which
    /// also needs the target inside the view angle and an unblocked line of sight.
    /// </summary>
    public bool CanSeeTarget(Character target)
    {
        if (target == null) return false;
        float distance = Vector3.Distance(transform.position, target.transform.position);
        return distance <= m_viewRange * target.GetStealthFactor();
    }

    public bool CanHearTarget(Character target) => target != null && Vector3.Distance(transform.position, target.transform.position) <= Mathf.Min(m_hearRange, target.GetNoiseRange());

    /// <summary>
    /// Always true in this stub, unlike the game, which asks the pathfinder whether a route to the
    /// point exists.
    /// </summary>
    protected bool HavePath(Vector3 target) => true;

    /// <summary>Walks or runs straight toward the point (a flier also climbs or sinks to it); true once within dist of it.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // The creature heads in a straight line at the point in this stub, unlike the game, which
        // steers it along a pathfinder route.
        Vector3 delta = point - transform.position;
        if (m_character == null || !m_character.m_flying) delta.y = 0f;
        if (delta.magnitude <= dist) { StopMoving(); return true; }
        if (m_character == null) return false;
        m_character.SetMoveDir(delta.normalized);
        m_character.SetLookDir(delta.normalized);
        m_character.SetRun(run);
        return false;
    }

    public void StopMoving()
    {
        if (m_character == null) return;
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    protected void LookAt(Vector3 point)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f && m_character != null) m_character.SetLookDir(dir.normalized);
    }
}

public partial class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public EffectList m_wakeupEffects = new EffectList();
    public EffectList m_sleepEffects = new EffectList();
    public float m_minAttackInterval;

    protected Character m_targetCreature;
    protected StaticTarget m_targetStatic;
    protected float m_timeSinceAttacking;
    private float m_updateTargetTimer;

    protected override bool UpdateAI(float dt)
    {
        m_timeSinceAttacking += dt;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character enemy = FindEnemy();
            if (enemy != null) SetTarget(enemy);
        }
        if (m_targetCreature != null && (!m_targetCreature || m_targetCreature.IsDead())) m_targetCreature = null;
        if (m_targetCreature == null) { Follow(dt); return true; }
        // Below its flee share of health it runs away from its target while that is within its flee range, and does not strike it.
        if (m_character != null && m_character.GetHealthPercentage() < m_fleeIfLowHealth)
        {
            if (Vector3.Distance(transform.position, m_targetCreature.transform.position) < m_fleeRange) MoveTo(dt, transform.position * 2f - m_targetCreature.transform.position, 0f, true);
            else StopMoving();
            return true;
        }
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        float range = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackRange : 1.5f;
        if (MoveTo(dt, m_targetCreature.transform.position, range, true) && humanoid != null && m_timeSinceAttacking >= m_minAttackInterval)
        {
            LookAt(m_targetCreature.transform.position);
            if (humanoid.StartAttack(m_targetCreature, false)) m_timeSinceAttacking = 0f;
        }
        return true;
    }

    public Character GetTargetCreature() => m_targetCreature;

    protected void SetTarget(Character attacker)
    {
        if (attacker == null) return;
        m_targetCreature = attacker;
        m_targetStatic = null;
        SetAlerted(true);
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (m_targetCreature == null && IsEnemy(m_character, attacker)) SetTarget(attacker);
    }
}

public partial class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
}

public partial class NpcTalk : MonoBehaviour
{
    public string m_name = "";
    public float m_maxRange = 15f;
    private MonsterAI m_monsterAI;
    private Character m_character;
    private ZNetView m_nview;

    private void Awake()
    {
        m_monsterAI = GetComponent<MonsterAI>();
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        // After these checks the stub does nothing, unlike the game, whose NpcTalk greets and
        // talks to players who come near.
        if (m_nview == null || !m_nview.IsValid() || m_monsterAI == null || m_character == null) return;
    }
}
