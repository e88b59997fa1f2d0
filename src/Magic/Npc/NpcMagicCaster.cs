/*
 * Runs one NPC's spellcasting from a per-tick call. Tick either advances an active cast through
 * Continue or, once the caster is ready, picks a spell in priority order: party support, then
 * self-heal, then self-protection, then offence. It then spends mana, equips a staff and starts
 * the channel presentation. Continue charges for one second, casts, and starts a 0.8 second
 * recovery, after which Tick restores the previous weapon. One mana reserve, sized by rank and
 * world stage, also pays for the utility spells that drive a short escape leap when an enemy is
 * within four metres.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Magic.Public;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.Vfx;

namespace PRIRONOR.Magic.Npc
{
internal sealed class NpcMagicCaster : INpcSpellCaster, IDisposable, INpcUtilityCaster
    {
        /// <summary>
        /// Bound once by reflection to BaseAI.HavePath(Vector3) as an open delegate, so the BaseAI
        /// instance is passed as the first argument; SafeCombatImpulse uses it to test whether the
        /// AI could path to the landing point.
        /// </summary>
        private static readonly Func<BaseAI,Vector3,bool> HaveEscapePath = AccessTools.MethodDelegate<Func<BaseAI,Vector3,bool>>(AccessTools.Method(typeof(BaseAI), "HavePath", new[]{typeof(Vector3)}));
        /// <summary>
        /// Layers that count as obstructions when the actor's capsule is checked and swept along
        /// the leap.
        /// </summary>
        private static readonly int EscapeSolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        /// <summary>
        /// A leap sample only counts as ground if the downward ray hits one of these layers.
        /// </summary>
        private static readonly int EscapeGroundMask = LayerMask.GetMask("terrain", "piece", "static_solid");
        /// <summary>
        /// Order matters: PublishIdle takes the stage as one plus the index of the last key that is
        /// set, so with only the first and third keys set the stage is 3.
        /// </summary>
        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking",
            "defeated_bonemass", "defeated_dragon", "defeated_goblinking",
            "defeated_queen", "defeated_fader" };
        /// <summary>
        /// While in the future, a leap is in flight and TickCombatUtility keeps the tick until the
        /// actor lands; Cancel resets it.
        /// </summary>
        float _escapeUntil;
        /// <summary>
        /// Next time combat utilities may be evaluated, 0.75 seconds after the previous evaluation.
        /// </summary>
        float _utilityThinkAt;
        BaseAI _escapeAi;

        readonly Humanoid _actor;
        readonly ZNetView _view;
        readonly NpcMagicRuntime _runtime;
        Character _target;
        /// <summary>
        /// Non-null while a cast is staged or channelling; Continue clears it when the cast
        /// resolves.
        /// </summary>
        string _spell;
        /// <summary>
        /// Earliest time a new spell may be chosen; first set 2 to 5 seconds after construction.
        /// </summary>
        float _readyAt;
        /// <summary>
        /// Channel time so far; the spell fires once this reaches one second.
        /// </summary>
        float _elapsed;
        float _power;
        /// <summary>
        /// Non-zero while a post-cast recovery is pending; RestoreWeapon resets it to zero.
        /// </summary>
        float _recoveryUntil;
        /// <summary>
        /// Weapon held before the staff was equipped, restored after recovery unless the profile is
        /// staff-only.
        /// </summary>
        ItemDrop.ItemData _previousWeapon;
        ItemDrop.ItemData _staff;
        bool _disposed;
        /// <summary>
        /// Created lazily by the first UpdateMana call and only reconfigured afterwards.
        /// </summary>
        NpcReserve _mana;
        float _manaTickAt, _idlePublishAt;
        /// <summary>
        /// Set when the staff was cloned from a prefab rather than found in the inventory, so
        /// RestoreWeapon removes it again.
        /// </summary>
        bool _temporaryStaff;
        /// <summary>
        /// -1 until Tick first runs; PublishIdle then derives a stage from the boss keys instead.
        /// </summary>
        int _stage = -1;
        /// <summary>
        /// Zero means no leader, which switches IsPartyAlly to faction membership.
        /// </summary>
        long _leaderId;
        int _rank;
        bool _healer, _captain;
        /// <summary>
        /// Per support spell ready times, written by RecordCast after a successful cast and read by
        /// Decide and BestSelf.
        /// </summary>
        readonly Dictionary<string,float> _supportReady = new Dictionary<string,float>();
        /// <summary>
        /// Scratch set, rebuilt before each support decision, of spells that are not useful right
        /// now.
        /// </summary>
        readonly HashSet<string> _supportBlocked = new HashSet<string>();
        readonly Dictionary<NpcUtility,float> _utilityReady = new Dictionary<NpcUtility,float>();
        /// <summary>
        /// Static, so the claims are shared by every caster in the process.
        /// </summary>
        static readonly NpcSupportRules.Claims SupportClaims = new NpcSupportRules.Claims();


        internal NpcMagicCaster(Humanoid actor, NpcMagicRuntime runtime) {
            _actor = actor; _view = actor.GetComponent<ZNetView>(); _runtime = runtime;
            // The first spell is held back by a random 2 to 5 seconds.
            _readyAt = Time.time + UnityEngine.Random.Range(2f, 5f);
            HumanoidMagicPresentation.Attach(actor);
        }

        /// <summary>
        /// Returns true when the caster used this tick: channelling, recovering, leaping, using a
        /// utility or starting a cast. Returns false when nothing was done, and any failed owner or
        /// liveness check cancels the current cast.
        /// </summary>
        public bool Tick(Character target, int worldStage, bool offensiveMage, float dt) {
            if (_disposed || _actor == null || _actor.IsDead() || _view == null ||
                !_view.IsValid() || !_view.IsOwner()) { Cancel(); return false; }
            // An active cast is never re-chosen; an offensive cast is dropped if the caster may no
            // longer auto-attack or the target has become hidden.
            if (_spell != null) {
                if (IsOffensiveTarget(_target)) {
                    if (!ActorConcealment.MayAutoAttack(_actor) ||
                        ActorConcealment.IsHidden(_target)) { Cancel(); return false; }
                }
                return Continue(dt);
            }
            // Never even stage offence against a currently concealed enemy.
            if (target != null && IsOffensiveTarget(target) &&
                ActorConcealment.IsHidden(target)) target = null;
            // During recovery the actor is held still. The first tick after recovery restores the
            // weapon and continues into spell selection in the same tick.
            if (_recoveryUntil > 0f) {
                if (Time.time < _recoveryUntil) { _actor.SetMoveDir(Vector3.zero); return true; }
                RestoreWeapon();
            }
            _stage = worldStage;
            UpdateMana(worldStage);
            // Offensive mages and healers try escape utilities while a leap is in flight, while on
            // cooldown, or when no support is needed. A utility that acts consumes the tick.
            if ((offensiveMage || _healer) && (_escapeUntil > Time.time ||
                Time.time < _readyAt || !NeedsSupport()) && TickCombatUtility(target, worldStage)) return true;
            if (Time.time < _readyAt || _actor.InAttack() || _actor.IsStaggering() || _actor.IsSwimming()) return false;
            // Default interval until the next cast; a chosen support spell replaces it with its
            // own cooldown.
            float interval = NpcMagicRules.Cooldown(offensiveMage, UnityEngine.Random.Range(0.8f, 1.3f));
            // Priority order: party support, then the "curar" self-heal below 45% health, then
            // self-protection, and only then an attack on the given target.
            if (TrySupport(target, worldStage, out float supportCooldown)) interval = supportCooldown;
            else if (_actor.GetHealthPercentage() < 0.45f) { _spell = "curar"; _target = _actor; }
            else if (!TrySelfProtection(target, worldStage)) {
                // The offensive branch needs a live enemy target and permission to auto-attack.
                if (target == null || target.IsDead() || !BaseAI.IsEnemy(_actor, target) ||
                    !ActorConcealment.MayAutoAttack(_actor)) return false;
                float distance = Vector3.Distance(_actor.transform.position, target.transform.position);
                if (!NpcMagicRules.IsInCastRange(distance) || !NpcMagicSpells.CanSee(_actor, target) ||
                    NpcLineOfFire.AllyInLine(_actor, target)) return false;
                // The spell is chosen from world stage, rank, captain status and a random roll.
                _spell = NpcMagicRules.OffensiveSpell(worldStage, UnityEngine.Random.value, _rank, _captain);
                _target = target;
            }
            // Mana is checked only after selection. A failed spend drops the choice without moving
            // _readyAt, so the next tick tries again.
            if (!_mana.TrySpend(ManaCostOf(_spell))) {
                _spell = null; _target = null; return false;
            }
            PublishMana();
            _power = NpcMagicRules.Power(worldStage); _elapsed = 0f;
            // High-rank, non-captain offensive mages cast 30% more often: an interval of 2 seconds
            // becomes 1.4.
            if (offensiveMage && _rank >= 6 && !_captain) interval *= 0.7f;
            // Measured from cast start, so the one-second channel and the recovery count towards
            // the interval.
            _readyAt = Time.time + interval;
            EquipStaff(); FaceTarget();
            // If the presentation cannot begin, Cancel also returns the staff and restores the
            // weapon.
            if (!HumanoidMagicPresentation.Begin(_actor, _spell, Casting.CastPhase.Channeling)) { Cancel(); return false; }
            // A deliberate mage committing to a spell is the same hostile action a
            // melee swing is - surface the caster.
            if (IsOffensiveTarget(_target)) ActorConcealment.Reveal(_actor);
            if (MTFoundationPlugin.TryGetNpcFacts(out INpcFactService facts))
                facts.Publish(_actor, NpcFactKind.Cast, "$mtmagic_spell_" + _spell + "_name");
            MagicFx.Visual("sfx_dverger_vo_attack", _actor.GetCenterPoint());
            _actor.SetMoveDir(Vector3.zero);
            return true;
        }

        // True only for a hostile target other than the actor itself.
        bool IsOffensiveTarget(Character target) {
            return target != null && !ReferenceEquals(target, _actor) &&
                BaseAI.IsEnemy(_actor, target);
        }

        // An active cast completes or cancels; it is never retargeted, and the
        // re-check below re-evaluates ally/visibility each tick.
        bool Continue(float dt) {
            // Self-targeted casts skip the sight and line checks. A cast on an enemy cancels when
            // an ally blocks the line. A cast on a non-enemy cancels once that target is no longer
            // an ally.
            if (_actor.IsStaggering() || _actor.IsSwimming() || _target == null || _target.IsDead() ||
                (IsOffensiveTarget(_target) && ActorConcealment.IsHidden(_target)) ||
                (!ReferenceEquals(_target,_actor) && (!NpcMagicSpells.CanSee(_actor,_target) ||
                ((BaseAI.IsEnemy(_actor,_target) && NpcLineOfFire.AllyInLine(_actor,_target)) ||
                (!BaseAI.IsEnemy(_actor,_target) && !NpcSupportTargets.IsAlly(_actor,_target)))))) {
                Cancel(); return false;
            }
            _actor.SetMoveDir(Vector3.zero); FaceTarget(); _elapsed += Mathf.Max(0f, dt);
            // The channel lasts a fixed second. For example, 0.5 seconds elapsed gives progress
            // 0.5 and a charge of 2, rising to 3 at completion.
            float progress = Mathf.Clamp01(_elapsed / 1f);
            HumanoidMagicPresentation.SetCharge(_actor, 1f + 2f * progress, progress);
            if (_elapsed < 1f) return true;
            string completing = _spell; _spell = null;
            // Only a successful cast records the support cooldown and plays the launch; a failed
            // cast just cancels the presentation.
            if (NpcMagicSpells.Cast(_actor, _target, completing, _power)) {
                NpcSupportRules.RecordCast(_supportReady, completing, Time.time);
                HumanoidMagicPresentation.Launch(_actor, completing);
            }
            else HumanoidMagicPresentation.Cancel(_actor);
            // Recovery starts in both cases. NeedsSupport reports true during it, so the caster
            // keeps its staff.
            _target = null; _recoveryUntil = Time.time + 0.8f; return true;
        }

        internal Humanoid Actor => _actor;

        // Drains a fraction of the reserve and reports the exact amount taken.
        internal float DrainMana(float fraction) {
            // Returns nothing drained when there is no reserve yet or it has no capacity.
            if (_mana == null || _mana.Max <= 0f) return 0f;
            // Capped at the current mana: with Max 100, Current 30 and fraction 0.5, the drain is
            // 30, not 50.
            float wanted = Math.Min(_mana.Current, _mana.Max * fraction);
            bool spent = wanted > 0f && _mana.TrySpend(wanted);
            if (spent) PublishMana();
            return spent ? wanted : 0f;
        }

        /// <summary>
        /// Refreshes mana at most once a second for the owner, so regeneration and published vitals
        /// keep moving while NeedsSupport is polled between casts.
        /// </summary>
        void PublishIdle() {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || Time.time < _idlePublishAt) return;
            _idlePublishAt = Time.time + 1f;
            int stage = _stage;
            // Before Tick has supplied a stage, the stage is taken from the global keys, starting
            // at 0.
            if (stage < 0) {
                stage = 0;
                ZoneSystem zones = ZoneSystem.instance;
                if (zones != null) for (int i = 0; i < BossKeys.Length; i++) if (zones.GetGlobalKey(BossKeys[i])) stage = i + 1;
            }
            UpdateMana(stage);
        }

        /// <summary>
        /// Maximum mana depends on rank and stage. When either changes, the reserve is reconfigured
        /// before regenerating for the time since the last update.
        /// </summary>
        void UpdateMana(int worldStage) {
            float max = NpcManaRules.MaxMana(_rank, worldStage);
            float now = Time.time;
            // The first call only creates the reserve, so the zero-initialised _manaTickAt never
            // produces one huge regeneration step.
            if (_mana == null) _mana = new NpcReserve(max, NpcManaRules.RegenPerSecond(max));
            else {
                if (max != _mana.Max) _mana.Configure(max, NpcManaRules.RegenPerSecond(max));
                _mana.Tick(now - _manaTickAt);
            }
            _manaTickAt = now; PublishMana();
        }

        void PublishMana() {
            NpcVitals.Publish(_actor, NpcVitalKind.Mana, _mana.Current, _mana.Max, _mana.RegenPerSecond);
        }

        static float ManaCostOf(string spell) {
            // A null or uncatalogued spell costs nothing.
            return spell != null && MagicSpellCatalog.TryGet(spell, out MagicSpellDefinition def) ? def.ManaCost : 0f;
        }

        void FaceTarget() {
            if (_target == null || ReferenceEquals(_target, _actor)) return;
            Vector3 d = _target.transform.position - _actor.transform.position;
            // Only horizontal facing is set, and it is skipped within 0.1 m so a near-zero vector
            // is never normalised.
            d.y = 0f; if (d.sqrMagnitude > 0.01f) _actor.SetLookDir(d.normalized);
        }

        /// <summary>
        /// Draws weapons and remembers the current one. It then uses the first inventory item with
        /// an elemental or blood magic skill. Failing that, it clones a staff prefab (the first
        /// name, then the fallback) into the inventory as a temporary staff. If the add fails, the
        /// cast goes ahead with no staff.
        /// </summary>
        void EquipStaff() {
            NpcWeaponReadiness.EnsureDrawn(_actor);
            _previousWeapon = _actor.GetCurrentWeapon();
            var inv=_actor.GetInventory(); var items=inv.GetAllItems();
            for(int i=0;i<items.Count;i++) if(items[i].m_shared.m_skillType==Skills.SkillType.ElementalMagic || items[i].m_shared.m_skillType==Skills.SkillType.BloodMagic) { _staff=items[i]; break; }
            if(_staff==null){
                GameObject prefab=MagicFx.Prefab("MT_BastonMaestro")??MagicFx.Prefab("StaffFireball"); var drop=prefab!=null?prefab.GetComponent<ItemDrop>():null;
                if(drop!=null){ _staff=drop.m_itemData.Clone(); _staff.m_dropPrefab=prefab; if(!inv.AddItem(_staff)) _staff=null; else _temporaryStaff=true; }
            }
            if(_staff!=null) _actor.EquipItem(_staff);
        }

        /// <summary>
        /// Always ends recovery and clears the staff fields, but changes equipment only on the
        /// owning client. Staff-only profiles keep a staff of their own equipped. Other casters get
        /// their previous weapon back if it is still in the inventory. A temporary staff is always
        /// removed.
        /// </summary>
        void RestoreWeapon() {
            _recoveryUntil=0f;
            if(_actor==null) return;
            HumanoidActionAnimation.For(_actor)?.Stop();
            if(_view!=null && _view.IsValid() && _view.IsOwner()){
                if(_staff!=null && _actor.GetCurrentWeapon()==_staff) _actor.UnequipItem(_staff);
                bool magicState=_actor.GetComponent<NpcSpellCastingProfile>()?.StaffOnly??false;
                if(magicState && !_temporaryStaff && _staff!=null && !_actor.IsDead()) _actor.EquipItem(_staff);
                else if(_previousWeapon!=null && !magicState && !_actor.IsDead() && _actor.GetInventory().ContainsItem(_previousWeapon)) _actor.EquipItem(_previousWeapon);
                if(_temporaryStaff && _staff!=null) _actor.GetInventory().RemoveItem(_staff);
            }
            _previousWeapon=null; _staff=null; _temporaryStaff=false;
        }

        /// <summary>
        /// Also ends any leap window, so TickCombatUtility stops holding the tick.
        /// </summary>
        public void Cancel() { _spell = null; _target = null; _escapeUntil = 0f;
            HumanoidMagicPresentation.Cancel(_actor);
            RestoreWeapon(); }
        /// <summary>
        /// Repeated calls return early, so the runtime is told to remove this caster only once.
        /// </summary>
        public void Dispose() { if (_disposed) return; Cancel(); _disposed = true; _runtime.Remove(this); }

        // Assigns the party state.
        public void Configure(long leaderId, int rank, bool healer, bool captain) {
            _leaderId = leaderId; _rank = rank; _healer = healer; _captain = captain;
        }

        /// <summary>
        /// Healers always qualify; otherwise only non-captains whose casting profile is staff-only.
        /// </summary>
        bool CanSupportParty { get { return _healer || (!_captain && (_actor.GetComponent<NpcSpellCastingProfile>()?.StaffOnly ?? false)); } }

        // Includes recovery so a cooling caster keeps its staff instead of
        // handing it back the moment a cast completes its presentation.
        public bool NeedsSupport() {
            if (_disposed || _actor == null || _actor.IsDead()) return false;
            PublishIdle();
            if (_spell != null || _recoveryUntil > Time.time) return true;
            if (Time.time < _readyAt) return false;
            // Without a support role, or at low health, the answer is simply whether the self-heal
            // is needed.
            if (_actor.GetHealthPercentage() < 0.45f || !CanSupportParty) {
                return _actor.GetHealthPercentage() < 0.45f;
            }
            var all = MagicQuery.All;
            for (int i = 0; i < all.Count; i++) {
                Character c = all[i];
                // A character counts if it is the caster or a party ally, within 20 m (400
                // squared), visible, and below 70% health or carrying an ailment.
                if (c == null || c.IsDead() || (!ReferenceEquals(c, _actor) && !IsPartyAlly(c))
                    || (c.transform.position - _actor.transform.position).sqrMagnitude > 400f
                    || (c.GetHealthPercentage() >= 0.7f && !NpcSupportTargets.HasAilment(c))
                    || !NpcMagicSpells.CanSee(_actor, c)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// One pass over nearby party members tallies visible wounded, afflicted and threatened
        /// characters and picks candidate targets. Spells that would be wasted are then blocked,
        /// and Decide chooses from the counts, the ready times and the blocked set.
        /// </summary>
        bool TrySupport(Character enemy, int stage, out float cooldown) {
            cooldown = 0f; Character worst = null, afflicted = null, captain = null;
            Character immunityGuarded = null, restorationArmour = null;
            // Starting at 0.7 means worst is only set for a character below 70% health.
            float worstHp = 0.7f; int wounded = 0;
            int afflictedCount = 0; int threatened = 0;
            if (!CanSupportParty) return false;
            var all = MagicQuery.All;
            for (int i = 0; i < all.Count; i++) {
                Character c = all[i]; if (c == null || c.IsDead() || (!ReferenceEquals(c, _actor) && !IsPartyAlly(c)) ||
                    (c.transform.position - _actor.transform.position).sqrMagnitude > 400f) continue;
                bool visible = ReferenceEquals(c, _actor) || NpcMagicSpells.CanSee(_actor, c);
                if (c is Player player && player.GetPlayerID() == _leaderId && visible) captain = c;
                if (visible && NpcSupportTargets.HasAilment(c)) { afflictedCount++; if (afflicted == null) afflicted = c; }
                if (visible && NpcSupportTargets.IsThreatened(c, 8f)) {
                    threatened++;
                    // Among threatened allies other than the caster, the one with the lowest
                    // health is guarded first.
                    if (!ReferenceEquals(c, _actor) && (immunityGuarded == null || c.GetHealthPercentage() < immunityGuarded.GetHealthPercentage())) {
                        immunityGuarded = c;
                    }
                    if (restorationArmour == null && !ReferenceEquals(c, _actor) && NpcSpellCastingProfile.IsTank(c)) {
                        restorationArmour = c;
                    }
                }
                // This health cut runs after the ailment and threat checks, so healthy characters
                // still count for those.
                float hp = c.GetHealthPercentage(); if (hp >= 0.7f) continue;
                if (visible) { wounded++; if (hp < worstHp) { worstHp = hp; worst = c; } }
            }
            _supportBlocked.Clear();
            for (int spellIndex = 0; spellIndex < NpcSupportRules.Spells.Length; spellIndex++) {
                NpcSupportRules.Spell candidate = NpcSupportRules.Spells[spellIndex];
                // Guarded targets fall back in this order: the weakest threatened ally, then the
                // first threatened tank, then the visible leader.
                if (!Useful(candidate, TargetFor(candidate, worst, afflicted, immunityGuarded ?? restorationArmour ?? captain))) _supportBlocked.Add(candidate.Id);
            }
            // Captains are ranked by world stage and others by their own rank. Below 40% health
            // the worst target counts as critical.
            string spellId = NpcSupportRules.Decide(_captain ? NpcSupportRules.CaptainRank(stage) : NpcSupportRules.MagicRank(_rank),
                wounded, worstHp < 0.4f, afflictedCount, enemy != null && !enemy.IsDead(),
                _supportReady, Time.time, _supportBlocked, threatened);
            if (spellId == null) return false;
            NpcSupportRules.Spell spell = NpcSupportRules.Find(spellId);
            _target = TargetFor(spell, worst, afflicted, immunityGuarded ?? restorationArmour ?? captain);
            // TargetFor falls back to the caster, so _target is set here. The chosen effect is
            // claimed on it for 3 seconds.
            SupportClaims.TryClaim(_target.GetInstanceID(), NpcSupportRules.EffectOf(spellId),
                _actor.GetInstanceID(), Time.time, 3f);
            _spell = spellId;
            // For example, a rank 6 caster with a random factor of 1.0 gets 2.5 × 0.6 = 1.5
            // seconds.
            cooldown = 2.5f * (_rank >= 6 ? 0.6f : 1f) * UnityEngine.Random.Range(0.8f, 1.2f);
            return true;
        }

        Character TargetFor(NpcSupportRules.Spell spell, Character worst, Character afflicted, Character guarded) {
            // Area spells always target the caster. Single heals go to the worst wounded, cleanses
            // to the afflicted, and other single-target spells to the guarded character, each
            // falling back to the caster.
            return !spell.SingleTarget ? _actor : spell.Kind == NpcSupportRules.Kind.SingleHeal
                ? worst ?? _actor : spell.Kind == NpcSupportRules.Kind.Cleanse ? afflicted ?? _actor
                : guarded ?? _actor;
        }

        bool Useful(NpcSupportRules.Spell spell, Character target) {
            // A spell is useful only if it is affordable, not claimed on this target by another
            // caster, and not already active there.
            if (target == null || _mana == null || !_mana.CanSpend(ManaCostOf(spell.Id))) return false;
            float now = Time.time;
            SupportClaims.Prune(now);
            string effect = NpcSupportRules.EffectOf(spell.Id);
            if (SupportClaims.IsClaimed(target.GetInstanceID(), effect, _actor.GetInstanceID(), now)) return false;
            // Effects with no known status hash are never blocked by an existing status.
            int hash = ActiveHash(effect); return hash == 0 || !target.GetSEMan().HaveStatusEffect(hash);
        }

        static int ActiveHash(string effect) {
            // Maps effect names to status effect hashes; any other name gives 0.
            switch (effect) {
                case "shield": return SupportStatusEffects.Hash(SupportStatusKind.Shield);
                case "regeneration": return SupportStatusEffects.Hash(SupportStatusKind.Regeneration);
                case "sacred_barrier": return SupportStatusEffects.Hash(SupportStatusKind.SacredBarrier);
                case "resistance": return SupportStatusEffects.Hash(SupportStatusKind.Resistance);
                case "immunity": return SupportStatusEffects.Hash(SupportStatusKind.Immunity);
                case "stone_skin": return PRIRONOR.Magic.Execution.StoneSkinStatusEffect.Hash;
                default: return 0;
            }
        }

        // With a leader, tamed creatures, the leader's Player and NPCs of the same
        // leader qualify; without one, non-player members of the same faction.
        bool IsPartyAlly(Character target) {
            if (_leaderId != 0L) {
                // Tamed creatures count whenever a leader is set, whoever owns them.
                if (target.IsTamed()) return true;
                return target is Player p ? p.GetPlayerID() == _leaderId
                    : NpcSupportTargets.Leader(target) == _leaderId;
            }
            // Without a leader, players never count and same-faction characters count only if not
            // hostile.
            return !(target is Player) && target.m_faction == _actor.m_faction && !BaseAI.IsEnemy(_actor, target);
        }

        // Protection of the caster's own body. Returns false when none applies.
        bool TrySelfProtection(Character enemy, int stage) {
            // Applies when an enemy is present and the caster is below 70% health, or when
            // IsThreatened reports a threat with radius 10.
            if (!(enemy != null && _actor.GetHealthPercentage() < 0.7f)
                && !NpcSupportTargets.IsThreatened(_actor, 10f)) return false;
            _supportBlocked.Clear();
            for (int spellIndex = 0; spellIndex < NpcSupportRules.Spells.Length; spellIndex++)
                if (!Useful(NpcSupportRules.Spells[spellIndex], _actor)) _supportBlocked.Add(NpcSupportRules.Spells[spellIndex].Id);
            string spellId = NpcSupportRules.BestSelf(_captain ? NpcSupportRules.CaptainRank(stage) : NpcSupportRules.MagicRank(_rank),
                _supportReady, Time.time, _supportBlocked);
            if (spellId == null) return false;
            // The self-protection effect is claimed on the caster itself for 3 seconds.
            SupportClaims.TryClaim(_actor.GetInstanceID(), NpcSupportRules.EffectOf(spellId),
                _actor.GetInstanceID(), Time.time, 3f);
            _spell = spellId;
            _target = _actor; return true;
        }

        // INpcUtilityCaster: fraction of the same magic reserve.
        public float ManaFraction(int worldStage) {
            if (_disposed || _actor == null) return 0f;
            UpdateMana(worldStage);
            // With Max 100 and Current 25 this returns 0.25.
            return _mana == null || _mana.Max <= 0f ? 0f : _mana.Current / _mana.Max;
        }

        public bool Ready(NpcUtility utility, int worldStage) {
            string spell = NpcUtilityRules.SpellOf(utility);
            // Not ready when not owner, while casting or recovering, before the per-utility
            // cooldown, or for an unknown or uncatalogued spell.
            if (_disposed || _actor == null || _actor.IsDead() || _view == null || !_view.IsValid() ||
                !_view.IsOwner() || spell == null || !NpcUtilityRules.Known(utility, _rank) ||
                _spell != null || Time.time < _recoveryUntil || _utilityReady.TryGetValue(utility, out float next) && Time.time < next ||
                !MagicSpellCatalog.TryGet(spell, out MagicSpellDefinition definition)) return false;
            // Light and step spells are refused while their world object is already active on the
            // actor.
            if (utility == NpcUtility.Lighten && NpcUtilitySpells.Active(_actor, "MT_Magic_WorldLight")) return false;
            if (utility == NpcUtility.WindSteps && NpcUtilitySpells.Active(_actor, "MT_Magic_WorldSteps")) return false;
            // Mana is refreshed before comparing it with the cost.
            UpdateMana(worldStage);
            return _mana != null && _mana.Current >= definition.ManaCost;
        }

        /// <summary>
        /// Mana is spent only after the spell takes effect. A spend that then fails returns false
        /// and sets no cooldown.
        /// </summary>
        public bool TryUse(NpcUtility utility, Vector3 direction, int worldStage) {
            if (!Ready(utility, worldStage)) return false;
            MagicSpellCatalog.TryGet(NpcUtilityRules.SpellOf(utility), out MagicSpellDefinition definition);
            bool used;
            switch (utility) {
                case NpcUtility.Impulse: used = NpcUtilitySpells.Impulse(_actor, direction); break;
                case NpcUtility.WindSteps: used = NpcUtilitySpells.Steps(_actor); break;
                case NpcUtility.Lighten: used = NpcUtilitySpells.Lighten(_actor, NpcSupportRules.MagicRank(_rank)); break;
                default: used = false; break;
            }
            if (!used || !_mana.TrySpend(definition.ManaCost)) return false;
            // Each utility's cooldown comes from its catalogue definition.
            PublishMana(); _utilityReady[utility] = Time.time + definition.Cooldown; return true;
        }

        bool TickCombatUtility(Character enemy, int stage) {
            // While a leap is in flight the tick stays claimed until the actor lands; landing ends
            // the window.
            if (Time.time < _escapeUntil) {
                if (!_actor.IsOnGround()) return true;
                _escapeUntil = 0f;
            }
            if (enemy == null || enemy.IsDead() || !BaseAI.IsEnemy(_actor, enemy) || !_actor.IsOnGround() ||
                !_actor.CanMove() || _actor.InAttack() || _actor.IsStaggering() || _actor.IsSwimming() ||
                Time.time < _utilityThinkAt) return false;
            // The throttle is set before the distance test, so even a far enemy delays the next
            // check by 0.75 seconds.
            _utilityThinkAt = Time.time + 0.75f;
            Vector3 away = _actor.transform.position - enemy.transform.position; away.y = 0f;
            // Only enemies within 4 m horizontally (16 squared) trigger an escape; nearly
            // coincident positions are ignored because they give no direction.
            if (away.sqrMagnitude > 16f || away.sqrMagnitude < 0.01f) return false;
            away.Normalize();
            // The impulse is tried first, only along a checked path, and opens a two-second leap
            // window.
            if (Ready(NpcUtility.Impulse, stage) && SafeCombatImpulse(away) && TryUse(NpcUtility.Impulse, away, stage)) {
                _escapeUntil = Time.time + 2f; return true;
            }
            // Fallbacks need no safety check and open no leap window.
            return TryUse(NpcUtility.WindSteps, away, stage) || TryUse(NpcUtility.Lighten, away, stage);
        }

        // The BaseAI path must reach the landing point, and the leap route must be
        // continuous land near foot height, above water and not lava, with no
        // solid obstruction along the way.
        bool SafeCombatImpulse(Vector3 direction) {
            if (_escapeAi == null) _escapeAi = _actor.GetComponent<BaseAI>();
            if (_escapeAi == null || ZoneSystem.instance == null) return false;
            // The landing point is 34 m straight away from the enemy.
            Vector3 from = _actor.transform.position, to = from + direction * 34f;
            if (!HaveEscapePath(_escapeAi, to)) return false;
            // Seventeen samples every 2 m cover the route up to 34 m. Each ray starts 3 m above
            // the sample and reaches 6 m down. Ground must be within 1 m of the start height,
            // above the water level and not lava.
            for (int i = 1; i <= 17; i++) {
                Vector3 sample = from + direction * (i * 2f);
                if (!Physics.Raycast(sample + Vector3.up * 3f, Vector3.down, out RaycastHit hit,
                        6f, EscapeGroundMask)) return false;
                if (Mathf.Abs(hit.point.y - from.y) > 1f ||
                    hit.point.y <= ZoneSystem.instance.m_waterLevel || ZoneSystem.instance.IsLava(hit.point)) return false;
            }
            // The capsule spans 1 to 4 m above the feet. It must be clear at the start and free of
            // hits along the whole 34 m sweep.
            return !Physics.CheckCapsule(from + Vector3.up, from + Vector3.up * 4f,
                    _actor.GetRadius(), EscapeSolidMask) &&
                !Physics.CapsuleCast(from + Vector3.up, from + Vector3.up * 4f,
                    _actor.GetRadius(), direction, 34f, EscapeSolidMask);
        }
    }
}
