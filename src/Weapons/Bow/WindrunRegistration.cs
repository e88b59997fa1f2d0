/*
 * Implements Windrun, the bow retreat's movement buff. WindrunEffect raises movement speed while
 * installed, and WindrunEvasionPatch strips physical damage from hits on a player who has it.
 * WindrunVfxRpc carries the visual to other clients by object id and is registered on each
 * routed-RPC instance from a Game.Start postfix. WindrunVisual is a per-player component that
 * draws the effect. Each attach restarts it, and its Update drives the orbiting spirits and the
 * movement-driven leaves until the duration runs out.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal sealed class WindrunEffect : StatusEffect
    {
        internal const string EffectName = "MT_Sword_Windrun_v2";
        internal static readonly int Hash = EffectName.GetStableHashCode();
        /// <summary>
        /// Speed is multiplied by 1.6 in every direction for as long as the effect is installed.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed *= BowRetreatRules.SpeedMultiplier;
    }

    /// <summary>
    /// Windrun's effect is owner-only. Another player's client never sees a
    /// normally installed status effect, so the owner's activation must
    /// broadcast one explicit visual command rather than making every client
    /// guess from another character's SE manager.
    /// </summary>
    internal static class WindrunVfxRpc
    {
        private const string RpcName = "MT_Sword_WindrunVfx_v2";
        private static ZRoutedRpc _registeredRouter;

        internal static void Register()
        {
            var router = ZRoutedRpc.instance;
            // Registration is tracked per router instance. The same router is skipped, and a
            // different ZRoutedRpc instance is registered afresh.
            if (router == null || ReferenceEquals(router, _registeredRouter)) return;
            router.Register<ZDOID, float>(RpcName, OnVfx);
            _registeredRouter = router;
        }

        internal static void Broadcast(Player player, float duration)
        {
            if (player == null) return;
            var router = ZRoutedRpc.instance;
            var id = player.GetZDOID();
            // With no router or no network id, the visual is attached locally only and nothing is
            // sent.
            if (router == null || id.IsNone()) { WindrunVisual.Attach(player, duration); return; }
            SwordProfiler.CountRpc();
            // Target 0L addresses the routed call to every peer.
            router.InvokeRoutedRPC(0L, RpcName, id, duration);
        }

        private static void OnVfx(long sender, ZDOID id, float duration)
        {
            // NaN and non-positive durations are ignored. An infinite duration passes this check
            // and is capped below.
            if (ZNetScene.instance == null || float.IsNaN(duration) || duration <= 0f) return;
            var go = ZNetScene.instance.FindInstance(id);
            var player = go != null ? go.GetComponent<Player>() : null;
            // The duration is capped at 10 seconds, so a received 30 becomes 10.
            if (player != null) WindrunVisual.Attach(player, Mathf.Min(duration, 10f));
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class WindrunVfxRegistrationPatch
    {
        private static void Postfix() => WindrunVfxRpc.Register();
    }

    /// <summary>
    /// Windrun evasion at the Character damage boundary. A prefix clears this
    /// hit's physical damage before vanilla applies resistances, blocking,
    /// and death.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class WindrunEvasionPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Vanilla damage runs unchanged for non-players and for players without Windrun
            // active.
            if (__instance == null || hit == null || !__instance.IsPlayer() || __instance.GetSEMan()?.HaveStatusEffect(WindrunEffect.Hash) != true)
                return true;
            var damage = hit.m_damage;
            // A hit with no positive physical damage is left to vanilla untouched, and no immune
            // text is shown.
            if (BowRetreatRules.PhysicalDamage(damage.m_blunt, damage.m_slash,
                    damage.m_pierce, damage.m_chop, damage.m_pickaxe) <= 0f) return true;

            // Vanilla handling is skipped when nothing but negligible damage remains.
            hit.m_damage.m_blunt = hit.m_damage.m_slash = hit.m_damage.m_pierce =
                hit.m_damage.m_chop = hit.m_damage.m_pickaxe = 0f;
            // Push and stagger are cleared too, so an evaded hit neither knocks back nor staggers,
            // even when elemental damage still goes through.
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            DamageText.instance?.ShowText(DamageText.TextType.Immune, hit.m_point, 0f, true);
            // Returning false skips vanilla handling. For example, 30 slash with 5 fire leaves 5
            // fire, so vanilla still runs, while 30 slash alone leaves 0 and is skipped.
            return hit.GetTotalDamage() > 0.1f;
        }
    }

    /// <summary>Swirl attached to a player by the owner or by a broadcast visual command.</summary>
    internal sealed class WindrunVisual : MonoBehaviour
    {
        /// <summary>
        /// Each spirit is the transform of a trail renderer that carries its own particle head.
        /// </summary>
        private readonly Transform[] _spirits = new Transform[3];
        private readonly TrailRenderer[] _ribbons = new TrailRenderer[3];
        private const int SpiritCount = 3;
        private Player _player;
        private ArcaneAuraParticles _runes;
        private ParticleSystem _leaves;
        private ParticleSystem _motes;
        private float _orbit;
        private float _remaining;
        /// <summary>
        /// These hold the fractional emission left over from earlier frames, so low rates still
        /// emit over time.
        /// </summary>
        private float _leafDebt, _moteDebt;
        /// <summary>
        /// The foot position from the last frame, used to measure movement.
        /// </summary>
        private UnityEngine.Vector3 _previousFeet;

        internal static void Attach(Player player, float duration)
        {
            // Nothing is attached on headless clients or when slash effects are turned off.
            if (player == null || GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
            var visual = player.GetComponent<WindrunVisual>();
            // One component per player is reused, so a repeated attach restarts the same visual.
            if (visual == null) visual = player.gameObject.AddComponent<WindrunVisual>();
            visual.Begin(player, duration);
        }

        private void Begin(Player player, float duration)
        {
             _player = player;
            // The old rune aura is stopped before a new one replaces it.
            if (_runes != null) _runes.Stop();
            _runes = ArcaneAuraParticles.Attach(transform, player,
                SwordBowWind.Green, Mathf.Max(_remaining, duration));
            // A new attach can only extend the time left: 4 s left with a new 10 gives 10, and 8 s
            // left with a new 3 stays 8.
            _remaining = Mathf.Max(_remaining, duration);
            AirWarp.Dome(player.transform.position, 3f, 0.5f, 0.9f);
            AirWarp.Follow(player.transform, Mathf.Min(duration, 1.2f), 1.2f, 0.55f, 1f, false);
            // Resetting here keeps the first Update from reading a jump from a stale position.
            _previousFeet = transform.position; _leafDebt = _moteDebt = 0f;
            // Children are built once, on the first Begin, and reused by every later attach.
            if (_leaves == null)
            {
                _leaves = CreateImpulseLeaves(transform);
                _motes = SwordVisualResources.Particles(transform, SwordBowWind.Green, 0.65f, 0.09f, 100, 0f);
                for (int i = 0; i < SpiritCount; i++)
                {
                    // The middle spirit is lighter and narrower than the other two.
                    Color color = i == 1 ? new Color(0.45f, 0.96f, 0.62f, 0.85f) : SwordBowWind.Green;
                    _ribbons[i] = CreateTrail("MT_WindrunSpirit", 0f, color, i == 1 ? 0.07f : 0.1f);
                    _spirits[i] = _ribbons[i].transform;
                    CreateSpiritHead(_spirits[i]);
                }
            }
            PlaceSpirits();
            // Ribbons are cleared so trails do not streak from old positions. Spirits hidden by
            // OnDisable are shown again.
            for (int i = 0; i < SpiritCount; i++) { _ribbons[i].Clear(); _ribbons[i].emitting = true; _spirits[i].gameObject.SetActive(true); }
            // Setting enabled resumes Update after an earlier self-disable.
            _leaves.Play(); _motes.Play(); enabled = true;
            if (SwordPresentationConfig.AbilitySounds) SwordVanillaFx.SpawnFirst(transform.position + Vector3.up, transform, "sfx_wind_gust", "sfx_dodge");
            // A burst of 12 leaves marks the moment of activation.
            for (int i = 0; i < 12; i++) SwordVisualResources.Emit(_leaves, transform.position + Vector3.up * 0.15f,
                UnityEngine.Random.insideUnitSphere + Vector3.up * 0.6f);
        }

        private TrailRenderer CreateTrail(string name, float side, Color color, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            // Every spirit is created with side 0. Its position is then overwritten by
            // PlaceSpirits each frame.
            go.transform.localPosition = new Vector3(side, 0.16f, -0.15f);
            var trail = go.AddComponent<TrailRenderer>();
            trail.sharedMaterial = SwordVisualResources.AirRibbon;
            // Trails last 0.9 s and taper to zero width and zero alpha.
            trail.time = 0.9f; trail.minVertexDistance = 0.04f; trail.startWidth = width; trail.endWidth = 0f;
            trail.startColor = color; trail.endColor = new Color(color.r, color.g, color.b, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; trail.receiveShadows = false;
            trail.emitting = false; trail.numCapVertices = 2;
            return trail;
        }

        /// <summary>
        /// Gives the swirl readable direction: a soft bright head at the
        /// trail's tip.
        /// </summary>
        private static void CreateSpiritHead(Transform spirit)
        {
            var head = SwordVisualResources.Particles(spirit, SwordBowWind.Light,
                0.6f, 0.08f, 48, 0f);
            var main = head.main;
            main.loop = true;
            // World simulation leaves particles behind as the spirit moves, so the head draws a
            // short tail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = head.emission;
            emission.enabled = true;
            emission.rateOverTime = 22f;
            var size = head.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(1f, 0f))); // shrink out, no pop
            head.Play();
        }

        private void PlaceSpirits()
        {
            for (int i = 0; i < SpiritCount; i++)
            {
                // Spirits start 120 degrees apart and orbit at 3.6, 4.05 and 4.5 radians per
                // second of _orbit. Radius ranges from 0.3 to 0.5 and height from 0.04 to 0.36.
                float baseAngle = i * Mathf.PI * 2f / SpiritCount;
                float angle = _orbit * (3.6f + i * 0.45f) + baseAngle;
                float radius = 0.4f + 0.1f * Mathf.Sin(_orbit * 2.2f + baseAngle * 2f);
                float height = 0.2f + 0.16f * Mathf.Sin(angle * 2f + baseAngle);
                _spirits[i].localPosition = new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
            }
        }

        private static ParticleSystem CreateImpulseLeaves(Transform parent)
        {
            var leaves = SwordBowWind.Leaves(parent, 100);
            // Persistent system disabled; the movement impulse emits from it directly.
            leaves.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = leaves.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.7f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 1f, 0.45f), new Color(0.9f, 0.85f, 0.35f));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.15f);
            var size = leaves.sizeOverLifetime; size.enabled = false;
            var rotation = leaves.rotationOverLifetime;
            rotation.z = new ParticleSystem.MinMaxCurve(-8f, 8f);
            var limit = leaves.limitVelocityOverLifetime; limit.enabled = true;
            // Drag slows each leaf soon after its emission kick.
            limit.drag = new ParticleSystem.MinMaxCurve(2.5f);
            var noise = leaves.noise; noise.strength = new ParticleSystem.MinMaxCurve(1.2f); noise.frequency = 0.8f;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            var color = leaves.colorOverLifetime; color.color = gradient;
            return leaves;
        }

        private void Update()
        {
            // Disabling the component also runs OnDisable, which stops every emitter.
            if (_player == null || _player.IsDead() || _player.IsTeleporting() || _remaining <= 0f || !SwordPresentationConfig.SlashEffects)
            { enabled = false; return; }
            float t = Time.deltaTime;
            _remaining -= t; _orbit += t;
            PlaceSpirits();
            Vector3 feet = transform.position;
            Vector3 move = feet - _previousFeet;
            Vector3 horizontal = move; horizontal.y = 0f;
            float distance = horizontal.magnitude;
            // A move of more than 3 m in one frame (sqrMagnitude over 9) is treated as a jump. The
            // ribbons are cleared and no leaves are emitted.
            if (move.sqrMagnitude > 9f) { for (int i = 0; i < SpiritCount; i++) _ribbons[i].Clear(); _previousFeet = feet; return; }
            // Emission needs horizontal speed above 0.12 m per second.
            if (t > 0f && distance > t * 0.12f)
            {
                Vector3 backward = -horizontal / Mathf.Max(distance, 0.001f);
                // Leaf rate is the lower of 14 per second and 4 per metre. At 2 m per second over
                // 0.1 s this gives min(1.4, 0.8) = 0.8 added to the debt.
                _leafDebt += Mathf.Min(14f * t, distance * 4f);
                // The whole part is emitted now, and the fraction carries into later frames.
                int count = (int)_leafDebt; _leafDebt -= count;
                for (int i = 0; i < count; i++)
                {
                    Vector3 offset = UnityEngine.Random.insideUnitSphere * 0.18f;
                    offset.y = Mathf.Abs(offset.y) + 0.15f;
                    // Leaves are spread evenly along this frame's path, lifted at least 0.15 above
                    // the line.
                    Vector3 origin = Vector3.Lerp(_previousFeet, feet, (i + 0.5f) / count) + offset;
                    SwordVisualResources.Emit(_leaves, origin, backward * UnityEngine.Random.Range(0.3f, 0.9f) + Vector3.up * UnityEngine.Random.Range(0.3f, 0.7f));
                }
                // Motes run at a steady 36 per second while moving, using the same
                // carried-fraction scheme.
                _moteDebt += t * 36f; int dust = (int)_moteDebt; _moteDebt -= dust;
                for (int i = 0; i < dust; i++) SwordVisualResources.Emit(_motes,
                    feet + Vector3.up * 0.15f + UnityEngine.Random.insideUnitSphere * 0.15f, backward * 0.7f);
            }
            _previousFeet = feet;
        }

        private void OnDisable()
        {
            if (_runes != null) _runes.Stop();
            // Zeroing the time left means the next Begin uses only its own duration.
            _remaining = 0f;
            for (int i = 0; i < SpiritCount; i++) if (_ribbons[i] != null) { _ribbons[i].emitting = false; _spirits[i].gameObject.SetActive(false); }
            // StopEmitting without clearing lets existing particles finish their lifetimes.
            if (_leaves != null) _leaves.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (_motes != null) _motes.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
