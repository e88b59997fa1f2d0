/*
 * Applies Harmony patches module by module: it finds each type in an assembly whose namespace
 * belongs to a given root and patches it. A namespace belongs to the longest Roots entry that
 * equals it or prefixes it at a dot, so MT.Guild.Trade takes its types away from MT.Guild. Names
 * starting with "PRIRONOR." are rewritten to "MT." on both sides before the comparison.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PRIRONOR.Foundation.Public.Kernel
{
    public static class ModulePatches
    {
        /// <summary>
        /// Module roots, nested ones included; Owner picks the longest matching entry.
        /// </summary>
        private static readonly string[] Roots = new[]
        {
            "MT.ArmorMk","MT.Blueprints","MT.Companions","MT.Dialogue","MT.Eyes",
            "MT.Foundation","MT.Guild","MT.Hud","MT.Journal","MT.Magic","MT.Map",
            "MT.Monsters","MT.SevenPowers","MT.Teleport","MT.Touki","MT.Trade",
            "MT.Villages","MT.Weapons","MT.ArmorMk.Touki","MT.Companions.Touki",
            "MT.Companions.Trade","MT.Guild.Companions","MT.Guild.Teleport",
            "MT.Guild.Trade","MT.SevenPowers.Companions","MT.SevenPowers.Magic",
            "MT.SevenPowers.Sword","MT.SevenPowers.Touki","MT.SevenPowers.Trade",
            "MT.Teleport.Companions","MT.Teleport.SevenPowers","MT.Villages.Trade"
        };

        public static void Apply(Harmony harmony, Assembly assembly, string root)
        {
            // The first patch that throws ends the loop, and the remaining types are left
            // unpatched.
            foreach (var type in Types(assembly, root)) harmony.CreateClassProcessor(type).Patch();
        }

        public static void ApplyEach(Harmony harmony, Assembly assembly, string root,
            Action<Type, Exception> failed)
        {
            foreach (var type in Types(assembly, root))
            {
                // Each type is patched on its own. A failure is reported with its inner exception
                // when there is one, and the loop goes on.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception ex) { if (failed != null) failed(type, ex.InnerException ?? ex); }
            }
        }

        public static bool Owns(string root, string typeNamespace)
        {
            // For example, root "MT.Guild" and namespace "PRIRONOR.Guild.Trade.Ui" give the owner
            // "MT.Guild.Trade", so Owns returns false.
            return string.Equals(Owner(Legacy(typeNamespace)), Legacy(root), StringComparison.Ordinal);
        }

        // Namespaces and some callers say "PRIRONOR.X"; Roots and most callers say "MT.X".
        private static string Legacy(string name)
        {
            // Substring(9) removes the nine characters of "PRIRONOR.", so "PRIRONOR.Map" becomes
            // "MT.Map".
            return name != null && name.StartsWith("PRIRONOR.", StringComparison.Ordinal) ? "MT." + name.Substring(9) : name;
        }

        internal static string Owner(string typeNamespace)
        {
            // A null or empty namespace, such as a type in the global namespace, belongs to no
            // module.
            if (string.IsNullOrEmpty(typeNamespace)) return null;
            string owner = null;
            foreach (var candidate in Roots)
            {
                // Requiring the dot keeps "MT.Map" from matching a namespace such as "MT.Mapping".
                if (typeNamespace != candidate && !typeNamespace.StartsWith(candidate + ".", StringComparison.Ordinal)) continue;
                if (owner == null || candidate.Length > owner.Length) owner = candidate;
            }
            return owner;
        }

        private static IEnumerable<Type> Types(Assembly assembly, string root)
        {
            return AccessTools.GetTypesFromAssembly(assembly)
                              .Where(type => Owns(root, type.Namespace));
        }
    }
}
