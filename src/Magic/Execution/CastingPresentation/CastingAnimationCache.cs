/*
 * Reads attack animation names and firing sounds from a few staff item prefabs in the game's
 * ObjectDB and keeps them in static fields, so a spell can reuse a staff's motion and voice.
 * Preload rebuilds the cache only when the ObjectDB instance or its item count has changed.
 * Animation and LaunchSound both call Preload first, so callers need no setup step. Animation
 * chooses between the loop, raise and launch names. LaunchSound spawns the cached sound prefabs
 * for a magic school in front of the player, or a fixed sfx name when that school has none. Clear
 * empties every field, so the next Preload rebuilds from scratch.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.CastingPresentation
{
    // The staves' own animations and sounds, cached from the item prefabs.
    internal static class CastingAnimationCache
    {
        /// <summary>
        /// Each array is an ordered preference list: FindAnimation returns the trigger of the first
        /// prefab in the list that yields one.
        /// </summary>
        private static readonly string[] LoopStaves = { "StaffIceShards", "StaffLightning", "StaffFireball" };
        private static readonly string[] RaiseStaves = { "StaffSkeleton", "StaffRedTroll", "StaffGreenRoots" };
        private static readonly string[] LaunchStaves = { "StaffFireball", "StaffIceShards", "StaffLightning" };
        /// <summary>
        /// Holds an entry only for schools whose staff had a sound-bearing effect. A missing key
        /// sends LaunchSound to its fixed fallback names.
        /// </summary>
        private static readonly Dictionary<MagicSchool, EffectList> Sounds = new Dictionary<MagicSchool, EffectList>();

        private static string _loop;
        private static string _raise;
        private static string _launch;

        /// <summary>
        /// _database and _itemCount record what the last build saw, and Preload compares against
        /// them to decide whether the cache is stale.
        /// </summary>
        private static ObjectDB _database;
        private static int _itemCount;

        internal static void Preload()
        {
            // The rebuild is skipped only while the same non-null ObjectDB is present with the
            // same item count. A new ObjectDB instance, or items added to it later, forces a
            // rebuild.
            if (ReferenceEquals(_database, ObjectDB.instance) && _database != null && _itemCount == _database.m_items.Count)
            {
                return;
            }
            // Clearing first means a null ObjectDB leaves every cached value null, and _database
            // stays null, so the next call tries again.
            Clear();
            _database = ObjectDB.instance;
            if (_database == null)
            {
                return;
            }
            _itemCount = _database.m_items.Count;
            // If no loop staff yields a trigger, the fixed name is used. Raise and launch then
            // fall back to whatever _loop became, so after a successful build none of the three
            // names is null.
            _loop = FindAnimation(LoopStaves) ?? "staff_fireball0";
            _raise = FindAnimation(RaiseStaves) ?? _loop;
            _launch = FindAnimation(LaunchStaves) ?? _loop;

            CacheSound(MagicSchool.Fire, "StaffFireball");
            CacheSound(MagicSchool.Water, "StaffIceShards");
            CacheSound(MagicSchool.Wind, "StaffLightning");
        }

        private static string FindAnimation(string[] prefabs)
        {
            for (int i = 0; i < prefabs.Length; i++)
            {
                // Any missing link in the chain (prefab, ItemDrop, item data) gives null data, and
                // that staff is skipped.
                ItemDrop.ItemData.SharedData data = _database.GetItemPrefab(prefabs[i])?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                Attack attack = data?.m_attack;
                // CastAnimationRules.FirstTrigger derives one name from the attack's animation,
                // its chain levels and its random-animation flag. An empty result moves the search
                // on to the next staff.
                string animation = attack == null ? null : CastAnimationRules.FirstTrigger(attack.m_attackAnimation, attack.m_attackChainLevels, attack.m_attackRandomAnimations);
                if (!string.IsNullOrEmpty(animation))
                {
                    return animation;
                }
            }
            return null;
        }

        // The sound a real staff makes when it fires, so a spell borrowing its motions gets its voice too
        private static void CacheSound(MagicSchool school, string id)
        {
            ItemDrop.ItemData.SharedData data = _database.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // Four effect lists are tried in order: item trigger, attack trigger, item start,
            // attack start. The search stops at the first list that contains a sound; if none
            // does, the school gets no entry.
            if (CacheSoundList(school, data?.m_triggerEffect))
            {
                return;
            }
            if (CacheSoundList(school, data?.m_attack?.m_triggerEffect))
            {
                return;
            }
            if (CacheSoundList(school, data?.m_startEffect))
            {
                return;
            }
            CacheSoundList(school, data?.m_attack?.m_startEffect);
        }

        private static bool CacheSoundList(MagicSchool school, EffectList effects)
        {
            if (effects?.m_effectPrefabs == null)
            {
                return false;
            }
            List<EffectList.EffectData> sounds = new List<EffectList.EffectData>();
            for (int i = 0; i < effects.m_effectPrefabs.Length; i++)
            {
                EffectList.EffectData effect = effects.m_effectPrefabs[i];
                // Null, prefab-less and disabled entries are skipped.
                if (effect?.m_prefab == null || !effect.m_enabled)
                {
                    continue;
                }
                // An entry counts as a sound only if its prefab has an AudioSource or a ZSFX
                // somewhere under it, inactive children included. Purely visual effects are
                // therefore dropped.
                if (effect.m_prefab.GetComponentInChildren<AudioSource>(true) != null || effect.m_prefab.GetComponentInChildren<ZSFX>(true) != null)
                {
                    sounds.Add(effect);
                }
            }
            if (sounds.Count == 0)
            {
                return false;
            }
            // A new list holding only the filtered sound entries replaces any earlier entry for
            // this school.
            Sounds[school] = new EffectList { m_effectPrefabs = sounds.ToArray() };
            return true;
        }

        internal static string Animation(bool raise, bool launch)
        {
            Preload();
            // raise takes priority over launch; when both are false, the looping animation is
            // returned.
            return raise ? _raise : (launch ? _launch : _loop);
        }

        internal static void LaunchSound(Humanoid player, MagicSchool school)
        {
            // Returns with no sound when MagicFx.FiredProjectile reports true for this player in
            // the current frame.
            if (MagicFx.FiredProjectile(player, Time.frameCount))
            {
                return;
            }
            Preload();
            if (Sounds.TryGetValue(school, out EffectList effects) && effects.m_effectPrefabs != null)
            {
                for (int i = 0; i < effects.m_effectPrefabs.Length; i++)
                {
                    EffectList.EffectData effect = effects.m_effectPrefabs[i];
                    if (effect != null && effect.m_enabled && effect.m_prefab != null)
                    {
                        // Every usable entry is spawned by prefab name, so a school with several
                        // sound prefabs plays them all at once.
                        MagicFx.Visual(effect.m_prefab.name, MagicFxPosition(player), 1f);
                    }
                }
                // Returns even if no entry was usable, so a cached school never reaches the
                // fallback name below.
                return;
            }
            // Wind and Water get their own names; every other school gets "sfx_spear_throw".
            string fallback = school == MagicSchool.Wind ? "sfx_staff_lightning_fire" : (school == MagicSchool.Water ? "fx_iceshard_launch" : (school == MagicSchool.Fire ? "sfx_spear_throw" : "sfx_spear_throw"));
            MagicFx.Visual(fallback, MagicFxPosition(player), 1f);
        }

        private static Vector3 MagicFxPosition(Humanoid player)
        {
            // The point is 1.5 up from the player's root and 0.9 along the look direction. For
            // example, a player at the origin looking along +Z gives (0, 1.5, 0.9).
            return player.transform.position + Vector3.up * 1.5f + player.GetLookDir() * 0.9f;
        }

        internal static void Clear()
        {
            // A null _database fails the first check in Preload, which forces a full rebuild on
            // the next call.
            _database = null;
            _itemCount = 0;
            Sounds.Clear();
            _launch = null;
            _raise = null;
            _loop = null;
        }
    }
}
