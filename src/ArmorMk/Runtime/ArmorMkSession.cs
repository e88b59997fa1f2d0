/*
 * Tracks one player's powered armor. Tick must run every frame: it re-reads equipment whenever the
 * armor item changes, records landings, and drains eitr and durability while powered. It also
 * mirrors durability into the Integrity pool and accrues healing. Step and Eject pass an
 * MkMovementOperation to the movement service and keep the returned token in _movementToken;
 * RefreshEquipment disposes that token when no variant is equipped, and so does Dispose.
 * MkLandingImpact deals blunt damage around the player after a powered landing that followed a
 * marked jump. MkMovementOperation either drives the rigidbody horizontally for a step or launches
 * the player once on ejection.
 */
using PRIRONOR.ArmorMk.Equipment;
using PRIRONOR.ArmorMk.Kernel;
using PRIRONOR.ArmorMk.Configuration;
using PRIRONOR.ArmorMk.Localization;
using PRIRONOR.ArmorMk.Public;
using PRIRONOR.ArmorMk.Visual;
using PRIRONOR.ArmorMk.Weapons;
using PRIRONOR.ArmorMk.Rules;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Foundation.Public.Resources;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Runtime
{
    internal sealed class ArmorMkSession : System.IDisposable
    {
        internal float LethalSaveAvailableAt;
        /// <summary>
        /// The variant the Integrity pool was last loaded for, compared by reference, so
        /// RefreshEquipment reloads the pool only when the variant changes.
        /// </summary>
        private MkVariant _integrityVariant;
        private readonly IMovementService _movement;
        private IMovementToken _movementToken;
        /// <summary>
        /// _peak is the highest y of the current airborne stretch, _stepDistance is the horizontal
        /// distance since the last footstep effect, and _heal is healing accrued but not yet
        /// applied.
        /// </summary>
        private float _peak, _stepDistance, _heal;
        /// <summary>
        /// _jumped is set by MarkJump and gates the landing impact; _airStep records whether the
        /// last step began in the air and is passed to CanStep. TrackLanding clears both on
        /// landing.
        /// </summary>
        private bool _airborne, _jumped, _airStep;
        private Vector3 _lastPosition;
        private readonly MkLandingImpact _landing;
        /// <summary>
        /// The variant the camera was last configured for, so _camera.Set runs only on a change.
        /// </summary>
        private MkVariant _cameraVariant;
        private ItemDrop.ItemData _armor;
        private MkArmorAmbient _ambient;
        internal Player Player { get; }
        internal MkVariant Variant { get; private set; }
        internal bool Powered { get; private set; }
        internal MkCannonController Cannon { get; }
        internal bool AutomaticEjection
        {
            // Stored in the player's custom data, so the flag lives with the player; a missing key
            // or any value other than "1" reads as off.
            get { return Player.m_customData.TryGetValue("MT_ExpulsionMk", out string v) && v == "1"; }
        }
        /// <summary>
        /// Set by Eject and cleared by TrackLanding on the next landing.
        /// </summary>
        internal bool FallProtected { get; private set; }
        /// <summary>
        /// Starts far in the past, so Time.time - LastDamageAt is at least 8 at first and Mark II
        /// regeneration begins at its full rate.
        /// </summary>
        internal float LastDamageAt = -999f;
        internal float StepAvailableAt { get; private set; }
        internal float InvulnerableUntil { get; private set; }
        internal readonly ResourcePool Integrity = new ResourcePool();
        private readonly MkCameraController _camera = new MkCameraController();
        /// <summary>
        /// Adds the cannon controller to the player's GameObject, which Dispose destroys.
        /// RefreshEquipment runs last so that Variant, Integrity and Powered are set before the
        /// first Tick.
        /// </summary>
        internal ArmorMkSession(Player player, IMovementService movement)
        {
            Player = player;
            _movement = movement;
            Cannon = player.gameObject.AddComponent<MkCannonController>();
            Cannon.Bind(player);
            _lastPosition = player.transform.position;
            _landing = new MkLandingImpact(player);
            RefreshEquipment();
        }
        internal void RefreshEquipment()
        {
            Variant = MkEquipment.Variant(Player);
            _armor = MkEquipment.Armor(Player);
            // Switching to another armor item of the same variant skips this reload; the next
            // powered Tick rewrites the pool from the item anyway.
            if (!ReferenceEquals(_integrityVariant, Variant))
            {
                Integrity.SetMax(_armor != null ? _armor.GetMaxDurability() : 0f);
                Integrity.SetCurrent(_armor != null ? _armor.m_durability : 0f);
                _integrityVariant = Variant;
            }
            // Visual components are added only when graphics run; MkWeaponMount is added just
            // once, alongside the first MkArmorVisual.
            if (!Jotunn.Managers.GUIManager.IsHeadless())
            {
                MkArmorVisual visual = Player.GetComponent<MkArmorVisual>();
                if (visual == null) { visual = Player.gameObject.AddComponent<MkArmorVisual>(); Player.gameObject.AddComponent<MkWeaponMount>(); }
                visual.Bind(Player);
            }
            _ambient = Player.GetComponent<MkArmorAmbient>();
            Cannon.RefreshVisual();
            if (!ReferenceEquals(_cameraVariant, Variant))
            {
                _camera.Set(Variant);
                _cameraVariant = Variant;
            }
            // The 0.5 eitr floor matches the margin Tick uses to shut the armor down.
            Powered = Variant != null && _armor != null && _armor.m_durability > 0f && Player.GetEitr() > 0.5f;
            // Without a variant, any active step or ejection token is disposed, and the shield and
            // the MT_CanonMk1 weapon are unequipped so they do not stay in hand without the armor.
            if (Variant == null)
            {
                _movementToken?.Dispose();
                _movementToken = null;
                var shield = MkEquipment.ShieldItem(Player);
                var weapon = Player.GetCurrentWeapon();
                if (shield != null) { Player.UnequipItem(shield, false); }
                if (MkEquipment.Is(weapon, "MT_CanonMk1")) { Player.UnequipItem(weapon, false); }
            }
        }
        /// <summary>
        /// Eitr is consumed only when CanPay accepts the cost; a refusal leaves eitr untouched.
        /// </summary>
        internal bool TryPay(float cost)
        {
            if (!MkResourceRules.CanPay(Player.GetEitr(), cost))
            {
                return false;
            }

            Player.UseEitr(cost);
            return true;
        }
        internal void Tick(bool allowInput)
        {
            if (Player.IsDead())
            {
                return;
            }

            // Any change of the armor item reference (equipped, removed or swapped) refreshes
            // state before landing tracking and draining use it.
            if (!ReferenceEquals(MkEquipment.Armor(Player), _armor)) RefreshEquipment();
            TrackLanding();
            if (Variant != null && _armor != null)
            {
                bool broken = _armor.m_durability <= 0f;
                float cost = MkResourceRules.DrainCost(ArmorMkConfig.EitrPerSecond.Value, Variant.EitrMultiplier, Time.deltaTime);
                // Shuts down when durability is gone or when paying would leave eitr at or below
                // 0.5. Example: eitr 3 and cost 2.6 gives 3 <= 3.1, so the armor is unequipped
                // with "no_energy".
                if (broken || Player.GetEitr() <= cost + 0.5f)
                {
                    // Computed before unequipping, while _armor still describes the broken item.
                    bool expel = broken && AutomaticEjection;
                    Player.UnequipItem(_armor);
                    RefreshEquipment();
                    Player.Message(MessageHud.MessageType.TopLeft, Tr.Get(broken ? "broken" : "no_energy"));
                    if (expel)
                    {
                        // manual=false bypasses Eject's Variant check, which now fails because
                        // RefreshEquipment just cleared Variant.
                        Eject(false);
                    }
                }
                else
                {
                    Powered = true;
                    Player.UseEitr(cost);
                    // Durability is clamped to its maximum before it is mirrored into the pool.
                    if (_armor.m_durability > _armor.GetMaxDurability()) { _armor.m_durability = _armor.GetMaxDurability(); }
                    Integrity.SetMax(_armor.GetMaxDurability());
                    Integrity.SetCurrent(_armor.m_durability);
                    // Wear is applied after mirroring, so Integrity trails the item by one frame.
                    // Example: WearPerSecond 1 at deltaTime 0.02 removes 0.02 per frame, never
                    // going below 0.
                    _armor.m_durability = Mathf.Max(0f, _armor.m_durability - ArmorMkConfig.WearPerSecond.Value * Time.deltaTime);
                    _heal += ArmorMkConfig.HealthRegen.Value * Time.deltaTime;
                    if (ReferenceEquals(Variant, MkVariant.MarkII))
                    {
                        float fraction = MkBodySupport.Current?.HealthRegenerationFraction ?? 0f;
                        // Mark II adds max health times ExtraRegeneration(fraction) per second,
                        // reduced to a quarter within 8 s of LastDamageAt. Example: 3 s after a
                        // hit the factor is 0.25.
                        _heal += Player.GetMaxHealth() * MkBodyRules.ExtraRegeneration(fraction)
                               * (Time.time - LastDamageAt < 8f ? 0.25f : 1f) * Time.deltaTime;
                    }
                    // Heal is called only with at least 0.5; smaller amounts carry over to later
                    // frames.
                    if (_heal >= 0.5f)
                    {
                        Player.Heal(_heal, false);
                        _heal = 0f;
                    }
                }
            }
            // The cannon ticks every frame the player is alive, armored or not.
            Cannon.Tick(allowInput);
        }
        internal void ToggleEjection()
        {
            bool value = !AutomaticEjection;
            Player.m_customData["MT_ExpulsionMk"] = value ? "1" : "0";
            Player.Message(MessageHud.MessageType.TopLeft, Tr.Get(value ? "ejection_on" : "ejection_off"));
        }
        /// <summary>
        /// On success, sets a 30 s cooldown and 0.15 s of invulnerability and broadcasts the
        /// propulsion effect.
        /// </summary>
        internal bool Step()
        {
            bool air = !Player.IsOnGround();
            if (!MkMotionRules.CanStep(Powered, !ArmorMkPlugin.Current.InputAllowed, air,
                    _airStep, Player.GetEitr(), Time.time, StepAvailableAt)
                || Player.IsStaggering() || Player.IsSwimming() || Player.IsTeleporting() || Player.IsAttached())
            {
                return false;
            }

            MkMovementOperation operation = new MkMovementOperation(this, false);
            // Step asks for priority 10 and Eject for 20; the movement service decides what those
            // priorities mean.
            if (!_movement.TryStart(new MovementRequest(operation, 10), out IMovementToken token))
            {
                return false;
            }

            // Eitr is charged only after the movement is granted, and a failed payment disposes
            // the granted token so no movement runs unpaid.
            if (!TryPay(15f))
            {
                token.Dispose();
                return false;
            }

            _movementToken = token;
            _airStep = air;
            StepAvailableAt = Time.time + 30f;
            InvulnerableUntil = Time.time + 0.15f;
            MkPropulsionRpc.Broadcast(Player, false);
            return true;
        }
        /// <summary>
        /// Only a manual ejection requires an equipped variant; the automatic call from Tick
        /// bypasses that check.
        /// </summary>
        internal bool Eject(bool manual)
        {
            if (Player.IsDead() || manual && Variant == null)
            {
                return false;
            }

            MkMovementOperation operation = new MkMovementOperation(this, true);
            if (!_movement.TryStart(new MovementRequest(operation, 20), out IMovementToken token))
            {
                return false;
            }

            // The new token is stored only after RefreshEquipment, whose Variant-null branch
            // disposes whatever _movementToken holds at that moment.
            _movementToken = null;
            FallProtected = true;
            if (_armor != null) { Player.UnequipItem(_armor); }
            RefreshEquipment();
            _movementToken = token;
            MkPropulsionRpc.Broadcast(Player, true);
            return true;
        }
        /// <summary>
        /// Only landings after a marked jump can trigger MkLandingImpact; TrackLanding resets the
        /// mark on landing.
        /// </summary>
        internal void MarkJump()
        {
            _jumped = true;
        }
        private void TrackLanding()
        {
            Vector3 position = Player.transform.position;
            bool equipped = MkEquipment.Variant(Player) != null;
            if (!Player.IsOnGround())
            {
                // The first airborne frame takes the current height as the peak, and later frames
                // keep the maximum.
                _peak = _airborne ? Mathf.Max(_peak, position.y) : position.y;
                _airborne = true;
                _lastPosition = position;
                return;
            }

            if (_airborne)
            {
                // The fall height is measured from the peak. Example: peak 10 and landing at 4
                // gives height 6, and effect intensity Clamp01((6 - 2.5) / 5) = 0.7.
                float height = _peak - position.y;
                float threshold = 2.5f;
                if (height >= threshold)
                {
                    MkArmorEffects.Landing(position, Mathf.Clamp01((height - threshold) / (threshold * 2f)), equipped);
                    if (equipped && Powered && _jumped)
                    {
                        _landing.Execute(height);
                    }
                }
                else if (equipped && height > 0.3f)
                {
                    // Falls between 0.3 and 2.5 only play the small effect, and only while
                    // armored.
                    MkArmorEffects.SmallLanding(position);
                }

                _airborne = false;
                _jumped = false;
                _airStep = false;
                FallProtected = false;
            }

            if (equipped && ArmorMkConfig.FootstepEffects.Value)
            {
                Vector3 delta = position - _lastPosition;
                delta.y = 0f;
                // Horizontal moves of 2 m or more in one frame (squared length 4) are not counted
                // as walking.
                if (delta.sqrMagnitude < 4f) { _stepDistance += delta.magnitude; }
                bool running = Player.IsRunning();
                // A footstep effect plays every 2.1 m when running (strength 1) or every 1.4 m
                // when walking (strength 0.6).
                if (_stepDistance >= (running ? 2.1f : 1.4f))
                {
                    _stepDistance = 0f;
                    MkArmorEffects.Step(position, running ? 1f : 0.6f);
                }
            }
            _lastPosition = position;
        }
        /// <summary>
        /// Ends any active movement, clears the flags, and removes the cannon component and camera
        /// setup that this session added.
        /// </summary>
        public void Dispose()
        {
            _movementToken?.Dispose();
            _movementToken = null;
            Powered = false;
            FallProtected = false;
            Cannon.Clear();
            Object.Destroy(Cannon);
            _camera.Clear();
        }
    }

    /// <summary>
    /// One instance per session; Execute is called on a qualifying landing with the fall height.
    /// </summary>
    internal sealed class MkLandingImpact
    {
        private static readonly int Characters =
            LayerMask.GetMask("character", "character_net");
        private readonly Player _player;
        /// <summary>
        /// Reused query buffer, so OverlapSphereNonAlloc reports at most 128 colliders per landing.
        /// </summary>
        private readonly Collider[] _colliders = new Collider[128];
        /// <summary>
        /// Instance IDs already hit in this landing, so a character with several colliders is
        /// damaged once.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _seen = new System.Collections.Generic.HashSet<int>();

        internal MkLandingImpact(Player player)
        {
            _player = player;
        }

        internal void Execute(float height)
        {
            // Factor is derived from height against the same 2.5 threshold TrackLanding uses; a
            // non-positive factor hits nothing.
            float factor = MkMotionRules.LandingFactor(height, 2.5f);
            if (factor <= 0f)
            {
                return;
            }

            float radius = MkMotionRules.LandingRadius(factor);
            int count = Physics.OverlapSphereNonAlloc(
                _player.transform.position, radius, _colliders, Characters, QueryTriggerInteraction.Ignore);
            _seen.Clear();
            try
            {
                for (int i = 0; i < count; i++)
                {
                    Collider collider = _colliders[i];
                    _colliders[i] = null;
                    Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
                    // Skips the player, other players, tamed and dead characters, non-enemies and
                    // characters already hit.
                    if (target == null || target == _player || target.IsPlayer() || target.IsTamed()
                        || target.IsDead() || !BaseAI.IsEnemy(_player, target)
                        || !_seen.Add(target.GetInstanceID()))
                    {
                        continue;
                    }

                    HitData hit = new HitData();
                    hit.m_point = target.GetCenterPoint();
                    // Pushes each target straight away from the player's position.
                    hit.m_dir = (target.transform.position - _player.transform.position).normalized;
                    hit.m_damage.m_blunt = MkMotionRules.LandingDamage(
                        ArmorMkConfig.LandingDamage.Value, factor, 1f);
                    hit.m_pushForce = MkMotionRules.LandingPush(factor);
                    hit.m_staggerMultiplier = 1.5f;
                    hit.SetAttacker(_player);
                    target.Damage(hit);
                }
            }
            finally
            {
                // The finally block nulls every used slot and empties the set even if Damage
                // throws, so the buffer keeps no collider references between landings.
                for (int i = 0; i < count; i++)
                {
                    _colliders[i] = null;
                }
                _seen.Clear();
            }
        }
    }

    /// <summary>
    /// Step's return value tells the movement service whether the movement continues: ejection
    /// launches once and returns false, and a step returns false on a wall, missing direction,
    /// power loss or after 5 s.
    /// </summary>
    internal sealed class MkMovementOperation : IMovementOperation
    {
        /// <summary>
        /// Reflective accessor for Character's private m_body rigidbody.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, Rigidbody> Body =
            HarmonyLib.AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>Camadas que bloqueiam a propulsão.</summary>
        private static readonly int Walls = UnityEngine.LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private readonly ArmorMkSession _session;
        private readonly bool _ejection;
        /// <summary>
        /// The player's facing is captured when the operation is created, so ejection launches in
        /// that direction even if the player turns afterwards.
        /// </summary>
        private readonly Vector3 _launchDirection;
        private float _elapsed;
        private bool _stopped;

        internal MkMovementOperation(ArmorMkSession session, bool ejection)
        {
            _session = session;
            _ejection = ejection;
            _launchDirection = session.Player.transform.forward;
        }

        public bool Step(float deltaTime)
        {
            Player player = _session.Player;
            // Loss of power ends only steps; ejection runs even though the armor has just been
            // removed.
            if (_stopped || player == null || player.IsDead() || player.IsTeleporting() || player.IsStaggering()
                || !_ejection && !_session.Powered)
            {
                return false;
            }

            Rigidbody body = Body(player);
            if (body == null)
            {
                return false;
            }

            if (_ejection)
            {
                Vector3 launch = _launchDirection;
                launch.y = 0f;
                launch.Normalize();
                // Launch example: a flattened forward of (1, 0, 0) gives velocity (12, 28, 0).
                player.ForceJump(launch * 12f + Vector3.up * 28f, false);
                return false;
            }

            _elapsed += deltaTime;
            Vector3 direction = player.GetMoveDir();
            // Without movement input the step follows the look direction.
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = player.GetLookDir();
            }

            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                return false;
            }

            direction.Normalize();
            // 16 m/s horizontally; a 0.35 m sphere cast from 1 m above the feet, reaching 0.05 m
            // past this frame's travel, ends the step at walls, terrain, pieces or vehicles.
            float distance = 16f * deltaTime;
            if (Physics.SphereCast(player.transform.position + Vector3.up, 0.35f, direction,
                    out RaycastHit _, distance + 0.05f, Walls, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // Only horizontal velocity is overridden, so gravity and jumps still act vertically.
            Vector3 velocity = body.linearVelocity;
            velocity.x = direction.x * 16f;
            velocity.z = direction.z * 16f;
            body.linearVelocity = velocity;
            return _elapsed < 5f;
        }

        /// <summary>
        /// Stopping a step zeroes horizontal velocity so the dash does not carry on; an ejection is
        /// left alone so the launch keeps its momentum.
        /// </summary>
        public void Stop(MovementStopReason reason)
        {
            _stopped = true;
            if (_ejection || _session.Player == null)
            {
                return;
            }

            MkPropulsionRpc.Stop(_session.Player);
            Rigidbody body = Body(_session.Player);
            if (body != null)
            {
                Vector3 velocity = body.linearVelocity;
                velocity.x = 0f;
                velocity.z = 0f;
                body.linearVelocity = velocity;
            }
        }
    }
}
