/*
 * Runs a prepared bow ability. After TryPrepare spends stamina and starts the cooldown, the next
 * bow projectile set up by the local player is hidden and replaced by an instant line. That line
 * damages hostile characters along it and fells trees it crosses. ExecuteLine finds where solid
 * geometry stops the line, gathers characters in a capsule around it, orders them by position
 * along the line, broadcasts the visuals, then hits them in that order. BowGodVfxRpc relays those
 * visuals to peers and drops repeated events by sender and id, while BowGodVisual draws the
 * released line and a charge-up effect while the ability is prepared and the bow is drawn.
 */
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Weapons.Progression;

namespace PRIRONOR.Weapons.Bow
{
    /// <summary>放箭時施放的弓神；純規則見 BowGodRules。</summary>
    internal sealed class BowGodRuntime : IDisposable
    {
        internal const string ActionId = "bow_god";
        /// <summary>
        /// Written into m_statusEffectHash of each character hit that ExecuteLine creates.
        /// </summary>
        internal static readonly int HitMarker = "PRIRONOR.Sword.BowGod".GetStableHashCode();
        private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net");
        private static readonly int ObstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// Reflection handle to Attack's m_projectileVel field; ReadMaximumSpeed falls back to 60
        /// when this is null.
        /// </summary>
        private static readonly FieldInfo MaximumProjectileSpeed = AccessTools.Field(typeof(Attack), "m_projectileVel");
        /// <summary>
        /// Shared size of the collider, ray-hit and target buffers; a character query that fills
        /// all 128 slots is treated as possibly truncated and aborts the shot.
        /// </summary>
        private const int ColliderCapacity = 128;
        /// <summary>
        /// Broad capsule radius for the character query; the later 1.6 plus target-radius envelope
        /// narrows these candidates.
        /// </summary>
        private const float BroadPhaseRadius = 8f;
        private readonly SwordPlayerSession _session;
        /// <summary>
        /// Time.timeAsDouble at which the cooldown ends; it is set when the shot is prepared, not
        /// when it is fired.
        /// </summary>
        private double _availableAt;
        private readonly Collider[] _colliders = new Collider[ColliderCapacity];
        private readonly RaycastHit[] _rayHits = new RaycastHit[ColliderCapacity];
        private readonly Character[] _targets = new Character[ColliderCapacity];
        private readonly float[] _targetDistances = new float[ColliderCapacity];
        private readonly Vector3[] _impacts = new Vector3[BowGodVfxRpc.MaximumImpacts];
        /// <summary>
        /// Instance ids already handled in the current pass; ExecuteLine uses it for characters and
        /// ClearForest then reuses it for destructibles, so it is cleared between them.
        /// </summary>
        private readonly HashSet<int> _hitTargets = new HashSet<int>();
        private bool _prepared, _disposed;

