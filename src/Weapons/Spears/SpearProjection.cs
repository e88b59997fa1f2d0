/*
 * Handles spear throws and their sound. SpearLightningDamage moves a quarter of physical damage
 * into lightning. SpearProjectionAttack runs before Attack.OnAttackTrigger: for the local owning
 * player's consumable projectile throw with a spear, a prepared teleport releases first, otherwise
 * a prepared projection. Either release skips the game's trigger and flashes the stamina bar on
 * failure. SpearProjectionAudio caches flight loops, prefers a game wind loop for kind 0, and
 * picks launch and impact sounds by kind.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;
using UnityEngine.Audio;

namespace PRIRONOR.Weapons.Spears
{
    internal static class SpearLightningDamage
    {
        internal const float Share = 0.25f;

        /// <summary>
        /// Total damage is unchanged. Slash 40 and pierce 20 give physical 15, leaving slash 30,
        /// pierce 15 and lightning +15.
        /// </summary>
        internal static void Convert(ref HitData.DamageTypes damage)
        {
            float physical = (damage.m_blunt + damage.m_slash + damage.m_pierce) * Share;
            damage.m_blunt *= 1f - Share;
            damage.m_slash *= 1f - Share;
            damage.m_pierce *= 1f - Share;
            damage.m_lightning += physical;
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class SpearProjectionAttack
    {
        /// <summary>
        /// Reads Attack's private m_character field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Actor =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        /// <summary>
        /// The game's private methods are bound once to delegates that Modify and SpawnPoint call
        /// directly.
        /// </summary>
        private static readonly ModifyDamage NativeDamage = AccessTools.MethodDelegate<ModifyDamage>(
            AccessTools.Method(typeof(Attack), "ModifyDamage"));
        private static readonly SpawnPose NativeSpawn = AccessTools.MethodDelegate<SpawnPose>(
            AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint"));

        private delegate void ModifyDamage(Attack attack, HitData hit, float factor);
        private delegate void SpawnPose(Attack attack, out Vector3 point, out Vector3 direction);

        internal static void Modify(Attack attack, HitData hit, float factor)
        {
            NativeDamage(attack, hit, factor);
        }

        internal static void SpawnPoint(Attack attack, out Vector3 point, out Vector3 direction)
        {
            NativeSpawn(attack, out point, out direction);
        }

        /// <summary>
        /// Returning false skips the game's OnAttackTrigger. The teleport release is tested before
        /// projection and takes precedence.
        /// </summary>
        private static bool Prefix(Attack __instance)
        {
            SwordPlayerSession session = MTSwordPlugin.Current?.Session;
            Humanoid humanoid = Actor(__instance);
            if (session?.SpearTeleport?.Prepared == true && humanoid != null && humanoid == Player.m_localPlayer
                && humanoid.IsOwner() && humanoid == session.Player && humanoid.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Spears
                && __instance.m_attackType == Attack.AttackType.Projectile && __instance.m_consumeItem)
            {
                if (!session.SpearTeleport.Release(__instance)) global::Hud.instance?.StaminaBarEmptyFlash();
                return false;
            }
            SpearProjectionRuntime runtime = session?.SpearProjection;
            // Expire runs on every attack trigger while a session exists, before the intercept
            // test.
            runtime?.Expire();
            bool ownProjection = humanoid != null && humanoid == Player.m_localPlayer && humanoid.IsOwner()
                && humanoid == session?.Player;
            if (!SpearProjectionRules.Intercepts(
                ownProjection, humanoid?.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Spears,
                __instance.m_attackType == Attack.AttackType.Projectile,
                __instance.m_consumeItem, runtime?.PreparedId != null)) return true;
            if (!runtime.Release(__instance)) global::Hud.instance?.StaminaBarEmptyFlash();
            return false;
        }
    }

    internal static class SpearProjectionAudio
    {
        private static readonly string[] LaunchNames = { "sfx_spear_throw", "sfx_staff_fireball_launch" };
        private static readonly string[] FlightNames = { "elemental_air_loop", "elemental_water_loop", "elemental_fire_loop" };
        /// <summary>
        /// Indexed by kind, in the same order as FlightNames.
        /// </summary>
        private static readonly AudioClip[] FlightClips = new AudioClip[FlightNames.Length];
        private static AudioClip _airLoop;
        private static AudioMixerGroup _airMixer;
        private static bool _searchedAir;

        /// <summary>
        /// Destroys only the clips loaded here. The wind clip belongs to the game and is just
        /// dropped. Resetting _searchedAir lets the next Preload search again.
        /// </summary>
        internal static void Clear()
        {
            _airLoop = null;
            _airMixer = null;
            _searchedAir = false;
            for (int i = 0; i < FlightClips.Length; i++)
            {
                if (FlightClips[i] != null) UnityEngine.Object.Destroy(FlightClips[i]);
                FlightClips[i] = null;
            }
        }

        internal static void Preload()
        {
            // Does nothing on a headless instance. Otherwise it loads only the slots that are
            // still empty.
            if (GUIManager.IsHeadless()) return;
            FindAirLoop();
            for (int i = 0; i < FlightClips.Length; i++)
            {
                if (FlightClips[i] == null)
                    FlightClips[i] = WeaponAudioSample.LoadWavFromResource("Audio/" + FlightNames[i] + ".wav", FlightNames[i]);
            }
        }

        /// <summary>
        /// Searches once. It takes the first clip whose name contains "wind" (case-insensitive) on
        /// a looping ZSFX, along with that source's mixer group. If none is found, kind 0 uses the
        /// loaded clip.
        /// </summary>
        private static void FindAirLoop()
        {
            if (_searchedAir) return;
            _searchedAir = true;
            foreach (ZSFX sfx in Resources.FindObjectsOfTypeAll<ZSFX>())
            {
                AudioSource source = sfx.GetComponent<AudioSource>();
                if (source == null || !source.loop || sfx.m_audioClips == null) continue;
                for (int i = 0; i < sfx.m_audioClips.Length; i++)
                {
                    AudioClip clip = sfx.m_audioClips[i];
                    if (clip != null && clip.name.IndexOf("wind", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _airLoop = clip;
                        _airMixer = source.outputAudioMixerGroup;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Adds an AudioSource to parent and returns it, or null when silent, the kind is out of
        /// range or no clip exists. Volume is 0.16 times the SFX volume, with linear rolloff from 2
        /// to 24 units. The game mixer is used only for the wind clip.
        /// </summary>
        internal static AudioSource Flight(Transform parent, int kind)
        {
            if (!Audible || ZNetScene.instance == null) return null;
            if (kind < 0 || kind >= FlightClips.Length) return null;
            Preload();
            AudioClip clip = kind == 0 && _airLoop != null ? _airLoop : FlightClips[kind];
            if (clip == null) return null;
            AudioSource source = parent.gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.spatialBlend = 1f;
            source.outputAudioMixerGroup = ReferenceEquals(clip, _airLoop) ? _airMixer : null;
            source.dopplerLevel = 0f;
            source.volume = 0.16f * Mathf.Clamp01(AudioMan.GetSFXVolume());
            source.pitch = 1f;
            source.minDistance = 2f;
            source.maxDistance = 24f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.Play();
            return source;
        }

        /// <summary>
        /// Fire (kind 2) launches with the fireball sound; the other kinds with the spear throw.
        /// </summary>
        internal static void Launch(Vector3 point, int kind)
        {
            if (!Audible) return;
            SwordVanillaFx.SpawnFirst(point, null, kind == 2 ? LaunchNames[1] : LaunchNames[0], LaunchNames[0]);
        }

        /// <summary>
        /// Kind 3 is silent and kind 1 plays water audio. Other kinds try the game effects and fall
        /// back to sonic audio when none spawns.
        /// </summary>
        internal static void Impact(Vector3 point, int kind)
        {
            if (!Audible) return;
            if (kind == 3) return;
            if (kind == 1) { SwordWaterAudio.Play(point); return; }
            if (!SwordVanillaFx.SpawnFirst(point, null, new[] {
                kind == 2 ? "sfx_staff_fireball_hit" : "sfx_spear_hit", "sfx_spear_throw" }))
                SwordSonicAudio.Play(point, true);
        }

        private static bool Audible
        {
            // Requires the sounds option to be on and a non-headless instance.
            get { return SwordPresentationConfig.AbilitySounds && !GUIManager.IsHeadless(); }
        }
    }
}
