/*
 * Keeps a priority-ordered list of status-effect badge definitions and synchronises their active
 * state and timers through each actor's ZDO. Register turns each definition into an Entry with
 * precomputed hashes for status names, ZDO keys and sprites, and returns a lease that removes
 * those entries and destroys their sprites when disposed. The owning peer calls Publish to write
 * each badge's active flag and, while active, its end time and TTL. Any peer can then query Active
 * and Remaining. Signal entries are not written by Publish; they are read from their signal key.
 * Changed fires after each Register and lease disposal.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Presentation
{
    /// <summary>
    /// Registry of status-effect badges shown above actors. Owners publish
    /// badge state and timers through the actor's ZDO.
    /// </summary>
    public static class ActorEffectRegistry
    {
        internal static event Action Changed;
        /// <summary>
        /// Per-definition cache. Key is the ZDO bool key for the active flag, EndKey and TtlKey
        /// hold the timer, and CounterKey is cached for the last viewer whose counter was read.
        /// </summary>
        internal sealed class Entry
        {
            internal ActorEffectDefinition Definition;
            internal int[] Hashes;
            internal int Key;
            internal int EndKey;
            internal int TtlKey;
            internal bool Signal;
            internal string Family;
            internal UnityEngine.Sprite Sprite;
            internal UnityEngine.Sprite VariantSprite;
            internal int VariantKey;
            internal long CounterPlayer;
            internal int CounterKey;
        }

        /// <summary>
        /// Kept sorted by descending Priority; entries with equal priority stay in registration
        /// order.
        /// </summary>
        internal static readonly List<Entry> All = new List<Entry>();

        public static IDisposable Register(string owner, ActorEffectDefinition[] definitions)
        {
            if (string.IsNullOrEmpty(owner) || definitions == null)
                throw new ArgumentException("Effect badge provider is required.");
            var lease = new Lease();
            for (int i = 0; i < definitions.Length; i++)
            {
                ActorEffectDefinition definition = definitions[i];
                // The badge key comes from the definition's SignalKey when one is set, otherwise
                // from the owner and definition id. Setting a SignalKey also marks the entry as a
                // signal.
                var entry = new Entry
                {
                    Definition = definition,
                    Hashes = new int[definition.StatusNames.Length],
                    Signal = !string.IsNullOrEmpty(definition.SignalKey),
                    Family = ActorEffectFamilies.Icon(definition.IconId),
                    Key = (!string.IsNullOrEmpty(definition.SignalKey)
                        ? definition.SignalKey
                        : "PRIRONOR.Foundation.v2.EffectBadge." + owner + "." + definition.Id
                        ).GetStableHashCode()
                };
                // Timer keys always use the owner and id, even for signal entries.
                string timerPrefix = "PRIRONOR.Foundation.v2.EffectTimer."
                    + owner + "." + definition.Id;
                entry.EndKey = (timerPrefix + ".end").GetStableHashCode();
                entry.TtlKey = (timerPrefix + ".ttl").GetStableHashCode();
                for (int h = 0; h < entry.Hashes.Length; h++)
                    entry.Hashes[h] = definition.StatusNames[h].GetStableHashCode();
                entry.VariantKey = string.IsNullOrEmpty(definition.VariantSignalKey) ? 0
                    : definition.VariantSignalKey.GetStableHashCode();
                // Sprites are created only when the game is not headless, so on a headless process
                // Sprite and VariantSprite stay null.
                if (!Jotunn.Managers.GUIManager.IsHeadless())
                {
                    Texture2D icon = Public.Icons.IconService.GetIcon(entry.Family);
                    if (icon != null)
                        entry.Sprite = Sprite.Create(icon,
                            new Rect(0f, 0f, icon.width, icon.height),
                            new Vector2(0.5f, 0.5f));
                    if (!string.IsNullOrEmpty(definition.VariantIconId))
                    {
                        Texture2D variant = Public.Icons.IconService.GetIcon(
                            definition.VariantIconId);
                        if (variant != null)
                            entry.VariantSprite = Sprite.Create(variant,
                                new Rect(0f, 0f, variant.width, variant.height),
                                new Vector2(0.5f, 0.5f));
                    }
                }
                // The entry is inserted after every existing entry whose priority is at least as
                // high. For example, with priorities [5, 3], a new priority-3 entry goes last,
                // giving [5, 3, 3].
                int insert = 0;
                while (insert < All.Count && All[insert].Definition.Priority
                    >= definition.Priority) insert++;
                All.Insert(insert, entry);
                lease.Entries.Add(entry);
            }
            if (Changed != null) Changed();
            return lease;
        }

        internal static bool Has(SEMan manager, Entry entry)
        {
            for (int i = 0; i < entry.Hashes.Length; i++)
                if (manager.HaveStatusEffect(entry.Hashes[i])) return true;
            return false;
        }

        /// <summary>
        /// Returns 0 when there is no ZDO, no viewer, or no counter prefix; otherwise reads the
        /// integer stored under the prefix plus the viewer's player id.
        /// </summary>
        internal static int Counter(ZDO data, Entry entry, Player viewer)
        {
            if (data == null || viewer == null
                || string.IsNullOrEmpty(entry.Definition.CounterKeyPrefix))
                return 0;
            long player = viewer.GetPlayerID();
            // CounterKey 0 means not yet computed. The key is recomputed only when a different
            // viewer asks.
            if (entry.CounterKey == 0 || entry.CounterPlayer != player)
            {
                entry.CounterPlayer = player;
                entry.CounterKey = (entry.Definition.CounterKeyPrefix + player)
                    .GetStableHashCode();
            }
            return data.GetInt(entry.CounterKey, 0);
        }

        /// <summary>
        /// Only the peer whose session owns the ZDO writes to it.
        /// </summary>
        internal static void Publish(SEMan manager, ZDO data)
        {
            if (data == null || ZDOMan.instance == null
                || data.GetOwner() != ZDOMan.GetSessionID()) return;
            // With no status effects present, the method runs only on one frame in eight. Adding
            // the ZDO id spreads different actors across different frames.
            if (manager.GetStatusEffects().Count == 0
                && ((UnityEngine.Time.frameCount + (int)data.m_uid.ID) & 7) != 0) return;
            for (int i = 0; i < All.Count; i++)
            {
                Entry entry = All[i];
                // Signal entries and entries without status names are skipped, since Publish
                // cannot derive their state from status effects.
                if (entry.Signal || entry.Hashes.Length == 0) continue;
                bool value = Has(manager, entry);
                // Writes only on change, so unchanged state does not cause a ZDO update.
                if (data.GetBool(entry.Key, false) != value)
                    data.Set(entry.Key, value);
                if (value) PublishTimer(manager, data, entry);
            }
        }

        private static void PublishTimer(
            SEMan manager, ZDO data, Entry entry)
        {
            if (ZNet.instance == null) return;
            for (int i = 0; i < entry.Hashes.Length; i++)
            {
                StatusEffect effect = manager.GetStatusEffect(entry.Hashes[i]);
                if (effect == null || effect.m_ttl <= 0f) continue;
                // The end time is the network time plus the remaining lifetime. For example, with
                // TTL 10, elapsed duration 4 and current time 100, the end is 106. Only the first
                // listed effect with a positive TTL is used.
                float end = (float)(ZNet.instance.GetTimeSeconds()
                    + Math.Max(0f, effect.m_ttl - effect.GetDuration()));
                // Drift tolerances of 0.25 s for the end time and 0.01 for the TTL limit rewrites
                // caused by per-frame jitter.
                if (Math.Abs(data.GetFloat(entry.EndKey, 0f) - end) > 0.25f)
                    data.Set(entry.EndKey, end);
                if (Math.Abs(data.GetFloat(entry.TtlKey, 0f) - effect.m_ttl) > 0.01f)
                    data.Set(entry.TtlKey, effect.m_ttl);
                break;
            }
        }

        /// <summary>
        /// -1 means no timer to show: the entry is a signal or native stagger, there is no network,
        /// or no TTL has been published.
        /// </summary>
        internal static float Remaining(ZDO data, Entry entry)
        {
            if (data == null || entry.Signal || entry.Definition.NativeStagger
                || ZNet.instance == null) return -1f;
            float ttl = data.GetFloat(entry.TtlKey, 0f);
            if (ttl <= 0f) return -1f;
            // Fraction of the TTL left, clamped to 0–1. For example, end 106, current time 101 and
            // TTL 10 give 0.5.
            return Mathf.Clamp01((data.GetFloat(entry.EndKey, 0f)
                - (float)ZNet.instance.GetTimeSeconds()) / ttl);
        }

        /// <summary>
        /// Native stagger reads the actor directly and signals read the ZDO flag. Non-owners read
        /// the published flag, while the owner checks its live status effects.
        /// </summary>
        internal static bool Active(Character actor, ZDO data, Entry entry)
        {
            if (entry.Definition.NativeStagger) return actor.IsStaggering();
            if (entry.Signal) return data != null && data.GetBool(entry.Key, false);
            if (!actor.IsOwner()) return data != null && data.GetBool(entry.Key, false);
            return Has(actor.GetSEMan(), entry);
        }

        private sealed class Lease : IDisposable
        {
            internal readonly List<Entry> Entries = new List<Entry>();
            /// <summary>
            /// Removes this lease's entries, destroys their sprites, then raises Changed once.
            /// </summary>
            public void Dispose()
            {
                for (int i = 0; i < Entries.Count; i++)
                {
                    All.Remove(Entries[i]);
                    if (Entries[i].Sprite != null) UnityEngine.Object.Destroy(Entries[i].Sprite);
                    if (Entries[i].VariantSprite != null) UnityEngine.Object.Destroy(Entries[i].VariantSprite);
                }
                Entries.Clear();
                if (Changed != null) Changed();
            }
        }
    }
}
