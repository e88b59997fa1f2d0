/*
 * Implements the bow bind, a prepared shot. When the next bow arrow is set up, its damage is
 * scaled and its hit is stamped with a marker and a root duration. BowBindRules holds the
 * constants, the rank-based duration and the pure availability check. BowBindRuntime charges
 * stamina and cooldown in TryPrepare, keeps the prepared flag until OnProjectileSetup consumes it,
 * and refreshes the session's preparation visual whenever the flag changes. BowLeafChainsRpc shows
 * chains on a bound creature here and on every peer, and BowBindVisual draws one rotating ring per
 * creature and drops it when the bind ends. BowVolleyRules gives arrow count and spread angles for
 * volleys.
 */
using System;
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal static class BowBindRules
    {
        internal const string ActionId = "bow_bind";
        internal const int RequiredRank = 3;
        internal const float StaminaCost = 22f;
        internal const double CooldownSeconds = 18d;
        internal const float DamageMultiplier = 0.8f;
        internal const float BaseDuration = 2.5f;
        internal const float MaximumDuration = 4f;

        internal static double Cooldown(int rank) => BowMasteryRules.Cooldown(CooldownSeconds, rank, 0d);
        internal static float RankMultiplier(int rank) => BowShotRules.RankScale(rank, RequiredRank);
        /// <summary>
        /// The root lasts 2.5 s at the required rank and 0.25 s more per extra rank, never past 4 s.
        /// </summary>
        internal static float Duration(int rank) =>
            Math.Min(MaximumDuration, BaseDuration + 0.25f * BowMasteryRules.ExtraRanks(rank, RequiredRank));

        /// <summary>
        /// Same order as the other prepared shots: invalid input, already prepared, not learned,
        /// cooldown, then stamina.
        /// </summary>
        internal static BowBindAvailability Evaluate(int rank, float stamina, double now, double availableAt, bool prepared)
        {
            // Negative rank, negative stamina and non-finite numbers are rejected first. A NaN
            // stamina therefore reports InvalidState here, not InsufficientStamina.
            if (rank < 0 || float.IsNaN(stamina) || float.IsInfinity(stamina) || stamina < 0f
                || double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(availableAt) || double.IsInfinity(availableAt))
                return BowBindAvailability.InvalidState;
            // This sits ahead of the cooldown test. Because TryPrepare starts the cooldown when it
            // prepares, an arrow waiting to be fired reports AlreadyPrepared rather than Cooldown.
            if (prepared) return BowBindAvailability.AlreadyPrepared;
            if (rank < RequiredRank) return BowBindAvailability.NotLearned;
            if (now < availableAt) return BowBindAvailability.Cooldown;
            // Exactly 22 stamina is enough; 21.9 reports InsufficientStamina.
            return stamina >= StaminaCost ? BowBindAvailability.Ready : BowBindAvailability.InsufficientStamina;
        }
    }

    /// <summary>
    /// A prepared arrow that roots the creature it strikes: the next bow shot carries the bind
    /// marker and its duration in the hit, and the owner's damage patch applies the bind.
    /// </summary>
    internal sealed class BowBindRuntime : IDisposable
    {
        /// <summary>
        /// Placed in m_statusEffectHash of the bound arrow's hit. A stable hash of a fixed string
        /// gives every peer the same value.
        /// </summary>
        internal static readonly int HitMarker = "PRIRONOR.Sword.BowBind".GetStableHashCode();
        private readonly SwordPlayerSession _session;
        private double _availableAt;
        /// <summary>
        /// _prepared is set by TryPrepare and cleared by CancelPreparation, by the first matching
        /// projectile setup, and by Dispose.
        /// </summary>
        private bool _prepared, _disposed;

        internal BowBindRuntime(SwordPlayerSession session) { _session = session; }

        private int Rank => _session.WeaponMastery.Rank(WeaponMasteryKind.Bows);
        internal bool IsPrepared => _prepared;
        /// <summary>
        /// The rank-scaled cooldown after talent adjustment. TryPrepare adds it to the current time
        /// to set the next use.
        /// </summary>
        internal double CooldownTotal => WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Bows, BowBindRules.Cooldown(Rank));
        internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

        internal BowBindAvailability Availability
        {
            get
            {
                var player = _session.Player;
                // A weapon other than a bow counts as InvalidState here, since the rules check has
                // no wrong-weapon reason.
                if (_disposed || player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead()
                    || player.IsTeleporting() || player.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Bows)
                    return BowBindAvailability.InvalidState;
                return BowBindRules.Evaluate(Rank, WeaponTalents.Available(player), Time.timeAsDouble, _availableAt, _prepared);
            }
        }

        internal void CancelPreparation()
        {
            if (!_prepared) return;
            _prepared = false;
            // The visual is refreshed only when a preparation was actually dropped.
            _session.RefreshPreparationVisual();
        }

        /// <summary>
        /// Stamina and cooldown are charged when the arrow is prepared.
        /// </summary>
        internal bool TryPrepare(out BowBindAvailability result)
        {
            result = Availability;
            if (_disposed || result != BowBindAvailability.Ready) return false;
            var player = _session.Player;
            player.UseStamina(WeaponTalents.Cost(player, BowBindRules.StaminaCost));
            // The cooldown starts at preparation, not at the shot, so time spent holding the arrow
            // counts against it.
            _availableAt = Time.timeAsDouble + CooldownTotal;
            _prepared = true;
            _session.RefreshPreparationVisual();
            // Mastery is trained here. The later shot does not train again.
            _session.TrainWeapon(WeaponMasteryKind.Bows, BowBindRules.RequiredRank);
            return true;
        }

        internal void OnProjectileSetup(Projectile projectile, Character owner, Vector3 velocity,
            HitData projectileHit, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
        {
            var player = _session.Player;
            // Only a bow shot fired by this session's local, owning, living player consumes the
            // preparation. Any other projectile leaves it pending and its own hit untouched.
            if (_disposed || !_prepared || projectile == null || projectileHit == null || player == null || owner != player
                || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead()
                || weapon?.m_shared?.m_skillType != Skills.SkillType.Bows) return;
            // The flag is cleared before the hit is changed, so one preparation binds at most one
            // arrow.
            _prepared = false;
            _session.RefreshPreparationVisual();
            // The arrow keeps flying as usual; its hit now carries the bind and its duration.
            projectileHit.m_damage.Modify(BowBindRules.DamageMultiplier * BowBindRules.RankMultiplier(Rank));
            projectileHit.m_statusEffectHash = HitMarker;
            // m_skillLevel carries the root duration in seconds. For example, two ranks above the
            // required one give 2.5 + 0.5 = 3 s.
            projectileHit.m_skillLevel = BowBindRules.Duration(Rank);
            // The presentation faces along the arrow's velocity, or along the player's facing when
            // that velocity is near zero.
            SwordFamilyPresentation.TryPresent(player, BowBindRules.ActionId,
                velocity.sqrMagnitude > .001f ? velocity.normalized : player.transform.forward);
        }

        public void Dispose()
        {
            _disposed = true;
            _prepared = false;
        }
    }

    /// <summary>
    /// Shows the leaf chains on a bound creature, here and on every peer.
    /// </summary>
    internal static class BowLeafChainsRpc
    {
        private const string RpcName = "MT_Sword_BowLeafChains_v1";
        /// <summary>
        /// Remembers the router that holds the handler, so each router instance is registered once.
        /// </summary>
        private static ZRoutedRpc _registeredRouter;

        internal static void Register()
        {
            var router = ZRoutedRpc.instance;
            if (router == null || ReferenceEquals(router, _registeredRouter)) return;
            router.Register<ZDOID, float>(RpcName, OnChains);
            _registeredRouter = router;
        }

        internal static void Broadcast(Character target, float duration)
        {
            // A null target sends nothing and shows nothing locally.
            if (target == null) return;
            MTSwordPlugin.Current?.BowBindVisual?.Show(target, duration);
            if (ZRoutedRpc.instance == null) return;
            Register();
            SwordProfiler.CountRpc();
            // The target is sent as its network ZDOID, which each peer looks up in its own scene.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, target.GetZDOID(), duration);
        }

        private static void OnChains(long sender, ZDOID targetId, float duration)
        {
            if (ZNet.instance != null && sender == ZNet.GetUID()) return;
            // Durations that are NaN or outside (0, 4] s are dropped, since 4 s is the longest
            // root. Without a scene there is nothing to look the target up in.
            if (float.IsNaN(duration) || duration <= 0f || duration > BowBindRules.MaximumDuration || ZNetScene.instance == null) return;
            var instance = ZNetScene.instance.FindInstance(targetId);
            var target = instance != null ? instance.GetComponent<Character>() : null;
            // A creature that is not loaded on this peer, or is already dead, gets no chains.
            if (target != null && !target.IsDead()) MTSwordPlugin.Current?.BowBindVisual?.Show(target, duration);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class BowLeafChainsRegistrationPatch
    {
        private static void Postfix() => BowLeafChainsRpc.Register();
    }

    /// <summary>
    /// A ring of green chains around each bound creature, kept until its bind ends.
    /// </summary>
    internal sealed class BowBindVisual : MonoBehaviour
    {
        /// <summary>
        /// Per-creature entry: the bound creature, the Time.time at which its ring ends, and the
        /// line that draws it.
        /// </summary>
        private sealed class Chain
        {
            internal Character Target;
            internal float Until;
            internal LineRenderer Line;
        }

        private readonly System.Collections.Generic.List<Chain> _chains = new System.Collections.Generic.List<Chain>();

        internal void Show(Character target, float duration)
        {
            if (target == null || !SwordPresentationConfig.SlashEffects) return;
            // One ring per creature. A repeat call only sets the end time to now plus the new
            // duration, which can lengthen or shorten it.
            var chain = _chains.Find(c => c.Target == target);
            if (chain == null)
            {
                var holder = new GameObject("MT_Sword_BowLeafChains");
                // Parenting keeps the rings under this object. Their points are written in world
                // space each frame, so the parent's position does not affect them.
                holder.transform.SetParent(transform, false);
                var line = holder.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.loop = true;
                // Sixteen looped points close the ring, one every 22.5 degrees.
                line.positionCount = 16;
                line.widthMultiplier = 0.05f;
                line.startColor = line.endColor = new Color(0.35f, 0.8f, 0.25f, 0.85f);
                chain = new Chain { Target = target, Line = line };
                _chains.Add(chain);
            }
            chain.Until = Time.time + duration;
        }

        private void Update()
        {
            // Walks backwards so that Remove can delete the current entry without skipping the
            // next one.
            for (var i = _chains.Count - 1; i >= 0; i--)
            {
                var chain = _chains[i];
                // A ring ends once its creature is destroyed or dead or its end time is reached.
                if (chain.Target == null || chain.Target.IsDead() || Time.time >= chain.Until) { Remove(i); continue; }
                var center = chain.Target.transform.position + Vector3.up * 0.3f;
                // The ring sits 0.3 m above the creature's feet and 0.25 m outside its radius.
                var radius = chain.Target.GetRadius() + 0.25f;
                for (var p = 0; p < chain.Line.positionCount; p++)
                {
                    // Adding Time.time turns the ring about one radian per second. The sine of
                    // three times the angle gives a 0.15 m vertical wave with three crests around
                    // the circle.
                    var angle = p * Mathf.PI * 2f / chain.Line.positionCount + Time.time;
                    chain.Line.SetPosition(p, center + new Vector3(Mathf.Cos(angle) * radius, 0.15f * Mathf.Sin(angle * 3f), Mathf.Sin(angle) * radius));
                }
            }
        }

        private void Remove(int index)
        {
            // The line's GameObject is destroyed along with the entry, so no renderer is left
            // behind.
            if (_chains[index].Line != null) Destroy(_chains[index].Line.gameObject);
            _chains.RemoveAt(index);
        }

        internal void Hide()
        {
            // Removes every ring at once, for instance when effects are hidden.
            for (var i = _chains.Count - 1; i >= 0; i--) Remove(i);
        }
    }

    internal static class BowVolleyRules
    {
        internal const float SpreadDegrees = 20f;

        /// <summary>
        /// 3 arrows at rank 2, one more every two ranks, at most 5.
        /// </summary>
        internal static int Arrows(int rank) => Math.Min(5, 3 + Math.Max(0, rank - 2) / 2);

        /// <summary>
        /// Spreads the arrows evenly across 20 degrees, centred on the aim; a single arrow flies
        /// straight.
        /// </summary>
        internal static float Angle(int index, int count) =>
            count <= 1 ? 0f : -SpreadDegrees * 0.5f + SpreadDegrees * Mathf.Clamp(index, 0, count - 1) / (count - 1);
    }
}
