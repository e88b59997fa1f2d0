/*
 * Shows a static Mk model on an armor stand in place of its body renderer when a slot's visual
 * hash matches one of two known names. Refresh picks the variant, and Clear removes the model and
 * puts back the body's earlier enabled state. Clear also runs when the component is disabled or
 * destroyed.
 */
using PRIRONOR.ArmorMk.Equipment;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Visual
{
    internal sealed class MkArmorStandVisual : MonoBehaviour
    {
        private GameObject _model;
        private MkVariant _variant;
        private Renderer _body;
        private bool _bodyEnabled;

        internal void Refresh(ArmorStand stand)
        {
            MkVariant selected = null;
            // Null slots are skipped. The last slot whose hash matches decides the variant, and
            // slots with other hashes leave the earlier pick in place.
            for (int i = 0; i < stand.m_slots.Count; ++i)
            {
                if (stand.m_slots[i] == null) continue;
                int hash = stand.m_slots[i].m_visualHash;
                if (hash == ("MT_ArmaduraMk1").GetStableHashCode()) selected = MkVariant.MarkI;
                if (hash == ("MT_ArmaduraMk2").GetStableHashCode()) selected = MkVariant.MarkII;
            }

            // An unchanged selection returns here, so repeated calls don't rebuild the model.
            if (selected == _variant) return;
            Clear();
            if (selected == null || stand.m_visEquipment == null) return;

            _variant = selected;
            _body = stand.m_visEquipment.m_bodyModel;
            // The body's enabled state is saved so Clear can restore it instead of forcing it on.
            _bodyEnabled = _body != null && _body.enabled;
            _model = MkStaticModel.Attach(stand.m_visEquipment.transform, selected.ModelPrefix, MkStaticModel.Parts, 1.9f);
            if (_body != null) _body.enabled = false;
        }

        private void Clear()
        {
            if (_model != null) Destroy(_model);
            if (_body != null) _body.enabled = _bodyEnabled;
            _model = null;
            _variant = null;
            _body = null;
        }

        private void OnDisable() { Clear(); }
        private void OnDestroy() { Clear(); }
    }
}
