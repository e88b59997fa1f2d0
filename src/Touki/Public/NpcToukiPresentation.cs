/*
 * Gives non-player characters a Touki presence: a component holding a tint gradient and cached
 * references, plus static helpers that let the owning client publish an active flag and levels
 * into the character's ZDO so every client can read them back. Attach adds the component and a
 * ToukiHeatHaze, Configure sets colors, and Detach removes both. Read answers for either an NPC
 * component or a player, deferring to ToukiState for players. ToukiBodyApi feeds config values
 * into the mantle and progression rules, and ToukiMagicSupport holds one swappable control-level
 * reader.
 */
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Touki.Aura;
using PRIRONOR.Touki.Progression;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Touki.Public
{
    /// <summary>
    /// Synced flags live in the ZDO, not here; the fields only cache the actor, its view and the
    /// local palette set by Configure.
    /// </summary>
    public sealed class NpcToukiPresentation : MonoBehaviour
    {
        private Character _actor;
        private ZNetView _view;
        private bool _tinted;
        private float _appearance = 1f;
        private Color _tint;
        private Gradient _gradient;
        /// <summary>
        /// Bumped only when Configure actually changes tint or appearance, so a reader holding an
        /// older value knows the palette must be rebuilt.
        /// </summary>
        internal int PaletteRevision { get; private set; }

        /// <summary>
        /// Attaches first so the component exists, then stops if none could be added (null actor, a
        /// player, or a headless client).
        /// </summary>
        public static void Configure(Character actor, Color tint, float appearance)
        {
            Attach(actor);
            var npc = actor != null ? actor.GetComponent<NpcToukiPresentation>() : null;
            if (npc == null)
                return;
            // Clamped before comparing, so 1.4 and 1 count as the same appearance and don't bump
            // the revision.
            appearance = Mathf.Clamp01(appearance);
            if (npc._tinted && npc._tint == tint && Mathf.Approximately(npc._appearance, appearance))
                return;
            npc._tinted = true;
            npc._tint = tint;
            npc._appearance = appearance;
            // Color runs from the tint lightened 35% toward white to the pure tint; alpha rises
            // from 0 to 0.65 at 15% and falls back to 0, so both ends are invisible.
            npc._gradient = new Gradient();
            npc._gradient.SetKeys(new[]
            {
                new GradientColorKey(Color.Lerp(tint, Color.white, 0.35f), 0f),
                new GradientColorKey(tint, 1f)
            }, new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.65f, 0.15f),
                new GradientAlphaKey(0f, 1f)
            });
            npc.PaletteRevision++;
        }

        internal static bool IsTinted(NpcToukiPresentation npc) => npc != null && npc._tinted;

        internal static Color Tint(NpcToukiPresentation npc, Color fallback) =>
            npc != null && npc._tinted ? npc._tint : fallback;

        internal static Gradient Gradient(NpcToukiPresentation npc, Gradient fallback) =>
            npc != null && npc._tinted ? npc._gradient : fallback;

        private void Awake()
        {
            _actor = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Each component is added only if missing, so repeated calls are harmless; players and
        /// headless clients get nothing.
        /// </summary>
        public static void Attach(Character actor)
        {
            if (actor == null || actor is global::Player || GUIManager.IsHeadless())
                return;
            if (actor.GetComponent<NpcToukiPresentation>() == null)
                actor.gameObject.AddComponent<NpcToukiPresentation>();
            if (actor.GetComponent<ToukiHeatHaze>() == null)
                actor.gameObject.AddComponent<ToukiHeatHaze>();
        }

        /// <summary>
        /// Only the ZDO owner writes. A dead actor is published as inactive, and the level is
        /// clamped to 0..10 and forced to 0 when inactive, e.g. active with level 14 writes 10,
        /// inactive with any level writes 0.
        /// </summary>
        public static void Publish(Character actor, bool active, int level = 10)
        {
            if (actor == null || actor is global::Player)
                return;
            var view = actor.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            active = active && !actor.IsDead();
            ZDO zdo = view.GetZDO();
            float active01 = active ? 1f : 0f;
            int reportedLevel = active ? Mathf.Clamp(level, 0, 10) : 0;
            // Each key is written only when the stored value differs; the float factor uses a 0.05
            // tolerance.
            if (Mathf.Abs(zdo.GetFloat(FactorKey, 0f) - active01) > .05f)
                zdo.Set(FactorKey, active01);
            if (zdo.GetBool(ActiveKey, false) != active)
                zdo.Set(ActiveKey, active);
            if (zdo.GetInt(LevelKey, 0) != reportedLevel)
                zdo.Set(LevelKey, reportedLevel, false);
            // Mirrors the reported level into NpcVitals under the Touki kind, which
            // BarrierFraction and Read later query.
            NpcVitals.Publish(actor, NpcVitalKind.Touki, reportedLevel, 10f, 0f);
        }

        /// <summary>
        /// Owner-only like Publish; stores a separate body level, clamped to 0..10, that Read falls
        /// back to when the actor is not published as active.
        /// </summary>
        public static void PublishBody(Character actor, int level)
        {
            if (actor == null || actor is global::Player)
                return;
            var view = actor.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            level = Mathf.Clamp(level, 0, 10);
            ZDO zdo = view.GetZDO();
            if (zdo.GetInt(BodyLevelKey, 0) != level)
                zdo.Set(BodyLevelKey, level, false);
        }

        /// <summary>
        /// Current over capacity of the Touki vital, e.g. 3 of 12 gives 0.25; a missing component
        /// or vital, or zero capacity, reports a full 1.
        /// </summary>
        internal static float BarrierFraction(NpcToukiPresentation npc)
        {
            if (npc == null || npc._actor == null)
                return 1f;
            if (!NpcVitals.TryGet(npc._actor, NpcVitalKind.Touki, out float current,
                    out float capacity) || capacity <= 0f)
            {
                return 1f;
            }
            return Mathf.Clamp01(current / capacity);
        }

        /// <summary>
        /// True if the active flag or a positive level is stored; since Publish zeroes the level
        /// when inactive, both agree for values it wrote.
        /// </summary>
        public static bool IsPublishedActive(Character actor)
        {
            var view = actor != null ? actor.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
                return false;
            var zdo = view.GetZDO();
            return zdo.GetBool(ActiveKey, false) || zdo.GetInt(LevelKey, 0) > 0;
        }

        /// <summary>
        /// The haze is disabled before Destroy because Unity destroys at the end of the frame, so
        /// it stops updating at once.
        /// </summary>
        public static void Detach(Character actor)
        {
            if (actor == null || actor is global::Player)
                return;
            var npc = actor.GetComponent<NpcToukiPresentation>();
            if (npc == null)
                return;
            var aura = actor.GetComponent<ToukiHeatHaze>();
            if (aura != null)
            {
                aura.enabled = false;
                Object.Destroy(aura);
            }
            Object.Destroy(npc);
        }

        /// <summary>
        /// With a component, appearance is always its stored value, even when returning false. The
        /// NPC counts when flagged active with a positive factor; otherwise a positive body level
        /// stands in as the level, but only while the Touki vital's barrier is above 0.01. Without
        /// a component, the player path asks ToukiState whether the layer shows.
        /// </summary>
        internal static bool Read(global::Player player, NpcToukiPresentation npc, out int level,
            out float appearance)
        {
            level = 0;
            appearance = 1f;
            if (npc != null)
            {
                appearance = npc._appearance;
                if (npc._actor == null || npc._actor.IsDead() || npc._view == null || !npc._view.IsValid())
                    return false;
                ZDO zdo = npc._view.GetZDO();
                level = zdo.GetInt(LevelKey, 0);
                if (zdo.GetFloat(FactorKey, 0f) > 0f && zdo.GetBool(ActiveKey, false))
                    return true;
                int body = zdo.GetInt(BodyLevelKey, 0);
                if (body <= 0)
                    return false;
                level = body;
                return NpcVitals.TryGet(npc._actor, NpcVitalKind.Touki, out float barrier,
                           out _) && barrier > .01f;
            }
            if (player == null || !ToukiState.ShowsLayerFor(player))
                return false;
            level = ToukiState.GetLevel(player);
            return true;
        }

        /// <summary>
        /// The level key hashes the same string as ToukiBodyApi.NpcLevelKey, so both read one ZDO
        /// entry.
        /// </summary>
        private static readonly int FactorKey = StringExtensionMethods.GetStableHashCode("mt_toki_f");
        private static readonly int ActiveKey = StringExtensionMethods.GetStableHashCode("mt_toki_a");
        private static readonly int LevelKey = StringExtensionMethods.GetStableHashCode("mt_toki_n");
        private static readonly int BodyLevelKey = StringExtensionMethods.GetStableHashCode("mt_toki_c");
    }

    public static class ToukiBodyApi
    {
        public static float MantleFatigue(float elapsed, bool emptied)
        {
            return MantleRules.Fatigue(elapsed, emptied, MantleConfig.Fatigue.Value,
                MantleConfig.FatigueMax.Value, MantleConfig.FatigueFraction.Value,
                MantleConfig.FatigueEmptied.Value);
        }
        public static float Capacity(int level)
        {
            return MantleRules.BarrierCapacity(level);
        }
        public static float RegenPerSecond(float max, int level, bool resting, bool mantleActive)
        {
            return MantleRules.RegenPerSecond(max, level,
                MantleConfig.RegenSecondsLv1.Value, MantleConfig.RegenSecondsLv10.Value,
                resting, mantleActive, MantleConfig.RegenRestMultiplier.Value,
                MantleConfig.RegenMantleMultiplier.Value);
        }
        public static float RegenDelay => MantleConfig.RegenDelay.Value;
        public static float MantleDuration(int level)
        {
            return MantleRules.Scale(MantleRules.Duration(level, MantleConfig.DurationLv1.Value,
                MantleConfig.DurationLv10.Value), MantleConfig.EnduranceScale.Value);
        }
        /// <summary>
        /// Both health bonuses use the same multiplier from awakening and Touki level; they differ
        /// only in which config amount body level scales.
        /// </summary>
        public static float MaxHealthBonus(float bodyLevel, bool awakened, int toukiLevel)
        {
            float multiplier = ToukiProgressionRules.ToukiBodyMultiplier(awakened, toukiLevel,
                ToukiConfig.ToukiBodyMultiplier, ToukiConfig.ToukiBodyMultiplierAtMax);
            return ToukiProgressionRules.BodyBenefit(bodyLevel, ToukiConfig.MaxHealthBonus, multiplier);
        }
        public static float HealthRegenBonus(float bodyLevel, bool awakened, int toukiLevel)
        {
            float multiplier = ToukiProgressionRules.ToukiBodyMultiplier(awakened, toukiLevel,
                ToukiConfig.ToukiBodyMultiplier, ToukiConfig.ToukiBodyMultiplierAtMax);
            return ToukiProgressionRules.BodyBenefit(bodyLevel, ToukiConfig.HealthRegenBonus, multiplier);
        }

        public static int NpcToukiLevel(Character actor)
        {
            var view = actor != null ? actor.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
                return 0;
            return view.GetZDO().GetInt(NpcLevelKey, 0);
        }
        private static readonly int NpcLevelKey = StringExtensionMethods.GetStableHashCode("mt_toki_n");
    }

    /// <summary>
    /// Holds at most one reader; a new registration replaces the old one, and ControlLevel returns
    /// 0 when none is set or the player is null.
    /// </summary>
    public static class ToukiMagicSupport
    {
        private static System.Func<global::Player, float> _control;
        private static Registration _current;

        public static float ControlLevel(global::Player player)
        {
            return player != null && _control != null ? _control(player) : 0f;
        }

        /// <summary>
        /// The returned handle clears the reader on Dispose, but only while no later registration
        /// has replaced it.
        /// </summary>
        public static System.IDisposable RegisterControl(System.Func<global::Player, float> readControl)
        {
            if (readControl == null)
                throw new System.ArgumentNullException(nameof(readControl));
            var registration = new Registration(readControl);
            _control = readControl;
            _current = registration;
            return registration;
        }

        private sealed class Registration : System.IDisposable
        {
            private readonly System.Func<global::Player, float> _reader;
            private bool _disposed;

            internal Registration(System.Func<global::Player, float> reader)
            {
                _reader = reader;
            }

            /// <summary>
            /// Disposing twice or disposing a superseded handle does nothing, so an old owner
            /// cannot unregister a newer reader.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                if (!ReferenceEquals(_current, this))
                    return;
                _current = null;
                if (ReferenceEquals(_control, _reader))
                    _control = null;
            }
        }
    }
}
