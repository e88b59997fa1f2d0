/*
 * Shares NPC vital values over the network and adds helpers for NPC weapon state and for private
 * Valheim AI members. NpcVitals stores the current value, maximum, regeneration rate and timestamp
 * of each vital kind in the actor's ZDO. Only the owning instance of a non-player writes these
 * values; readers estimate the present value from that snapshot and the elapsed network time.
 * NpcVitals also combines registered always-show rules behind a short per-instance cache.
 * NpcWeaponReadiness reads hand and hidden-item fields through ValheimAi, whose Harmony field
 * references and method delegates reach non-public members.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
    public static class NpcVitals
    {
        /// <summary>
        /// The four key arrays are parallel and indexed by the integer value of NpcVitalKind, so
        /// one kind's current, max, regen and time keys share an index.
        /// </summary>
        static readonly int[] CurrentKeys = { "mt_vit_st".GetStableHashCode(), "mt_vit_mp".GetStableHashCode(), "mt_vit_tk".GetStableHashCode() };
        static readonly int[] MaxKeys = { "mt_vit_st_m".GetStableHashCode(), "mt_vit_mp_m".GetStableHashCode(), "mt_vit_tk_m".GetStableHashCode() };
        static readonly int[] RegenKeys = { "mt_vit_st_r".GetStableHashCode(), "mt_vit_mp_r".GetStableHashCode(), "mt_vit_tk_r".GetStableHashCode() };
        static readonly int[] TimeKeys = { "mt_vit_st_t".GetStableHashCode(), "mt_vit_mp_t".GetStableHashCode(), "mt_vit_tk_t".GetStableHashCode() };
        static readonly List<Func<Character, bool>> AlwaysShowRules = new List<Func<Character, bool>>();
        /// <summary>
        /// Keyed by Unity instance id, so each answer belongs to one live object, not to its
        /// networked identity.
        /// </summary>
        static readonly Dictionary<int, CachedAnswer> AlwaysShowCache = new Dictionary<int, CachedAnswer>(128);
        const float AlwaysShowCacheSeconds = 0.2f;
        /// <summary>
        /// When the cache is full it is emptied completely rather than evicting single entries.
        /// </summary>
        const int AlwaysShowCacheLimit = 1024;

        public static void Publish(Character actor, NpcVitalKind kind, float current, float max,
            float regenPerSecond = 0f)
        {
            int k = (int)kind;
            // An out-of-range kind or any non-finite input is dropped silently, without writing
            // anything.
            if (k < 0 || k >= CurrentKeys.Length || !NpcVitalSnapshotRules.IsFinite(current)
                || !NpcVitalSnapshotRules.IsFinite(max) || !NpcVitalSnapshotRules.IsFinite(regenPerSecond))
            {
                return;
            }
            // Players are excluded, and only the owner of the network view writes, so clients
            // never overwrite each other's snapshots.
            ZNetView view = actor != null && !(actor is Player) ? actor.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null)
            {
                return;
            }
            ZDO z = view.GetZDO();
            // Sanitizes the inputs: a negative max becomes 0, current is clamped into [0, max]
            // (120 against a max of 100 is stored as 100), and a negative regeneration rate
            // becomes 0.
            max = Mathf.Max(0f, max);
            current = Mathf.Clamp(current, 0f, max);
            regenPerSecond = Mathf.Max(0f, regenPerSecond);
            float now = (float)ZNet.instance.GetTimeSeconds();
            float previousMax = z.GetFloat(MaxKeys[k]);
            // Compares the new values against the extrapolated present value, not the raw stored
            // one, so regeneration since the last write counts as already applied.
            if (!NpcVitalSnapshotRules.ShouldPublish(Read(z, k, now), previousMax,
                z.GetFloat(RegenKeys[k]), current, max, regenPerSecond))
            {
                return;
            }
            z.Set(CurrentKeys[k], current);
            // Only the max is written conditionally. Current, rate and timestamp are always
            // rewritten together, so readers extrapolate from a matching set.
            if (previousMax != max) { z.Set(MaxKeys[k], max); }
            z.Set(RegenKeys[k], regenPerSecond);
            z.Set(TimeKeys[k], now);
        }
        public static bool TryGet(Character actor, NpcVitalKind kind, out float current, out float max)
        {
            current = max = 0f;
            ZNetView view = actor != null ? actor.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return false;
            }
            // Unlike Publish, this works for players and non-owners. Without ZNet, a NaN time is
            // passed to the estimate.
            return TryRead(view.GetZDO(), kind,
                ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : float.NaN,
                out current, out max);
        }

        internal static bool TryRead(ZDO data, NpcVitalKind kind, float now, out float current, out float max)
        {
            current = max = 0f;
            int k = (int)kind;
            if (data == null || k < 0 || k >= CurrentKeys.Length)
            {
                return false;
            }
            max = data.GetFloat(MaxKeys[k]);
            // A max of zero or less, or a non-finite max, means nothing usable was published: the
            // method returns false with both outputs at zero.
            if (!NpcVitalSnapshotRules.IsFinite(max) || max <= 0f)
            {
                max = 0f;
                return false;
            }
            current = Read(data, k, now);
            return true;
        }
        public static IDisposable RegisterAlwaysShow(Func<Character, bool> rule)
        {
            if (rule == null) { throw new ArgumentNullException("rule"); }
            AlwaysShowRules.Add(rule);
            // The cache is dropped so that a new rule affects answers immediately, not after the
            // cached answers expire.
            AlwaysShowCache.Clear();
            return new Lease(rule);
        }
        public static bool AlwaysShow(Character actor)
        {
            // Players, dead actors and null never reach the cache or the rules.
            if (actor == null || actor is Player || actor.IsDead()) { return false; }
            float now = Time.unscaledTime;
            int id = actor.GetInstanceID();
            CachedAnswer cached;
            // Answers are reused for 0.2 seconds of unscaled time. Example: an answer computed at
            // 10.0 serves calls until 10.2 and is recomputed at 10.2.
            if (AlwaysShowCache.TryGetValue(id, out cached) && now < cached.Until) { return cached.Value; }

            bool answer = false;
            // The rules are combined with OR: the loop stops at the first rule that returns true,
            // and later rules are not called.
            for (int i = 0; i < AlwaysShowRules.Count && !answer; i++) { answer = AlwaysShowRules[i](actor); }
            if (AlwaysShowCache.Count >= AlwaysShowCacheLimit) { AlwaysShowCache.Clear(); }
            AlwaysShowCache[id] = new CachedAnswer { Value = answer, Until = now + AlwaysShowCacheSeconds };
            return answer;
        }
        /// <summary>
        /// Returns the stored current value, advanced by the stored rate from the stored timestamp
        /// up to now.
        /// </summary>
        static float Read(ZDO data, int k, float now)
        {
            float max = data.GetFloat(MaxKeys[k]);
            float cur = data.GetFloat(CurrentKeys[k]);
            float rate = data.GetFloat(RegenKeys[k]);
            return NpcVitalSnapshotRules.Estimate(cur, max, rate, data.GetFloat(TimeKeys[k]), now);
        }

        sealed class Lease : IDisposable
        {
            Func<Character, bool> _rule;
            internal Lease(Func<Character, bool> rule) { _rule = rule; }
            public void Dispose()
            {
                if (_rule != null)
                {
                    // Removes the first matching delegate instance. Nulling _rule makes a repeated
                    // Dispose a no-op.
                    AlwaysShowRules.Remove(_rule);
                    AlwaysShowCache.Clear();
                }
                _rule = null;
            }
        }

        struct CachedAnswer { internal bool Value; internal float Until; }
    }

    public static class NpcWeaponReadiness
    {
        public static bool HandsEmpty(Humanoid body)
        {
            return ValheimAi.RightItem(body) == null && ValheimAi.LeftItem(body) == null;
        }

        public static bool HasSheathed(Humanoid body)
        {
            return ValheimAi.HiddenRightItem(body) != null || ValheimAi.HiddenLeftItem(body) != null;
        }

        public static bool HoldsShield(Humanoid body)
        {
            ItemDrop.ItemData left = ValheimAi.LeftItem(body);
            return left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        public static bool HoldsMeleeWeapon(Humanoid body)
        {
            // Checks the right hand first and falls back to the left. Items without an attack,
            // shields, bows, crossbows and the two magic skills do not count as melee; for
            // example, a staff that uses ElementalMagic returns false.
            ItemDrop.ItemData item = ValheimAi.RightItem(body) ?? ValheimAi.LeftItem(body);
            if (item == null || item.m_shared.m_attack == null) { return false; }
            Skills.SkillType skill = item.m_shared.m_skillType;
            return item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                && skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows
                && skill != Skills.SkillType.ElementalMagic && skill != Skills.SkillType.BloodMagic;
        }

        public static bool NeedsDraw(Humanoid body)
        {
            if (body == null || body.IsPlayer()) { return false; }
            // A draw is only considered when both hands are empty and at least one item is
            // sheathed. The rule also receives whether the body carries an NpcSheathedFighter
            // component.
            if (!HandsEmpty(body) || !HasSheathed(body)) { return false; }
            return NpcWeaponRules.NeedsDraw(
                true,
                true,
                body.GetComponent<NpcSheathedFighter>() != null);
        }

        public static bool EnsureDrawn(Humanoid body)
        {
            // Returns false even after asking the owner to show its hand items. A later call
            // returns true once the hands hold items again and NeedsDraw turns false.
            if (!NeedsDraw(body)) { return true; }
            if (body.IsOwner()) { ValheimAi.ShowHandItems(body, false, true); }
            return false;
        }

        public static void Sheathe(Humanoid body)
        {
            // Only the owner hides items, and only for a non-player that has something in hand.
            if (body == null || body.IsPlayer() || HandsEmpty(body) || !body.IsOwner()) { return; }
            body.HideHandItems(false, true);
        }
    }

    public static class ValheimAi
    {
        /// <summary>
        /// Each reference binds to a private field by name when the class initializes, so the names
        /// must match the game's fields exactly.
        /// </summary>
        public static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        public static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        public static readonly AccessTools.FieldRef<MonsterAI, float> TimeSinceAttacking =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceAttacking");
        public static readonly AccessTools.FieldRef<BaseAI, bool> Alerted =
            AccessTools.FieldRefAccess<BaseAI, bool>("m_alerted");
        public static readonly AccessTools.FieldRef<Character, bool> Blocking =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        public static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        public static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimator =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        public static readonly AccessTools.FieldRef<Character, ZNetView> View =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        public static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        public static readonly AccessTools.FieldRef<Humanoid, float> TimeSinceLastAttack =
            AccessTools.FieldRefAccess<Humanoid, float>("m_timeSinceLastAttack");
        public static readonly AccessTools.FieldRef<Humanoid, bool> CurrentAttackIsSecondary =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        /// <summary>
        /// Binds to the overload with these exact parameter types. The first delegate argument is
        /// the BaseAI instance the call runs on.
        /// </summary>
        public static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo", new Type[]
                    { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        public static readonly Action<BaseAI, Vector3> LookAt =
            AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
                AccessTools.Method(typeof(BaseAI), "LookAt", new Type[] { typeof(Vector3) }));
        public static readonly Action<BaseAI, bool> SetAlerted =
            AccessTools.MethodDelegate<Action<BaseAI, bool>>(
                AccessTools.Method(typeof(BaseAI), "SetAlerted"));
        public static readonly Action<MonsterAI, Character> SetTarget =
            AccessTools.MethodDelegate<Action<MonsterAI, Character>>(
                AccessTools.Method(typeof(MonsterAI), "SetTarget"));
        public static readonly Action<Humanoid, bool, bool> ShowHandItems =
            AccessTools.MethodDelegate<Action<Humanoid, bool, bool>>(
                AccessTools.Method(typeof(Humanoid), "ShowHandItems",
                    new Type[] { typeof(bool), typeof(bool) }));
        public static readonly Func<Humanoid, bool> HaveQueuedChain =
            AccessTools.MethodDelegate<Func<Humanoid, bool>>(
                AccessTools.Method(typeof(Humanoid), "HaveQueuedChain"));
    }
}
