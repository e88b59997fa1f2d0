/*
 * Tags magic projectiles and reacts when the game processes a projectile hit. A Harmony patch on
 * Projectile.OnHit raises a static InImpact flag while a marked projectile's hit runs, so a
 * WearNTear.Damage patch can scale structure damage by a settings share. After an accepted hit, it
 * plays stone, snow-melt, fireball, ice lance or generic fire effects. MagicSchoolEffects reshapes
 * HitData per spell school before and after damage and deals chain and spread hits through
 * Secondary, during which Rank yields -1. GravityMagicAudio plays only after Initialize has built
 * its voice pool, and Cleanup releases that pool.
 */
using System;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Component read by MagicProjectileImpactPatch.Postfix to choose which impact effects a
    /// projectile gets; plain projectiles without it get none beyond the stone-bullet name check.
    /// </summary>
    internal sealed class MagicProjectileMarker : MonoBehaviour
    {
        /// <summary>
        /// Impact effect size; the generic fire and ice lance paths do nothing when it is zero or
        /// negative, but the fireball path still sends with it.
        /// </summary>
        public float Radius;
        public Color Color = new Color(1f, .45f, .1f);
        /// <summary>
        /// When set, every accepted impact melts snow around the hit point within SnowRadius,
        /// whatever the other flags say.
        /// </summary>
        internal Player FireCaster;
        internal float SnowRadius;
        public bool Fireball;
        public int FireballStage;
        public bool IceLance;
        public int IceRank;
        /// <summary>
        /// Shared static flag, true while OnHit of a marked projectile (or any call nested inside
        /// one) is running; MagicStructureSharePatch reads it.
        /// </summary>
        internal static bool InImpact;
    }

    /// <summary>
    /// Binds to the four-argument OnHit overload only.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit), new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) })]
    internal static class MagicProjectileImpactPatch
    {
        // Reads the private hit flag so the Postfix can compare its value before and after OnHit.
        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit =
            AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");

        // Carries the flag value to restore and whether the projectile had already hit before this
        // call.
        internal struct ImpactState { internal bool Previous, WasHit; }

        private static void Prefix(Projectile __instance, out ImpactState __state)
        {
            // Saving the previous value lets nested OnHit calls restore it rather than clear it.
            // If a marked outer hit set it true, an unmarked inner hit keeps it true.
            __state = new ImpactState { Previous = MagicProjectileMarker.InImpact,
                WasHit = __instance != null && DidHit(__instance) };
            MagicProjectileMarker.InImpact = __state.Previous || __instance != null
                && __instance.GetComponent<MagicProjectileMarker>() != null;
        }

        // Restores the flag even when OnHit throws, so structure scaling cannot stay switched on;
        // the exception is returned unchanged and still propagates.
        private static Exception Finalizer(Exception __exception, ImpactState __state)
        {
            MagicProjectileMarker.InImpact = __state.Previous;
            return __exception;
        }

        private static void Postfix(Projectile __instance, Vector3 hitPoint, ImpactState __state)
        {
            // Restored before any effect code below runs, so damage caused by these effects is not
            // treated as part of the impact.
            MagicProjectileMarker.InImpact = __state.Previous;
            // The decision rests on the hit flag's value before and after the call.
            if (__instance == null || !ProjectileImpactRules.Accepted(__state.WasHit, DidHit(__instance))) return;
            // Stone bullets are recognised by a case-insensitive name prefix, independent of the
            // marker.
            if (__instance.name.StartsWith("MT_BalaPiedra", StringComparison.OrdinalIgnoreCase))
                StoneBullet.OnImpact(__instance, hitPoint);
            MagicProjectileMarker marker = __instance.GetComponent<MagicProjectileMarker>();
            if (marker != null && marker.FireCaster != null)
                FireSnowTerrain.Melt(marker.FireCaster, hitPoint, marker.SnowRadius);
            if (marker == null) return;

            // The fireball returns before the radius check, so its impact is sent even with a zero
            // radius, together with FireballStage.
            if (marker.Fireball)
            {
                ElementalVfxRpc.Send(ElementalVisual.FireballImpact, hitPoint, Vector3.zero, marker.Radius,
                    marker.FireballStage, 0f, 0f, marker.Color, default(Color), null,
                    ZDOID.None, ZDOID.None, true);
                return;
            }
            float radius = marker.Radius;
            if (radius <= 0f) return;

            if (marker.IceLance)
            {
                ElementalVfxRpc.Send(ElementalVisual.IceLanceImpact, hitPoint, Vector3.zero, radius,
                    marker.IceRank, 0f, 0f, default(Color), default(Color), null, ZDOID.None, ZDOID.None,
                    true);
                return;
            }

            // The generic fire effects scale with radius. At radius 4, the explosion scale is 2.5,
            // the burst count is round(20+48)=68, the ember count is round(25+60)=85 and the shake
            // is min(1, 0.6)=0.6. At radius 8, the scale clamps to 4 and the shake to 1.
            MagicFx.Visual("fx_fireball_staff_explosion", hitPoint, Mathf.Clamp(radius / 1.6f, .6f, 4f));
            // The wave fades from the marker colour to a fully transparent copy of it.
            FireVfx.Wave(hitPoint, radius, .5f, marker.Color, new Color(marker.Color.r, marker.Color.g, marker.Color.b, 0f));
            FireVfx.Burst(hitPoint, radius * .6f, Mathf.RoundToInt(20f + radius * 12f));
            FireVfx.Embers(hitPoint, radius * .5f, Mathf.RoundToInt(25f + radius * 15f), 1f + radius * .2f);
            FireVfx.Flash(hitPoint, radius * 3f, 3f, .4f, marker.Color);
            MagicFx.Shake(hitPoint, 20f, Mathf.Min(1f, radius * .15f));
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    internal static class MagicStructureSharePatch
    {
        /// <summary>
        /// Scales every damage type dealt to structures, but only during a marked impact. A creator
        /// of 0 uses the world share, the local player's ID uses the own share, and any other ID
        /// uses the other share. With no local player, every owned piece counts as someone else's.
        /// </summary>
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            if (!MagicProjectileMarker.InImpact || hit == null || __instance == null) return;
            Piece piece = __instance.GetComponent<Piece>();
            long creator = piece != null ? piece.GetCreator() : 0;
            Player player = Player.m_localPlayer;
            float share = creator == 0 ? MagicVfxSettings.WorldStructures
                : (player != null && creator == player.GetPlayerID() ? MagicVfxSettings.OwnBuildings
                    : MagicVfxSettings.OtherBuildings);
            // Clamping keeps the multiplier within 0..1, so a setting of 1.4 acts as 1 and
            // structures never take extra damage.
            hit.m_damage.Modify(Mathf.Clamp01(share));
        }
    }

    internal static class MagicSchoolEffects
    {
        /// <summary>
        /// Shared buffer filled by Neighbours; each Neighbours call overwrites it, so callers read
        /// it immediately up to the returned count.
        /// </summary>
        private static readonly System.Collections.Generic.List<Character> Near = new System.Collections.Generic.List<Character>(16);

        /// <summary>
        /// Status effect hashes are computed once and compared against the target's active effects.
        /// </summary>
        private static readonly int WetHash = "Wet".GetStableHashCode();

        private static readonly int Burning = "Burning".GetStableHashCode();

        /// <summary>
        /// True only while Secondary's Damage call runs.
        /// </summary>
        private static bool _secondary;

        /// <summary>
        /// -1 disables the school effects for a null player or spell, and during secondary hits;
        /// otherwise it returns the caster's rank in the spell's school.
        /// </summary>
        internal static int Rank(Player p, MagicSpellDefinition spell)
        {
            return p == null || spell == null || _secondary ? -1
                : PRIRONOR.Magic.Progression.MagicProgressionRuntime.GetRank(p, spell.School);
        }

        /// <summary>
        /// Adjusts the hit before it is applied. The fire bonus applies to any school's fire
        /// damage: 100 fire with a rank bonus of 0.2 becomes 120. Lightning against a wet target is
        /// multiplied by 1.3.
        /// </summary>
        internal static void Before(Player p, MagicSpellDefinition spell, Character target, HitData hit, int rank)
        {
            if (rank < 0 || target == null || hit == null) return;
            SEMan effects = target.GetSEMan();
            bool wet = effects != null && effects.HaveStatusEffect(WetHash);
            bool burning = effects != null && effects.HaveStatusEffect(Burning);
            if (hit.m_damage.m_fire > 0f) hit.m_damage.m_fire *= 1f + MagicSchoolEffectRules.FireBurnBonus(rank);
            if (hit.m_damage.m_lightning > 0f && wet) hit.m_damage.m_lightning *= 1.30f;
            switch (spell.School)
            {
                // Water adds Wet only when the hit carries no other status effect.
                case MagicSchool.Water: if (hit.m_statusEffectHash == 0) hit.m_statusEffectHash = WetHash; break;
                case MagicSchool.Wind:
                    hit.m_staggerMultiplier *= MagicSchoolEffectRules.WindStagger(rank);
                    // Against a burning target, Wind adds fire equal to 25% of the total damage at
                    // this point, including the already boosted fire. A total of 80 adds 20 fire.
                    if (burning) hit.m_damage.m_fire += hit.GetTotalDamage() * .25f;
                    break;
                case MagicSchool.Earth:
                    hit.m_staggerMultiplier *= MagicSchoolEffectRules.EarthStagger(rank);
                    break;
                case MagicSchool.Gravity:
                    // Counts up to 3 enemies of the caster within 3 m of the target, excluding the
                    // target and the caster, and scales all damage by the resulting bonus.
                    float crowd = MagicSchoolEffectRules.GravityCrowdBonus(rank,
                        Neighbours(p, target, 3f, 3));
                    if (crowd > 0f) hit.m_damage.Modify(1f + crowd);
                    break;
            }
        }

        /// <summary>
        /// Runs after the hit with the target's health from before it, which decides the lethal
        /// check below.
        /// </summary>
        internal static void After(Player p, MagicSpellDefinition spell, Character target, HitData hit, int rank, float healthBefore)
        {
            if (rank < 0 || target == null || hit == null) return;
            // Water slows only when the hit dealt no frost and the target survived. The duration
            // is 4 s, or 4.48 s when the talent's Focus flag is set.
            if (spell.School == MagicSchool.Water && hit.m_damage.m_frost <= 0f && !target.IsDead())
                MagicSlowStatusEffect.Apply(target, MagicSchoolEffectRules.WaterSlow(rank, target.IsBoss()),
                    Magic.Talents.MagicTalentProvider.Instance.For(p, 1).Focus ? 4.48f : 4f);
            // Lightning on a wet target chains to up to ChainTargets(rank) enemies within 6 m,
            // each taking half the lightning.
            int extraTargets = MagicSchoolEffectRules.ChainTargets(rank);
            if (hit.m_damage.m_lightning > 0f && extraTargets > 0 && target.GetSEMan() != null
                && target.GetSEMan().HaveStatusEffect(WetHash))
            {
                int count = Neighbours(p, target, 6f, extraTargets);
                for (int i = 0; i < count; i++)
                {
                    HitData chain = new HitData { m_point = Near[i].GetCenterPoint(), m_skill = Skills.SkillType.ElementalMagic };
                    chain.m_damage.m_lightning = hit.m_damage.m_lightning * .5f;
                    Secondary(p, Near[i], chain);
                    CharacterMagicVisuals.Electric(Near[i], 2f);
                }
            }
            // Lethality is estimated instead of read back: with 50 health before and 60 total
            // damage, 50-60 <= 0 counts as lethal.
            bool lethal = healthBefore - hit.GetTotalDamage() <= 0f;
            // A lethal fire hit at rank 6 or higher spreads 30% of its fire to up to 8 enemies
            // within 4 m.
            if ((hit.m_damage.m_fire > 0f) && rank >= 6 && lethal)
            {
                int count = Neighbours(p, target, 4f, 8);
                for (int i = 0; i < count; i++)
                {
                    HitData spread = new HitData { m_point = Near[i].GetCenterPoint(), m_skill = Skills.SkillType.ElementalMagic,
                        m_hitType = HitData.HitType.Burning };
                    spread.m_damage.m_fire = hit.m_damage.m_fire * .30f;
                    Secondary(p, Near[i], spread);
                }
                MagicFx.Visual("fx_fireball_staff_explosion", target.GetCenterPoint(), .7f);
            }
        }

        /// <summary>
        /// Applies Wet through a damage-free hit that cannot be dodged or blocked, for Water spells
        /// on living targets only.
        /// </summary>
        internal static void Wet(Player p, MagicSpellDefinition spell, Character target)
        {
            if (p == null || spell == null || spell.School != MagicSchool.Water || target == null || target.IsDead()) return;
            HitData wet = new HitData { m_point = target.GetCenterPoint(), m_statusEffectHash = WetHash,
                m_dodgeable = false, m_blockable = false };
            Secondary(p, target, wet);
        }

        /// <summary>
        /// Pushes the victim away from the caster and credits the caster as attacker. The finally
        /// block clears _secondary even if Damage throws, so later Rank calls are not stuck at -1.
        /// </summary>
        private static void Secondary(Player p, Character c, HitData hit)
        {
            hit.m_dir = (c.transform.position - p.transform.position).normalized;
            hit.SetAttacker(p);
            _secondary = true;
            try { c.Damage(hit); } finally { _secondary = false; }
        }

        /// <summary>
        /// Collects enemies of the caster near the target in MagicQuery.All order, not nearest
        /// first, stopping at max. Squared distances avoid a square root: a radius of 6 compares
        /// against 36.
        /// </summary>
        private static int Neighbours(Player p, Character target, float radius, int max)
        {
            Near.Clear();
            var all = PRIRONOR.Magic.Runtime.MagicQuery.All;
            Vector3 at = target.transform.position;
            float sqr = radius * radius;
            for (int i = 0; i < all.Count && Near.Count < max; i++)
            {
                Character c = all[i];
                if (c == null || c == target || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) continue;
                if ((c.transform.position - at).sqrMagnitude <= sqr) Near.Add(c);
            }
            return Near.Count;
        }
    }

    /// <summary>
    /// Removes its object after Seconds have passed.
    /// </summary>
    internal sealed class MagicTemporaryEffect : MonoBehaviour
    {
        public float Seconds = 15f;
        private float _t;
        private ZNetView _view;
        private void Awake() { _view = GetComponent<ZNetView>(); }
        private void Update()
        {
            _t += Time.deltaTime;
            if (_t < Seconds) return;
            // Disabling stops Update, so the removal is attempted only once.
            enabled = false;
            if (_view != null && _view.IsValid())
            {
                // Only the network owner destroys a networked object, through ZNetScene so the
                // removal reaches other peers; non-owners leave it for the owner. Objects without
                // a valid view are destroyed locally.
                if (_view.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            }
            else Destroy(gameObject);
        }
    }

    internal static class FireballImpactAudio
    {
        /// <summary>
        /// Plays the explosion prefab's play-on-awake sounds on new one-shot sources at the given
        /// point, without spawning the prefab itself. It does nothing when headless.
        /// </summary>
        internal static void Play(Vector3 center)
        {
            if (ElementalVfxRpc.Headless) return;
            GameObject prefab = MagicFx.Prefab("fx_fireball_staff_explosion");
            if (prefab == null) return;
            foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                if (!sfx.m_playOnAwake || sfx.m_audioClips == null || sfx.m_audioClips.Length == 0) continue;
                // Each ZSFX picks one random clip, with volume and pitch drawn from its own
                // ranges.
                AudioClip clip = sfx.m_audioClips[UnityEngine.Random.Range(0, sfx.m_audioClips.Length)];
                if (clip == null) continue;
                AudioSource source = sfx.GetComponent<AudioSource>();
                GameObject audioObject = new GameObject("MT_FireballImpactAudio") { transform = { position = center } };
                AudioSource audio = audioObject.AddComponent<AudioSource>();
                audio.playOnAwake = false;
                audio.clip = clip;
                audio.volume = UnityEngine.Random.Range(sfx.m_minVol, sfx.m_maxVol);
                audio.pitch = UnityEngine.Random.Range(sfx.m_minPitch, sfx.m_maxPitch);
                audio.spatialBlend = 1f;
                audio.dopplerLevel = 0f;
                // Copies mixer routing and distance falloff from the prefab's source when one
                // exists, so the copy sounds like the native effect.
                if (source != null)
                {
                    audio.outputAudioMixerGroup = source.outputAudioMixerGroup;
                    audio.rolloffMode = source.rolloffMode;
                    audio.minDistance = source.minDistance;
                    audio.maxDistance = source.maxDistance;
                    if (source.rolloffMode == AudioRolloffMode.Custom)
                        audio.SetCustomCurve(AudioSourceCurveType.CustomRolloff, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                }
                audio.Play();
                // Lifetime follows playback length: a 2 s clip at pitch 0.5 lives 4.1 s. The 0.01
                // floor avoids dividing by a zero pitch.
                UnityEngine.Object.Destroy(audioObject, clip.length / Mathf.Max(.01f, Mathf.Abs(audio.pitch)) + .1f);
            }
        }
    }

    internal static class GravityMagicAudio
    {
        /// <summary>
        /// Clips built or loaded once by Initialize and destroyed by Cleanup.
        /// </summary>
        private static AudioClip _pulse, _implosion, _rumble, _guard, _heavy;
        /// <summary>
        /// Fixed pool of 14 spatial voices; null means not initialised, so Play stays silent.
        /// </summary>
        private static AudioSource[] _voices;
        /// <summary>
        /// Earliest time a repeated pulse may sound again.
        /// </summary>
        private static float _nextPulse;

        internal static void Initialize(Transform parent)
        {
            // Returns early when already initialised or headless.
            if (_voices != null || ElementalVfxRpc.Headless) return;
            _pulse = PRIRONOR.Visuals.GravityAudioClips.BuildGravityPulseClip();
            _implosion = PRIRONOR.Visuals.GravityAudioClips.BuildGravityImplosionClip();
            _rumble = PRIRONOR.Visuals.GravityAudioClips.BuildEarthRumbleClip();
            _guard = PRIRONOR.Visuals.EmbeddedAudioSample.LoadWavFromResource("Audio/club_guard_impact.wav",
                "MT_ClubGuardImpact");
            _heavy = PRIRONOR.Visuals.EmbeddedAudioSample.LoadWavFromResource("Audio/axe_splitter_impact.wav",
                "MT_ClubHeavySplitter");
            _voices = new AudioSource[14];
            for (int i = 0; i < _voices.Length; i++)
            {
                GameObject voiceObject = new GameObject("MT_MagicGravityVoice");
                voiceObject.transform.SetParent(parent, false);
                AudioSource voice = voiceObject.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.spatialBlend = 1f;
                voice.rolloffMode = AudioRolloffMode.Logarithmic;
                voice.minDistance = 3.5f;
                voice.maxDistance = 58f;
                voice.dopplerLevel = 0f;
                voice.priority = 84;
                _voices[i] = voice;
            }
        }

        internal static void Pulse(Vector3 center, bool initial)
        {
            // An initial pulse always plays and restarts the 0.6 s throttle. After a pulse at
            // 10.0, repeats are ignored until 10.6.
            if (!initial && Time.time < _nextPulse) return;
            _nextPulse = Time.time + .6f;
            Play(center, _pulse, initial ? .92f : .78f, initial ? .95f : UnityEngine.Random.Range(.92f, 1.06f));
            if (!initial) return;
            Play(center, _guard, .82f, .84f);
            Native(center, "sfx_sledge_hit", "sfx_metal_blocked");
        }

        /// <summary>
        /// Layers three clips plus a native sound; sky swaps the rumble for the heavy impact and
        /// changes volume and pitch.
        /// </summary>
        internal static void Pressure(Vector3 center, bool sky)
        {
            Play(center, _implosion, sky ? .96f : .92f, sky ? .94f : .82f);
            Play(center, _guard, .88f, .86f);
            Play(center, sky ? _heavy : _rumble, .8f, sky ? .74f : .92f);
            Native(center, "sfx_sledge_hit", "sfx_rock_hit");
        }

        /// <summary>
        /// Spawns a game sound prefab locally, falling back to the second name when the first is
        /// not found, and destroys the copy after 8 s.
        /// </summary>
        private static void Native(Vector3 center, string preferred, string fallback)
        {
            if (MagicSoundSettings.HumVolume <= 0f) return;
            GameObject prefab = MagicFx.Prefab(preferred) ?? MagicFx.Prefab(fallback);
            if (prefab != null)
                UnityEngine.Object.Destroy(MagicFx.LocalCopy(prefab, center, Quaternion.identity), 8f);
        }

        /// <summary>
        /// Uses the first idle voice, so when all 14 are busy the sound is dropped. Volume is the
        /// product of its factors: 0.92 at full SFX volume and 0.5 hum volume gives 0.46.
        /// </summary>
        private static void Play(Vector3 center, AudioClip clip, float volume, float pitch)
        {
            if (_voices == null || clip == null || MagicSoundSettings.HumVolume <= 0f) return;
            for (int i = 0; i < _voices.Length; i++)
            {
                AudioSource voice = _voices[i];
                if (voice == null || voice.isPlaying) continue;
                voice.transform.position = center;
                voice.clip = clip;
                voice.volume = volume * Mathf.Clamp01(AudioMan.GetSFXVolume()) * MagicSoundSettings.HumVolume;
                voice.pitch = pitch;
                voice.Play();
                return;
            }
        }

        /// <summary>
        /// Destroys the pooled voices and created clips and resets the state, so Initialize can
        /// build them again.
        /// </summary>
        internal static void Cleanup()
        {
            if (_voices != null)
                for (int i = 0; i < _voices.Length; i++)
                    if (_voices[i] != null) UnityEngine.Object.Destroy(_voices[i].gameObject);
            _voices = null;
            _nextPulse = 0f;
            if (_pulse != null) UnityEngine.Object.Destroy(_pulse);
            if (_implosion != null) UnityEngine.Object.Destroy(_implosion);
            if (_rumble != null) UnityEngine.Object.Destroy(_rumble);
            if (_guard != null) UnityEngine.Object.Destroy(_guard);
            if (_heavy != null) UnityEngine.Object.Destroy(_heavy);
        }
    }
}
