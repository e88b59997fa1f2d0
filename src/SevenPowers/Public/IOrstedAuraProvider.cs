/*
 * Per-actor aura hook with separate attach, publish on-or-off and clear calls.
 */
using UnityEngine;

namespace PRIRONOR.SevenPowers.Public
{
    public interface IOrstedAuraProvider
    {
        void Attach(Character actor);
        void Publish(Character actor, bool active);
        void Clear(Character actor);
    }
}
