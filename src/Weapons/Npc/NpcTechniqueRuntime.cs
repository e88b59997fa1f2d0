using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Weapons.Npc
{
    /// <summary>Weapons' registration of its NPC combat arts with the framework's technique provider port. Combat state is owned by the user per NPC instance.</summary>
    internal sealed class NpcTechniqueRuntime : INpcTechniqueProvider
    {
        private static IDisposable _registration;

        internal static void Register()
        {
            // Registration is idempotent: a second Register keeps the first provider.
            if (_registration != null) return;
            _registration = NpcTechniqueCasting.Register(new NpcTechniqueRuntime());
        }

        internal static void Unregister() { _registration?.Dispose(); _registration = null; }

        public INpcTechniqueUser Attach(Humanoid actor) => actor != null ? new NpcTechniqueUser(actor) : null;
    }

    /// <summary>Owns one NPC's stamina reserve, optional mana and technique choice.</summary>
    internal sealed class NpcTechniqueUser : INpcTechniqueUser, INpcTechniqueResources, INpcTechniqueMana, INpcTechniqueSchoolUser
    {
        // School gate and combo pace, set per action.
        private int _schools;
        /// <summary>
        /// The combo pace scales the global spacing and the per-technique cooldowns alike.
        /// </summary>
        private float _pace = 1f;
        private const int FistSchool = 8;
        private const int GravitySchool = 16;
        private const int WeaponArtsSchool = 32;
        /// <summary>
        /// A mask of 0 or less switches the school gate off for swords; there the specialty gates
        /// styles instead.
        /// </summary>
        public void Restrict(int schoolMask, float comboPace) { _schools = schoolMask; _pace = NpcTechniqueSchools.Pace(comboPace); }
        // Spacing between techniques scales with the combo pace.
        private float Global => 6f * _pace;   // spacing between techniques
        /// <summary>
        /// NPC per-technique cooldowns run 35% longer than the definition's, e.g. 10s becomes 13.5s
        /// at pace 1.
        /// </summary>
        private const float NpcCooldownFactor = 1.35f;
        private readonly Humanoid _actor;
        private readonly Dictionary<string, float> _readyAt = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly HitData _hit = new HitData();
        private readonly NpcStaminaReserve _stamina = new NpcStaminaReserve();
        private NpcTechniqueMana _mana;              // the NPC's own battle mana, created on request
        private float _nextAny;
        /// <summary>
        /// -1 forces a relearn on the first sword selection, because rank is never below 0 after
        /// MasteryTier.
        /// </summary>
        private int _learnedRank = -1;
        private bool _disposed;
        // Mastery subset: which techniques THIS NPC learned (null = learn everything it qualifies for).
        private int _seed, _count;
        private bool[] _learned;
        /// <summary>
        /// Cached lazily on the first sword tick; whether a gravity blade is attached is read only
        /// once.
        /// </summary>
        private int _gravityBlade = -1;             // -1 unknown, 0 plain, 1 gravity blade
        internal NpcTechniqueUser(Humanoid actor)
        {
            _actor = actor;
            // The NPC root carries the fist network component once.
            if (actor != null && actor.GetComponent<PRIRONOR.Weapons.Fists.FistNetwork>() == null) actor.gameObject.AddComponent<PRIRONOR.Weapons.Fists.FistNetwork>();
        }

        /// <summary>Publish the current stamina reserve.</summary>
        private void PublishStamina() => NpcVitals.Publish(_actor, NpcVitalKind.Stamina, _stamina.Current, _stamina.Max, NpcStaminaReserve.RegenFor(_stamina.Max));

        /// <summary>Advance and publish this actor's stamina and, when enabled, its mana. Skipped when disposed,
        /// dead or not owned here.</summary>
        public void MaintainResources(int rank)
        {
            // Only the owning client advances and publishes, so the vitals aren't written from two
            // places.
            if (_disposed || _actor == null || _actor.IsDead() || !_actor.IsOwner()) return;
            _stamina.AdvanceTo(rank, Time.time);
            PublishStamina();
            if (_mana != null)
            {
                _mana.AdvanceTo(rank, Time.time);
                NpcVitals.Publish(_actor, NpcVitalKind.Mana, _mana.Current, _mana.Max, NpcTechniqueMana.RegenFor(_mana.Max));
            }
        }

        /// <summary>Opt-in own mana, independent of the stamina reserve.</summary>
        public void UseOwnMana(int rank)
        {
            _mana ??= new NpcTechniqueMana();
            MaintainResources(rank);
        }

        /// <summary>Runs one technique step; with own mana enabled, stamina spent also costs mana.</summary>
        public bool Tick(Character target, int rank, float dt)
        {
            // Without own mana, keep the stamina-only behavior.
            if (_mana == null) return TickTechnique(target, rank, dt);
            // Non-acting states go through TickTechnique, which cancels running channels without
            // charging mana.
            if (_disposed || _actor == null || _actor.IsDead() || !_actor.IsOwner())
            { return TickTechnique(target, rank, dt); }

            MaintainResources(rank);
            // Do not start techniques before mana can pay; only an already-running channel may continue.
            if (!_mana.CanAct && (_weaponArts == null || !_weaponArts.IsChanneling)) return false;
            // Mana is charged on stamina actually consumed: the step is measured by the drop in
            // the reserve.
            float before = _stamina.Current;
            bool acted = TickTechnique(target, rank, dt);
            float spent = before - _stamina.Current;
            // The 0.01 margin ignores float noise. A second MaintainResources publishes the
            // lowered mana at once.
            if (spent > 0.01f) { _mana.Spend(NpcTechniqueMana.CostFor(spent)); MaintainResources(rank); }
            return acted;
        }

        private bool TickTechnique(Character target, int rank, float dt)
        {
            // Cancel releases any held bow charge or fist action when the actor can no longer act.
            if (_disposed || _actor == null || _actor.IsDead() || !_actor.IsOwner()) { Cancel(); return false; }
            float now = Time.time;
            // A concealed actor or a hidden target stops any running channel as well.
            if (!PRIRONOR.Foundation.Public.Npc.ActorConcealment.MayAutoAttack(_actor) || PRIRONOR.Foundation.Public.Npc.ActorConcealment.IsHidden(target)) { Cancel(); return false; }
            MaintainResources(rank);
            // A charge started here is an independent weapon action that keeps running until release.
            if (_weaponArts != null && _weaponArts.IsChanneling)
            {
                // A normal attack started during the charge aborts it.
                if (_actor.InAttack()) { Cancel(); return false; }
                bool channeled = _weaponArts.Tick(target, rank, _stamina, dt);
                // The global spacing starts only once the charged shot resolves, not while it is
                // drawing.
                if (channeled && !_weaponArts.IsChanneling) { _nextAny = now + Global; PublishStamina(); }
                return channeled;
            }
            // These checks come after the channel branch, so a charge in progress ignores the
            // global spacing.
            if (target == null || target.IsDead() || now < _nextAny || _actor.InAttack() || _actor.IsStaggering()
                || !BaseAI.IsEnemy(_actor, target)) return false;
            if (!PRIRONOR.Foundation.Public.Npc.NpcWeaponReadiness.EnsureDrawn(_actor)) return false;   // not ready: nothing acts
            ItemDrop.ItemData weapon = _actor.GetCurrentWeapon(); if (weapon?.m_shared is null) return false;
            if (weapon.m_shared.m_skillType == Skills.SkillType.Unarmed)
            {
                if (!NpcTechniqueSchools.Allows(_schools, FistSchool)) return false;
                return (_fists ?? (_fists = new NpcFistTechniques(_actor))).Tick(target, rank, _stamina, PublishStamina);   // unarmed lane
            }
            if (weapon.m_shared.m_skillType != Skills.SkillType.Swords)
            {
                // Every non-sword weapon: its arts through NpcWeaponArts, else normal attacks.
                if (!NpcTechniqueSchools.Allows(_schools, WeaponArtsSchool)) return false;
                bool arted = (_weaponArts ?? (_weaponArts = new NpcWeaponArts(_actor))).Tick(target, rank, _stamina, dt);
                // A bow that has only started charging returns true without setting the spacing;
                // the spacing is applied when the shot resolves.
                if (arted && !_weaponArts.IsChanneling) { _nextAny = now + Global; PublishStamina(); }
                return arted;
            }
            // Swords are limited to melee weapons; anything else gets normal attacks.
            if (!IsMelee(weapon)) return false;
            // Gravity-blade NPCs try their gravity arts first; every other sword keeps its aura arts.
            if (_gravityBlade < 0) _gravityBlade = _actor.GetComponent<PRIRONOR.Foundation.Public.Npc.NpcGravityBlade>() != null ? 1 : 0;
            // A gravity art that fires skips the aura catalog for this tick.
            if (_gravityBlade == 1 && NpcTechniqueSchools.Allows(_schools, GravitySchool) && (_gravityArts ?? (_gravityArts = new NpcGravityArts(_actor))).Tick(target, _stamina))
            { _nextAny = now + Global; PublishStamina(); return true; }
            // From here rank means the mastery tier, which feeds learning, usability, priority and
            // ring damage.
            rank = NpcTechniqueRules.MasteryTier(rank);   // techniques use the mastery tier
            // Always true here: only swords reach this point.
            bool wantRing = true;   // the actor holds a sword here
            float dist = Vector3.Distance(_actor.transform.position, target.transform.position);
            NpcMartialMastery mastery = NpcMartialMastery.For(_actor, weapon.m_shared.m_skillType);
            NpcCombatProfile profile = _actor.GetComponent<NpcCombatProfile>();
            // The profile seed wins over the learn seed when choosing the fallback sword school.
            NpcSpecialty specialty = mastery != null ? mastery.Specialty : NpcMasteryRules.SwordSchool(profile != null ? profile.Seed : _seed);
            PRIRONOR.Weapons.Techniques.Definitions.SwordTechniqueDefinition chosen = null; float best = 0f;
            PRIRONOR.Weapons.Techniques.Definitions.SwordTechniqueDefinition[] all = PRIRONOR.Weapons.Techniques.Definitions.SwordTechniqueCatalog.All;
            // A changed tier relearns the subset, so a promotion can swap moves as well as add
            // them.
            if (_count > 0 && (_learned == null || _learnedRank != rank)) Relearn(all, rank);   // (re)learn on first act or after a promotion
            for (int i = 0; i < all.Length; ++i)
            {
                PRIRONOR.Weapons.Techniques.Definitions.SwordTechniqueDefinition d = all[i];
                // _learned is always built before this when _count > 0, since Relearn runs just
                // above.
                if (_count > 0 && !_learned[i]) continue;                                      // mastery: this NPC didn't learn it
                if (PRIRONOR.Weapons.Techniques.Rules.SwordActionDescriptorFactory.IsClubOnly(d.Id)) continue;
                if (_schools > 0 && !NpcTechniqueSchools.Allows(_schools, NpcTechniqueSchools.StyleBit((int)d.Style))) continue;   // school gate wins when set
                if (_schools <= 0 && profile != null && !NpcMasteryRules.HasGodSchool(specialty, (int)d.Style)) continue;   // otherwise the specialty gates the style
                if (!NpcTechniqueRules.Usable(d.RequiredRank, rank, d.IsPosture, d.RequiresSwordOnly, wantRing)) continue;
                if (!_stamina.CanSpend(d.StaminaCost)) continue;
                if (_readyAt.TryGetValue(d.Id, out float ready) && now < ready) continue;
                if (!NpcTechniqueRules.InReach(d.IsRing, d.Range, d.Speed, dist)) continue;
                // Enemies are counted only for god-rank rings; elsewhere 1 is passed and ignored,
                // because Priority returns early below god rank.
                float p = NpcTechniqueRules.Priority(d.RequiredRank, rank, d.IsRing, d.IsRing && rank >= NpcTechniqueRules.GodRank ? EnemiesWithin(d.Range) : 1, dist, d.Range);
                // Below god rank a score of 0 can still be chosen when nothing else is available.
                if (p <= 0f && rank >= NpcTechniqueRules.GodRank) continue;   // god-rank won't waste an aura wave on an empty center
                // Strict greater-than keeps the earliest catalog entry on ties.
                if (chosen == null || p > best) { chosen = d; best = p; }
            }
            if (chosen == null) return false;
            bool activated = chosen.IsRing ? Ring(chosen, weapon, rank) : PRIRONOR.Weapons.Public.NpcSwordApi.FlyTechnique(_actor, chosen, target);
            if (!activated) return false;
            PRIRONOR.Foundation.Public.Npc.ActorConcealment.Reveal(_actor);   // the technique reveals the actor
            // Stamina is charged only after activation; CanSpend was already checked, so this
            // succeeds.
            _stamina.TrySpend(chosen.StaminaCost);
            PublishStamina();
            // E.g. an 8s cooldown at pace 1 becomes 10.8s.
            _readyAt[chosen.Id] = now + chosen.CooldownSeconds * NpcCooldownFactor * _pace;
            _nextAny = now + Global;
            INpcFactService facts; if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcFacts(out facts)) facts.Publish(_actor, NpcFactKind.Cast, "$mtsword_" + chosen.DisplayNameKey);
            return true;
        }

        /// <summary>A ring technique: hits every enemy within the ring radius around the actor, then plays the
        /// actor's gesture, weapon effect and wave.</summary>
        private bool Ring(PRIRONOR.Weapons.Techniques.Definitions.SwordTechniqueDefinition d, ItemDrop.ItemData weapon, int rank)
        {
            Vector3 c = _actor.transform.position;
            // The radius comes from the parity rules, so it can differ from the selection range
            // used in InReach.
            float m = PRIRONOR.Weapons.Techniques.Rules.TechniqueParityRules.RingRadius(d.Range, rank, d.RequiredRank, _actor.GetSkillFactor(_actor.GetCurrentWeapon().m_shared.m_skillType));   // mastery widens the wave
            float r2 = m * m; int hit = 0;
            List<Character> all = PRIRONOR.Weapons.Runtime.SwordQuery.All;
            for (int i = 0; i < all.Count; ++i)
            {
                Character o = all[i];
                if (o == null || o == _actor || o.IsDead() || !BaseAI.IsEnemy(_actor, o)) continue;
                Vector3 dif = o.transform.position - c;
                // Squared distances avoid a square root per candidate.
                if (dif.sqrMagnitude > r2) continue;
                // The multiplier resolves to damage; push and stagger come from the technique definition.
                _hit.m_damage = weapon.GetDamage();
                _hit.m_damage.Modify(PRIRONOR.Weapons.Techniques.Rules.TechniqueParityRules.Damage(d.DamageMultiplier, rank, d.RequiredRank, _actor.GetSkillFactor(weapon.m_shared.m_skillType)));
                _hit.m_skill = weapon.m_shared.m_skillType;
                _hit.m_pushForce = d.PushForce; _hit.m_staggerMultiplier = d.StaggerMultiplier; _hit.m_toolTier = 0;
                // A target standing on the actor takes the hit along the actor's facing instead of
                // an undefined direction.
                _hit.m_point = o.GetCenterPoint(); _hit.m_dir = dif.sqrMagnitude > 0.01f ? dif.normalized : _actor.transform.forward;
                _hit.SetAttacker(_actor); o.Damage(_hit); ++hit;
            }
            // A ring that hits nobody counts as not activated: no cost, cooldown or effect.
            if (hit == 0) return false;
            // Presentation: the NPC's own weapon gesture and the weapon's start effect.
            PRIRONOR.Foundation.Public.Presentation.HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(_actor);
            // Skipped on headless servers: the glow is visual only.
            weapon.m_shared.m_startEffect?.Create(_actor.GetCenterPoint(), _actor.transform.rotation, _actor.transform, 1f, -1, default);
            // A trail glow on the weapon; the flourish flag is set for god-rank aura techniques.
            if (!Jotunn.Managers.GUIManager.IsHeadless()) PRIRONOR.Weapons.Presentation.WeaponTrailGlow.Apply(_actor, new UnityEngine.Color(0.55f, 0.88f, 1f), 0.45f, 0.65f, d.Style == PRIRONOR.Weapons.Progression.SwordStyle.Water && d.RequiredRank >= 7, 2.2f);
            // The wave is sent to every client; the radius matches the damage radius m.
            PRIRONOR.Weapons.Techniques.Runtime.SwordWaveVfxRpc.Send(_actor, -1, c + Vector3.up * 1.1f, _actor.transform.forward, m, 24f, 1f, d.Id);   // the wave ring at chest height
            return true;
        }

        public void Cancel() { _fists?.Cancel(false); _weaponArts?.Cancel(); }

        /// <summary>
        /// Dispose leaves fists fully stopped; later ticks see _disposed and cancel.
        /// </summary>
        public void Dispose() { _fists?.Cancel(true); _weaponArts?.Cancel(); _disposed = true; }   // death/despawn

        /// <summary>How many enemies stand within <paramref name="range"/> — how much a god-rank NPC wants to aura-wave.</summary>
        private int EnemiesWithin(float range)
        {
            Vector3 c = _actor.transform.position; float r2 = range * range; int n = 0;
            List<Character> all = PRIRONOR.Weapons.Runtime.SwordQuery.All;
            for (int i = 0; i < all.Count; ++i)
            { Character o = all[i]; if (o != null && o != _actor && !o.IsDead() && !PRIRONOR.Foundation.Public.Npc.ActorConcealment.IsHidden(o) && BaseAI.IsEnemy(_actor, o) && (o.transform.position - c).sqrMagnitude <= r2) ++n; }
            return n;
        }
        private static bool IsMelee(ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData.ItemType type = weapon.m_shared.m_itemType;
            // Bows are excluded even if typed as two-handed.
            return (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) && weapon.m_shared.m_skillType != Skills.SkillType.Bows;
        }

        /// <summary>Store the per-actor learn seed and how many to learn (&lt;=0 = all), applied to the next selection.</summary>
        public void Learn(int seed, int count) { if (_seed == seed && _count == count) return; _seed = seed; _count = count; _learned = null; }

        private NpcFistTechniques _fists;
        private NpcWeaponArts _weaponArts;
        private NpcGravityArts _gravityArts;
        private void Relearn(PRIRONOR.Weapons.Techniques.Definitions.SwordTechniqueDefinition[] all, int rank)
        {
            string[] ids = new string[all.Length]; int[] reqs = new int[all.Length]; bool[] posts = new bool[all.Length];
            for (int i = 0; i < all.Length; ++i) { ids[i] = all[i].Id; reqs[i] = all[i].RequiredRank; posts[i] = all[i].IsPosture; }
            _learned = NpcTechniqueRules.Learned(ids, reqs, posts, rank, _seed, _count); _learnedRank = rank;
        }
    }
}
