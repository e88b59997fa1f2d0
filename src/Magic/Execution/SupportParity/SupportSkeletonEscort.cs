/*
 * Marks skeleton legion summons, trims their random weapon pool to the class stored on them, and
 * makes each one follow its summoner. Restore handles an existing body: it runs only when the ZDO
 * carries the mt_legion flag, then calls Attach before ApplyClass. Attach adds the escort
 * component and clears the loot tables. The component's Update then finds the summoner again
 * through the mt_summoner ZDO value.
 */
namespace PRIRONOR.Magic.Execution.SupportParity
{
    using System.Collections.Generic;
    using UnityEngine;

    internal sealed class SupportSkeletonEscort : MonoBehaviour
    {
        private ZNetView _view;
        private MonsterAI _ai;
        /// <summary>
        /// Time.time before which Update does nothing; it throttles the follow check to once per
        /// second.
        /// </summary>
        private float _next;

        internal const string ClassKey = "MT_SkeletonClass";

        internal static void Restore(Character body)
        {
            ZNetView v = body != null ? body.GetComponent<ZNetView>() : null;
            ZDO z = v != null ? v.GetZDO() : null;
            if (z == null || !z.GetBool("mt_legion")) return;
            Attach(body.gameObject);
            // A missing MT_SkeletonClass value reads as 0, which ApplyClass treats as no class and
            // leaves the weapons unchanged.
            ApplyClass(body.gameObject, z.GetInt(ClassKey));
        }

        internal static void ApplyClass(GameObject go, int skeletonClass)
        {
            // keep only the weapons that match the class, told apart by the item's skill type
            Humanoid h = go != null ? go.GetComponent<Humanoid>() : null;
            if (h == null || h.m_randomWeapon == null || skeletonClass == 0) return;
            // Class 2 keeps only bows; any other non-zero class keeps only non-bow weapons. For
            // example, [sword, bow] becomes [bow] for class 2 and [sword] for class 1.
            bool bow = skeletonClass == 2;
            List<GameObject> keep = new List<GameObject>();
            foreach (GameObject prefab in h.m_randomWeapon)
            {
                ItemDrop id = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (id == null) continue;
                bool isBow = id.m_itemData.m_shared.m_skillType == Skills.SkillType.Bows;
                if (isBow == bow) keep.Add(prefab);
            }
            if (keep.Count == 0 && bow && ObjectDB.instance != null)
            {
                // no bow among the prefab's weapons: fall back to the skeleton_bow item
                GameObject fallback = ObjectDB.instance.GetItemPrefab("skeleton_bow");
                if (fallback != null) keep.Add(fallback);
            }
            // If nothing matched, the array is left as it was, so a non-bow class with only bows
            // keeps its bows.
            if (keep.Count > 0) h.m_randomWeapon = keep.ToArray();
        }

        internal static void Attach(GameObject go)
        {
            if (go == null) return;
            if (go.GetComponent<SupportSkeletonEscort>() == null) go.AddComponent<SupportSkeletonEscort>();
            // summons carry no reward value: clear the loot tables
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            if (drop != null) drop.m_drops.Clear();
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            // Only the owning peer reassigns the follow target, so peers do not each issue their
            // own.
            if (_ai == null || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
            // An existing follow target is never replaced; the summoner is only set when the
            // skeleton follows no one.
            if (_ai.GetFollowTarget() != null) return;
            Player summoner = Player.GetPlayer(_view.GetZDO().GetLong("mt_summoner"));
            if (summoner == null || summoner.IsDead()) return;
            _ai.SetFollowTarget(summoner.gameObject);
        }
    }
}
