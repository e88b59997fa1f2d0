/*
 * Value struct bundling an explorer's guide activity, escape, stuck, light and fight flags, and a
 * mana amount; its default has Activity Gathering and every flag false.
 */
using PRIRONOR.Companions.Life;
using PRIRONOR.Companions.World;
using PRIRONOR.Dialogue.Core;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;
using ValheimAi = PRIRONOR.Foundation.Public.Npc.ValheimAi;

namespace PRIRONOR.Companions.Travel
{
    public struct ExplorerSituation
    {
        public GuideActivity Activity;
        public bool Escaping;
        public bool Stuck;
        public bool LightActive;
        public bool InFight;
        public float Mana;
    }
}
