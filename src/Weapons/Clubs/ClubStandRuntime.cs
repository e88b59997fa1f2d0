/*
 * Decides whether the local player can use the club stand and, when it can, performs it.
 * Availability first rules out bad player states: not the local owner, dead, teleporting,
 * staggering, an active gravity pulse or a stand effect still capturing. It then hands club,
 * mastery, talent, effect and cooldown inputs to ClubStandRules.Evaluate. TryExecute re-reads
 * Availability and applies the status effect. Only after that succeeds does it spend stamina, set
 * the duration, start the cooldown, train mastery and fire the visual, gesture, taunt and pulse.
 * The cooldown is kept per instance in _availableAt against Time.timeAsDouble.
 */
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Presentation;

namespace PRIRONOR.Weapons.Clubs;

internal sealed class ClubStandRuntime
{
    private readonly SwordPlayerSession _session;
    /// <summary>
    /// Game time at which the stand is usable again; 0 until the first successful use.
    /// </summary>
    private double _availableAt;

    internal ClubStandRuntime(SwordPlayerSession session)
    {
        _session = session;
    }

    internal float CooldownRemaining =>
        UnityEngine.Mathf.Max(0f, (float)(_availableAt - UnityEngine.Time.timeAsDouble));

    internal double CooldownTotal =>
        WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Clubs, 24d);

    internal ClubStandAvailability Availability
    {
        get
        {
            Player player = _session.Player;
            // Only the local player, owning its own object and able to act, may use the stand.
            if (player == null ||
                player != Player.m_localPlayer ||
                !player.IsOwner() ||
                player.IsDead() ||
                player.IsTeleporting() ||
                player.IsStaggering())
            {
                return ClubStandAvailability.InvalidState;
            }

            if (ClubGravityPulse.Active(player))
                return ClubStandAvailability.InvalidState;
            // A stand effect that is still capturing blocks a new stand.
            if (player.GetSEMan()?.GetStatusEffect(ClubStandEffect.Hash)
                is ClubStandEffect capturing && capturing.IsCapturing)
                return ClubStandAvailability.InvalidState;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            bool clubEquipped = weapon?.m_shared?.m_skillType ==
                Skills.SkillType.Clubs;
            // With no ObjectDB the effect counts as present; otherwise the status effect must be
            // registered there.
            bool effectAvailable = ObjectDB.instance == null ||
                ObjectDB.instance.GetStatusEffect(ClubStandEffect.Hash) != null;

            return ClubStandRules.Evaluate(
                clubEquipped,
                _session.WeaponMastery.Rank(WeaponMasteryKind.Clubs),
                WeaponTalents.Available(player),
                effectAvailable,
                UnityEngine.Time.timeAsDouble,
                _session.PreparedWeaponAttacks.IsPrepared("club_stand")
                    ? 0d
                    : _availableAt);
        }
    }

    internal bool TryExecute(out ClubStandAvailability result)
    {
        // Re-evaluated at execution so the decision uses the current state, not one read earlier.
        result = Availability;
        if (result != ClubStandAvailability.Ready)
            return false;

        Player player = _session.Player;
        // Any running stand effect is removed first so the added one starts fresh.
        player.GetSEMan()?.RemoveStatusEffect(ClubStandEffect.Hash, false);
        // A null result means the effect was not applied; the call fails before stamina, cooldown
        // or mastery are touched.
        if (player.GetSEMan()?.AddStatusEffect(ClubStandEffect.Hash, true, 0, 0f, -1)
            == null)
        {
            result = ClubStandAvailability.InvalidState;
            return false;
        }

        // Base cost of 18 stamina, adjusted by talents.
        player.UseStamina(WeaponTalents.Cost(player, 18f));
        WeaponTalents.StatusDuration(
            player,
            ClubStandEffect.Hash,
            5f);
        // Cooldown starts from now, so at time 100 with a 24 s total the stand returns at 124.
        _availableAt = UnityEngine.Time.timeAsDouble + CooldownTotal;
        _session.TrainWeapon(WeaponMasteryKind.Clubs, 3);
        // Uses the networked path so every peer shows the stand visual, sized from the current
        // club mastery rank.
        MTSwordPlugin.Current?.ClubStandVisual?.PlayNetworked(
            player.GetCenterPoint(),
            ClubGravityRules.PostureRadius(
                _session.WeaponMastery.Rank(WeaponMasteryKind.Clubs)));
        HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(player);
        // Taunts nearby enemies on every peer after the effect is in place.
        ClubStandTauntRpc.Broadcast(player);
        MacePowerPresentation.Pulse(player, player.GetCenterPoint(), 0.7f);
        return true;
    }
}
