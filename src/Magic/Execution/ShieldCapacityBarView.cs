/*
 * Keeps at most one component per local player that records the minor shield and support parity
 * status effects bound to it. The component is enabled only while at least one of them is bound.
 * Attach returns null unless the plugin is active and the character is the local, owned player in
 * a game that is not headless; it reuses an existing component. Every live view sits in a static
 * list, so ClearAll can flag, unbind and destroy them all. A flagged view makes Attach return
 * null.
 */
using Jotunn.Managers;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Kernel;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution
{
    internal sealed class ShieldCapacityBarView : MonoBehaviour
    {
        /// <summary>
        /// Awake and OnDestroy keep this list in step with live components.
        /// </summary>
        private static readonly List<ShieldCapacityBarView> Views = new List<ShieldCapacityBarView>();
        private Player _player;
        private MinorShieldStatusEffect _minor;
        private SupportParityStatusEffect _support;
        private bool _cleared;

        private const bool ShowAsBar = false;

        private static readonly Color ShieldColor = new Color(0.55f, 0.8f, 1f, 1f);

        private void Awake()
        {
            Views.Add(this);
        }

        private void OnDestroy()
        {
            Views.Remove(this);
        }

        internal static void ClearAll()
        {
            for (int i = Views.Count - 1; i >= 0; i--)
            {
                ShieldCapacityBarView view = Views[i];
                if (view == null)
                {
                    continue;
                }
                // The flag makes Attach refuse this view while its destruction is still pending.
                view._cleared = true;
                view.enabled = false;
                view._minor = null;
                view._support = null;
                view._player = null;
                Destroy(view);
            }
            // Destroy runs OnDestroy later, so the list is emptied explicitly here.
            Views.Clear();
        }

        internal static ShieldCapacityBarView Attach(Character character)
        {
            if (MTMagicPlugin.Current == null || !MTMagicPlugin.Current.isActiveAndEnabled)
            {
                return null;
            }
            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || GUIManager.IsHeadless())
            {
                return null;
            }

            ShieldCapacityBarView view = player.GetComponent<ShieldCapacityBarView>();
            if (view == null)
            {
                view = player.gameObject.AddComponent<ShieldCapacityBarView>();
            }
            // GetComponent can still return a view that ClearAll has flagged but that has not been
            // destroyed yet, and such a view is never handed out again.
            if (view._cleared)
            {
                return null;
            }

            view._player = player;
            view.enabled = true;
            return view;
        }

        internal void Bind(MinorShieldStatusEffect effect)
        {
            _minor = effect;
            enabled = true;
        }

        internal void Bind(SupportParityStatusEffect effect)
        {
            _support = effect;
            enabled = true;
        }

        internal void Release(MinorShieldStatusEffect effect)
        {
            // The slot is cleared only when the released effect is the one bound, so a late
            // release of an older effect leaves a newer binding in place.
            if (_minor == effect)
            {
                _minor = null;
            }
            // Enabled again only if the other slot still holds an effect.
            enabled = _minor != null || _support != null;
        }

        internal void Release(SupportParityStatusEffect effect)
        {
            if (_support == effect)
            {
                _support = null;
            }
            enabled = _minor != null || _support != null;
        }

        private void Update()
        {
        }
    }
}
