/*
 * Picks and applies the targets of a fertility spell around an aimed point. Prepare chooses one of
 * three modes and returns a Selection, or null when nothing qualifies: caring for up to three
 * nearby tamed animals, pairing a ready tamed animal with a nearby compatible partner, or growing
 * healthy cultivated crops. Selection.Commit later rechecks every stored target against the same
 * center before acting. Breeding writes a shared cycle value into both animals' network objects,
 * and ReadyAnimal reads it to keep the pair out of new pairings while the mother's pregnancy value
 * still matches. MotherDied clears the pairing, and crops are flagged while growing so they are
 * not picked twice.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.World
{
    internal static class FertilityTargets
    {
        /// <summary>
        /// Network-object keys. The mother's id is stored on both animals of a pair, and the cycle
        /// value (game-time ticks at pairing) on both. The partner's id is stored only on the
        /// mother.
        /// </summary>
        private const string PairMotherKey = "MT.Magic.Fertility.PairMother";
        private const string PairCycleKey = "MT.Magic.Fertility.PairCycle";
        private const string PairPartnerKey = "MT.Magic.Fertility.PairPartner";
        /// <summary>
        /// Set on a crop's network object around Grow; while it is true, EligibleCrop rejects the
        /// plant.
        /// </summary>
        private const string CropCommitKey = "MT.Magic.Fertility.CropCommitted";
        /// <summary>
        /// Targets and cost chosen by Prepare. Crops, Patients or Mother/Partner are filled
        /// depending on the mode, and Commit acts on exactly those.
        /// </summary>
        internal sealed class Selection
        {
            internal Player Caster;
            internal Vector3 Center;
            internal Procreation Mother;
            internal Procreation Partner;
            internal float Cost;
            internal bool Animals;
            internal bool Breeding;
            internal readonly List<Plant> Crops = new List<Plant>();
            internal readonly List<Character> Patients = new List<Character>();
            /// <summary>
            /// A pair always counts as two; otherwise this is the size of the patient or crop list.
            /// </summary>
            internal int Count
            {
                get { return Breeding ? 2 : Animals ? Patients.Count : Crops.Count; }
            }

            /// <summary>
            /// Returns false without any effect when the caster differs from the preparing one, is
            /// dead, or stands more than 12 m from Center. Every crop and patient is checked before
            /// any is changed, so one target that became ineligible aborts the whole cast.
            /// </summary>
            internal bool Commit(Player caster)
            {
                if (caster == null || caster != Caster || caster.IsDead() || (caster.transform.position - Center).sqrMagnitude > 12f * 12f)
                {
                    return false;
                }
                if (Breeding)
                {
                    return CommitPair(this);
                }
                for (int index = 0; index < Crops.Count; index++)
                {
                    if (!EligibleCrop(Crops[index], Center))
                    {
                        return false;
                    }
                }
                for (int index = 0; index < Patients.Count; index++)
                {
                    if (!EligiblePatient(Patients[index], Center))
                    {
                        return false;
                    }
                }
                // Becomes true when at least one crop actually grew or one animal was cared for.
                bool fired = false;
                for (int index = 0; index < Crops.Count; index++)
                {
                    Plant plant = Crops[index];
                    ZDO zdo = plant.GetComponent<ZNetView>().GetZDO();
                    // The flag is set before Grow and cleared again if Grow returned null, so only
                    // plants that were replaced keep it.
                    zdo.Set(CropCommitKey, true);
                    if (plant.Grow() != null)
                    {
                        fired = true;
                    }
                    else
                    {
                        zdo.Set(CropCommitKey, false);
                    }
                }

                for (int index = 0; index < Patients.Count; index++)
                {
                    Character animal = Patients[index];
                    // Heals by the amount FertilityRules derives from current and max health;
                    // Prepare kept only patients whose amount was above zero.
                    animal.Heal(FertilityRules.CareAmount(animal.GetHealth(), animal.GetMaxHealth()));
                    MagicFx.Visual("vfx_Potion_health_medium", animal.GetCenterPoint(), 0.7f);
                    fired = true;
                }
                return fired;
            }
        }

        /// <summary>
        /// Acts only when this client owns the dead body and that body was the mother of a pair. It
        /// then resets her pregnancy and cycle values, which releases the pair.
        /// </summary>
        internal static void MotherDied(Character body)
        {
            if (!LocalOwner(body) || !body.IsDead())
            {
                return;
            }
            ZDO mother = body.GetComponent<ZNetView>().GetZDO();
            if (mother.GetZDOID(PairMotherKey) != mother.m_uid)
            {
                return;
            }
            ZDO partner = ZDOMan.instance == null
                ? null
                : ZDOMan.instance.GetZDO(mother.GetZDOID(PairPartnerKey));
            mother.Set(ZDOVars.s_pregnant, 0L);
            mother.Set(PairCycleKey, 0L);
            // The partner's cycle is cleared only if this client owns it and it still points to
            // this mother, so a partner already paired elsewhere is left alone.
            if (partner != null && partner.IsOwner() && partner.GetZDOID(PairMotherKey) == mother.m_uid)
            {
                partner.Set(PairCycleKey, 0L);
            }
        }

        /// <summary>
        /// Returns the nearest ready, compatible animal within the mother's partner check range,
        /// measured from the mother. The limit shrinks to each accepted distance, so an equal
        /// distance later in the list replaces the earlier one. For example, a range of 3 starts
        /// the limit at 9 in squared metres.
        /// </summary>
        private static Procreation FindPartner(Procreation mother, Vector3 center)
        {
            if (mother == null)
            {
                return null;
            }

            List<Character> characters = PRIRONOR.Magic.Runtime.MagicQuery.All;
            Procreation best = null;
            float range = mother.m_partnerCheckRange * mother.m_partnerCheckRange;
            for (int index = 0; index < characters.Count; index++)
            {
                Character character = characters[index];
                if (character == null || character.gameObject == mother.gameObject)
                {
                    continue;
                }
                Procreation other = character.GetComponent<Procreation>();
                if (!ReadyAnimal(other, center) || !Compatible(mother, other))
                {
                    continue;
                }
                float distance = (other.transform.position - mother.transform.position).sqrMagnitude;
                if (distance > range)
                {
                    continue;
                }
                range = distance;
                best = other;
            }
            return best;
        }

        /// <summary>
        /// The partner's prefab hash must equal the mother's separate-partner prefab if one is set,
        /// or otherwise the mother's own prefab.
        /// </summary>
        private static bool Compatible(Procreation mother, Procreation partner)
        {
            if (mother == null || partner == null)
            {
                return false;
            }
            int offspring = mother.m_seperatePartner != null
                ? Utils.GetPrefabName(mother.m_seperatePartner).GetStableHashCode()
                : mother.GetComponent<ZNetView>().GetZDO().GetPrefab();
            int other = partner.GetComponent<ZNetView>().GetZDO().GetPrefab();
            return other == offspring;
        }

        /// <summary>
        /// Ready means locally owned, within 4 m with ward access, able to procreate, alive, tamed,
        /// not hungry and not alerted. An animal with a nonzero cycle stays unavailable while its
        /// recorded mother still holds that same cycle as her pregnancy value, or when that
        /// mother's object can't be found.
        /// </summary>
        private static bool ReadyAnimal(Procreation animal, Vector3 center)
        {
            if (!LocalOwner(animal) || !InArea(animal, center)
                || animal.m_offspring == null || !animal.ReadyForProcreation())
            {
                return false;
            }
            Character character = animal.GetComponent<Character>();
            Tameable tameable = animal.GetComponent<Tameable>();
            BaseAI ai = animal.GetComponent<BaseAI>();
            if (character == null || character.IsDead() || tameable == null
                || !tameable.IsTamed() || tameable.IsHungry()
                || (ai != null && ai.IsAlerted()))
            {
                return false;
            }
            ZDO zdo = animal.GetComponent<ZNetView>().GetZDO();
            long cycle = zdo.GetLong(PairCycleKey, 0L);
            if (cycle == 0)
            {
                return true;
            }
            ZDOID motherId = zdo.GetZDOID(PairMotherKey);
            ZDO mother = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(motherId);
            return mother != null && mother.GetLong(ZDOVars.s_pregnant, 0L) != cycle;
        }

        /// <summary>
        /// Counts instances of both the animal's own prefab and its offspring prefab within the
        /// total check range. For example, two adults and one young with m_maxCreatures 4 gives 3
        /// &lt; 4, so breeding is allowed. A missing prefab counts as no space.
        /// </summary>
        private static bool HasPopulationSpace(Procreation animal)
        {
            ZNetView view = animal.GetComponent<ZNetView>();
            GameObject self = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
            GameObject offspring = ZNetScene.instance == null
                ? null
                : ZNetScene.instance.GetPrefab(Utils.GetPrefabName(animal.m_offspring));
            if (self == null || offspring == null)
            {
                return false;
            }

            int population = SpawnSystem.GetNrOfInstances(self, animal.transform.position,
                animal.m_totalCheckRange, false, false)
                + SpawnSystem.GetNrOfInstances(offspring, animal.transform.position,
                    animal.m_totalCheckRange, false, false);
            return population < animal.m_maxCreatures;
        }

        /// <summary>
        /// Both animals must still be ready and compatible and lie within the mother's partner
        /// check range of each other. The mother's surroundings must also have population space.
        /// </summary>
        private static bool EligiblePair(Selection selection)
        {
            Procreation mother = selection.Mother;
            Procreation partner = selection.Partner;
            return ZNet.instance != null
                && ReadyAnimal(mother, selection.Center) && ReadyAnimal(partner, selection.Center)
                && Compatible(mother, partner)
                && (mother.transform.position - partner.transform.position).sqrMagnitude
                <= mother.m_partnerCheckRange * mother.m_partnerCheckRange
                && HasPopulationSpace(mother);
        }

        /// <summary>
        /// The current game time in ticks becomes the cycle. Writing it as the mother's pregnancy
        /// value, after resetting her love points, marks her pregnant, and the same value on the
        /// partner is what ReadyAnimal compares.
        /// </summary>
        private static bool CommitPair(Selection selection)
        {
            if (!EligiblePair(selection))
            {
                return false;
            }
            ZDO mother = selection.Mother.GetComponent<ZNetView>().GetZDO();
            ZDO partner = selection.Partner.GetComponent<ZNetView>().GetZDO();
            long cycle = ZNet.instance.GetTime().Ticks;
            mother.Set(PairMotherKey, mother.m_uid);
            partner.Set(PairMotherKey, mother.m_uid);
            mother.Set(PairPartnerKey, partner.m_uid);
            mother.Set(PairCycleKey, cycle);
            partner.Set(PairCycleKey, cycle);
            mother.Set(ZDOVars.s_lovePoints, 0);
            mother.Set(ZDOVars.s_pregnant, cycle);
            selection.Mother.m_loveEffects.Create(selection.Mother.transform.position,
                selection.Mother.transform.rotation, null, 1f, -1, new ZDOID());
            MagicFx.Visual("vfx_Potion_health_medium", selection.Partner.transform.position, 0.6f);
            return true;
        }

        /// <summary>
        /// Aims up to 12 m. A tamed animal within 1.5 m of the aim point selects animal mode, and
        /// the method stops there even if no animal qualifies; otherwise plants within 4 m are
        /// gathered.
        /// </summary>
        internal static Selection Prepare(Player caster, int rank)
        {
            if (caster == null || caster.IsDead())
            {
                return null;
            }

            Vector3 center = MagicFx.AimPoint(caster, 12f);
            if ((center - caster.transform.position).sqrMagnitude > 12f * 12f)
            {
                return null;
            }
            Selection selection = new Selection { Caster = caster, Center = center };
            Character animal = ClosestAnimal(center);
            if (animal != null)
            {
                selection.Animals = true;
                selection.Cost = 95f;
                // An animal with a care amount of zero or less switches the cast to breeding, with
                // that animal as mother.
                selection.Breeding = FertilityRules.CareAmount(animal.GetHealth(), animal.GetMaxHealth()) <= 0f;
                if (selection.Breeding)
                {
                    selection.Mother = animal.GetComponent<Procreation>();
                    selection.Partner = FindPartner(selection.Mother, center);
                    return EligiblePair(selection) ? selection : null;
                }

                List<Character> characters = PRIRONOR.Magic.Runtime.MagicQuery.All;
                // The aimed animal is added first and skipped in the loop by reference, so it is
                // not listed twice before sorting.
                if (EligiblePatient(animal, center))
                {
                    selection.Patients.Add(animal);
                }
                for (int index = 0; index < characters.Count; index++)
                {
                    Character candidate = characters[index];
                    if (!ReferenceEquals(candidate, animal) && EligiblePatient(candidate, center))
                    {
                        selection.Patients.Add(candidate);
                    }
                }
                selection.Patients.Sort((left, right) =>
                {
                    Vector3 leftDistance = left.transform.position - center;
                    return leftDistance.sqrMagnitude.CompareTo((right.transform.position - center).sqrMagnitude);
                });
                // Only the three patients nearest the aim point are kept.
                if (selection.Patients.Count > 3)
                {
                    selection.Patients.RemoveRange(3, selection.Patients.Count - 3);
                }
                return selection.Patients.Count > 0 ? selection : null;
            }

            selection.Breeding = false;
            // Several colliders can belong to one plant, hence the Contains check below.
            Collider[] colliders = Physics.OverlapSphere(center, 4f);
            for (int index = 0; index < colliders.Length; index++)
            {
                Plant plant = colliders[index].GetComponentInParent<Plant>();
                if (!EligibleCrop(plant, center) || selection.Crops.Contains(plant))
                {
                    continue;
                }
                selection.Crops.Add(plant);
            }
            selection.Crops.Sort((left, right) =>
            {
                Vector3 leftDistance = left.transform.position - center;
                return leftDistance.sqrMagnitude.CompareTo((right.transform.position - center).sqrMagnitude);
            });
            // Keeps the nearest crops up to the rank's limit and prices the cast by the number
            // kept.
            int limit = FertilityRules.CropLimit(rank);
            if (selection.Crops.Count > limit) selection.Crops.RemoveRange(limit, selection.Crops.Count - limit);
            selection.Cost = FertilityRules.CropCost(selection.Crops.Count);
            return selection.Crops.Count > 0 ? selection : null;
        }

        /// <summary>
        /// A null target, or a missing or invalid network view, counts as not owned.
        /// </summary>
        private static bool LocalOwner(Component target)
        {
            if (target == null)
            {
                return false;
            }
            ZNetView view = target.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner();
        }

        /// <summary>
        /// Targets must lie within 4 m of the center, at a position where a ward allows access.
        /// </summary>
        private static bool InArea(Component target, Vector3 center)
        {
            return target != null && (target.transform.position - center).sqrMagnitude <= 4f * 4f
                && PrivateArea.CheckAccess(target.transform.position, 0f, false, false);
        }

        /// <summary>
        /// Requires a cultivated-ground plant with grown prefabs that is not flagged as committed
        /// and has a recorded planting time.
        /// </summary>
        private static bool EligibleCrop(Plant plant, Vector3 center)
        {
            if (!LocalOwner(plant) || !InArea(plant, center) || !plant.m_needCultivatedGround
                || plant.m_grownPrefabs == null || plant.m_grownPrefabs.Length == 0 || ZNet.instance == null)
            {
                return false;
            }
            ZDO zdo = plant.GetComponent<ZNetView>().GetZDO();
            if (zdo.GetBool(CropCommitKey, false))
            {
                return false;
            }
            long planted = zdo.GetLong(ZDOVars.s_plantTime, 0L);
            if (planted <= 0)
            {
                return false;
            }
            // Ticks are 100 ns, so dividing by 10^7 gives seconds since planting. At least 10
            // seconds is passed to UpdateHealth, so a crop planted 3 s ago is checked with 10.
            double elapsed = (ZNet.instance.GetTime().Ticks - planted) / 10000000d;
            plant.UpdateHealth(Math.Max(10d, elapsed));
            return plant.GetStatus() == Plant.Status.Healthy;
        }

        /// <summary>
        /// Patients are locally owned, tamed, alive animals in the area for which FertilityRules
        /// reports a positive care amount.
        /// </summary>
        private static bool EligiblePatient(Character character, Vector3 center)
        {
            if (!LocalOwner(character) || !InArea(character, center) || !character.IsTamed()
                || character.GetComponent<Tameable>() == null || character.IsDead())
            {
                return false;
            }
            return FertilityRules.CareAmount(character.GetHealth(), character.GetMaxHealth()) > 0f;
        }

        /// <summary>
        /// Measures from each character's center point and accepts only distances strictly under
        /// 1.5 m; the nearest one wins.
        /// </summary>
        private static Character ClosestAnimal(Vector3 center)
        {
            Character result = null;
            float range = 1.5f * 1.5f;
            List<Character> characters = PRIRONOR.Magic.Runtime.MagicQuery.All;
            for (int index = 0; index < characters.Count; index++)
            {
                Character character = characters[index];
                if (character == null || !character.IsTamed() || character.IsDead()
                    || character.GetComponent<Tameable>() == null)
                {
                    continue;
                }
                float distance = (character.GetCenterPoint() - center).sqrMagnitude;
                if (distance >= range)
                {
                    continue;
                }
                range = distance;
                result = character;
            }
            return result;
        }
    }
}
