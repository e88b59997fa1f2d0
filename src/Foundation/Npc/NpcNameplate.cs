/*
 * Lays out and voices NPC speech, and holds the arithmetic for NPC vitals snapshots. Harmony
 * patches on Chat strip the topic and large size from non-player speech, play the speaker's idle
 * sound, and attach a layout view to a matching speech row. After the game updates its speech
 * stack, every view reflows to sit clear of the NPC's nameplate while staying below the HUD top.
 * The static rule classes hold pure layout and vitals-publishing math.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Presentation;

namespace PRIRONOR.Foundation.Npc
{
    internal static class NpcNameplateLayoutRules
    {
        internal static float NameLift(float barTop, float currentBottom, float appliedLift)
        {
            // Subtracting the lift already applied recovers the row's unshifted bottom; the result
            // is the lift needed to clear the bar top by 6, never negative. For barTop 100 and
            // bottom 98 with 4 applied: 100 + 6 - 94 = 12.
            return Math.Max(0f, barTop + 6f - (currentBottom - appliedLift));
        }

        internal static float LevelDrop(
            float barBottom, float currentTop, float appliedDrop)
        {
            // The downward mirror of NameLift with a margin of 4, never positive. For barBottom 50
            // and top 60 with -2 applied: 50 - 4 - 62 = -16.
            return Math.Min(0f, barBottom - 4f - (currentTop - appliedDrop));
        }
    }

    /// <summary>
    /// Keeps NPC speech above the unique vitals bar.
    /// Only NPC-owned speech rows are moved; player speech is untouched.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "SetNpcText")]
    internal static class NpcSpeechLayoutPatch
    {
        private static readonly AccessTools.FieldRef<Chat, List<Chat.NpcText>>
            Texts = AccessTools.FieldRefAccess<Chat, List<Chat.NpcText>>("m_npcTexts");

        private static void Prefix(GameObject talker, ref string topic, ref bool large)
        {
            // Only Character talkers that are not players are altered; other talkers keep the
            // game's values.
            Character actor = talker == null ? null : talker.GetComponent<Character>();
            if (actor == null || actor.IsPlayer()) return;
            // Drop the topic and shrink the text to normal chat size.
            topic = string.Empty;
            large = false;
        }

        private static void Postfix(Chat __instance, GameObject talker, string text,
            float cullDistance)
        {
            // Headless instances skip both the voice and the layout work.
            if (talker == null || GUIManager.IsHeadless()) return;
            if (!string.IsNullOrEmpty(text))
                talker.GetComponent<NpcSpeechVoice>()?.Play(cullDistance);
            Character actor = talker.GetComponent<Character>();
            // Layout is attached only for actors with a nameplate view or whose prefab name starts
            // with MT_.
            if (actor == null || (!NameplateHudPatch.TryGetView(actor, out _)
                                  && !Utils.GetPrefabName(talker).StartsWith("MT_",
                                      StringComparison.Ordinal))) return;
            List<Chat.NpcText> npcTexts = Texts(__instance);
            // Scanned from the end, so the last row for this talker gets the view; an existing
            // view on that row is reused and rebound.
            for (int i = npcTexts.Count - 1; i >= 0; i--)
            {
                if (npcTexts[i].m_go != talker || npcTexts[i].m_gui == null) continue;
                NpcSpeechLayoutView layout = npcTexts[i].m_gui.GetComponent<NpcSpeechLayoutView>();
                if (layout == null) layout = npcTexts[i].m_gui.AddComponent<NpcSpeechLayoutView>();
                layout.Bind(actor);
                return;
            }
        }
    }

    /// <summary>
    /// Reflow after Valheim has placed the whole text stack.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "UpdateNpcTexts")]
    internal static class NpcSpeechPositionPatch
    {
        private static void Postfix() { NpcSpeechLayoutView.ReflowAll(); }
    }

    internal sealed class NpcSpeechLayoutView : MonoBehaviour
    {
        /// <summary>
        /// Every bound view, reflowed together after each Chat.UpdateNpcTexts; entries leave in
        /// OnDestroy or Clear.
        /// </summary>
        private static readonly List<NpcSpeechLayoutView> Views = new List<NpcSpeechLayoutView>();
        private readonly Vector3[] _corners = new Vector3[4];
        private Character _actor;
        private RectTransform _rect;
        private Vector2 _basePosition;
        private Vector2 _appliedPosition;
        private bool _registered;

        internal void Bind(Character actor)
        {
            _actor = actor;
            _rect = transform as RectTransform;
            // The current anchored position becomes both base and last-applied, so the first
            // reflow starts from the game's placement. Rebinding updates the actor and base
            // without adding a duplicate entry.
            _basePosition = _appliedPosition = _rect.anchoredPosition;
            if (_registered) return;
            Views.Add(this);
            _registered = true;
        }

        internal static void ReflowAll()
        {
            for (int i = 0; i < Views.Count; i++) Views[i].Reflow();
        }

        private void Reflow()
        {
            if (_actor == null || _rect == null || !_rect.gameObject.activeInHierarchy) return;
            // If another NPC mod changes this row afterward, its new position is
            // the fresh base; never snap that external change back to our record.
            NameplateBadgeView view;
            bool hasView = NameplateHudPatch.TryGetView(_actor, out view);
            bool hasName = hasView && view.HasIdentityRows;
            // A position that differs from the one last applied came from elsewhere and becomes
            // the new base.
            if (_rect.anchoredPosition != _appliedPosition)
                _basePosition = _rect.anchoredPosition;
            _rect.anchoredPosition = _basePosition;
            if (hasView && (hasName
                || ActorEffectBadgeView.HasVisibleRow(_actor)))
            {
                Transform parent = _rect.parent;
                // Whatever TopIn leaves in _corners is overwritten by this row's corners on the
                // next line, and later by the root's corners.
                float barTop = view.TopIn(parent, _corners);
                _rect.GetWorldCorners(_corners);
                float currentBottom = float.PositiveInfinity, currentTop = float.NegativeInfinity;
                for (int i = 0; i < _corners.Length; i++)
                {
                    float y = parent.InverseTransformPoint(_corners[i]).y;
                    currentBottom = Mathf.Min(currentBottom, y);
                    currentTop = Mathf.Max(currentTop, y);
                }
                // Lift keeps the row bottom 12 above the bar top, then is capped so the row top
                // stays 8 below the root's top, never going negative. For bar top 200, bottom 190,
                // top 240 and root top 255: a lift of 22 would reach 262, so it becomes 255 - 8 -
                // 240 = 7.
                float lift = Mathf.Max(0f, barTop + 12f - currentBottom);
                RectTransform root = _rect.root as RectTransform;
                if (root != null)
                {
                    root.GetWorldCorners(_corners);
                    float hudTop = float.NegativeInfinity, hudBottom = float.PositiveInfinity;
                    for (int i = 0; i < _corners.Length; i++)
                    {
                        float y = parent.InverseTransformPoint(_corners[i]).y;
                        hudTop = Mathf.Max(hudTop, y);
                        hudBottom = Mathf.Min(hudBottom, y);
                    }
                    if (currentTop + lift > hudTop - 8f)
                        lift = Mathf.Max(0f, hudTop - 8f - currentTop);
                }
                _rect.anchoredPosition += Vector2.up * lift;
            }
            // Recorded even when no lift applies, so the next reflow can tell an outside move from
            // its own.
            _appliedPosition = _rect.anchoredPosition;
        }

        internal static void Clear()
        {
            // Unity defers Destroy, so the list is cleared here instead of waiting for each
            // OnDestroy.
            for (int i = Views.Count - 1; i >= 0; i--)
                if (Views[i] != null) Destroy(Views[i]);
            Views.Clear();
        }

        private void OnDestroy() { Views.Remove(this); }
    }

    internal sealed class NpcSpeechVoice : MonoBehaviour
    {
        private BaseAI _ai;
        private Character _body;
        private float _readyAt;

        private void Awake()
        {
            _ai = GetComponent<BaseAI>();
            _body = GetComponent<Character>();
        }

        internal void Play(float range)
        {
            // Plays the body's idle sound only within range of the local player, at most once per
            // second. Range is compared squared, so a range of 20 means 400.
            Player listener = Player.m_localPlayer;
            if (_ai == null || _body == null || _body.IsDead() || listener == null
                || Time.time < _readyAt) return;
            if ((listener.transform.position - transform.position).sqrMagnitude > range * range)
                return;
            _readyAt = Time.time + 1f;
            _ai.m_idleSound.Create(transform.position, transform.rotation, null, 1f, -1,
                default(ZDOID));
        }
    }

    internal static class NpcVitalSnapshotRules
    {
        internal static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static bool ShouldPublish(
            float shown, float previousMax, float previousRegen,
            float current, float max, float regen)
        {
            // Non-finite new values never publish. A non-finite previous snapshot, a changed max
            // or regen, or crossing zero always does. Otherwise the change must reach 1% of max
            // and at least 0.5: max 200 needs 2, so 150 to 148.5 is held back.
            if (!IsFinite(current) || !IsFinite(max) || !IsFinite(regen)) return false;
            if (!IsFinite(shown) || !IsFinite(previousMax) || !IsFinite(previousRegen)) return true;
            if (previousMax != max || previousRegen != regen) return true;
            if (shown > 0f != current > 0f) return true;
            return Math.Abs(shown - current) >= Math.Max(0.5f, max * 0.01f);
        }

        internal static float Estimate(
            float current, float max, float regen, float publishedAt, float now)
        {
            // Projects regen over the time since publishing, in doubles, and clamps to 0..max. A
            // bad current or max gives 0, and a publish time later than now counts as no elapsed
            // time. Current 40 with regen 5 gives 60 after 4 seconds; after 20 seconds it caps at
            // max 100.
            if (!IsFinite(current) || !IsFinite(max) || max <= 0f) return 0f;
            double predicted = current;
            if (IsFinite(regen) && regen > 0f && IsFinite(publishedAt) && IsFinite(now))
                predicted += regen * Math.Max(0d, (double)now - (double)publishedAt);
            return (float)Math.Max(0d, Math.Min((double)max, predicted));
        }
    }
}
