using System.Collections.Generic;
using TMPro;
using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Foundation.Npc
{
    /// <summary>
    /// Sits on one enemy HUD entry: hands its name label to the nameplate providers every frame and,
    /// while the vitals bar shows, keeps the name above it and the level rows below it.
    /// </summary>
    internal sealed class NameplateBadgeView : MonoBehaviour
    {
        private static readonly List<NameplateBadgeView> Views = new List<NameplateBadgeView>();
        private readonly Vector3[] _corners = new Vector3[4];
        private Character _actor;
        private TMP_Text _label;
        private NpcVitalsView _vitals;
        private RectTransform[] _levels;
        private float[] _drops;
        private float _lift;

        internal bool HasIdentityRows =>
            _label != null && _label.gameObject.activeInHierarchy && !string.IsNullOrEmpty(_label.text);

        internal void Bind(Character actor, TMP_Text label, NpcVitalsView vitals, params RectTransform[] levels)
        {
            _actor = actor;
            _label = label;
            _vitals = vitals;
            _levels = levels;
            _drops = new float[levels.Length];
            Views.Add(this);
        }

        internal static void RenderAll()
        {
            // Walks backwards because a provider may destroy a view mid-loop.
            for (int i = Views.Count - 1; i >= 0; i--)
                if (Views[i] != null) Views[i].Render();
        }

        private void Render()
        {
            if (_actor == null || _label == null) return;
            NameplateRegistry.Render(_actor, _label);
            Place(_vitals != null && _vitals.IsShown);
        }

        /// <summary>
        /// Moves the name and level rows by the change from what was applied last, so a row moved
        /// by someone else keeps that move.
        /// </summary>
        private void Place(bool bar)
        {
            RectTransform name = _label.rectTransform;
            float lift = bar ? NpcNameplateLayoutRules.NameLift(Edge(_vitals.Bounds, name.parent, _corners, true),
                Edge(name, name.parent, _corners, false), _lift) : 0f;
            name.anchoredPosition += Vector2.up * (lift - _lift);
            _lift = lift;
            for (int i = 0; i < _levels.Length; i++)
            {
                if (_levels[i] == null) continue;
                float drop = bar ? NpcNameplateLayoutRules.LevelDrop(Edge(_vitals.Bounds, _levels[i].parent, _corners, false),
                    Edge(_levels[i], _levels[i].parent, _corners, true), _drops[i]) : 0f;
                _levels[i].anchoredPosition += Vector2.up * (drop - _drops[i]);
                _drops[i] = drop;
            }
        }

        /// <summary>
        /// Top of the name label, of what hangs on it (such as the effect row) and of a shown vitals
        /// bar, in the local space of parent.
        /// </summary>
        internal float TopIn(Transform parent, Vector3[] corners)
        {
            float top = float.NegativeInfinity;
            if (_label != null)
                foreach (RectTransform rect in _label.GetComponentsInChildren<RectTransform>())
                    top = Mathf.Max(top, Edge(rect, parent, corners, true));
            if (_vitals != null && _vitals.IsShown) top = Mathf.Max(top, Edge(_vitals.Bounds, parent, corners, true));
            return top;
        }

        private static float Edge(RectTransform rect, Transform space, Vector3[] corners, bool top)
        {
            rect.GetWorldCorners(corners);
            float edge = top ? float.NegativeInfinity : float.PositiveInfinity;
            for (int i = 0; i < corners.Length; i++)
            {
                float y = space.InverseTransformPoint(corners[i]).y;
                edge = top ? Mathf.Max(edge, y) : Mathf.Min(edge, y);
            }
            return edge;
        }

        internal static void Clear()
        {
            for (int i = Views.Count - 1; i >= 0; i--)
                if (Views[i] != null) Destroy(Views[i]);
            Views.Clear();
        }

        private void OnDestroy()
        {
            // A label that outlives the view gets its rows back where they were.
            if (_label != null) Place(false);
            Views.Remove(this);
            NameplateHudPatch.Forget(_actor, this);
        }
    }
}
