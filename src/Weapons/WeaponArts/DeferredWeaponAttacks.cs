/*
 * Tracks the local player's prepared weapon attacks: which ids are selected, how many charges each
 * has left, and when its timed window runs out. Toggle selects an id. Knife ids, and ids that
 * PreparedAttackSelection.Club accepts, may stack, and each keeps its own PreparedLoad; any other
 * id is the only selection and uses the shared _charges/_maximum/_expires/_window fields. OnSwing
 * fires pending non-coating attacks through the provider and spends charges, and the first spend
 * starts the window clock; ExpireDue, Remove and Clear tear the state down. Polearm coating ids
 * are spent by BeginCoatingAttack instead, which arms _contactCoating so that ApplyCoating alters
 * that attack's hits until EndCoatingAttack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Clubs.Thunder;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Polearms;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.UI;
using PRIRONOR.Weapons.Utilities;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts;

internal sealed class DeferredWeaponAttacks
{
    /// <summary>
    /// Per-id charge state for stacking ids. Left counts down from Maximum. Until stays 0 until the
    /// first spend, then holds the absolute expiry time, Time.timeAsDouble + Window.
    /// </summary>
    private sealed class PreparedLoad
    {
        internal int Left;
        internal int Maximum;
        internal float Window;
        internal double Until;
    }

    private readonly SwordPlayerSession _session;
    /// <summary>
    /// Holds one absolute cooldown end time per entry of AtgeirElementRules.All, in the same index
    /// order; 0 or a past time means ready.
    /// </summary>
    private readonly double[] _elementCooldowns = new double[AtgeirElementRules.All.Length];
    private readonly PRIRONOR.Weapons.UI.PreparedAttackSelection _selection = new();
    /// <summary>
    /// Entries exist only for ids toggled in stacking mode, and keys are compared ordinally.
    /// </summary>
    private readonly Dictionary<string, PreparedLoad> _loads = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each supported id to its skill and charge policy; entries without a policy get Physical
    /// from the constructor default. Club thunder ids are not listed and are recognised through
    /// ClubThunderRules.Prepared instead.
    /// </summary>
    private static readonly Dictionary<string, DeferredAttackFamily> Families = new(StringComparer.Ordinal)
    {
        ["axe_whirl"] = new(Skills.SkillType.Axes), ["axe_boomerang"] = new(Skills.SkillType.Axes), ["axe_thirst"] = new(Skills.SkillType.Axes),
        ["spear_lunge"] = new(Skills.SkillType.Spears), ["spear_wall"] = new(Skills.SkillType.Spears), ["spear_guard"] = new(Skills.SkillType.Spears), ["spear_vault"] = new(Skills.SkillType.Spears),
        ["club_reinforce"] = new(Skills.SkillType.Clubs), ["club_quake"] = new(Skills.SkillType.Clubs), ["club_spin"] = new(Skills.SkillType.Clubs), ["club_crush"] = new(Skills.SkillType.Clubs),
        ["club_stand"] = new(Skills.SkillType.Clubs, DeferredAttackCharges.Posture), ["club_bell"] = new(Skills.SkillType.Clubs, DeferredAttackCharges.Bell),
        ["spear_dragon"] = new(Skills.SkillType.Spears), ["knife_fan"] = new(Skills.SkillType.Knives, DeferredAttackCharges.Fan), ["knife_dance"] = new(Skills.SkillType.Knives, DeferredAttackCharges.Single),
        ["atgeir_sweep"] = new(Skills.SkillType.Polearms), ["atgeir_gale"] = new(Skills.SkillType.Polearms), ["atgeir_lightning"] = new(Skills.SkillType.Polearms), ["atgeir_fire"] = new(Skills.SkillType.Polearms), ["atgeir_mill"] = new(Skills.SkillType.Polearms), ["atgeir_reap"] = new(Skills.SkillType.Polearms),
        ["axe_echo"] = new(Skills.SkillType.Axes), ["knife_echo"] = new(Skills.SkillType.Knives, DeferredAttackCharges.Reflection), ["spear_echo"] = new(Skills.SkillType.Spears)
    };
    private PRIRONOR.Weapons.Kernel.SwordActionProvider _provider;
    /// <summary>
    /// _charges counts down from _maximum. _expires of 0 means the shared window has not started,
    /// and _window is the talent-adjusted length in seconds.
    /// </summary>
    private int _charges;
    private int _maximum;
    private double _expires;
    private float _window;

    internal DeferredWeaponAttacks(SwordPlayerSession session) => _session = session;

    internal IReadOnlyList<string> Pending => _selection.Pending;

    /// <summary>
    /// A null id is never supported, and thunder ids count even though they are absent from
    /// Families.
    /// </summary>
    internal static bool Supports(string id) => id != null &&
        (Families.ContainsKey(id) || ClubThunderRules.Prepared(id));

    /// <summary>
    /// Thunder is checked first, so thunder ids map to Clubs; an id that is neither thunder nor in
    /// Families gives None.
    /// </summary>
    internal static Skills.SkillType SkillFor(string id)
        => ClubThunderRules.Prepared(id) ? Skills.SkillType.Clubs : id != null && Families.TryGetValue(id, out var f) ? f.Skill : Skills.SkillType.None;
    private static DeferredAttackCharges ChargesPolicy(string id)
        => id != null && Families.TryGetValue(id, out var f) ? f.Charges : DeferredAttackCharges.Physical;

    internal bool IsPrepared(string id) => _selection.Contains(id);

    /// <summary>
    /// A null weapon or missing shared data makes the left side null, so the comparison is false.
    /// </summary>
    internal static bool Compatible(string id, ItemDrop.ItemData weapon)
        => Supports(id) && weapon?.m_shared?.m_skillType == SkillFor(id);

    internal void Toggle(string id, PRIRONOR.Weapons.Kernel.SwordActionProvider provider)
    {
        // Toggling an element id that is already prepared clears everything, which also starts its
        // cooldown if its window has begun.
        if (AtgeirElementRules.Find(id) != null && IsPrepared(id)) { Clear(); return; }
        // Switching to a different id first settles the current head: it starts the element
        // cooldown if that head's window ran, and broadcasts its aura with zero duration.
        if (Pending.Count > 0 && Pending[0] != id)
        {
            FinishElement(Pending[0]);
            if (AdditionalAuraLooks.Supports(Pending[0])) AdditionalAuraLooks.Broadcast(_session.Player, Pending[0], 0f);
        }
        // A reselected id settles its started knife load before the selection toggle below.
        if (IsPrepared(id)) FinishKnifeLoad(id);
        _provider = provider;
        // Stacking ids may sit alongside others, and each keeps its own PreparedLoad.
        var multiple = SkillFor(id) == Skills.SkillType.Knives || PreparedAttackSelection.Club(id);
        if (PreparedAttackSelection.Gravity(id)) _session.CancelGravityCapture();
        if (ClubThunderRules.Prepared(id))
        {
            foreach (var thunder in ClubThunderRules.All) _session.WeaponArts.CancelStrikes(thunder.Id);
            ThunderController.Find(_session.Player)?.CancelEffects();
        }
        // A true result is treated as the id now being selected.
        if (_selection.Toggle(id, multiple))
        {
            if (multiple)
            {
                // The keys are copied first because removing entries while enumerating the
                // dictionary would throw; loads whose ids are no longer selected are dropped.
                var remove = new List<string>(_loads.Keys);
                for (var i = 0; i < remove.Count; i++) if (!IsPrepared(remove[i])) _loads.Remove(remove[i]);
                _expires = 0d;
                var charges = ChargesFor(id);
                // Until is left at 0, so the load's window clock starts on its first successful
                // swing.
                _loads[id] = new PreparedLoad
                {
                    Left = charges,
                    Maximum = charges,
                    Window = WeaponTalents.Equipped(_session.Player, SkillFor(id), BaseWindow(id))
                };
                _session.RefreshPreparationVisual();
                // Returning here skips the aura and usage refresh below, because the id was just
                // selected.
                return;
            }
            // Single mode wipes every load and resets the shared counters, so no stacking state
            // outlives the switch.
            _loads.Clear();
            _maximum = ChargesFor(id);
            _charges = _maximum;
            _expires = 0d;
            _window = WeaponTalents.Equipped(_session.Player, SkillFor(id), BaseWindow(id));
            _session.KeepOnlyPreparedAttack(id);
        }
        else if (multiple) _loads.Remove(id);
        // This runs only when the id ended up unselected; ActiveCoatingAura cannot then equal the
        // id, so its aura is broadcast with zero duration.
        if (!IsPrepared(id)) RefreshCoatingAura(id);
        PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.RefreshActionUsage(id);
        _session.RefreshPreparationVisual();
    }

    internal void OnSwing()
    {
        ExpireDue();
        // Coating ids at the head are spent by BeginCoatingAttack, not here.
        if (Pending.Count == 0 || AtgeirCoatingRules.Kind(Pending[0]) != 0) return;
        var player = _session.Player;
        if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.IsTeleporting() || player.IsStaggering()) return;
        // The loop walks backwards because Remove or Clear can shrink Pending mid-loop; the bounds
        // check below covers Clear emptying it by more than one.
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            if (i >= Pending.Count) continue;
            var id = Pending[i];
            if (!Compatible(id, player.GetCurrentWeapon())) continue;
            // Physical arts spend one charge per successful invoke, while other arts are one-shot
            // and are removed on their first success.
            if (ChargedArtRules.Physical(id))
            {
                var kniveFan = id == "knife_fan";
                var result = _provider?.InvokePrepared(_session, id);
                if (result?.Success == true)
                {
                    SpendCharge(id);
                    // A timed-only knife fan keeps no charge count, so it is removed once its
                    // timed budget is spent.
                    if (kniveFan && TimedOnly(id) && IsPrepared(id) && _session.KnifeFan.TimedBudgetSpent) Remove(id);
                    var slash = AtgeirCoatingRelease.SlashFor(SkillFor(id));
                    // A slash release is sent for the weapon's skill, unless SlashFor gives 0 or
                    // the art is an axe art.
                    if (slash != 0 && !ChargedArtRules.Axe(id)) AtgeirCoatingRelease.Send(player, slash);
                }
            }
            else
            {
                var result = _provider?.InvokePrepared(_session, id);
                if (result?.Success == true) Remove(id);
            }
        }
    }

    /// <summary>
    /// The first spend starts the clock: with a 4-second window at time 100, Until becomes 104.
    /// Timed-only ids never count down and end only by expiry. Otherwise a Left of 1 drops to 0 and
    /// the id is removed. The shared path mirrors this with _expires and Clear.
    /// </summary>
    private void SpendCharge(string id)
    {
        if (_loads.TryGetValue(id, out var load))
        {
            if (load.Until <= 0d) load.Until = Time.timeAsDouble + Window(id);
            if (!TimedOnly(id) && --load.Left <= 0) Remove(id);
            else { if (KnifePowerUsage.Supports(id)) PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.RefreshActionUsage(id); _session.RefreshPreparationVisual(); }
            return;
        }
        if (_expires <= 0d) _expires = Time.timeAsDouble + Window(id);
        if (TimedOnly(id)) return;
        if (--_charges <= 0) Clear(); else _session.RefreshPreparationVisual();
    }

    /// <summary>
    /// The head is captured before anything is reset, so the element cooldown, aura and usage
    /// refresh all target it.
    /// </summary>
    internal void Clear()
    {
        var coating = Pending.Count > 0 ? Pending[0] : null;
        // This must run before _expires is zeroed, because FinishElement does nothing when
        // _expires is 0 or less.
        FinishElement(coating);
        // Knife loads are finished before _loads is cleared, since FinishKnifeLoad reads them.
        for (var i = 0; i < Pending.Count; i++) FinishKnifeLoad(Pending[i]);
        _selection.Clear();
        _loads.Clear();
        _charges = _maximum = 0;
        _expires = 0d;
        _window = 0f;
        // Pending is empty by now, so ActiveCoatingAura is null and the aura is broadcast with
        // zero duration.
        RefreshCoatingAura(coating);
        _provider = null;
        if (coating != null) PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.RefreshActionUsage(coating);
        _session.RefreshPreparationVisual();
    }

    private void FinishKnifeLoad(string id)
    {
        // Only loads whose clock has started are finished. Fan finishes the fan load, Reflection
        // finishes the matching echo art, and any other policy does nothing.
        if (!_loads.TryGetValue(id, out var load) || load.Until <= 0d) return;
        var charges = ChargesPolicy(id);
        if (charges == DeferredAttackCharges.Fan) _session.KnifeFan.FinishLoad();
        else if (charges == DeferredAttackCharges.Reflection) _session.WeaponArts.FinishPrepared(EchoArtCatalog.Find(id));
    }

    private void Remove(string id)
    {
        // A non-stacking id is the only selection, so removing it clears all state.
        if (SkillFor(id) != Skills.SkillType.Knives && !PreparedAttackSelection.Club(id)) { Clear(); return; }
        FinishKnifeLoad(id);
        _selection.Remove(id);
        _loads.Remove(id);
        PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.RefreshActionUsage(id);
        _session.RefreshPreparationVisual();
    }

    /// <summary>
    /// Returns the load's maximum, or the shared maximum if the id is prepared, or else a freshly
    /// computed count for previewing an unselected id.
    /// </summary>
    internal int Maximum(string id) => id != null && _loads.TryGetValue(id, out var load) ? load.Maximum : IsPrepared(id) ? _maximum : ChargesFor(id);

    /// <summary>
    /// Element ids use the element charge rule, and Single and Posture give 1. Any other id goes
    /// from a base count to a talent-adjusted count and then to the cap, so a Fan count that
    /// talents raise to 12 ends at 10.
    /// </summary>
    private int ChargesFor(string id)
    {
        if (AtgeirElementRules.Find(id) != null) return AtgeirElementRules.Charges(Rank(id));
        var charges = ChargesPolicy(id);
        if (charges == DeferredAttackCharges.Single) return 1;
        if (charges == DeferredAttackCharges.Posture) return 1;
        var rank = Rank(id);
        return DeferredAttackRules.Cap(charges, WeaponTalents.Charges(_session.Player, SkillFor(id), DeferredAttackRules.BaseCharges(charges, rank, PhysicalCharges(id, rank))));
    }
    /// <summary>
    /// Timed-only ids get one charge, and coating ids get two extra: a physical count of 3 becomes
    /// 5.
    /// </summary>
    private static int PhysicalCharges(string id, int rank) => ChargedArtRules.TimedOnly(id)
        ? 1
        : ChargedArtRules.PhysicalCharges(rank) + (AtgeirCoatingRules.Kind(id) != 0 ? 2 : 0);
    private float BaseWindow(string id) => DeferredAttackRules.Window(ChargesPolicy(id), ChargedArtRules.PhysicalWindow(Rank(id)));
    internal bool TimedOnly(string id) => ChargedArtRules.TimedOnly(id, Rank(id));
    /// <summary>
    /// Counts the charges already spent, Maximum - Left. A timed-only load whose clock has started
    /// is fixed at 1, and an unprepared id gives 0.
    /// </summary>
    internal int PulseIndex(string id) => id != null && _loads.TryGetValue(id, out var load)
        ? TimedOnly(id) && load.Until > 0d ? 1 : load.Maximum - load.Left
        : IsPrepared(id) ? _maximum - _charges : 0;
    /// <summary>
    /// For an unselected id this returns Maximum(id), which is the full count it would start with.
    /// </summary>
    internal int Charges(string id) => id != null && _loads.TryGetValue(id, out var load) ? load.Left : IsPrepared(id) ? _charges : Maximum(id);
    /// <summary>
    /// Single and Posture report 0 whatever state is stored, matching DeferredAttackRules.Window.
    /// </summary>
    internal float Window(string id) => ChargesPolicy(id) == DeferredAttackCharges.Single || ChargesPolicy(id) == DeferredAttackCharges.Posture
        ? 0f
        : id != null && _loads.TryGetValue(id, out var load) ? load.Window : IsPrepared(id) ? _window : WeaponTalents.Equipped(_session.Player, SkillFor(id), BaseWindow(id));
    internal float Remaining(string id)
    {
        if (!IsPrepared(id)) return 0f;
        var until = _loads.TryGetValue(id, out var load) ? load.Until : _expires;
        // Before the clock starts this reports the full window. Afterwards it reports the seconds
        // left, clamped at 0: an Until of 104 at time 101.5 gives 2.5.
        return until <= 0d ? Window(id) : Mathf.Max(0f, (float)(until - Time.timeAsDouble));
    }
    /// <summary>
    /// Uses mastery rank for the id's skill, or 0 when no mastery kind maps to that skill.
    /// </summary>
    private int Rank(string id) => PRIRONOR.Weapons.Progression.WeaponMasterySkillMap.TryGetKind(SkillFor(id), out var kind) ? _session.WeaponMastery.Rank(kind) : 0;
    internal void ExpireDue()
    {
        // Shared expiry clears everything. Per-load expiry then removes ids one by one, walking
        // backwards because Remove shrinks Pending.
        if (_expires > 0d && _expires <= Time.timeAsDouble) Clear();
        for (var i = Pending.Count - 1; i >= 0; i--) if (_loads.TryGetValue(Pending[i], out var load) && load.Until > 0d && load.Until <= Time.timeAsDouble) Remove(Pending[i]);
    }

    internal bool ElementKnown(string id)
    {
        var rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Polearms);
        return AtgeirElementRules.Unlocked(AtgeirElementRules.Find(id), rank, EikthyrGate.Met(rank));
    }
    internal float ElementCooldown(string id)
    {
        // Does a linear search by id; ids that are not elements report 0.
        for (var i = 0; i < AtgeirElementRules.All.Length; i++) if (AtgeirElementRules.All[i].Id == id) return Mathf.Max(0f, (float)(_elementCooldowns[i] - Time.timeAsDouble));
        return 0f;
    }
    private void FinishElement(string id)
    {
        // The cooldown starts only if the shared window began, meaning the element was used at
        // least once. The base is 18 seconds, adjusted by Polearms talents.
        if (_expires <= 0d) return;
        for (int i = 0; i < AtgeirElementRules.All.Length; i++) if (AtgeirElementRules.All[i].Id == id) _elementCooldowns[i] = Time.timeAsDouble + WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Polearms, 18f);
    }
    private static void ElementDamage(int kind, ref HitData.DamageTypes damage)
    {
        // Kinds without an element rule leave the damage untouched. ConvertPhysical adjusts the
        // physical parts by reference and returns the amount that goes to lightning for kind 3, or
        // to fire for any other element kind.
        if (AtgeirElementRules.ForKind(kind) == null) return;
        var converted = AtgeirElementRules.ConvertPhysical(ref damage.m_blunt, ref damage.m_slash, ref damage.m_pierce);
        if (kind == 3) damage.m_lightning += converted; else damage.m_fire += converted;
    }

    /// <summary>
    /// Returns the head id only while the shared window is running and the id has an aura look; it
    /// is null before the first use.
    /// </summary>
    internal string ActiveCoatingAura => _expires > Time.timeAsDouble && Pending.Count > 0 && AdditionalAuraLooks.Supports(Pending[0]) ? Pending[0] : null;
    private void RefreshCoatingAura(string id)
    {
        if (AdditionalAuraLooks.Supports(id))
            AdditionalAuraLooks.Broadcast(_session.Player, id, ActiveCoatingAura == id ? Remaining(id) : 0f);
    }

    /// <summary>
    /// When set, BeginCoatingAttack picks the secondary release kind and skips the thrust.
    /// </summary>
    internal bool CoatingSecondary { get; set; }

    /// <summary>
    /// Holds the coating kind armed for the current attack, with 0 meaning none.
    /// </summary>
    private int _contactCoating;
    internal void BeginCoatingAttack()
    {
        // This is reset first so that any failed check below leaves no coating armed.
        _contactCoating = 0;
        ExpireDue();
        if (Pending.Count == 0) return;
        var id = Pending[0];
        var kind = AtgeirCoatingRules.Kind(id);
        var player = _session.Player;
        if (kind == 0 || player == null || !player.IsOwner() || player.IsDead() || player.IsStaggering() || player.IsTeleporting() || !Compatible(id, player.GetCurrentWeapon()) || !player.HaveStamina(AtgeirCoatingRules.Cost(kind))) return;
        if (AtgeirElementRules.Find(id) != null && (!ElementKnown(id) || ElementCooldown(id) > 0f || player.IsSwimming())) return;
        _contactCoating = kind;
        player.UseStamina(AtgeirCoatingRules.Cost(kind));
        _session.TrainWeapon(WeaponMasteryKind.Polearms, 3);
        SpendCharge(id);
        // The aura is refreshed after SpendCharge so that the newly started window makes
        // ActiveCoatingAura match and broadcasts the remaining time; if the spend cleared
        // everything, the aura goes off.
        RefreshCoatingAura(id);
        AtgeirCoatingRelease.Send(player, AtgeirCoatingRelease.CoatingKind(kind, CoatingSecondary));
        if (!CoatingSecondary) AtgeirCoatingStrikes.Thrust(player, _session.Movement, kind, _session.WeaponMastery.Rank(WeaponMasteryKind.Polearms));
    }
    internal void EndCoatingAttack() => _contactCoating = 0;
    internal void ApplyCoating(Character target, HitData hit)
    {
        // Only the player's own polearm hits get the coating. The derived check keeps WaterEcho's
        // follow-up hit from being coated again.
        if (_contactCoating == 0 || hit == null || hit.m_skill != Skills.SkillType.Polearms || hit.GetAttacker() != _session.Player || BasicAttackClassification.IsDerived(hit)) return;
        ElementDamage(_contactCoating, ref hit.m_damage);
        hit.m_damage.Modify(AtgeirCoatingRules.Damage(_contactCoating));
        hit.m_pushForce = AtgeirCoatingRules.Push(_contactCoating, hit.m_pushForce);
        hit.m_staggerMultiplier = AtgeirCoatingRules.Stagger(_contactCoating, hit.m_staggerMultiplier);
        AtgeirContactRpc.Contact(_session.Player, target != null ? target.GetCenterPoint() : hit.m_point, hit.m_dir, AtgeirContactRpc.LookFor(_contactCoating));
        if (_contactCoating == 1)
        {
            // Kind 1 aims the hit horizontally toward the target and tilts it upward. A direction
            // of (1,0,0) becomes (1,.35,0) normalised, about (.94,.33,0). A near-zero direction
            // falls back to the player's forward.
            var dir = target != null ? target.GetCenterPoint() - _session.Player.GetCenterPoint() : hit.m_dir;
            dir.y = 0f;
            if (dir.sqrMagnitude < .001f) dir = _session.Player.transform.forward;
            hit.m_dir = (dir.normalized + Vector3.up * .35f).normalized;
        }
        else if (_contactCoating == 2 && target != null && MTSwordPlugin.Current != null) MTSwordPlugin.Current.StartCoroutine(WaterEcho(_session.Player, target, hit));
    }
    private static IEnumerator WaterEcho(Player player, Character target, HitData original)
    {
        // The damage is scaled to 40% and the direction is taken before the 0.4-second wait.
        var damage = original.m_damage;
        damage.Modify(.4f);
        var dir = original.m_dir;
        yield return new WaitForSeconds(.4f);
        // The echo is abandoned if the player or target is gone or dead, or if the target is no
        // longer an enemy after the wait.
        if (player == null || target == null || target.IsDead() || !BaseAI.IsEnemy(player, target)) yield break;
        var hit = new HitData { m_damage = damage, m_point = target.GetCenterPoint(), m_dir = dir, m_skill = Skills.SkillType.Polearms, m_staggerMultiplier = 1.5f };
        hit.SetAttacker(player);
        // Marking the hit derived makes ApplyCoating skip it, so the echo does not chain.
        BasicAttackClassification.MarkDerived(hit, BasicAttackClassification.AttackId(original));
        target.Damage(hit);
        SwordPassiveVisuals.Current(target.GetCenterPoint(), dir, new Color(.25f, .6f, 1f));
        AtgeirContactRpc.Echo(player, target.GetCenterPoint(), dir);
        SwordWaterAudio.Play(target.GetCenterPoint());
    }

}
