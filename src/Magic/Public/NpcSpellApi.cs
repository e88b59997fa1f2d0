/*
 * Lets NPC humanoids cast catalog spells by id. Recite writes a charge into the actor's ZDO as a
 * spell hash, start time and duration. NpcSpellCharge, added to non-player humanoids by a Harmony
 * postfix on Character.Awake, reads that charge on rendering clients and shows the same preview
 * the player sees. Cast then heals or fires a projectile, clears the charge through Cancel and
 * plays the release gesture and rune. Calls that change state act only on the client that owns the
 * actor.
 */
using System;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.CastingPresentation;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Public
{
    /// <summary>
    /// Vanilla <see cref="Humanoid"/>s cast by spell id through the common projectile / heal chokepoints, so any race
    /// can use whatever spells are installed without leaving stock classes.
    /// </summary>
    public static class NpcSpellApi
    {
        public static bool Cast(string id, Character actor, Character target, float power)
        {
            MagicSpellDefinition spell;
            if (!Owns(actor) || target == null || target.IsDead() || float.IsNaN(power) ||
                float.IsInfinity(power) || power <= 0f || !MagicSpellCatalog.TryGet(id, out spell)) return false;
            // "curar" is the only support spell here. It must target a non-enemy, and every other
            // id must target an enemy, so healing a foe or attacking an ally returns false.
            bool support = id == "curar";
            if (support ? BaseAI.IsEnemy(actor, target) : !BaseAI.IsEnemy(actor, target)) return false;
            bool launched;
            if (support)
            {
                // Healing scales linearly with power: power 1.5 restores 30 health.
                target.Heal(20f * power);
                MagicFx.Visual("vfx_Potion_health_medium", target.GetCenterPoint());
                launched = true;
            }
            else
            {
                // The projectile leaves from the raycast-adjusted origin and is aimed at the
                // target's center point.
                Vector3 origin = NpcSpellCharge.Origin(actor);
                Vector3 dir = (target.GetCenterPoint() - origin).normalized;
                MagicCastContext context = new MagicCastContext(power, 1f, 0);
                Projectile p;
                switch (id)
                {
                    case "bala_piedra":
                        p = MagicFx.Projectile(actor, null, context, "MT_BalaPiedra", dir, 35f, MagicFx.Damage(power, MagicPowerRules.Base(0), 0f, MagicPowerRules.Base(0) * .5f), 30f, origin, null, .55f); if (p != null) p.m_blockable = true; break;
                    case "bola_fuego":
                        p = MagicFx.Projectile(actor, null, context, "staff_fireball_projectile", dir, FireballSpellRules.Speed, MagicFx.Damage(power, FireballSpellRules.Blunt, 0f, 0f, FireballSpellRules.Fire), 0f, origin); break;
                    case "lanza_hielo":
                        p = MagicFx.Projectile(actor, null, context, "dragon_ice_projectile", dir, 35f, MagicFx.Damage(power, 0f, 0f, MagicPowerRules.Base(2) * .5f, 0f, MagicPowerRules.Base(2)), 0f, origin, null, 1f, 0f, 1f, ProjectileLook.IceLance); break;
                    default:
                        // A catalog spell with no projectile case here returns false before any
                        // gesture or rune plays.
                        return false;
                }
                launched = p != null;
            }

            // A null projectile counts as a failed cast, so no presentation follows.
            if (!launched) return false;
            // Clears the synced charge and aborts the charge animation before the release gesture
            // is triggered.
            Cancel(actor);
            Trigger(actor, CastingAnimationCache.Animation(false, true));
            CastRunePresentation.Show(actor, CastRunePresentation.SchoolColor(spell.School), .6f);
            return true;
        }

        /// <summary>Starts a spell's own charge presentation for an NPC and opens a face/defend window.</summary>
        public static bool Recite(string id, Character actor, float seconds)
        {
            MagicSpellDefinition spell;
            if (!Owns(actor) || !MagicSpellCatalog.TryGet(id, out spell) || seconds <= 0f) return false;
            // Writes the charge into the ZDO so every rendering client can show the preview. The
            // rune stays up for the same number of seconds.
            NpcSpellCharge.Begin(actor, id, seconds);
            CastRunePresentation.Show(actor, CastRunePresentation.SchoolColor(spell.School), seconds);
            Trigger(actor, CastingAnimationCache.Animation(false, false));
            INpcFactService npcFacts;
            // The fact service is optional: without it the recital still succeeds. The published
            // fact carries a localization token built from the spell id.
            if (MTFoundationPlugin.TryGetNpcFacts(out npcFacts))
                npcFacts.Publish(actor, NpcFactKind.Cast, "$mtmagic_spell_" + id + "_name");
            return true;
        }

        public static void Cancel(Character actor)
        {
            if (actor == null) return;
            // End clears the synced id only for the owner. On a non-owner, this whole call changes
            // nothing.
            NpcSpellCharge.End(actor);
            ZSyncAnimation anim = actor.GetZAnim();
            ZNetView view = actor.GetComponent<ZNetView>();
            if (anim == null || view == null || !view.IsValid() || !view.IsOwner()) return;
            // attack_abort->StopAttack->EndAttack(false) — the vanilla way to cut a timed attack short.
            anim.SetTrigger("attack_abort");
            anim.SetBool("attack_rapidfire", false);
        }

        private static void Trigger(Character actor, string gesture)
        {
            ZSyncAnimation anim = actor.GetZAnim();
            // Fires the trigger only if the actor's animator defines it, so a race whose
            // controller lacks the gesture skips it.
            if (!string.IsNullOrEmpty(gesture) && anim != null && anim.HasParameter(gesture, AnimatorControllerParameterType.Trigger))
                anim.SetTrigger(gesture);
        }

        internal static bool Owns(Character actor)
        {
            if (actor == null || actor.IsDead()) return false;
            ZNetView view = actor.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner();
        }
    }

    /// <summary>Shows an NPC's synced spell charge with the same charge preview the player sees.</summary>
    internal sealed class NpcSpellCharge : MonoBehaviour
    {
        /// <summary>
        /// Stable hashes make these ZDO keys identical on every client.
        /// </summary>
        private static readonly int IdKey = "mt_carga_id".GetStableHashCode(), StartKey = "mt_carga_desde".GetStableHashCode(), DurationKey = "mt_carga_dura".GetStableHashCode();
        private static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// Only these ids can be resolved from a synced hash. A charge for any other id shows no
        /// preview.
        /// </summary>
        private static readonly string[] Ids = { "bala_piedra", "bola_fuego", "lanza_hielo" };
        private readonly ChargePreview _preview = new ChargePreview();
        private Character _actor; private ZNetView _view; private MagicSpellDefinition _spell; private int _id;
        // Idle NPCs poll the synced charge at a throttled interval; active charges refresh every frame.
        private const float IdleInterval = 0.10f; private float _nextIdleCheck;

        private void Awake() { _actor = GetComponent<Character>(); _view = GetComponent<ZNetView>(); }

        internal static Vector3 Origin(Character actor)
        {
            // The start point is 1.85 m up and 0.7 m to the right. With a wall 1.0 m ahead, the
            // origin moves 0.7 m forward. With nothing within 2 m, it moves 1.8 m forward. Max(0)
            // keeps it from moving behind the start point.
            Vector3 candidate = actor.transform.position + Vector3.up * 1.85f + actor.transform.right * .7f;
            RaycastHit hit;
            return Physics.Raycast(candidate, actor.transform.forward, out hit, 2f, Mask, QueryTriggerInteraction.Ignore)
                ? candidate + actor.transform.forward * Mathf.Max(0f, hit.distance - .3f)
                : candidate + actor.transform.forward * 1.8f;
        }

        internal static void Begin(Character actor, string id, float seconds)
        {
            ZNetView view = actor.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            // The start is stored in ZNet time ticks of 100 ns, which Update divides by 1e7 to get
            // seconds. Without ZNet, 0 is stored.
            zdo.Set(StartKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
            // Durations below the idle interval are raised to 0.1 s, which also keeps the progress
            // divisor above zero.
            zdo.Set(DurationKey, Mathf.Max(IdleInterval, seconds));
            zdo.Set(IdKey, id.GetStableHashCode());
        }

        internal static void End(Character actor)
        {
            ZNetView view = actor.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(IdKey, 0);
        }

        private void Update()
        {
            // With no charge shown, the ZDO is read at most every 0.1 s. The first delay is random
            // within that interval, so NPCs created together don't all poll on the same frame.
            if (_id == 0 && Time.time < _nextIdleCheck) return;
            if (_id == 0) _nextIdleCheck = Time.time + (_nextIdleCheck <= 0f
                ? UnityEngine.Random.value * IdleInterval : IdleInterval);
            if (_actor == null || _actor.IsDead() || _view == null || !_view.IsValid()) { Clear(); return; }
            var zdo = _view.GetZDO();
            int id = zdo.GetInt(IdKey);
            if (id == 0 && _id == 0) return;
            float duration = zdo.GetFloat(DurationKey);
            // Without ZNet, elapsed equals duration, so the preview shows as full.
            double elapsed = ZNet.instance != null ? (ZNet.instance.GetTime().Ticks - zdo.GetLong(StartKey)) / 1e7 : duration;
            // A charge that outlives its duration by more than 0.6 s is over: the owner cancels it
            // and every client stops showing it. For example, a 3 s charge ends at 3.6 s.
            if (id != 0 && elapsed > duration + .6f) { if (_view.IsOwner()) NpcSpellApi.Cancel(_actor); id = 0; }
            if (id != _id)
            {
                Clear(); _id = id;
                // Maps the synced hash back to a spell by hashing each known id. An unmatched hash
                // leaves _spell null.
                for (int i = 0; i < Ids.Length; i++) if (Ids[i].GetStableHashCode() == id)
                {
                    MagicSpellCatalog.TryGet(Ids[i], out _spell);
                    break;
                }
            }
            // The NPC charge uses the same preview the player sees while charging.
            if (_spell != null && MagicVfxSettings.CustomEffects)
            {
                Humanoid humanoid = _actor as Humanoid;
                // Progress is elapsed time over duration, clamped to 0..1, so 1.5 s into a 3 s
                // charge shows 0.5.
                if (humanoid != null)
                    _preview.Show(humanoid, _spell, Mathf.Clamp01((float)elapsed / Mathf.Max(IdleInterval, duration)), 1f);
            }
        }

        private void Clear()
        {
            _preview.Clear();
            _spell = null;
            _id = 0;
        }
        /// <summary>
        /// When owned, disabling also clears the synced id, so other clients stop their preview.
        /// </summary>
        private void OnDisable() { if (_actor != null) End(_actor); Clear(); }
        private void OnDestroy() { Clear(); }
    }

    /// <summary>Adds the charge presentation to non-player humanoids on clients that render graphics.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
    internal static class NpcSpellChargePatch
    {
        private static void Postfix(Character __instance)
        {
            // Skipped on headless instances. The GetComponent check stops a second component from
            // being added.
            if (!Jotunn.Managers.GUIManager.IsHeadless() && __instance is Humanoid && !(__instance is Player) && __instance.GetComponent<NpcSpellCharge>() == null)
                __instance.gameObject.AddComponent<NpcSpellCharge>();
        }
    }
}
