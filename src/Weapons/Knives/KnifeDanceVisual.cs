/*
 * Plays a knife-dance swing sound when ability sounds are enabled and the client has a GUI. If
 * neither vanilla swing effect can be spawned, it falls back to SwordSonicAudio.Launch. Hide
 * clears every aura.
 */
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives;

internal sealed class KnifeDanceVisual : MonoBehaviour
{
    internal void Show(Vector3 origin, Vector3 forward, float range, int pulse)
    {
        if (SwordPresentationConfig.AbilitySounds && !Jotunn.Managers.GUIManager.IsHeadless() &&
            !SwordVanillaFx.SpawnFirst(origin, null, "sfx_knife_swing", "sfx_sword_swing"))
            SwordSonicAudio.Launch(origin);
    }

    internal void Hide() => KnifeDanceAura.ClearAll();
}
