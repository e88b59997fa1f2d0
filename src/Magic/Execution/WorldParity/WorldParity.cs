/*
 * Moves characters through float and slam motions and runs the gravity school's area spells. A
 * Harmony patch adds a GravityMotion to every character. Send broadcasts an RPC, and each peer's
 * Receive checks that the sender owns the caster and is within 80 m before starting the motion. A
 * second patch drives the motion from the character's fixed update, and only the body's owner
 * keeps it running. GravityWorldSpells place GravityPulse objects at the aim point. The Zero kind
 * floats enemies and damages each one once it lands; the other kinds hit enemies inside their
 * area.
 */
using System;
using Jotunn.Utils;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity
{
    // Gravity motion broadcast to every peer; only the owner of the target
    // body integrates it.
    internal sealed class GravityMotion : MonoBehaviour
    {
        internal enum Mode { None, Float, Slam }
        private const string RpcName = "MT_Magic_GravityMotion_v2";
        internal const float MinRise = 3f;
        internal const float MaxRise = 14f;
        private const float SlamSpeed = 25f;
        private const float SlamMaxTime = 1.5f;
        private Character _character;
        private ZNetView _view;
        private Rigidbody _body;
        private Mode _mode = Mode.None;
        private float _started;
        private Vector3 _origin;
        private float _top;
        private float _rise;
        private bool _gravityWas;
        /// <summary>
        /// Counts the motions in progress across all characters. The drive patch skips the
        /// component lookup entirely while the count is zero.
        /// </summary>
        internal static int Active;
        internal static float RiseTime(float charge) { return Definitions.GravityMotionRules.RiseTime(charge); }
        internal static float FallTime(float rise) { return Definitions.GravityMotionRules.FallTime(rise); }
        internal static float ImpactTime(float rise) { return Definitions.GravityMotionRules.ImpactTime(rise); }
        internal bool IsActive { get { return _mode != Mode.None; } }

        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            // Clearing the badge on creation removes a float badge left in the record, but only
            // when this peer owns it.
            PublishBadge(false);
            if (_view != null && _view.IsValid())
                _view.Register<ZDOID, int, float>(RpcName, Receive);
        }

        internal static bool Send(Player caster, Character target, Mode mode, float rise = MinRise)
        {
            if (caster == null || target == null || target.IsDead() || target.IsBoss() || IceStasisState.Holds(target)) return false;
            if (target.GetComponent<Net.GravityGraspAuthority>()?.Reserved == true) return false;
            GravityMotion motion = target.GetComponent<GravityMotion>();
            if (motion == null || motion._view == null || !motion._view.IsValid()) return false;
            // True means only that the RPC was sent, because each receiver can still reject it.
            motion._view.InvokeRPC(ZNetView.Everybody, RpcName, caster.GetZDOID(), (int)mode, rise);
            return true;
        }

        private void Receive(long sender, ZDOID casterId, int mode, float rise)
        {
            if (IceStasisState.Holds(_character)
                || _character != null && _character.GetComponent<Net.GravityGraspAuthority>()?.Reserved == true) return;
            if (_character == null || _character.IsDead() || _character.IsBoss() || ZNetScene.instance == null) return;
            if (mode != (int)Mode.Float && mode != (int)Mode.Slam) return;
            if (float.IsNaN(rise) || float.IsInfinity(rise)) return;
            // NaN and infinity are rejected first, so only finite values are clamped into the 3 to
            // 14 range.
            rise = Mathf.Clamp(rise, MinRise, MaxRise);
            GameObject caster = ZNetScene.instance.FindInstance(casterId);
            ZNetView view = caster != null ? caster.GetComponent<ZNetView>() : null;
            // The RPC is accepted only from the peer that owns the named caster's record, so one
            // peer cannot start a motion in another player's name.
            if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender) return;
            if ((caster.transform.position - transform.position).sqrMagnitude > 80f * 80f) return;
            if (mode == (int)Mode.Float) Vfx.ZeroGravitySphere.Show(_character, rise);
            Begin((Mode)mode, rise);
        }

        private void Begin(Mode mode, float rise)
        {
            // The gravity setting is saved only when a motion starts from idle. A Float that is
            // replaced by a Slam still restores the original value.
            if (_mode == Mode.None) { Active++; if (_body != null) _gravityWas = _body.useGravity; }
            _mode = mode; _started = Time.time; _origin = transform.position;
            if (mode == Mode.Float)
                _origin.y = Mathf.Min(_origin.y, Vfx.MagicFx.GroundY(_origin) + 0.5f);
            _rise = rise;
            _top = _origin.y + Definitions.GravityMotionRules.Height(rise);
            PublishBadge(mode == Mode.Float);
        }
        private void End()
        {
            PublishBadge(false);
            if (_mode == Mode.None) return;
            // The clamp keeps the shared counter from going negative if End runs more often than
            // Begin.
            _mode = Mode.None; Active = Mathf.Max(0, Active - 1);
            if (_body != null) _body.useGravity = _gravityWas;
        }

        internal void Drive(float dt)
        {
            if (_mode == Mode.None) return;
            // While the target is held in place, the start time moves forward by each step, which
            // freezes the motion's timeline.
            if (Net.ChronosphereRpc.Holds(_character)) { _started += dt; return; }
            // Every peer begins the motion on receipt, but peers that do not own the body end it
            // here on the first drive, which also restores gravity.
            if (_body == null || _character == null || _character.IsDead() || _view == null || !_view.IsOwner())
            { End(); return; }
            float age = Time.time - _started;
            if (_mode == Mode.Slam)
            {
                // Release the moment ground contact is reported, or after
                // the safety cap.
                if (age > SlamMaxTime || (age > 0.1f && _character.IsOnGround())) { End(); return; }
                // Gravity is switched off on every step because only End restores it.
                _body.useGravity = false;
                Vector3 v = _body.linearVelocity;
                // Horizontal speed halves on each step while the body falls at a fixed 25 m/s.
                v.x *= 0.5f; v.z *= 0.5f; v.y = -SlamSpeed;
                _body.linearVelocity = v;
                return;
            }
            float rise = _rise, fall = FallTime(_rise), height = _top - _origin.y;
            // The float ends 0.3 s after the planned fall, or on ground contact once the rise has
            // passed.
            if (age > rise + fall + 0.3f || (age > rise + 0.05f && _character.IsOnGround())) { End(); return; }
            _body.useGravity = false;
            float y;
            if (age < rise)
            {
                float u = age / rise;
                // The curve is quadratic up to u = 0.15, where eased is 0.0225 / 0.3 = 0.075 and
                // the slope is 1, and linear after that. At u = 1, eased is 0.925, and dividing by
                // 0.925 lands exactly at the top. The sine adds a 0.1 m bob.
                float eased = u < 0.15f ? u * u / 0.3f : u - 0.075f;
                y = _origin.y + height * (eased / 0.925f) + Mathf.Sin(age * 5f) * 0.1f;
            }
            else
            {
                float u = Mathf.Clamp01((age - rise) / fall);
                // The fall is quadratic, covering a quarter of the height at halfway (u = 0.5).
                y = _top - height * u * u;
            }
            Vector3 target = new Vector3(_origin.x, y, _origin.z);
            // The velocity is set to reach the target in one step, and the 0.005 floor keeps a
            // tiny dt from producing a huge speed.
            Vector3 velocity = (target - _body.position) / Mathf.Max(dt, 0.005f);
            // At the top of the fall the target barely moves, so any weak downward speed is
            // replaced with slam speed and the body plunges.
            if (age >= rise && velocity.y > -1f)
                velocity.y = -SlamSpeed;
            _body.linearVelocity = velocity;
        }

        private void OnDisable() { End(); }

        private static readonly int GravityBadgeKey = "PRIRONOR.Magic.v2.GravityBadge".GetStableHashCode();
        private void PublishBadge(bool active)
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner()) return;
            ZDO zdo = _view.GetZDO(); int key = GravityBadgeKey;
            // The badge is written only when its value changes.
            if (zdo.GetBool(key, false) != active) zdo.Set(key, active);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
    internal static class GravityMotionRegistration
    {
        private static void Postfix(Character __instance)
        {
            // Avoids adding a second component if one already exists.
            if (__instance.GetComponent<GravityMotion>() == null) __instance.gameObject.AddComponent<GravityMotion>();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    internal static class GravityMotionDrivePatch
    {
        private static void Postfix(Character __instance, float dt)
        {
            if (GravityMotion.Active == 0) return;
            GravityMotion motion = __instance.GetComponent<GravityMotion>();
            if (motion != null) motion.Drive(dt);
        }
    }

    internal static class GravityRepulsionSpell
    {
        internal static void Register() { Spells.SpellEffectRegistry.Register("repulsion", Cast); }
        private static Spells.SpellOutcome Cast(Player caster, Definitions.MagicSpellDefinition spell,
            Vfx.MagicCastContext context)
        {
            if (caster == null || caster.IsDead()) return Spells.SpellOutcome.Failed;
            // The rank-based radius is scaled by the talent range and the gravity area multiplier.
            float radius = Definitions.PerceptionRepulsionRules.RepulsionRadius(context.SchoolRank);
            radius *= Talents.MagicTalentProvider.Instance.For(caster, 7).Range *
                Talents.MagicTalentEffects.Area(caster, Definitions.MagicSchool.Gravity);
            Vector3 center = caster.transform.position;
            foreach (Character target in Runtime.MagicQuery.All)
                if (SupportParity.SupportSpellTargets.IsEnemy(caster, target) && !target.IsTamed()
                    && (target.transform.position - center).sqrMagnitude <= radius * radius)
                    Net.GravityRepulsionAuthority.Send(caster, target, context.SchoolRank);
            Vfx.GravityCastVisual.Cast(center + Vector3.up, radius, 1.25f,
                Vfx.GravityCastStyle.Repel);
            // The spell reports Fired even when no enemy was in range.
            return Spells.SpellOutcome.Fired;
        }
    }


    // ---- Gravity school ------------------------------------------------

    internal static class GravityWorldSpells
    {
        internal static Spells.SpellOutcome Lighten(Player p, Definitions.MagicSpellDefinition s, Vfx.MagicCastContext ctx)
        {
            int effect = "MT_Magic_WorldLight".GetStableHashCode();
            // Casting again while the effect is active removes it, so the spell works as a toggle.
            if (p.GetSEMan().HaveStatusEffect(effect)) { p.GetSEMan().RemoveStatusEffect(effect, false); return Spells.SpellOutcome.Useful; }
            StatusEffect status = p.GetSEMan().AddStatusEffect(effect, true, 0, ctx.SchoolRank + 1, -1);
            if (status == null) return Spells.SpellOutcome.Failed;
            // The lifetime set on the effect is replaced with one based on the school rank.
            status.m_ttl = WorldLightStatus.Seconds(ctx.SchoolRank);
            Vfx.MagicFx.Visual("fx_land", p.transform.position, 1f);
            return Spells.SpellOutcome.Useful;
        }
        internal static Spells.SpellOutcome Pull(Player p, Definitions.MagicSpellDefinition s, Vfx.MagicCastContext ctx)
        {
            var all = Vfx.MagicFx.EnemiesInLine(p, 25f, 1.5f);
            // Only the first entry of the line query is hit, and an empty line fails the cast.
            if (all.Count == 0) return Spells.SpellOutcome.Failed;
            Character t = all[0];
            // The push points toward the caster, and bosses receive half of it.
            HitData hit = new HitData { m_point = t.GetCenterPoint(), m_dir = (p.transform.position - t.transform.position).normalized,
                m_pushForce = 120f * ctx.Power * (t.IsBoss() ? 0.5f : 1f), m_staggerMultiplier = 3f, m_skill = Skills.SkillType.ElementalMagic };
            hit.m_damage.m_blunt = 1f; hit.SetAttacker(p);
            hit.m_damage.Modify(Talents.MagicTalentCapstone.DirectMultiplier(p, s));
            t.Damage(hit);
            Vfx.GravityVisuals.GravityPull(Vfx.MagicFx.CastOrigin(p), t.GetCenterPoint());
            Vfx.GravityCastVisual.Cast(t.transform.position + Vector3.up, 1.2f, 1.25f,
                Vfx.GravityCastStyle.Pull);
            return Spells.SpellOutcome.Useful;
        }
        internal static Spells.SpellOutcome Pressure(Player p, Definitions.MagicSpellDefinition s, Vfx.MagicCastContext ctx)
        { return Start(p, s, ctx, GravityPulse.Kind.Pressure, .1f, 1f, 6f * ctx.AreaMult); }
        internal static Spells.SpellOutcome Well(Player p, Definitions.MagicSpellDefinition s, Vfx.MagicCastContext ctx)
        { return Start(p, s, ctx, GravityPulse.Kind.Well, Definitions.WorldParityRules.WellSeconds(ctx.SchoolRank), Definitions.MagicPeriodicRules.Interval(s.Id), 8f * ctx.AreaMult); }
        internal static Spells.SpellOutcome SkyWeight(Player p, Definitions.MagicSpellDefinition s, Vfx.MagicCastContext ctx)
        { return Start(p, s, ctx, GravityPulse.Kind.Sky, .1f, 1f, 12f * ctx.AreaMult); }
        internal static Spells.SpellOutcome ZeroGravity(Player p, Definitions.MagicSpellDefinition s, Vfx.MagicCastContext ctx)
        {
            // The enemy check uses the same talent scaling that Start applies to the unscaled
            // radius, so the cast fails when Start would find no targets.
            float rise = GravityMotion.RiseTime(ctx.Charge), radius = Definitions.WorldParityRules.ZeroGravityRadius(rise) * ctx.AreaMult;
            float range = radius * Talents.MagicTalentProvider.Instance.For(p, 7).Range *
                Talents.MagicTalentEffects.Area(p, Definitions.MagicSchool.Gravity);
            if (Vfx.MagicFx.EnemiesInRadius(p, Vfx.MagicFx.AimPoint(p, 40f), range).Count == 0) return Spells.SpellOutcome.Failed;
            // The duration runs 1 s past the expected impact time, which leaves time for late
            // landings.
            return Start(p, s, ctx, GravityPulse.Kind.Zero, GravityMotion.ImpactTime(rise) + 1f, .1f, radius);
        }
        private static Spells.SpellOutcome Start(Player p, Definitions.MagicSpellDefinition s, Vfx.MagicCastContext ctx, GravityPulse.Kind kind, float duration, float interval, float radius)
        {
            Vector3 center = Vfx.MagicFx.AimPoint(p, 40f);
            Talents.MagicTalentModifiers mods = Talents.MagicTalentProvider.Instance.For(p, 7);
            radius *= mods.Range * Talents.MagicTalentEffects.Area(p, Definitions.MagicSchool.Gravity);
            // Only the Well kind has its duration scaled by the talent.
            if (kind == GravityPulse.Kind.Well) duration *= mods.Duration;
            GameObject go = new GameObject("MT_Magic_GravityCast"); GravityPulse pulse = go.AddComponent<GravityPulse>();
            // Configure uses the caster, center and context, so it runs after Initialize.
            pulse.Initialize(p, s, ctx, center, duration, interval, 0f); pulse.Configure(kind, radius);
            if (kind == GravityPulse.Kind.Pressure) Vfx.GravityCastVisual.Cast(center, radius, 1.25f, Vfx.GravityCastStyle.Pressure, p);
            else if (kind == GravityPulse.Kind.Sky) Vfx.GravityCastVisual.Cast(center, radius, 1.25f, Vfx.GravityCastStyle.Sky, p);
            else if (kind == GravityPulse.Kind.Well) Vfx.GravityCastVisual.Cast(center, radius, duration, Vfx.GravityCastStyle.Well, p);
            else Vfx.GravityVisuals.GravityPoint(center, radius, 180);
            return Spells.SpellOutcome.Fired;
        }
    }

    internal sealed class GravityPulse : WorldSpellPulse
    {
        internal enum Kind { Pressure, Well, Sky, Zero }
        private Kind _kind; private float _radius; private Character[] _floating; private bool _finished;
        private float _rise;
        private bool[] _landed;
        internal void Configure(Kind kind, float radius)
        {
            _kind = kind; _radius = radius;
            if (kind == Kind.Zero)
            {
                _rise = GravityMotion.RiseTime(Context.Charge);
                // The targets are fixed here. Enemies that enter the area later are neither
                // floated nor damaged.
                _floating = Vfx.MagicFx.EnemiesInRadius(Caster, Center, radius).ToArray();
                _landed = new bool[_floating.Length];
                for (int i = 0; i < _floating.Length; ++i)
                    GravityMotion.Send(Caster, _floating[i], GravityMotion.Mode.Float, _rise);
            }
        }
        protected override void Pulse()
        {
            if (_kind == Kind.Zero)
            {
                float age = Time.time - Started;
                float impact = GravityMotion.ImpactTime(_rise);
                // No fall damage is dealt until 0.1 s after the rise ends.
                if (age < _rise + .1f) return;
                Hit.m_damage = Vfx.MagicFx.Damage(Context.Power * Definitions.WorldParityRules.ZeroGravityFallShare(_rise), Definitions.GravitySpellRules.ZeroFall);
                Hit.m_pushForce = Definitions.GravitySpellRules.ZeroFall.Push; Hit.m_staggerMultiplier = Definitions.GravitySpellRules.ZeroFall.Stagger;
                bool waiting = false;
                bool landedNow = false;
                for (int i = 0; i < _floating.Length; ++i)
                {
                    Character item = _floating[i];
                    if (_landed[i] || item == null || item.IsDead()) continue;
                    // Each target is hit once: when it touches the ground, or at the latest 0.3 s
                    // after the impact time.
                    if (!item.IsOnGround() && age < impact + .3f) { waiting = true; continue; }
                    _landed[i] = landedNow = true;
                    Damage(item, Vector3.down, true);
                    Vfx.MagicFx.Visual("fx_land", item.transform.position, 1.5f);
                }
                // The shake happens at most once per pulse, however many targets landed.
                if (landedNow) Vfx.MagicFx.Shake(Center, 30f, 1.2f);
                // Dead or missing targets do not count as waiting, so the pulse ends once every
                // live target has been hit.
                if (!waiting) { _finished = true; Destroy(gameObject); }
                return;
            }
            var all = WorldSpellPulse.Characters;
            for (int i = 0; i < all.Count; ++i)
            {
                Character t = all[i]; if (!WorldSpellPulse.Enemy(Caster, t)) continue;
                Vector3 delta = t.transform.position - Center;
                if (_kind == Kind.Sky)
                {
                    // The column test uses the squared horizontal distance together with the
                    // height offset.
                    if (!Definitions.WorldParityRules.InSkyColumn(delta.x * delta.x + delta.z * delta.z, delta.y, _radius)) continue;
                    bool flying = t.IsFlying();
                    Hit.m_damage = Vfx.MagicFx.Damage(Context.Power, Definitions.WorldParityRules.SkyDamage(flying));
                    // Flying targets take more push and stagger and are slammed to the ground.
                    Hit.m_pushForce = flying ? 200f : 30f; Hit.m_staggerMultiplier = flying ? 5f : 2f;
                    Damage(t, Vector3.down, true);
                    if (flying) GravityMotion.Send(Caster, t, GravityMotion.Mode.Slam, GravityMotion.MinRise);
                    Vfx.GravityVisuals.Gravity(t, 2f, .6f); MagicSlowStatusEffect.Apply(t, Definitions.WorldParityRules.GravitySlow(flying ? .9f : .6f, Context.SchoolRank, 5, t.IsBoss()), 4f);
                }
                else
                {
                    if (delta.sqrMagnitude > _radius * _radius) continue;
                    bool well = _kind == Kind.Well;
                    Definitions.SpellAreaPayload payload = well
                        ? Definitions.GravitySpellRules.Well : Definitions.GravitySpellRules.Pressure;
                    Hit.m_damage = Vfx.MagicFx.Damage(Context.Power, payload);
                    // The Well kind scales its push by power and halves it for bosses; Pressure
                    // uses the payload's push unchanged.
                    Hit.m_pushForce = payload.Push * (well ? Context.Power * (t.IsBoss() ? .5f : 1f) : 1f);
                    Hit.m_staggerMultiplier = payload.Stagger;
                    // The Well kind pushes toward the center; Pressure pushes down.
                    Damage(t, well ? -delta.normalized : Vector3.down, !well);
                    if (!well) Vfx.GravityVisuals.Gravity(t, 1.5f, .48f);
                    MagicSlowStatusEffect.Apply(t, Definitions.WorldParityRules.GravitySlow(well ? .5f : .7f, Context.SchoolRank, well ? 4 : 3, t.IsBoss()), 4f);
                }
            }
            // Pressure and Sky run a single pass, while the Well kind keeps pulsing until its
            // duration ends.
            if (_kind != Kind.Well) Destroy(gameObject);
        }
        protected override void Update()
        {
            // Once the impact time is reached, the Zero kind pulses on every frame instead of on
            // the base interval, as long as the caster is alive. Otherwise the base timing
            // applies.
            if (_kind == Kind.Zero && !_finished && Caster != null && !Caster.IsDead()
                && Time.time - Started >= GravityMotion.ImpactTime(_rise)) { Pulse(); return; }
            base.Update();
        }
    }
}
