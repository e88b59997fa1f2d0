/*
 * Plays a ground dust burst in front of a character. It finds a ground point ahead of the chest
 * and creates a temporary holder with a soft dust system and a rotating earth-bit system. It fires
 * 45 particles from each system in a forward fan, adds a vanilla rock-hit effect and, if enabled,
 * a sound. The holder is then scheduled for destruction after 3.5 s.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation;

internal static class DustKick
{
    private static readonly Color Earth = new Color(.46f, .34f, .22f, .8f);
    private static readonly Color Dust = new Color(.62f, .52f, .4f, .55f);

    internal static void Play(Vector3 chest, Vector3 forward,
        float range)
    {
        if (Jotunn.Managers.GUIManager.IsHeadless() ||
            !SwordPresentationConfig.SlashEffects)
            return;
        forward.y = 0f;
        // Only the horizontal heading is used, and a near-vertical or zero forward falls back to
        // world forward.
        forward = forward.sqrMagnitude > .001f ? forward.normalized : Vector3.forward;
        // Placed on the ground just in front of the feet.
        var at = chest - Vector3.up * 1.1f + forward * .8f;
        // When the zone system exists, the point snaps to 0.1 above the ground; otherwise the
        // chest-based height is kept.
        if (ZoneSystem.instance != null)
            at.y = ZoneSystem.instance.GetGroundHeight(at) + .1f;

        GameObject pieces = new GameObject("MT_DustKick");
        pieces.transform.position = at;
        var cloud = SwordVisualResources.Particles(pieces.transform, Dust, 2.2f,
            1.6f, 80, -.02f);
        var bits = SwordVisualResources.Particles(pieces.transform, Earth, 1.1f,
            .22f, 90, 1.6f);
        var bitModule = bits.main;
        bitModule.startColor = new ParticleSystem.MinMaxGradient(Earth,
            new Color(.3f,.22f,.15f,.9f));
        bitModule.startRotation = new ParticleSystem.MinMaxCurve(0f,
            Mathf.PI * 2f);
        bits.GetComponent<ParticleSystemRenderer>().sharedMaterial =
            SwordVisualResources.Shard;

        var sideways = Vector3.Cross(Vector3.up, forward);
        for (var i = 0; i < 45; i++)
        {
            // Each pair aims within 35 degrees of forward and starts up to 0.4 to either side;
            // with range 4, dust moves at 2 to 4.4 and bits at 4 to 8 horizontally.
            var dir = Quaternion.AngleAxis(Random.Range(-35f, 35f),
                Vector3.up) * forward;
            var origin = at + sideways * Random.Range(-.4f, .4f);
            SwordVisualResources.Emit(cloud, origin + dir * Random.Range(0f,
                range * .4f), dir * Random.Range(range * .5f, range * 1.1f) +
                Vector3.up * Random.Range(.6f,2f),
                1);
            SwordVisualResources.Emit(bits, origin, dir * Random.Range(range * 1f,
                range * 2f) + Vector3.up *
                Random.Range(1.5f,4.5f), 1);
        }
        SwordVanillaFx.Spawn("vfx_RockHit", at, 1f, 3f);
        if (SwordPresentationConfig.AbilitySounds)
            SwordVanillaFx.SpawnFirst(at, null, "sfx_rock_destroyed",
                "sfx_sledge_hit");
        Object.Destroy(pieces, 3.5f);
    }
}
