/*
 * Plays the fletching receipt. Sound and floating count text always play, and when slash effects
 * are on, a wind burst and two short-lived particle bursts of arrow and plus sprites are added. A
 * postfix on Game.Start touches the shared materials and audio once, so they are ready before
 * first use. Nothing runs on a headless instance.
 */
using UnityEngine;
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using HarmonyLib;

namespace PRIRONOR.Weapons.Bow;
internal static class BowFletchingVisual
{
    internal static void Warmup()
    {
        if (GUIManager.IsHeadless())
        {
            return;
        }
        // Only the property reads matter here; the values are discarded.
        _ = SwordVisualResources.FletchingArrow;
        _ = SwordVisualResources.FletchingPlus;
        BowFletchingAudio.Warmup();
    }

    internal static void Show(Vector3 origin, int count)
    {
        if (GUIManager.IsHeadless())
        {
            return;
        }
        BowFletchingAudio.Play(origin);
        BowFletchingReceiptText.Show(origin, count);
        if (!SwordPresentationConfig.SlashEffects)
        {
            return;
        }
        SwordBowWind.Burst(origin);
        // An empty object parents both particle systems, so a single Destroy after 1.7 seconds
        // removes them together.
        GameObject key = new GameObject("MT_FletchingReceipt");
        // Five arrow sprites of size 0.32 turned near -0.45, then four smaller plus sprites of
        // size 0.2 turned near 0.1.
        Emit(key.transform, origin, SwordVisualResources.FletchingArrow, 5, 0.32f, -0.45f);
        Emit(key.transform, origin, SwordVisualResources.FletchingPlus, 4, 0.2f, 0.1f);
        UnityEngine.Object.Destroy(key, 1.7f);
    }

    private static void Emit(Transform parent, Vector3 origin, Material material, int count, float size, float rotation)
    {
        // A pale green tint with a lifetime argument of 1.4, sized and counted per call.
        ParticleSystem system = SwordVisualResources.Particles(parent, new Color(0.5f, 1f, 0.65f), 1.4f, size, count);
        ((Renderer)((Component)system).GetComponent<ParticleSystemRenderer>()).sharedMaterial = material;
        ParticleSystem.MainModule main = system.main;
        // Each particle's start rotation is randomised within 0.15 of the given value.
        main.startRotation = new ParticleSystem.MinMaxCurve(rotation - 0.15f, rotation + 0.15f);
        for (int i = 0; i < count; i++)
        {
            // Each particle gets a random offset around the origin and a mostly upward velocity of
            // 0.55 to 0.9.
            Vector3 offset = new Vector3(UnityEngine.Random.Range(-0.45f, 0.45f), UnityEngine.Random.Range(-0.15f, 0.15f), UnityEngine.Random.Range(-0.3f, 0.3f));
            Vector3 velocity = new Vector3(UnityEngine.Random.Range(-0.12f, 0.12f), UnityEngine.Random.Range(0.55f, 0.9f), UnityEngine.Random.Range(-0.12f, 0.12f));
            SwordVisualResources.Emit(system, origin + offset, velocity, 1);
        }
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class BowFletchingVisualWarmupPatch
{
    private static void Postfix() => BowFletchingVisual.Warmup();
}
