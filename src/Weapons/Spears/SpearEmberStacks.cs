/*
 * Scales fire damage on spear hits by a per-target stack count. Apply checks the session, the
 * hit's fire damage and the EmberStacks talent, then hands the hit to the session's
 * SpearEmberStacks. That instance keeps one SpearEmberRules per target, multiplies the fire damage
 * by the value Add returns and writes the updated struct back. Every eight seconds of game time
 * the map is swept of dead, destroyed or expired targets.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    internal struct SpearEmberRules
    {
        internal int Stacks { get; private set; }
        internal double Until { get; private set; }

        /// <summary>
        /// Returns the fire multiplier for a new hit at time now. The stack resets when the
        /// eight-second window has lapsed, grows by one up to 10, and the window restarts. Example:
        /// the fourth hit within the window gives 1 + 0.2 × 3 = 1.6, and at 10 stacks the
        /// multiplier stays 2.8. A non-finite or negative time leaves the state alone and returns
        /// 1.
        /// </summary>
        internal float Add(double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0.0)
            {
                return 1f;
            }

            if (now >= Until)
            {
                Stacks = 0;
            }

            Stacks = Math.Min(10, Stacks + 1);
            Until = now + 8.0;
            return 1f + 0.2f * (Stacks - 1);
        }
    }

    internal sealed class SpearEmberStacks
    {
        private readonly Dictionary<Character, SpearEmberRules> _targets = new Dictionary<Character, SpearEmberRules>();
        /// <summary>
        /// Reused scratch list, since entries cannot be removed from the dictionary while it is
        /// being enumerated.
        /// </summary>
        private readonly List<Character> _expired = new List<Character>();
        private double _nextCleanup;

        internal static void Apply(Player player, Character target, HitData hit)
        {
            SwordPlayerSession session = MTSwordPlugin.Current?.Session;
            if (session == null || session.Player != player || target == null || hit == null || hit.m_damage.m_fire <= 0f
                || !WeaponTalentProvider.Instance.For(player, WeaponTalents.PodSpear).EmberStacks)
            {
                return;
            }

            session.SpearEmbers.Add(target, hit);
        }

        private void Add(Character target, HitData hit)
        {
            double now = Time.timeAsDouble;
            if (now >= _nextCleanup)
            {
                _nextCleanup = now + 8.0;
                _expired.Clear();
                foreach (KeyValuePair<Character, SpearEmberRules> item in _targets)
                {
                    if (item.Key == null || item.Key.IsDead() || now >= item.Value.Until)
                    {
                        _expired.Add(item.Key);
                    }
                }

                for (int index = 0; index < _expired.Count; ++index)
                {
                    _targets.Remove(_expired[index]);
                }

                _expired.Clear();
            }

            // An unseen target yields a default struct with zero stacks and Until 0, so its first
            // hit starts at stack 1 with multiplier 1.
            _targets.TryGetValue(target, out SpearEmberRules rules);
            hit.m_damage.m_fire *= rules.Add(now);
            // The struct is a value copy, so it must be stored back or the new stack count is
            // lost.
            _targets[target] = rules;
        }
    }
}
