/*
 * Ports an assault uses: the actor reports readiness, rank and stamina, spends stamina and
 * prepares movement; the motion advances by progress, then releases or completes.
 */
using PRIRONOR.Foundation.Public.Movement;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Ports
{
    internal interface IAssaultActor
    {
        bool CanExecute { get; }
        int Rank { get; }
        float Stamina { get; }
        IMovementOperation PrepareMovement();
        bool TrySpendStamina(float amount);
    }

    internal interface IAssaultMotion
    {
        bool TryMove(float progress);
        void Release();
        void Complete();
    }
}
