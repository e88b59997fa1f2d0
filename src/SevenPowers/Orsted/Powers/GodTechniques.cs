/*
 * Scores and ticks the god sword techniques through a technique user that PowerArsenal attaches
 * lazily, the first time Score sees a Humanoid self. Release disposes that user and allows a fresh
 * attach.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.HumanPower;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted.Powers
{
    /// <summary>
    /// Orsted's use of the god swords' techniques, attached once through the shared power arsenal.
    /// </summary>
    public sealed class GodTechniques : IOrstedPower
    {
        private INpcTechniqueUser _user;
        /// <summary>
        /// Set on the first attach attempt even when Attach returns null, so a failed attach keeps
        /// Score at zero until Release.
        /// </summary>
        private bool _tried;

        public string Name
        {
            get { return "God Sword Styles"; }
        }

        public float Cooldown { get { return 3f; } }

        public float Recitation { get { return 0f; } }

        public float Score(CombatSituation s)
        {
            if (!_tried && s.Self is Humanoid self)
            {
                _tried = true;
                _user = PowerArsenal.Attach(self, 39, 0.6f);
            }
            if (_user == null) return 0f;
            return OrstedArsenalRules.TechniqueScore(s.Distance);
        }

        public void Execute(OrstedBrain brain, CombatSituation s)
        {
            // Ticks the technique user once per Execute, using the frame's delta time.
            _user?.Tick(s.Target, 7, Time.deltaTime);
        }

        public void Resolve(OrstedBrain brain, ref PendingStrike strike) { }

        public void Release()
        {
            _user?.Dispose();
            _user = null;
            _tried = false;
        }
    }
}
