// Stand-in for Jotunn's CreatureManager: registers custom creatures into ZNetScene so they can be spawned by name.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();

        internal readonly Dictionary<string, CustomCreature> Creatures = new Dictionary<string, CustomCreature>();
        private bool _worldStarted;

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature?.Prefab == null) { Logger.LogWarning("Skipping a creature without a prefab."); return false; }
            string name = customCreature.Prefab.name;
            if (Creatures.ContainsKey(name)) { Logger.LogWarning("Creature " + name + " was already added."); return false; }
            Creatures[name] = customCreature;
            if (_worldStarted) PrefabManager.Register(customCreature.Prefab);
            return true;
        }

        internal void RegisterAll()
        {
            _worldStarted = true;
            foreach (var c in Creatures.Values.ToList()) PrefabManager.Register(c.Prefab);
        }
    }
}
