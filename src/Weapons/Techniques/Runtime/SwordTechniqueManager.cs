/*
 * Manages the sword arts a local player arms from the ability bar. TryPrepareOrCast applies
 * postures, flow arts, still edge and air slash at once, and adds every other art to an ordered
 * prepared list. OnSwing later walks that list and fires each usable art through Fire. Per-art
 * state sits in ordinal dictionaries keyed by art id: remaining charges, absolute cooldown
 * deadlines, an equip deadline set on the first hit, and the earliest time of the next held hit.
 * Fire spends stamina, counts charges down and hands the visual and damage work to the wave,
 * elemental, thrust, supersonic, ring or light-arc code. ExpireDue, Unload and Release clear an
 * art's state when it leaves, and the session's preparation visual is refreshed after the prepared
 * list changes.
 */
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Utilities;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    /// <summary>
    /// Owns every per-art runtime it builds in the constructor and disposes them in Dispose, so one
    /// instance lives alongside one player session.
    /// </summary>
    internal sealed class SwordTechniqueManager : System.IDisposable
    {
        private readonly SwordPlayerSession _session;
        /// <summary>
        /// One forward wave runtime per art that is neither a posture, a ring nor air slash; filled
        /// once in the constructor and looked up by art id in Fire.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<string, SwordWaveRuntime> _waves
            = new global::System.Collections.Generic.Dictionary<string, SwordWaveRuntime>(global::System.StringComparer.Ordinal);
        private readonly ElementalTechniqueRuntime _elemental;
        private readonly WindThrustRuntime _thrust;
        private readonly SupersonicTechniqueRuntime _supersonic;
        private readonly StillEdgeRuntime _stillEdge;
        internal StillEdgeRuntime StillEdge { get { return _stillEdge; } }
        private readonly HitData _ringHit = new HitData();
        /// <summary>
        /// Absolute Time.timeAsDouble deadlines; an art is on cooldown while its entry is greater
        /// than the current time, and stale entries are simply left in place.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<string, double> _cooldowns
            = new global::System.Collections.Generic.Dictionary<string, double>(global::System.StringComparer.Ordinal);
        /// <summary>
        /// Prepared art ids in the order they were loaded; PreparedTechniqueId reads the last
        /// entry, so the most recently prepared art counts as the current one.
        /// </summary>
        private readonly global::System.Collections.Generic.List<string> _prepared
            = new global::System.Collections.Generic.List<string>(8);
        /// <summary>
        /// Hits left for each prepared art, set to MaxCharges on Load and counted down by Fire; an
        /// art with fewer than the maximum is treated as launched.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<string, int> _charges
            = new global::System.Collections.Generic.Dictionary<string, int>(global::System.StringComparer.Ordinal);
        /// <summary>
        /// Equip deadline, written only by the first successful Fire, so an art that is prepared
        /// but never fired has no entry and ExpireDue never drops it.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<string, double> _expiresAt
            = new global::System.Collections.Generic.Dictionary<string, double>(global::System.StringComparer.Ordinal);
        /// <summary>
        /// Earliest time the next held charge may fire; Fire writes it only while charges remain
        /// and the art's interval is positive.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<string, double> _nextHitAt
            = new global::System.Collections.Generic.Dictionary<string, double>(global::System.StringComparer.Ordinal);
        internal const float LightTrailLength = 1f;
        /// <summary>
        /// Half-angle of the long sword light arc in degrees; ExecuteLongSwordLight uses the same
        /// angle in radians for its cosine test.
        /// </summary>
        internal const float LightArcHalfAngle = 75f;
        /// <summary>
        /// Minimum equip time per charge: EquipWindow takes the larger of EquipSeconds and charges
        /// times this, so 8 charges give 20 seconds against a base of 14.
        /// </summary>
        internal const float SecondsPerHit = 2.5f;

        /// <summary>
        /// Base equip time per art id before charges and talents; any id not listed, including
        /// null, falls to the 14-second default.
        /// </summary>
        internal static float EquipSeconds(string techniqueId)
        {
            switch (techniqueId)
            {
                case "wind_thrust":
                case "supersonic":
                    return 12f;
                case "spell_cut":
                    return 8f;
                case "long_sword_light":
                    return 15f;
            }
            return 14f;
        }

        internal bool UsableWith(string techniqueId, ItemDrop.ItemData weapon)
        {
            // Each later test assumes a melee weapon, so non-melee weapons are rejected before the
            // skill lookup.
            if (!SwordActionProvider.IsMeleeWeapon(weapon)) return false;
            var skill = WeaponMasterySkillMap.GetLoadoutId(weapon.m_shared.m_skillType);
            if (SwordActionDescriptorFactory.Excluded(skill, techniqueId)) return false;
            // Wind thrust and air slash have their own weapon rules and skip the catalog's
            // sword-only flag.
            if (techniqueId == "wind_thrust") return WindThrustFamilyRules.Supports(skill);
            if (techniqueId == "air_slash") return weapon.m_shared.m_skillType == Skills.SkillType.Swords;
            SwordTechniqueDefinition def;
            // An id missing from the catalog passes here; callers that need a definition check the
            // catalog themselves.
            return !SwordTechniqueCatalog.TryGet(techniqueId, out def)
                || !def.RequiresSwordOnly
                || weapon.m_shared.m_skillType == Skills.SkillType.Swords;
        }

        internal void ExpireDue()
        {
            // Walks backward because Unload removes from the same list; only arts whose deadline
            // has passed leave, and arts never fired have no deadline.
            if (_prepared.Count == 0) return;
            var now = Time.timeAsDouble;
            for (var i = _prepared.Count - 1; i >= 0; i--)
                if (_expiresAt.TryGetValue(_prepared[i], out var deadline) && deadline <= now)
                    Unload(_prepared[i]);
        }

        // Settles the held-hit state for an art that is leaving the prepared store,
        // without touching other arts and without returning the whole kit to ready.
        private void Release(string techniqueId)
        {
                // Starts the art's cooldown only if it had already spent at least one charge and
                // no later cooldown is still running, so cancelling an unfired art costs nothing.
                // The caller removes the id from the prepared list itself.
                if (_charges.TryGetValue(techniqueId, out var remaining)
                    && remaining < MaxCharges(techniqueId)
                    && SwordTechniqueCatalog.TryGet(techniqueId, out var def)
                    && (!_cooldowns.TryGetValue(techniqueId, out var seen) || seen <= Time.timeAsDouble))
                    _cooldowns[techniqueId] = Time.timeAsDouble + CooldownTotal(def);
            // Dropping every per-art entry means a later Load starts from a full set of charges
            // with no equip deadline.
            _charges.Remove(techniqueId);
            _expiresAt.Remove(techniqueId);
            _nextHitAt.Remove(techniqueId);
        }

        internal global::System.Collections.Generic.IReadOnlyList<string> Prepared { get { return _prepared; } }
        internal int ChargesOf(string techniqueId)
        {
            int left;
            return _charges.TryGetValue(techniqueId, out left) ? left : 0;
        }

        /// <summary>
        /// Postures, frozen_tide and ids not in the catalog get a single charge; others get the
        /// rank-based attack charges passed through the player's sword talents.
        /// </summary>
        internal int MaxCharges(string techniqueId)
        {
            SwordTechniqueDefinition def;
            return !SwordTechniqueCatalog.TryGet(techniqueId, out def)
                || def.IsPosture || def.Id == "frozen_tide"
                    ? 1
                    : WeaponTalents.Charges(_session.Player, Skills.SkillType.Swords,
                        global::PRIRONOR.Weapons.Techniques.Rules.TechniqueParityRules.AttackCharges(def.Id, _session.TechniqueRank(def)));
        }

        internal string PreparedTechniqueId { get { return _prepared.Count > 0 ? _prepared[_prepared.Count - 1] : null; } }

        /// <summary>
        /// Loading twice is a no-op, so a repeated press cannot refill charges; the stale equip
        /// deadline is cleared so the window starts again at the first hit.
        /// </summary>
        private void Load(string techniqueId)
        {
            if (_prepared.Contains(techniqueId)) return;
            _prepared.Add(techniqueId);
            _charges[techniqueId] = MaxCharges(techniqueId);
            _expiresAt.Remove(techniqueId);
            _session.RefreshPreparationVisual();
        }

        /// <summary>
        /// Release and the visual refresh run only if the id was actually in the list.
        /// </summary>
        private void Unload(string techniqueId)
        {
            if (_prepared.Remove(techniqueId))
            {
                Release(techniqueId);
                _session.RefreshPreparationVisual();
            }
        }

        /// <summary>
        /// Releases each art first so launched arts still get their cooldowns, then clears the list
        /// and refreshes once.
        /// </summary>
        internal void UnloadAll()
        {
            if (_prepared.Count == 0) return;
            for (var i = 0; i < _prepared.Count; i++)
                Release(_prepared[i]);
            _prepared.Clear();
            _session.RefreshPreparationVisual();
        }

        internal bool HasPreparedTechnique { get { return _prepared.Count > 0; } }

        internal void StartCooldown(string techniqueId)
        {
            SwordTechniqueDefinition def;
            if (SwordTechniqueCatalog.TryGet(techniqueId, out def))
                _cooldowns[techniqueId] = Time.timeAsDouble + CooldownTotal(def);
        }

        /// <summary>
        /// The cooldown passes through the player's sword talents, so the catalog's CooldownSeconds
        /// is only the base value.
        /// </summary>
        private double CooldownTotal(SwordTechniqueDefinition def)
        {
            return WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Swords, def.CooldownSeconds);
        }
        /// <summary>
        /// True once at least one charge has been spent; for example, a 3-charge art with 2 left
        /// counts as launched.
        /// </summary>
        internal bool Launched(string techniqueId)
        {
            int left;
            return _charges.TryGetValue(techniqueId, out left) && left < MaxCharges(techniqueId);
        }

        /// <summary>
        /// Drops only arts that have not fired yet, keeping those mid-sequence, and Release gives
        /// them no cooldown. Passing refresh false lets the caller batch the visual update.
        /// </summary>
        internal void UnloadPending(bool refresh = true)
        {
            var changed = false;
            for (var i = _prepared.Count - 1; i >= 0; i--)
            {
                var id = _prepared[i];
                if (Launched(id)) continue;
                _prepared.RemoveAt(i);
                Release(id);
                changed = true;
            }
            if (changed && refresh) _session.RefreshPreparationVisual();
        }

        internal void OnWeaponChanged(Player player)
        {
            _session.RefreshPreparationVisual();
        }


        // Last "short" attempt, so a held hit that found too little stamina reports
        // the reason once instead of flickering on every swing of the loop.
        internal string ShortId { get; private set; }
        /// <summary>
        /// Starts in the past so no recent short is reported before the first one.
        /// </summary>
        internal double ShortAt { get; private set; } = -9;
        /// <summary>
        /// Reused swing snapshot, cleared each swing, so OnSwing can loop safely while Fire removes
        /// spent arts from _prepared.
        /// </summary>
        private readonly global::System.Collections.Generic.List<string> _swingTried
            = new global::System.Collections.Generic.List<string>(8);
        private void Short(Player player, string id, float cost)
        {
            // The stamina flash is shown only for the local player and only when stamina really is
            // below the cost; the id and time are recorded either way.
            if (player == Player.m_localPlayer && player.GetStamina() < cost)
                global::Hud.instance?.StaminaBarEmptyFlash();
            ShortId = id;
            ShortAt = Time.timeAsDouble;
        }


        internal SwordTechniqueManager(SwordPlayerSession session, IMovementService movement)
        {
            if (session == null) throw new global::System.ArgumentNullException("session");
            _session = session;
            // IDs 2+ keep wave-ribbon visual groups disjoint from the air-slash wave.
            for (var i = 0; i < SwordTechniqueCatalog.All.Length; i++)
            {
                var def = SwordTechniqueCatalog.All[i];
                // Group ids follow catalog order offset by 2, so the same art always maps to the
                // same id across sessions.
                if (!def.IsPosture && !def.IsRing && def.Id != "air_slash")
                    _waves.Add(def.Id, new SwordWaveRuntime(session, 2 + i));
            }
            _elemental = new ElementalTechniqueRuntime(session);
            // Requires the catalog to hold wind_thrust as a non-posture, non-ring art; otherwise
            // this lookup throws and construction fails.
            _thrust = new WindThrustRuntime(session, movement, _waves["wind_thrust"]);
            _supersonic = new SupersonicTechniqueRuntime(session);
            _stillEdge = new StillEdgeRuntime(session);
        }

        internal bool IsPrepared(string techniqueId)
        {
            // Air slash keeps its own prepared state on the session; every other id is checked
            // against the local list, and null is never prepared.
            return techniqueId == "air_slash" ? _session.AirSlash.Prepared : techniqueId != null && _prepared.Contains(techniqueId);
        }

        /// <summary>
        /// Ability-bar press. Postures and flow arts take effect at once, gated by
        /// stamina and cooldown. Every other art is prepared instead and launches
        /// when its swing lands, so preparing itself costs nothing.
        /// </summary>
        internal bool TryPrepareOrCast(string techniqueId, out string messageKey)
        {
            messageKey = null;
            SwordTechniqueDefinition def;
            if (!SwordTechniqueCatalog.TryGet(techniqueId, out def))
            {
                messageKey = "tech_unavailable";
                return false;
            }

            // Only the owning local player may use arts, and not while dead, teleporting or
            // staggering.
            var player = _session.Player;
            if (player == null || player != Player.m_localPlayer || !player.IsOwner()
                || player.IsDead() || player.IsTeleporting() || player.IsStaggering())
            {
                messageKey = "tech_unavailable";
                return false;
            }
            if (_session.TechniqueRank(def) < def.RequiredRank)
            {
                messageKey = "tech_locked";
                return false;
            }

            var weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null)
            {
                messageKey = "tech_need_weapon";
                return false;
            }
            var skill = weapon.m_shared.m_skillType;
            // Only these six weapon families can use arts at all; UsableWith then narrows each art
            // to its allowed families.
            if (skill != Skills.SkillType.Swords
                && skill != Skills.SkillType.Knives
                && skill != Skills.SkillType.Clubs
                && skill != Skills.SkillType.Spears
                && skill != Skills.SkillType.Axes
                && skill != Skills.SkillType.Polearms)
            {
                messageKey = "tech_need_weapon";
                return false;
            }

            if (!UsableWith(def.Id, weapon))
            {
                messageKey = "tech_need_sword";
                return false;
            }

            var now = Time.timeAsDouble;
            // Flow expiry runs first so that a flow art which just ran out is treated as a new
            // cast, not a cancel.
            _session.Flow.ExpireDue();
            // Pressing an active flow art again cancels it and starts its cooldown, and the press
            // reports success.
            if (FlowGuard.Is(def.Id) && _session.Flow.IsActive(def.Id))
            {
                _session.Flow.Unequip();
                StartCooldown(def.Id);
                messageKey = "tech_cancelled";
                return true;
            }

            // Air slash shares the posture gates for cooldown and stamina even though it is
            // handled separately below.
            var posture = def.IsPosture || def.Id == "air_slash";
            var cost = WeaponTalents.Cost(player, def.StaminaCost);
            if (posture && _cooldowns.TryGetValue(def.Id, out var cdUntil) && cdUntil > now)
            {
                messageKey = "tech_cooldown";
                return false;
            }
            if (posture && player.GetStamina() < cost)
            {
                Short(player, def.Id, cost);
                // A null message key tells the caller the stamina flash already signalled the
                // failure.
                messageKey = null;
                return false;
            }

            if (def.Id == "air_slash")
            {
                if (!_session.AirSlash.Prepare())
                {
                    messageKey = "tech_unavailable";
                    return false;
                }
                _session.RefreshPreparationVisual();
                // The message reflects the state after Prepare, so the same press can either
                // prepare or cancel air slash.
                messageKey = _session.AirSlash.Prepared ? "tech_prepared" : "tech_cancelled";
                return true;
            }

            if (FlowGuard.Is(def.Id))
            {
                if (_cooldowns.TryGetValue(def.Id, out var flowCooldown) && flowCooldown > now)
                {
                    messageKey = "tech_cooldown";
                    return false;
                }
                if (player.GetStamina() < cost)
                {
                    Short(player, def.Id, cost);
                    messageKey = null;
                    return false;
                }
                // The flow art needs its duration status effect registered in the object database
                // before it can be equipped.
                if (def.Id == "flow" && (!ObjectDB.instance || !ObjectDB.instance.GetStatusEffect(FlowDurationEffect.Hash)))
                {
                    messageKey = "tech_unavailable";
                    return false;
                }
                var slot = _session.Flow.Equip(def.Id);
                // Equip returns the id whose cooldown should start, or null for none.
                if (slot != null) StartCooldown(slot);
                player.UseStamina(cost);
                messageKey = "posture_activated";
                return true;
            }

            if (def.Id == "still_edge")
            {
                // Stamina, cooldown and training are applied only after the still edge runtime
                // confirms it started.
                if (!_stillEdge.TryStart(player, def))
                {
                    messageKey = "tech_unavailable";
                    return false;
                }
                player.UseStamina(cost);
                _cooldowns[def.Id] = now + WeaponTalents.Cooldown(player, Skills.SkillType.Swords, def.CooldownSeconds);
                _session.Train(def.Style, 2);
                messageKey = "posture_activated";
                return true;
            }

            if (def.IsPosture)
            {
                if (!MartialPostureEffect.Available(def.Id))
                {
                    messageKey = "tech_unavailable";
                    return false;
                }
                MartialPostureEffect.Apply(player, def.Id);
                player.UseStamina(cost);
                _cooldowns[def.Id] = now + WeaponTalents.Cooldown(player, Skills.SkillType.Swords, def.CooldownSeconds);
                messageKey = "posture_activated";
                return true;
            }

            // For a charged art, pressing again toggles: an art already prepared is unloaded,
            // which starts its cooldown only if it has fired.
            if (_prepared.Contains(def.Id))
            {
                Unload(def.Id);
                messageKey = "tech_cancelled";
                return true;
            }
            Load(def.Id);
            messageKey = "tech_prepared";
            return true;
        }

        /// <summary>
        /// Per-hit stamina: the base cost is scaled by the charge factor for this art's maximum
        /// charges, then by the player's talents.
        /// </summary>
        internal float HitCost(SwordTechniqueDefinition def)
        {
            return WeaponTalents.Cost(_session.Player, def.StaminaCost
                * global::PRIRONOR.Weapons.Techniques.Rules.TechniqueParityRules.ChargeCostFactor(MaxCharges(def.Id)));
        }

        internal void OnSecondary()
        {
            _supersonic.Secondary();
        }

        internal bool TryExecutePrepared(HitData hit, Character target, out SwordTechniqueDefinition executed)
        {
            executed = null;
            var id = PreparedTechniqueId;
            return id != null && SwordTechniqueCatalog.TryGet(id, out executed);
        }

        internal bool GetCooldown(string techniqueId, out float remaining, out float total)
        {
            remaining = 0f; total = 0f;
            // Air slash reports its own remaining time against a fixed total of 5 seconds.
            if (techniqueId == "air_slash")
            {
                remaining = _session.AirSlash.CooldownRemaining;
                total = 5f;
                return remaining > 0f;
            }
            SwordTechniqueDefinition def;
            if (SwordTechniqueCatalog.TryGet(techniqueId, out def))
            {
                // While charges are held, show the time until the next hit is ready.
                if (_nextHitAt.TryGetValue(techniqueId, out var ready)
                    && ready > Time.timeAsDouble)
                {
                    // While held charges are waiting, the reported total is the hit interval, not
                    // the art's full cooldown.
                    total = ChargedArtRules.Interval(techniqueId);
                    remaining = (float)(ready - Time.timeAsDouble);
                    return true;
                }
                total = (float)CooldownTotal(def);
                if (_cooldowns.TryGetValue(techniqueId, out var until))
                {
                    var now = Time.timeAsDouble;
                    if (until > now)
                    {
                        remaining = (float)(until - now);
                        return true;
                    }
                }
            }
            return false;
        }

        public void Dispose()
        {
            // Disposes the runtimes before UnloadAll, whose Release may still write cooldowns;
            // those are then cleared.
            foreach (var forward in _waves.Values)
                forward.Dispose();
            _elemental.Dispose();
            _thrust.Dispose();
            _supersonic.Dispose();
            _stillEdge.Dispose();
            UnloadAll();
            _cooldowns.Clear();
        }

        /// <summary>
        /// Solid layers that block the long sword light's line of sight from the player's chest to
        /// each target.
        /// </summary>
        private static readonly int ObstacleMask = UnityEngine.LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        /// <summary>
        /// -1 = not enough stamina, 0 = holding fire, 1 = fired.
        /// </summary>
        private int Fire(Player player, SwordTechniqueDefinition def)
        {
            // Waits for the held-hit interval and any running cooldown before spending stamina;
            // both cases return 0.
            var now = Time.timeAsDouble;
            if (_nextHitAt.TryGetValue(def.Id, out var holdUntil)
                && !ChargedArtRules.Ready(now, holdUntil)) return 0;
            if (_cooldowns.TryGetValue(def.Id, out var until) && until > now) return 0;

            var charges = ChargesOf(def.Id);
            // An art with no stored charges is treated as freshly loaded with its full count.
            if (charges <= 0) charges = MaxCharges(def.Id);
            _charges[def.Id] = charges;
            SwordWaveRuntime forward;
            _waves.TryGetValue(def.Id, out forward);
            // A second wind thrust hit waits until the current thrust wave has finished.
            if (def.Id == "wind_thrust" && forward != null && forward.Active)
                return 0;

            var cost = HitCost(def);
            // Stamina is checked before the thrust start so that a failed start spends nothing.
            if (player.GetStamina() < cost) return -1;
            if (def.Id == "wind_thrust" && !_thrust.TryStart(def)) return 0;

            player.UseStamina(cost);

            // The equip window opens on the first hit only; later hits keep the same deadline.
            if (!_expiresAt.ContainsKey(def.Id)) _expiresAt[def.Id] = now + EquipWindow(def.Id);

            // Example: with 3 charges, the first hit leaves 2 and sets the next-hit time; the
            // third hit reaches 0, starts the cooldown and drops the art from every store.
            if (--charges > 0)
            {
                _charges[def.Id] = charges;
                var holdInterval = ChargedArtRules.Interval(def.Id);
                if (holdInterval > 0f) _nextHitAt[def.Id] = now + holdInterval;
            }
            if (charges <= 0)
            {
                _cooldowns[def.Id] = now + WeaponTalents.Cooldown(player, Skills.SkillType.Swords, def.CooldownSeconds);
                // The art leaves the prepared list here without a visual refresh; OnSwing
                // refreshes after any successful fire.
                _prepared.Remove(def.Id);
                _charges.Remove(def.Id);
                _expiresAt.Remove(def.Id);
                _nextHitAt.Remove(def.Id);
            }
            _session.Train(def.Style, 2);
            // Wind thrust, supersonic and long sword light finish here; river cut opens a counter
            // and continues to the shared elemental and wave path.
            switch (def.Id)
            {
                case "wind_thrust":
                    return 1;
                case "supersonic":
                    _supersonic.Cast();
                    return 1;
                case "long_sword_light":
                    ExecuteLongSwordLight(player, def);
                    return 1;
                case "river_cut":
                    _session.OpenCounter(false);
                    break;
            }
            // The second argument is true only for the first hit of a full load; for example, with
            // max 3 the first hit leaves 2, and 2 plus 1 equals 3.
            _elemental.Execute(def, charges + 1 == MaxCharges(def.Id));
            if (def.IsRing)
                ExecuteAreaRing(player, def);
            else
                forward?.Restart(def);
            return 1;
        }

        private void ExecuteAreaRing(Player player, SwordTechniqueDefinition def)
        {
            if (player == null) return;
            var center = player.transform.position;
            var weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared == null) return;
            var rank = _session.TechniqueRank(def);
            var skill = player.GetSkillFactor(weapon.m_shared.m_skillType);
            // The ring radius grows with rank above the required rank and with the weapon skill
            // factor, starting from the art's range.
            var radius = TechniqueParityRules.RingRadius(def.Range, rank, def.RequiredRank, skill);
            SwordWaveVfxRpc.Send(player, -1, center + Vector3.up * 1.1f, player.transform.forward, radius, 24f, 1f, def.Id);
            if (def.Id == "north_whirl" || def.Id == "steel_storm")
                SwordTechniqueVfx.InterceptRing(player, center + Vector3.up, def.Range,
                    def.Id == "north_whirl" ? SwordTechniqueVfx.NorthGreen : SwordTechniqueVfx.SteelBlue);
            // One damage value is scaled by rank and skill once and reused for every target in the
            // ring.
            var damage = weapon.GetDamage();
            damage.Modify(TechniqueParityRules.Damage(def.DamageMultiplier, rank, def.RequiredRank, skill));
            var targets = SwordQuery.All;
            for (var i = 0; i < targets.Count; i++)
            {
                var target = targets[i];
                if (!Hostile(player, target)) continue;
                var full = def.Id == "north_whirl";
                // North whirl measures from chest height as a sphere, domes from one unit up, and
                // flat rings from the player's feet.
                var offset = full ? target.GetCenterPoint() - (center + Vector3.up * 1.1f)
                    : def.IsDome ? target.GetCenterPoint() - (center + Vector3.up)
                    : target.transform.position - center;
                if (!(full
                    ? TechniqueParityRules.InSphere(offset.x, offset.y, offset.z, radius, target.GetRadius())
                    : TechniqueParityRules.InRing(offset.x, offset.y, offset.z, radius, target.GetRadius(), def.IsDome))) continue;
                var outward = Vector3.ProjectOnPlane(offset, Vector3.up);
                var typed = damage;
                if (full)
                {
                    // North whirl damage scales by how many slashes cross the target: each counts
                    // a quarter, so 4 slashes give the scaled base damage and none skips the
                    // target.
                    var slashes = NorthWhirlSlashes.Hits(offset, target.GetRadius(), radius, NorthWhirlSlashes.Rotation(player.transform.forward));
                    if (slashes == 0) continue;
                    typed.Modify(slashes * 0.25f);
                }
                // The shared hit object is filled again for each target. Push goes outward from
                // the centre, or along the player's facing when the target stands within about 0.1
                // of the centre.
                AirSlashHitWriter.Fill(_ringHit, player, typed, (short)weapon.m_shared.m_toolTier,
                    target.GetCenterPoint(), outward.sqrMagnitude > 0.01f ? outward.normalized : player.transform.forward);
                _ringHit.m_skill = weapon.m_shared.m_skillType;
                _ringHit.m_statusEffectHash = SwordWaveRuntime.HitMarker;
                _ringHit.m_pushForce = def.PushForce;
                _ringHit.m_staggerMultiplier = def.StaggerMultiplier;
                SwordStyleEffects.Apply(_ringHit, player, target, def.Style);
                WeaponTalents.Hit(player, target, _ringHit, false);
                target.Damage(_ringHit);
            }
        }

        /// <summary>Reach rises with the blade's rank.</summary>
        internal static float LightReach(int rank, int requiredRank)
        {
            // Example: if the legacy rank is 5 and the required rank is 2, reach is 7 plus 0.5
            // times 3, giving 8.5; ranks at or below the required rank keep 7.
            return 7f +
                   0.5f *
                   global::System.Math.Max(0, MasteryLadderRules.LegacyRank(rank, requiredRank) - requiredRank);
        }

        private void ExecuteLongSwordLight(Player player, SwordTechniqueDefinition def)
        {
            var weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared == null) return;
            var rank = _session.TechniqueRank(def);
            var reach = LightReach(rank, def.RequiredRank);
            // Facing is flattened so the arc test ignores the player's pitch.
            var forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            var origin = player.transform.position + Vector3.up * 1.1f;
            SwordWaveVfxRpc.Send(player, -2, origin, forward, reach, 80f, def.Width, def.Id);
            var damage = weapon.GetDamage();
            damage.Modify(TechniqueParityRules.Damage(def.DamageMultiplier, rank, def.RequiredRank,
                player.GetSkillFactor(weapon.m_shared.m_skillType)));
            // Cosine of the 75-degree half arc.
            var cosHalf = UnityEngine.Mathf.Cos(1.3089969f);
            var targets = SwordQuery.All;
            for (var i = 0; i < targets.Count; i++)
            {
                var target = targets[i];
                if (!Hostile(player, target)) continue;
                var to = target.GetCenterPoint() - origin;
                var flat = Vector3.ProjectOnPlane(to, Vector3.up);
                // Flat range includes the target's radius; with reach 7 and radius 0.5 the squared
                // gate is 56.25.
                var gate = reach + target.GetRadius();
                if (flat.sqrMagnitude > gate * gate) continue;
                if (Mathf.Abs(to.y) > 4f) continue;
                // Targets within 0.5 horizontally pass whatever their angle, since their flattened
                // direction is too short to trust.
                if (flat.sqrMagnitude > 0.25f && Vector3.Dot(flat.normalized, forward) < cosHalf) continue;
                if (UnityEngine.Physics.Linecast(origin, target.GetCenterPoint(),
                        ObstacleMask, UnityEngine.QueryTriggerInteraction.Ignore)) continue;
                AirSlashHitWriter.Fill(_ringHit, player, damage, (short)weapon.m_shared.m_toolTier,
                    target.GetCenterPoint(), flat.sqrMagnitude > 0.01f ? flat.normalized : forward);
                _ringHit.m_skill = weapon.m_shared.m_skillType;
                _ringHit.m_statusEffectHash = SwordWaveRuntime.HitMarker;
                _ringHit.m_staggerMultiplier = def.StaggerMultiplier;
                _ringHit.m_pushForce = def.PushForce;
                SwordStyleEffects.Apply(_ringHit, player, target, def.Style);
                WeaponTalents.Hit(target, _ringHit, false);
                target.Damage(_ringHit);
            }
        }

        internal static bool Hostile(Player player, Character target)
        {
            // Excludes the player, dead or tamed characters and every other player, then requires
            // the base AI to treat the target as an enemy.
            return target != null && target != player && !target.IsDead() && !target.IsTamed()
                && !target.IsPlayer() && BaseAI.IsEnemy(player, target);
        }

        // Restarts the equip window of a wind thrust that is still prepared and live.
        internal void RenewWindThrust()
        {
            var now = Time.timeAsDouble;
            // Only extends a deadline that is still in the future; an expired or unfired wind
            // thrust is left alone.
            if (!_prepared.Contains("wind_thrust") || ChargesOf("wind_thrust") <= 0
                || !_expiresAt.TryGetValue("wind_thrust", out var deadline) || deadline <= now) return;
            _expiresAt["wind_thrust"] = now + EquipWindow("wind_thrust");
        }

        internal void OnSwing()
        {
            var player = _session.Player;
            var airSlash = _session.AirSlash;
            // With nothing prepared, a swing can still fire air slash and drives the supersonic
            // runtime.
            if (_prepared.Count == 0)
            {
                if (airSlash != null && airSlash.CanFireNow) airSlash.OnSwing();
                _supersonic.OnSwing();
                return;
            }

            if (player == null || player != Player.m_localPlayer || !player.IsOwner()
                || player.IsDead() || player.IsTeleporting() || player.IsStaggering()) return;
            var currentWeapon = player.GetCurrentWeapon();
            // Expired arts are dropped before firing so a swing cannot use an art whose window has
            // just closed.
            ExpireDue();
            if (!SwordActionProvider.IsMeleeWeapon(currentWeapon)) return;

            var fired = false;
            var short0 = false;
            string shortId = null;
            float shortCost = 0f;
            // Prunes ids the catalog no longer knows, removing their charges along with the list
            // entry.
            for (var i = _prepared.Count - 1; i >= 0; i--)
                if (!SwordTechniqueCatalog.TryGet(_prepared[i], out _))
                {
                    _charges.Remove(_prepared[i]);
                    _prepared.RemoveAt(i);
                }

            // Snapshot after pruning, since firing can remove arts from the prepared list.
            _swingTried.Clear();
            _swingTried.AddRange(_prepared);
            if (airSlash != null && airSlash.CanFireNow && airSlash.OnSwing()) fired = true;
            // Tries every snapshotted art in load order; several can fire on one swing, and arts
            // the current weapon cannot use are skipped.
            for (var i = 0; i < _swingTried.Count; i++)
            {
                if (!SwordTechniqueCatalog.TryGet(_swingTried[i], out var def)
                    || !UsableWith(def.Id, currentWeapon)) continue;
                var result = Fire(player, def);
                if (result > 0) fired = true;
                else if (result < 0 && !short0)
                {
                    short0 = true;
                    shortId = def.Id;
                    shortCost = HitCost(def);
                }
            }
            if (short0 && !fired) Short(player, shortId, shortCost);
            if (fired) _session.RefreshPreparationVisual();
            // The supersonic runtime sees every swing, whether or not anything fired.
            _supersonic.OnSwing();
        }

        internal float EquipWindow(string techniqueId)
        {
            SwordTechniqueDefinition def;
            // Example: a 3-charge wind thrust passes the larger of 12 and 7.5, which is 12, into
            // the charged-art rules with the style rank, and then through the player's sword
            // talents.
            return WeaponTalents.Equipped(_session.Player, Skills.SkillType.Swords,
                ChargedArtRules.Equipped(techniqueId,
                    SwordTechniqueCatalog.TryGet(techniqueId, out def) ? _session.Progress.RankFor(def.Style) : 0,
                    MaxCharges(techniqueId), Mathf.Max(EquipSeconds(techniqueId), MaxCharges(techniqueId) * SecondsPerHit)));
        }

        internal float EquipRemaining(string techniqueId)
        {
            // A prepared art that has not fired yet reports its full window; an art that is not
            // prepared reports 0.
            if (!_expiresAt.TryGetValue(techniqueId, out var deadline))
                return _prepared.Contains(techniqueId) ? EquipWindow(techniqueId) : 0f;
            return Mathf.Max(0f, (float)(deadline - Time.timeAsDouble));
        }
    }
}
