/*
 * Runs a one-on-one duel between a power NPC (the IPowerDuelist master) and a player, as a
 * component added to the master's GameObject. Begin sets it up and announces it. Four times a
 * second, Update checks deaths, time and distance through HonorDuelRules, recentres lethal duels
 * on the master, and shoves bystanders out of a 27 m sphere. Conclude runs once: it heals both
 * sides, clears burning and poison, reports the result to the master and removes the component.
 * The Harmony prefix scales down damage to participants of non-lethal duels so a hit cannot take
 * them to zero.
 */
using System.Collections.Generic;
using System;
using HarmonyLib;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Orsted;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kalman
{
    internal sealed class HonorDuel : MonoBehaviour
    {
        /// <summary>
        /// Find scans this list and skips null entries, entries whose Data is null, and entries
        /// that are not InDuel.
        /// </summary>
        internal static readonly List<IPowerDuelist> Duelists = new List<IPowerDuelist>();
        /// <summary>
        /// Reused buffer for the push sphere; any colliders past 256 in one query are not seen.
        /// </summary>
        private readonly Collider[] _outsiders = new Collider[256];
        private readonly HashSet<Character> _pushed = new HashSet<Character>();
        private readonly HitData _repel = new HitData();
        private IPowerDuelist _master;
        private Player _challenger;
        private Vector3 _center;
        private float _remaining;
        private float _check;
        private bool _finished;
        private bool _lethal;
        private bool _fled;

        internal static void Begin(IPowerDuelist master, Player challenger, bool lethal)
        {
            // Only the side with authority starts a duel, and a master that already holds a Duel
            // is left alone. This keeps each master to at most one duel component.
            if (master == null || challenger == null || !master.HasAuthority || master.Duel != null) return;
            HonorDuel d = master.gameObject.AddComponent<HonorDuel>();
            d._master = master;
            d._challenger = challenger;
            d._lethal = lethal;
            // Non-lethal duels keep this midpoint as a fixed arena centre; lethal duels overwrite
            // it with the master's position on every check.
            d._center = (challenger.transform.position + master.transform.position) * 0.5f;
            d._remaining = 180f;
            master.Duel = d;
            master.EnterDuel(challenger, lethal);
            if (master.Ai != null) OrstedAiFields.AssignTarget(master.Ai, challenger);
            challenger.Message(MessageHud.MessageType.Center,
                Tr.Get(lethal ? "duel_lethal_start" : "duel_start", master.GetHoverName()));
            Chat.instance?.SendText(Talker.Type.Normal, Tr.Get(
                lethal ? "duel_lethal_announce" : "duel_announce",
                challenger.GetHoverName(), master.GetHoverName()));
        }

        internal static bool IsParticipant(Character character) => Find(character) != null;

        internal static bool IsProtected(Character character)
        {
            IPowerDuelist d = Find(character);
            return d != null && !d.DuelLethal;
        }

        private static IPowerDuelist Find(Character character)
        {
            if (character == null) return null;
            // A player also matches by DuelPlayerId, not just by Character reference; an id of
            // zero skips that comparison.
            long id = character is Player p ? p.GetPlayerID() : 0;
            for (int i = 0; i < Duelists.Count; i++)
            {
                IPowerDuelist d = Duelists[i];
                if (d?.Data == null || !d.InDuel) continue;
                if (d.Character == character || (id != 0 && d.DuelPlayerId == id)) return d;
            }
            return null;
        }

        private void Update()
        {
            if (_finished || _master == null) return;
            // Losing authority ends the duel as a timeout without a win.
            if (!_master.HasAuthority) { Conclude(false, true); return; }
            _remaining -= Time.deltaTime;
            // Only non-lethal duels time out; a lethal duel has no time limit here.
            if (!_lethal && _remaining <= 0f) { Conclude(false, true); return; }
            _check -= Time.deltaTime;
            if (_check > 0f) return;
            // Throttles the checks and the push to once every 0.25 s.
            _check = 0.25f;

            // If the master dies, the challenger wins a lethal duel, but in a non-lethal duel it
            // counts as a loss.
            if (_master.Character == null || _master.Character.IsDead()) { Conclude(_lethal, false); return; }
            if (_challenger == null || _challenger.IsDead()) { Conclude(false, false); return; }

            if (_lethal)
                _center = _master.transform.position;
            float distance = Vector3.Distance(_challenger.transform.position, _center);
            if (_lethal && _master.Ai != null && _challenger != null) OrstedAiFields.AssignTarget(_master.Ai, _challenger);
            // Lethal duels skip the rules and leave result at 0, so here only the death checks
            // above end them.
            int result = _lethal ? 0 : HonorDuelRules.Result(
                _challenger.GetHealthPercentage(), _master.Character.GetHealthPercentage(),
                _remaining, distance);
            if (result != 0)
            {
                // A -1 result while farther than ForfeitDistance counts as fleeing. For example, a
                // distance of 40 shows the duel_fled message.
                _fled = distance > HonorDuelRules.ForfeitDistance;
                Conclude(result > 0, !_fled && _remaining <= 0f);
                return;
            }
            if (!_lethal && distance > HonorDuelRules.WarningDistance)
                _challenger.Message(MessageHud.MessageType.TopLeft, Tr.Get("duel_boundary_warning"));

            // Every character within 27 m of the centre, other than the two duelists, is pushed
            // away from the centre. _pushed stops a character with several colliders from being
            // pushed more than once per check.
            int hits = Physics.OverlapSphereNonAlloc(_center, 27f, _outsiders);
            _pushed.Clear();
            for (int i = 0; i < hits; i++)
            {
                Character other = _outsiders[i] != null ? _outsiders[i].GetComponentInParent<Character>() : null;
                // Clearing the slot means the buffer keeps no collider references between checks.
                _outsiders[i] = null;
                if (other == null || other == _challenger || other == _master.Character || !_pushed.Add(other)) continue;
                Vector3 direction = other.transform.position - _center;
                direction = direction.normalized;
                // The y component is zeroed after normalising, so a character far above or below
                // the centre gets a shorter horizontal push vector.
                direction.y = 0f;
                _repel.m_point = other.transform.position;
                _repel.m_dir = direction;
                _repel.m_pushForce = 90f;
                // The shared HitData sets only a point, a direction and a push force of 90, with
                // no damage values or attacker.
                other.Damage(_repel);
            }
        }

        internal void MasterDied() => Conclude(_lethal, false);

        internal void Conclude(bool won, bool timeout = false)
        {
            // _finished blocks re-entry, because Destroy leads to OnDisable and OnDestroy, which
            // both call Conclude again.
            if (_finished) return;
            _finished = true;
            if (_master != null && _master.HasAuthority)
            {
                if (_challenger != null && !_challenger.IsDead())
                {
                    // Whatever the outcome, the challenger gets 50 health back and the master 100,
                    // and both lose burning and poison before the result is reported.
                    _challenger.Heal(50f, true);
                    _challenger.GetSEMan().RemoveStatusEffect("Burning".GetStableHashCode(), true);
                    _challenger.GetSEMan().RemoveStatusEffect("Poison".GetStableHashCode(), true);
                    _challenger.Message(MessageHud.MessageType.Center,
                        Tr.Get(_fled ? "duel_fled" : timeout ? "duel_timeout" : won ? "duel_victory" : "duel_defeat", _master.GetHoverName()));
                }
                if (_master.Character != null && !_master.Character.IsDead())
                {
                    _master.Character.Heal(100f, true);
                    _master.Character.GetSEMan().RemoveStatusEffect("Burning".GetStableHashCode(), true);
                    _master.Character.GetSEMan().RemoveStatusEffect("Poison".GetStableHashCode(), true);
                }
                _master.FinishDuel(_challenger, won, _lethal);
            }
            // The master's Duel slot is cleared only if it still points at this component.
            if (_master != null && _master.Duel == this) _master.Duel = null;
            Destroy(this);
        }

        /// <summary>
        /// Disabling or destroying the component from outside ends the duel as a loss.
        /// </summary>
        private void OnDisable() => Conclude(false, false);

        private void OnDestroy()
        {
            if (!_finished) Conclude(false, false);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class HonorDuelDamageProtection
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only participants of non-lethal duels are protected; damage to anyone else passes
            // through unchanged.
            if (hit == null || !HonorDuel.IsProtected(__instance)) return;
            hit.m_damage.Modify(HonorDuelRules.SafeDamageScale(hit.GetTotalDamage(), __instance.GetHealth()));
        }
    }
}
