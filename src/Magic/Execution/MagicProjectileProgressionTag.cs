/*
 * Component that stores the player and spell passed to Configure; both stay null until Configure
 * is called.
 */
using PRIRONOR.Magic.Definitions;
using UnityEngine;

namespace PRIRONOR.Magic.Execution
{
    internal sealed class MagicProjectileProgressionTag : MonoBehaviour
    {
        public Player Owner { get; private set; }
        public MagicSpellDefinition Spell { get; private set; }
        public void Configure(Player owner, MagicSpellDefinition spell) { Owner = owner; Spell = spell; }
    }
}
