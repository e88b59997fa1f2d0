/*
 * Scales the game camera's third-person offsets and distances by a factor from config and the
 * armor variant. It saves the original values so Clear can restore them. Set calls Clear first, so
 * factors never stack. With no variant, camera effects turned off or no camera, the settings stay
 * at their saved values.
 */
using HarmonyLib;
using PRIRONOR.ArmorMk.Configuration;
using PRIRONOR.ArmorMk.Equipment;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Visual
{
    internal sealed class MkCameraController
    {
        private static readonly AccessTools.FieldRef<GameCamera, float> Distance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
        private GameCamera _camera;
        private Vector3 _offset;
        private Vector3 _combat;
        private float _minimum;
        private float _maximum;
        private float _factor;

        internal void Set(MkVariant variant)
        {
            Clear();
            if (variant == null || !ArmorMkConfig.CameraEffects.Value || GameCamera.instance == null) return;
            _camera = GameCamera.instance;
            _offset = _camera.m_3rdOffset;
            _combat = _camera.m_3rdCombatOffset;
            _minimum = _camera.m_minDistance;
            _maximum = _camera.m_maxDistance;
            // Example: CameraScale 1.2 with a multiplier of 1.5 gives 1.8, clamped to the range
            // 0.5 to 3.
            _factor = Mathf.Clamp(ArmorMkConfig.CameraScale.Value * variant.SizeMultiplier, 0.5f, 3f);
            // The shoulder shift is added after scaling. A factor of 2 adds (1.1, 0.7, 0).
            Vector3 shoulder = new Vector3(0.55f, 0.35f, 0f) * _factor;
            _camera.m_3rdOffset = _offset * _factor + shoulder;
            _camera.m_3rdCombatOffset = _combat * _factor + shoulder;
            _camera.m_minDistance *= _factor;
            _camera.m_maxDistance *= _factor;
            // The live zoom distance is a private field, so it is scaled through the field ref.
            Distance(_camera) *= _factor;
        }

        internal void Clear()
        {
            // Returns at once when Set never applied changes.
            if (_camera == null) return;
            _camera.m_3rdOffset = _offset;
            _camera.m_3rdCombatOffset = _combat;
            _camera.m_minDistance = _minimum;
            _camera.m_maxDistance = _maximum;
            // The player may have zoomed in the meantime. The live distance is divided back and
            // clamped into the restored range.
            Distance(_camera) = Mathf.Clamp(Distance(_camera) / _factor, _minimum, _maximum);
            _camera = null;
        }
    }
}
