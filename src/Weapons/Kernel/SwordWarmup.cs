using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Kernel
{
    /// <summary>
    /// JIT-compiles the assembly's own sword methods a slice at a time while the main menu
    /// runs, so none of them compiles when the player first acts.
    /// </summary>
    internal static class SwordWarmup
    {
        /// <summary>
        /// One millisecond per Step call; at 60 frames a second that is about 6% of a 16.7 ms
        /// frame.
        /// </summary>
        private const double BudgetMs = 1.0;

        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance
                                              | BindingFlags.Static | BindingFlags.Public
                                              | BindingFlags.NonPublic;

        /// <summary>
        /// False until Queue has run, then true once every queued method has been touched; Step
        /// resets the index to zero after clearing, which keeps the count comparison true.
        /// </summary>
        internal static bool Done => _queued && _next >= Pending.Count;

        /// <summary>
        /// Builds the queue: the session type, the listed patch types and the owned types of the
        /// session's properties and fields. Each contributes its declared methods that are not
        /// abstract, not generic and not internal calls.
        /// </summary>
        internal static void Queue()
        {
            // Queue runs once per process; later calls cannot add types or restart the pass.
            if (_queued) return;
            _queued = true;
            var own = typeof(SwordPlayerSession).Assembly;
            var types = new HashSet<Type>
            {
                typeof(SwordPlayerSession),
                typeof(SwordSwingPatch), typeof(SwordContactPatch),
                typeof(SwordKillPatch), typeof(WaterTrainingPatch),
                typeof(SwordActionUsageRefresh), typeof(Tr)
            };
            // Property and field types widen the set to the session's helpers, but only types from
            // this assembly are admitted.
            foreach (var property in typeof(SwordPlayerSession).GetProperties(Declared))
                AddOwned(property.PropertyType, own, types);
            foreach (var field in typeof(SwordPlayerSession).GetFields(Declared))
                AddOwned(field.FieldType, own, types);
            foreach (var type in types)
                foreach (var method in type.GetMethods(Declared))
                {
                    // Abstract and open generic methods have no single body to compile, so asking
                    // for a pointer would only fail.
                    if (method.IsAbstract || method.ContainsGenericParameters) continue;
                    // Internal calls are implemented by the runtime and have nothing to JIT.
                    if ((method.GetMethodImplementationFlags() & MethodImplAttributes.InternalCall) != 0) continue;
                    Pending.Add(method);
                }
        }

        /// <summary>
        /// Spends at most <see cref="BudgetMs"/> per call, so no frame inherits the cost.
        /// </summary>
        internal static void Step()
        {
            if (!_queued || _next >= Pending.Count) return;
            var deadline = Stopwatch.GetTimestamp()
                           + (long)(BudgetMs * TicksPerMs);
            // The deadline is checked before each method, so one slow compile can overrun the
            // budget by its own length.
            while (_next < Pending.Count && Stopwatch.GetTimestamp() < deadline)
            {
                var method = Pending[_next++];
                try
                {
                    // Asking for the function pointer forces the JIT to compile the method now.
                    method.MethodHandle.GetFunctionPointer();
                }
                catch (Exception)
                {
                    // A method the JIT rejects is skipped silently.
                }
            }
            if (_next >= Pending.Count)
            {
                // The list is emptied and trimmed once finished so its memory is released.
                Pending.Clear();
                Pending.TrimExcess();
                _next = 0;
            }
        }

        /// <summary>
        /// Stopwatch.Frequency is ticks per second; at 10,000,000 this gives 10,000 ticks per
        /// millisecond.
        /// </summary>
        private static readonly double TicksPerMs = Stopwatch.Frequency / 1000.0;
        private static readonly List<MethodBase> Pending = new List<MethodBase>();
        private static int _next;
        private static bool _queued;

        /// <summary>
        /// Admits one OWNED type; skips open generics, interfaces, enums and delegates.
        /// </summary>
        private static void AddOwned(Type type, Assembly own, HashSet<Type> types)
        {
            // Only concrete, closed, non-interface, non-enum, non-delegate types from this
            // assembly are admitted, since only their methods can be compiled here.
            if (type == null || type.Assembly != own || type.IsGenericTypeDefinition
                || type.ContainsGenericParameters || type.IsInterface || type.IsEnum
                || typeof(Delegate).IsAssignableFrom(type)) return;
            types.Add(type);
        }
    }
}
