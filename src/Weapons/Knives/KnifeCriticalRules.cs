/*
 * Tracks a knife critical streak against one target. Every valid Contact adds a stack, up to 10,
 * and refreshes a 5-second grace window. A new target or a lapsed window starts again at one.
 * Chance and Multiplier rise with Stacks.
 */
using System;
using UnityEngine;
namespace PRIRONOR.Weapons.Knives
{
    /// <summary>Deadly Rhythm: runtime mappings for total-critical Stacks 1..10.</summary>
    internal struct KnifeCriticalRules
    {
        internal const string Id = "knife_deadly_rhythm"; internal const int RequiredRank = 3; internal const float StaminaCost = 25, CooldownSeconds = 45, DurationSeconds = 20; internal const int Maximum = 10; internal const double Grace = 5d; private int _stacks; private int _target; private double _until;
        internal int Stacks { readonly get => _stacks; private set => _stacks = value; } internal float Chance => .1f + .03f * Stacks; internal float Multiplier => 1.5f + .1f * Stacks;
        internal int Current(double now) => now < _until ? Stacks : 0;
        internal float Contact(int target, double now, float roll)
        {
            if (target == 0 || double.IsNaN(now) || double.IsInfinity(now) || now < 0 || float.IsNaN(roll) || roll < 0 || roll >= 1) return 1;
            // Example: four stacks on the same target within grace become five, giving chance .25
            // and multiplier 2.
            if (target != _target || now >= _until) Stacks = 0; _target = target; Stacks = Math.Min(Maximum, Stacks + 1); _until = now + Grace;
            return roll < Chance ? Multiplier : 1;
        }
    }
}