        internal BowGodRuntime(SwordPlayerSession session) { _session = session; }
        internal bool IsPrepared => _prepared;
        /// <summary>
        /// Base cooldown comes from BowGodRules for the current bow mastery rank, then
        /// WeaponTalents.Cooldown adjusts it.
        /// </summary>
        internal double CooldownTotal => WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Bows, BowGodRules.Cooldown(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows)));
        /// <summary>
        /// Clamped at zero so no negative remainder is reported once the cooldown has passed.
        /// </summary>
        internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));
        /// <summary>
        /// A disposed runtime or a player who cannot use a bow right now reports InvalidState
        /// before the rules run; otherwise BowGodRules decides from rank, talent availability,
        /// time, cooldown end and the prepared flag.
        /// </summary>
        internal BowGodAvailability Availability => !_disposed && CanUseBow(_session.Player) ? BowGodRules.Evaluate(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows), WeaponTalents.Available(_session.Player), Time.timeAsDouble, _availableAt, _prepared) : BowGodAvailability.InvalidState;

        /// <summary>
        /// Succeeds only when Availability is Ready, and the evaluated value is returned through
        /// result either way. On success it charges stamina (40 before talent cost changes), starts
        /// the cooldown, marks the next bow shot as prepared, refreshes the preparation visual and
        /// trains bow mastery.
        /// </summary>
        internal bool TryPrepare(out BowGodAvailability result)
        {
            result = Availability;
            if (_disposed || result != BowGodAvailability.Ready) return false;
            Player player = _session.Player;
            player.UseStamina(WeaponTalents.Cost(player, 40f));
            // The cooldown starts here, so a prepared shot that is cancelled or never fired does
            // not get it back.
            _availableAt = Time.timeAsDouble + CooldownTotal;
            _prepared = true;
            _session.RefreshPreparationVisual();
            _session.TrainWeapon(WeaponMasteryKind.Bows, 2);
            return true;
        }
        /// <summary>
        /// Leaves _availableAt untouched, so the cooldown and the stamina already spent are not
        /// restored.
        /// </summary>
        internal void CancelPreparation() { _prepared = false; _session.RefreshPreparationVisual(); }

        /// <summary>
        /// Consumes the prepared state only for a bow shot from the local, owning, living player;
        /// projectiles from other owners or weapons pass through unchanged.
        /// </summary>
        internal void OnProjectileSetup(Projectile projectile, Character owner, Vector3 velocity, HitData projectileHit, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
        {
            Player local = _session.Player;
            if (_disposed || !_prepared || projectile == null || local == null || owner != local || local != Player.m_localPlayer
                || !local.IsOwner() || local.IsDead() || weapon?.m_shared?.m_skillType != Skills.SkillType.Bows) return;
            // Cleared before the line runs, so one preparation fires at most once even if
            // ExecuteLine returns early.
            _prepared = false;
            _session.RefreshPreparationVisual();
            HideArrow(projectile);
            // The line starts at the projectile's spawn position and follows its launch velocity.
            ExecuteLine(local, projectile.transform.position, velocity, weapon, ammo);
        }

        /// <summary>隱藏箭矢的所有渲染器，物理照常保留。</summary>
        private static void HideArrow(Projectile projectile)
        {
            // The true argument also collects renderers on inactive children, so those stay
            // disabled too.
            Renderer[] renderers = projectile.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers) renderer.enabled = false;
        }

        /// <summary>
        /// The line ends at the first non-vegetation obstacle within 120 units. Characters inside
        /// an 8-unit capsule are narrowed to those whose centre lies within 1.6 plus their radius
        /// of the segment, then hit in order of distance from the origin. Damage is weapon plus
        /// ammo, scaled by bow skill, then by 3 × rank multiplier × tension multiplier, with a
        /// further attenuation per target index. The finally block clears the buffers even if a hit
        /// throws.
        /// </summary>
        private void ExecuteLine(Player player, Vector3 origin, Vector3 velocity, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
        {
            // A near-zero velocity falls back to the look direction, and a near-zero look
            // direction falls back to the body's forward vector.
            Vector3 direction = velocity.sqrMagnitude > 0.001f ? velocity.normalized : player.GetLookDir();
            if (direction.sqrMagnitude < 0.001f) direction = player.transform.forward;

            float blockingDistance = FindBlockingDistance(origin, direction);
            Vector3 end = origin + direction * blockingDistance;
            int colliderCount = Physics.OverlapCapsuleNonAlloc(origin, end, BroadPhaseRadius, _colliders, CharacterMask, QueryTriggerInteraction.Ignore);
            if (colliderCount >= _colliders.Length)
            {
                //表示候選集可能被截斷；本次放棄穿透效果以免只處理部分 collider 又消耗狀態。
                ClearColliders(colliderCount);
                // Returning here leaves the shot consumed and the cooldown running, with no damage
                // and no visual.
                return;
            }

            HitData.DamageTypes projectileDamage = weapon.GetDamage();
            AddAmmoDamage(ref projectileDamage, ammo);
            projectileDamage.Modify(BowShotRules.SkillScale(player.GetSkillFactor(Skills.SkillType.Bows)));
            // Tension compares the launch speed with the weapon's maximum projectile speed; with
            // rank and tension multipliers both 1, the skill-scaled damage is tripled.
            projectileDamage.Modify(3f * BowGodRules.RankMultiplier(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows)) * BowGodRules.TensionMultiplier(velocity.magnitude, ReadMaximumSpeed(weapon)));
            Vector3 lineDelta = end - origin;
            // The floor avoids a division by zero when the blocking distance is zero and end
            // equals origin.
            float lineSquared = Mathf.Max(lineDelta.sqrMagnitude, 0.0001f);
            int targetCount = 0;
            _hitTargets.Clear();
            try
            {
                //同距離時較早插入者留在較小槽位。
                for (int i = 0; i < colliderCount; i++)
                {
                    Collider collider = _colliders[i];
                    _colliders[i] = null;
                    Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
                    // Skips non-hostile characters and further colliders of a character already
                    // seen, since one character can own several colliders.
                    if (!IsHostile(player, target) || !_hitTargets.Add(target.GetInstanceID())) continue;

                    Vector3 targetCenter = target.GetCenterPoint();
                    // Projects the centre onto the segment as a 0–1 fraction; a centre 30 units
                    // along a 60-unit line gives 0.5, and points behind the origin or past the end
                    // clamp to 0 or 1.
                    float along = Mathf.Clamp01(Vector3.Dot(targetCenter - origin, lineDelta) / lineSquared);
                    Vector3 closest = origin + lineDelta * along;
                    float envelope = 1.6f + target.GetRadius();
                    // Lateral test: for a target radius of 0.5, the centre must lie within 2.1
                    // units of its closest point on the segment.
                    if ((targetCenter - closest).sqrMagnitude > envelope * envelope) continue;

                    InsertByDistance(target, along, ref targetCount);
                }

                // Only the nearest 32 (MaximumImpacts) targets get impact visuals, but every
                // collected target is still damaged.
                int shownImpacts = Mathf.Min(targetCount, _impacts.Length);
                for (int i = 0; i < shownImpacts; i++) _impacts[i] = _targets[i].GetCenterPoint();
                BowGodVfxRpc.Broadcast(origin, end, _impacts, shownImpacts);
                for (int i = 0; i < targetCount; i++)
                {
                    Character target = _targets[i];
                    // A target can already be dead by now, for example from an earlier hit in this
                    // loop, so it is checked again.
                    if (target == null || target.IsDead()) continue;
                    // The stored fraction places the hit point on the line rather than on the
                    // target's body.
                    Vector3 hitPoint = origin + lineDelta * _targetDistances[i];
                    HitData.DamageTypes damage = projectileDamage.Clone();
                    // Index i is the target's place in distance order, so the attenuation depends
                    // on how many targets are nearer.
                    damage.Modify(SaintChoiceEffects.GodAttenuation(i, BowGodRules.AttenuationFor(i)));
                    var mods = target.GetDamageModifiers();
                    // Against targets weak or very weak to pickaxe, all pierce, slash and blunt
                    // damage moves into pickaxe; for example, 50 pierce plus 10 blunt becomes 60
                    // pickaxe.
                    if (mods.m_pickaxe == HitData.DamageModifier.Weak || mods.m_pickaxe == HitData.DamageModifier.VeryWeak)
                    { damage.m_pickaxe += damage.m_pierce + damage.m_slash + damage.m_blunt; damage.m_pierce = 0; damage.m_slash = 0; damage.m_blunt = 0; }
                    var hit = new HitData
                    {
                        m_damage = damage,
                        m_point = hitPoint,
                        m_dir = direction,
                        m_skill = Skills.SkillType.Bows,
                        m_ranged = true,
                        m_pushForce = 40f,
                        m_staggerMultiplier = 4f,
                        m_statusEffectHash = HitMarker
                    };
                    hit.SetAttacker(player);
                    WeaponTalents.Hit(target, hit, false);
                    target.Damage(hit);
                    // Stops hitting further targets once the attacker dies or loses ownership;
                    // since this only leaves the loop, ClearForest still runs.
                    if (player.IsDead() || !player.IsOwner()) break;
                }

                // Trees along the same segment are felled after the characters are hit.
                ClearForest(player, origin, end, direction);
            }
            finally
            {
                // Nulls the used slots so the buffers keep no object references between shots.
                ClearColliders(colliderCount);
                for (int i = 0; i < targetCount; i++) _targets[i] = null;
                _hitTargets.Clear();
            }
        }

        /// <summary>
        /// Insertion step that keeps _targets and _targetDistances sorted by along, ascending. With
        /// stored distances [0.2, 0.6], inserting 0.4 shifts 0.6 to slot 2 and writes 0.4 into slot
        /// 1. Targets arriving once the buffer is full are dropped.
        /// </summary>
        private void InsertByDistance(Character target, float along, ref int targetCount)
        {
            if (targetCount >= _targets.Length) return;
            int slot = targetCount++;
            while (slot > 0 && _targetDistances[slot - 1] > along)
            {
                _targets[slot] = _targets[slot - 1];
                _targetDistances[slot] = _targetDistances[slot - 1];
                slot--;
            }
            _targets[slot] = target;
            _targetDistances[slot] = along;
        }

        //沿射線尋找最近的非植被阻擋物；植被不會讓直線停下。
        private float FindBlockingDistance(Vector3 origin, Vector3 direction)
        {
            // With no solid hit the line is 120 long, which stays under the 122 limit that
            // BowGodVfxRpc enforces.
            const float range = 120f;
            int hitCount = Physics.RaycastNonAlloc(origin, direction, _rayHits, range, ObstacleMask, QueryTriggerInteraction.Ignore);
            float solidDistance = range;
            // RaycastNonAlloc results are not sorted, so every hit is scanned for the smallest
            // distance, and each slot is reset along the way.
            for (int i = Mathf.Min(hitCount, _rayHits.Length) - 1; i >= 0; i--)
            {
                RaycastHit hit = _rayHits[i];
                _rayHits[i] = default(RaycastHit);
                if (hit.collider == null || hit.distance >= solidDistance || IsVegetation(hit.collider)) continue;
                solidDistance = hit.distance;
            }
            return solidDistance;
        }

        /// <summary>
        /// Sends a 1000-chop hit at tool tier 10 to each distinct tree, log or tree-type
        /// Destructible touching a 0.8-radius capsule along the line. Unlike the character query, a
        /// full buffer does not abort; any colliders beyond it are simply ignored.
        /// </summary>
        private void ClearForest(Player player, Vector3 origin, Vector3 end, Vector3 direction)
        {
            int colliderCount = Mathf.Min(Physics.OverlapCapsuleNonAlloc(origin, end, 0.8f, _colliders, ObstacleMask, QueryTriggerInteraction.Ignore), _colliders.Length);
            // Reused here for destructible instance ids, so a tree with several colliders is hit
            // only once.
            _hitTargets.Clear();
            for (int i = 0; i < colliderCount; i++)
            {
                Collider collider = _colliders[i];
                _colliders[i] = null;
                if (collider == null || !IsVegetation(collider)) continue;

                IDestructible destructible = collider.GetComponentInParent<IDestructible>();
                Component component = destructible as Component;
                if (component == null || !_hitTargets.Add(component.GetInstanceID())) continue;
                var hit = new HitData
                {
                    m_point = collider.ClosestPoint(component.transform.position),
                    m_dir = direction,
                    m_toolTier = 10,
                    m_hitType = HitData.HitType.PlayerHit
                };
                hit.m_damage.m_chop = 1000f;
                hit.SetAttacker(player);
                destructible.Damage(hit);
            }
        }

        /// <summary>
        /// Anything under a TreeBase, a TreeLog, or a Destructible typed as a tree counts; such
        /// colliders neither stop the line nor escape ClearForest.
        /// </summary>
        private static bool IsVegetation(Collider collider)
        {
            if (collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<TreeLog>() != null) return true;
            Destructible destructible = collider.GetComponentInParent<Destructible>();
            return destructible != null && destructible.m_destructibleType == DestructibleType.Tree;
        }

        /// <summary>
        /// Returns 60 when the field, the attack or a float value is missing, when the value is
        /// 0.01 or less, or when reading throws, so a near-zero maximum is never returned.
        /// </summary>
        private static float ReadMaximumSpeed(ItemDrop.ItemData weapon)
        {
            if (MaximumProjectileSpeed == null || weapon?.m_shared?.m_attack == null) return 60f;
            try
            {
                object value = MaximumProjectileSpeed.GetValue(weapon.m_shared.m_attack);
                return value is float speed && speed > 0.01f ? speed : 60f;
            }
            catch
            {
                return 60f;
            }
        }

        /// <summary>
        /// Adds each ammo damage type to the matching weapon damage field; with no ammo the damage
        /// stays unchanged.
        /// </summary>
        private static void AddAmmoDamage(ref HitData.DamageTypes damage, ItemDrop.ItemData ammo)
        {
            if (ammo == null) return;
            HitData.DamageTypes ammoDamage = ammo.GetDamage();
            damage.m_damage += ammoDamage.m_damage;
            damage.m_blunt += ammoDamage.m_blunt;
            damage.m_slash += ammoDamage.m_slash;
            damage.m_pierce += ammoDamage.m_pierce;
            damage.m_chop += ammoDamage.m_chop;
            damage.m_pickaxe += ammoDamage.m_pickaxe;
            damage.m_fire += ammoDamage.m_fire;
            damage.m_frost += ammoDamage.m_frost;
            damage.m_lightning += ammoDamage.m_lightning;
            damage.m_poison += ammoDamage.m_poison;
            damage.m_spirit += ammoDamage.m_spirit;
        }

        /// <summary>
        /// Only living, untamed non-player characters that BaseAI treats as enemies of the player
        /// qualify, so players are never hit.
        /// </summary>
        private static bool IsHostile(Player player, Character target)
        {
            return target != null && target != player && !target.IsDead() && !target.IsPlayer()
                && !target.IsTamed() && BaseAI.IsEnemy(player, target);
        }

        /// <summary>
        /// Requires the local, owning, living player, who is not teleporting, staggering or
        /// swimming, holding a weapon that uses the bow skill.
        /// </summary>
        private static bool CanUseBow(Player player)
        {
            return player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead()
                && !player.IsTeleporting() && !player.IsStaggering() && !player.IsSwimming()
                && player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Bows;
        }

        /// <summary>
        /// Clamped so any count at or above capacity clears the whole buffer without running past
        /// its end.
        /// </summary>
        private void ClearColliders(int count)
        {
            int limit = Mathf.Min(count, _colliders.Length);
            for (int i = 0; i < limit; i++) _colliders[i] = null;
        }

        /// <summary>
        /// Later calls return at once; after disposal, Availability reports InvalidState and
        /// OnProjectileSetup ignores every shot.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _prepared = false;
            _session.RefreshPreparationVisual();
            ClearColliders(_colliders.Length);
            _hitTargets.Clear();
        }
    }

    /// <summary>
    /// Routed RPC that shows the line and its impacts on peers; the sender draws its own copy
    /// locally and marks the event as seen first.
    /// </summary>
    internal static class BowGodVfxRpc
    {
        private const string RpcName = "MT_Sword_BowGodVfx_v3";
        private const int RecentEventCapacity = 128;
        /// <summary>
        /// Slightly above the 120-unit ray range, so lines longer than that are rejected both on
        /// send and on receive.
        /// </summary>
        private const float MaximumRange = 122f;
        internal const int MaximumImpacts = 32;
        /// <summary>
        /// Shared receive buffer, passed to Show right after filling and overwritten by the next
        /// received event.
        /// </summary>
        private static readonly Vector3[] ReceivedImpacts = new Vector3[MaximumImpacts];
        /// <summary>
        /// Remembers which router received the handler, so Register does nothing for that router
        /// but registers again on a new one.
        /// </summary>
        private static ZRoutedRpc _registeredRouter;
        private static long _nextEventId;
        /// <summary>
        /// Together with SeenOrder, forms a bounded duplicate filter holding the 128 most recent
        /// sender and id pairs.
        /// </summary>
        private static readonly HashSet<EventKey> Seen = new HashSet<EventKey>();
        private static readonly Queue<EventKey> SeenOrder = new Queue<EventKey>();

        private readonly struct EventKey : IEquatable<EventKey>
        {
            private readonly long _sender;
            private readonly long _eventId;
            internal EventKey(long sender, long eventId)
            {
                _sender = sender;
                _eventId = eventId;
            }
            public bool Equals(EventKey other) => _sender == other._sender && _eventId == other._eventId;
            public override bool Equals(object obj) => obj is EventKey && Equals((EventKey)obj);
            /// <summary>
            /// The 397 multiply spreads the sender bits before the XOR with the event id.
            /// </summary>
            public override int GetHashCode() => _sender.GetHashCode() * 397 ^ _eventId.GetHashCode();
        }

        internal static void Register()
        {
            var router = ZRoutedRpc.instance;
            if (router == null || router == _registeredRouter) return;
            router.Register<Vector3, Vector3, long, ZPackage>(RpcName, OnVfx);
            _registeredRouter = router;
        }

        /// <summary>
        /// Clamps the impact count to 0..32 and to the array length, and drops lines longer than
        /// 122. It then takes a new event id and shows the effect locally once. Finally it sends
        /// start, end, the id, and a package holding the count followed by each impact.
        /// </summary>
        internal static void Broadcast(Vector3 start, Vector3 end, Vector3[] impacts, int impactCount)
        {
            impactCount = impacts == null ? 0 : Mathf.Clamp(impactCount, 0, Mathf.Min(MaximumImpacts, impacts.Length));
            if ((end - start).sqrMagnitude > MaximumRange * MaximumRange) return;
            var router = ZRoutedRpc.instance;
            // Sender is 0 without a network instance; if the router delivers the event back here
            // under this same id, MarkSeen rejects it and the effect is not drawn twice.
            long sender = ZNet.instance != null ? ZNet.GetUID() : 0L;
            long eventId = System.Threading.Interlocked.Increment(ref _nextEventId);
            // After the counter wraps to zero or below it restarts at 1, because OnVfx rejects ids
            // of 0 or less.
            if (eventId <= 0L) { System.Threading.Interlocked.Exchange(ref _nextEventId, 1L); eventId = 1L; }
            if (MarkSeen(sender, eventId))
                MTSwordPlugin.Current?.BowGodVisual?.Show(start, end, impacts, impactCount);
            if (router == null) return;
            var package = new ZPackage();
            package.Write(impactCount);
            for (int i = 0; i < impactCount; i++) package.Write(impacts[i]);
            SwordProfiler.CountRpc();
            // Target 0 addresses the routed call to every peer.
            router.InvokeRoutedRPC(0L, RpcName, start, end, eventId, package);
        }

        /// <summary>
        /// Non-positive ids, overlong lines and repeats are rejected before reading. The count is
        /// clamped to 0..32 so ReceivedImpacts cannot overflow.
        /// </summary>
        private static void OnVfx(long sender, Vector3 start, Vector3 end, long eventId, ZPackage package)
        {
            if (eventId <= 0L || (end - start).sqrMagnitude > MaximumRange * MaximumRange || !MarkSeen(sender, eventId)) return;
            int impactCount = 0;
            try
            {
                impactCount = package != null ? Mathf.Clamp(package.ReadInt(), 0, MaximumImpacts) : 0;
                for (int i = 0; i < impactCount; i++) ReceivedImpacts[i] = package.ReadVector3();
            }
            catch
            {
                impactCount = 0; //封包無法讀取時只顯示直線本身。
            }
            MTSwordPlugin.Current?.BowGodVisual?.Show(start, end, ReceivedImpacts, impactCount);
        }

        /// <summary>
        /// Returns false for a pair already held; otherwise it records the pair and evicts the
        /// oldest once more than 128 are held, so the 129th new event removes the first.
        /// </summary>
        private static bool MarkSeen(long sender, long eventId)
        {
            var key = new EventKey(sender, eventId);
            if (!Seen.Add(key)) return false;
            SeenOrder.Enqueue(key);
            if (SeenOrder.Count > RecentEventCapacity) Seen.Remove(SeenOrder.Dequeue());
            return true;
        }
    }

    /// <summary>
    /// Calls Register after Game.Start; Register ignores a null router.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class BowGodVfxRegistrationPatch
    {
        private static void Postfix() => BowGodVfxRpc.Register();
    }

    /// <summary>
    /// Show draws the released line and its impacts. Each frame, while the local player draws a bow
    /// with the ability prepared, a charge effect builds over one second and flashes once when
    /// full.
    /// </summary>
    internal sealed class BowGodVisual : MonoBehaviour
    {
        internal static readonly Color Gold = Weapons.Presentation.SwordBowWind.Green;
        internal static readonly Color RadiantCore = Weapons.Presentation.SwordBowWind.Light;
        private const float FullChargeSeconds = 1f;
        private const int StreamsPerSecond = 80;
        private ParticleSystem _energyGather, _leaves;
        private Light _chargeLight;
        private LineRenderer _arrowGlow;
        private Weapons.Presentation.SwordPowershotChargeVisual _chargeStreams;
        private float _emitDebt, _leafDebt, _chargeTime;
        private bool _charging, _flashed;

        /// <summary>
        /// Sends a line with no impacts through the same RPC path, so it is shown locally and to
        /// peers.
        /// </summary>
        internal void PlayNetworked(Vector3 start, Vector3 end) { BowGodVfxRpc.Broadcast(start, end, null, 0); }
        internal void Show(Vector3 start, Vector3 end, Vector3[] impacts, int impactCount)
        {
            Weapons.Presentation.SwordBowVisuals.GodArrow(start, end, Gold);
            Vector3 travelSpan = end - start;
            AirWarp.Burst(start, travelSpan, 3f, 0.35f, 50f, 0.9f, default(Color?), false);
            AirWarp.Travel(start, travelSpan, travelSpan.magnitude, 90f, 1.1f, 0.9f);
            Weapons.Presentation.SwordBowVisuals.PowershotImpacts(start, end, impacts, impactCount, Gold);
        }

        internal void Hide()
        {
            // Resets the charge state so the next draw starts from zero and can flash again.
            _charging = false; _flashed = false; _chargeTime = 0f; _leafDebt = _emitDebt = 0f;
            if (_energyGather != null) _energyGather.Clear();
            if (_leaves != null) _leaves.Clear();
            if (_chargeLight != null) _chargeLight.enabled = false;
            if (_arrowGlow != null) _arrowGlow.enabled = false;
            _chargeStreams?.Hide();
        }

        private void OnDestroy()
        {
            _chargeStreams?.Dispose();
            if (_chargeLight != null) Destroy(_chargeLight.gameObject);
            if (_arrowGlow != null) Destroy(_arrowGlow.gameObject);
        }

        private void Awake()
        {
            _leaves = Weapons.Presentation.SwordBowWind.Leaves(transform, 100);
            _chargeStreams = new Weapons.Presentation.SwordPowershotChargeVisual(transform);
            if (_energyGather == null) _energyGather = Weapons.Presentation.SwordVisualResources.Particles(transform, Gold, 0.42f, 0.14f, 600, 0f);
            if (_chargeLight == null)
            {
                var lightObject = new GameObject("BowGod_Light"); lightObject.transform.SetParent(transform, false);
                _chargeLight = lightObject.AddComponent<Light>(); _chargeLight.type = LightType.Point; _chargeLight.color = Gold; _chargeLight.shadows = LightShadows.None;
            }
            if (_arrowGlow == null)
            {
                var glow = new GameObject("BowGod_ArrowGlow"); glow.transform.SetParent(transform, false);
                _arrowGlow = glow.AddComponent<LineRenderer>(); _arrowGlow.sharedMaterial = Weapons.Presentation.SwordVisualResources.Line;
                _arrowGlow.useWorldSpace = true; _arrowGlow.positionCount = 2; _arrowGlow.numCapVertices = 4;
            }
        }

        private void OnDisable() { Hide(); }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            var session = MTSwordPlugin.Current?.Session;
            // Losing the preparation, dying or releasing the draw hides the charge effect once;
            // while already idle, the method just returns.
            if (player == null || session?.BowGod == null || !session.BowGod.IsPrepared || player.IsDead() || !player.IsDrawingBow()) { if (_charging) Hide(); return; }
            // With slash effects off nothing is drawn, and _chargeTime does not advance.
            if (!Weapons.Presentation.SwordPresentationConfig.SlashEffects) return;
            Vector3 lookDir = player.GetLookDir();
            // The arrow tip sits 1.45 up and 0.95 along the look direction, and the base lies 0.85
            // behind the tip.
            Vector3 arrowTip = player.transform.position + Vector3.up * 1.45f + lookDir * 0.95f;
            Vector3 arrowBase = arrowTip - lookDir * 0.85f;
            if (!_charging)
            {
                _charging = true; _chargeTime = 0f;
                if (Weapons.Presentation.SwordPresentationConfig.AbilitySounds) Weapons.Presentation.SwordVanillaFx.SpawnFirst(arrowTip, player.transform, "sfx_wind_gust", "sfx_dodge");
            }
            _chargeTime += Time.deltaTime;
            // Charge runs from 0 to 1 over FullChargeSeconds; after 0.5 s it is 0.5, which gives
            // light range 2 and intensity 0.75.
            float charge = Mathf.Clamp01(_chargeTime / FullChargeSeconds);
            _chargeStreams.Show(arrowBase, arrowTip, charge, _chargeTime);
            _chargeLight.enabled = true; _chargeLight.transform.position = arrowTip; _chargeLight.range = Mathf.Lerp(1f, 3f, charge); _chargeLight.intensity = Mathf.Lerp(0.3f, 1.2f, charge);
            _arrowGlow.enabled = true; _arrowGlow.SetPosition(0, arrowBase); _arrowGlow.SetPosition(1, arrowTip);
            _arrowGlow.widthMultiplier = Mathf.Lerp(0.025f, 0.08f, charge);
            Color glowColor = Color.Lerp(Gold, RadiantCore, charge); _arrowGlow.startColor = new Color(glowColor.r, glowColor.g, glowColor.b, 0.7f * charge); _arrowGlow.endColor = new Color(RadiantCore.r, RadiantCore.g, RadiantCore.b, 0.9f * charge);
            // Fractional particle budget of 80 per second at zero charge, rising to 176 at full
            // charge. The whole part is emitted and the remainder carried forward, so at 60 fps
            // with zero charge about 1.33 is added per frame.
            _emitDebt += Time.deltaTime * StreamsPerSecond * (1f + 1.2f * charge);
            int emitCount = (int)_emitDebt; _emitDebt -= emitCount;
            // The spawn sphere shrinks from 0.75 to 0.45 as charge grows, so particles start
            // closer to the arrow.
            float sphereSize = Mathf.Lerp(0.75f, 0.45f, charge);
            for (int i = 0; i < emitCount; i++)
            {
                Vector3 offset = UnityEngine.Random.onUnitSphere * sphereSize;
                Vector3 start = arrowTip - lookDir * UnityEngine.Random.Range(0.1f, 1.1f) + offset;
                // Each particle heads toward the arrow and around the look axis, with inward and
                // spiral speeds rising with charge.
                Vector3 towardArrow = -offset.normalized;
                Vector3 sideways = Vector3.Cross(offset, lookDir).normalized;
                float inward = Mathf.Lerp(1.2f, 2.4f, charge), spiral = Mathf.Lerp(1.5f, 3f, charge);
                Vector3 velocity = towardArrow * inward + sideways * spiral;
                Weapons.Presentation.SwordVisualResources.Emit(_energyGather, start, velocity, 1);
            }
            // Leaves come at 4 per second, using the same carried remainder.
            _leafDebt += Time.deltaTime * 4f;
            int leafCount = (int)_leafDebt; _leafDebt -= leafCount;
            Vector3 sideDir = Vector3.Cross(lookDir, Vector3.up).normalized;
            for (int i = 0; i < leafCount; i++)
            {
                Vector3 offset = sideDir * UnityEngine.Random.Range(0.45f, 0.7f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                Weapons.Presentation.SwordVisualResources.Emit(_leaves, arrowBase + offset - lookDir * 0.2f, -lookDir * 0.3f + Vector3.up * 0.2f, 1);
            }
            // Fires once per draw when charge reaches 1; only Hide resets _flashed.
            if (!_flashed && charge >= 1f)
            {
                _flashed = true;
                for (int i = 0; i < 12; i++) Weapons.Presentation.SwordVisualResources.Emit(_energyGather, arrowTip, lookDir * 1.2f + UnityEngine.Random.insideUnitSphere * 0.5f, 1);
                Weapons.Presentation.SwordRingVisual.Shockwave(arrowTip, lookDir, RadiantCore, 0.65f);
                if (Weapons.Presentation.SwordPresentationConfig.AbilitySounds) Weapons.Presentation.SwordVanillaFx.SpawnFirst(arrowTip, player.transform, "sfx_shield_block", "sfx_arrow_whoosh");
            }
        }
    }
}
