/*
 * Plays a short UI click unless the ShowHud setting is off, with enter choosing between two tones.
 * It prefers the game's inventory-open sound, found once by reflection after an inventory screen
 * exists, and otherwise falls back to two synthesized tones built on first use. All sound goes
 * through one lazily created, non-spatial AudioSource that survives scene loads.
 */
using PRIRONOR.Hud.Kernel;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Hud.Audio;

internal static class HudSoundFeedback
{
    private static AudioSource _source;
    private static AudioClip _clickEnter;
    private static AudioClip _clickExit;
    private static AudioClip _inventoryClip;
    /// <summary>
    /// Set once the lookup has run, so a missing inventory clip is not searched for again on every
    /// click.
    /// </summary>
    private static bool _searchedInventory;

    public static void PlayAltClick(bool enter)
    {
        if (MTHudPlugin.ShowHud != null && !MTHudPlugin.ShowHud.Value)
            return;
        // The search waits until InventoryGui.instance exists; earlier calls fall through to the
        // tones and the search runs on a later call.
        if (!_searchedInventory && InventoryGui.instance != null)
        {
            _searchedInventory = true;
            _inventoryClip = FindInventoryClip();
        }
        var source = GetSource();
        if (_inventoryClip != null)
        {
            // Once the game clip is found, enter no longer matters: both directions play that clip
            // at volume 0.7.
            source.PlayOneShot(_inventoryClip, 0.7f);
            return;
        }
        // Both tones are built together, so checking _clickEnter alone also covers _clickExit.
        if (_clickEnter == null)
        {
            _clickEnter = CreateTone(1500f, 0.035f);
            _clickExit = CreateTone(1100f, 0.035f);
        }
        source.PlayOneShot(enter ? _clickEnter : _clickExit, 0.22f);
    }

    private static AudioSource GetSource()
    {
        if (_source == null)
        {
            var go = new GameObject("MT_HudAudio");
            Object.DontDestroyOnLoad(go);
            _source = go.AddComponent<AudioSource>();
            // A spatialBlend of 0 plays the clip as flat 2D sound, independent of where the object
            // sits.
            _source.spatialBlend = 0f;
            _source.playOnAwake = false;
        }
        return _source;
    }

    // Prefer the inventory-open clip.
    private static AudioClip FindInventoryClip()
    {
        // Reads the private m_openInventoryEffects list and returns the first clip of the first
        // effect prefab whose children, inactive ones included, hold a ZSFX with clips; returns
        // null if the field, list or clips are missing.
        var fieldInfo = AccessTools.Field(typeof(InventoryGui), "m_openInventoryEffects");
        var list = fieldInfo?.GetValue(InventoryGui.instance) as EffectList;
        if (list?.m_effectPrefabs == null) return null;
        foreach (var ed in list.m_effectPrefabs)
        {
            var sfx = ed?.m_prefab != null ? ed.m_prefab.GetComponentInChildren<ZSFX>(true) : null;
            if (sfx?.m_audioClips != null && sfx.m_audioClips.Length > 0)
                return sfx.m_audioClips[0];
        }
        return null;
    }

    private static AudioClip CreateTone(float frequency, float duration)
    {
        // At 44100 Hz, 0.035 s gives CeilToInt(1543.5) = 1544 samples; each mixes the frequency
        // (0.8) with its octave (0.2) under exp(-140 t), so by the last sample the envelope is
        // about exp(-4.9) ≈ 0.007.
        int sampleCount = Mathf.CeilToInt(44100f * duration);
        float[] samples = new float[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            float t = (float)i / 44100f;
            float envelope = Mathf.Exp(-t * 140f);
            samples[i] = envelope * (0.8f * Mathf.Sin(2f * Mathf.PI * frequency * t)
                + 0.2f * Mathf.Sin(2f * Mathf.PI * frequency * 2f * t));
        }
        var clip = AudioClip.Create("MT_HudClick", sampleCount, 1, 44100, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
