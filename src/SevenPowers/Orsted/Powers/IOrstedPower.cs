using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted.Powers
{
    /// <summary>
    /// Behaviour contributed by the Gate or God Sword forms. Public and implementable by a
    /// child mod without editing Orsted's main life-cycle.
    /// </summary>
    public interface IOrstedPower
    {
        /// <summary>Stable technique label.</summary>
        string Name { get; }
        /// <summary>Seconds before normal use.</summary>
        float Cooldown { get; }
        /// <summary>Seconds required to accumulate or “read” a spell before its price is collected.</summary>
        float Recitation { get; }
        /// <summary>0 when impossible; higher means more preferred.</summary>
        float Score(CombatSituation s);
        /// <summary>Pay recitation cost, show feedback and schedule the future strike.</summary>
        void Execute(OrstedBrain brain, CombatSituation s);
        /// <summary>Resolve when its countdown has arrived.</summary>
        void Resolve(OrstedBrain brain, ref PendingStrike strike);
    }

    /// <summary>A telegraphed technique counted down before it hits or heals.</summary>
    public struct PendingStrike
    {
        /// <summary>
        /// Time at which the strike resolves.
        /// </summary>
        public float At;
        /// <summary>
        /// The power that scheduled this strike and will resolve it.
        /// </summary>
        public IOrstedPower Power;
        /// <summary>
        /// Passed by ref to Resolve so a multi-step technique can advance Step in place.
        /// </summary>
        public int Step;
        /// <summary>
        /// A and B are free positions whose meaning each power defines.
        /// </summary>
        public Vector3 A;
        public Vector3 B;
        public Character Target;
    }
}
