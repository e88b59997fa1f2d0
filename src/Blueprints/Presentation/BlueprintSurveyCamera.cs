/*
 * Temporarily turns the main game camera into an orbit camera around a target point. TryOpen
 * succeeds only when the GameCamera controller is enabled and the main camera is its transform or
 * a child of it. The constructor then saves the camera's local pose and the controller's enabled
 * flag, disables the controller and frames the given centre. Focus and Tick adjust target, yaw,
 * pitch and distance, and ApplyPose places the camera that far back along its view direction.
 * Dispose restores the saved state.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Blueprints.Presentation
{
    internal sealed class BlueprintSurveyCamera : IDisposable
    {
        private readonly GameCamera _controller;
        private readonly Camera _camera;
        private readonly bool _wasEnabled;
        private readonly Vector3 _savedLocalPosition;
        private readonly Quaternion _savedLocalRotation;
        private readonly Vector3 _anchor;
        private Vector3 _target;
        private float _yaw;
        private float _pitch = 55f;
        private float _distance;
        private bool _disposed;

        private BlueprintSurveyCamera(GameCamera controller, Camera camera, Vector3 center, float radius)
        {
            _controller = controller;
            _camera = camera;
            _wasEnabled = controller.enabled;
            _savedLocalPosition = camera.transform.localPosition;
            _savedLocalRotation = camera.transform.localRotation;
            _anchor = center;
            _yaw = camera.transform.eulerAngles.y;
            controller.enabled = false;
            Focus(center, radius);
        }

        internal static BlueprintSurveyCamera TryOpen(Vector3 center, float radius)
        {
            GameCamera controller = GameCamera.instance;
            Camera camera = Camera.main;
            if (controller == null || camera == null || !controller.enabled) return null;
            if (camera.transform != controller.transform && !camera.transform.IsChildOf(controller.transform)) return null;
            return new BlueprintSurveyCamera(controller, camera, center, radius);
        }

        internal void Focus(Vector3 center, float radius)
        {
            if (_disposed) return;
            // The target stays within 60 units of the opening centre, so a centre 100 units away
            // is pulled back to 60 along that direction. Distance is radius × 2.2 clamped to [8,
            // 100], so radius 10 gives 22 and radius 2 gives 8.
            _target = _anchor + Vector3.ClampMagnitude(center - _anchor, 60f);
            _distance = Mathf.Clamp(radius * 2.2f, 8f, 100f);
            ApplyPose();
        }

        internal void Tick(bool allowInput)
        {
            // With input disallowed, the pose is left exactly as it was.
            if (_disposed || _camera == null || _controller == null || !allowInput) return;
            bool changed = false;
            if (Input.GetMouseButton(1))
            {
                _yaw += Input.GetAxis("Mouse X") * 3f;
                _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * 3f, 10f, 88f);
                changed = true;
            }
            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.001f)
            {
                // Each wheel step scales distance by 0.88, or divides by it when scrolling the
                // other way, so 20 becomes 17.6. The minimum of 3 is below Focus's 8, which lets
                // the wheel zoom closer.
                _distance = Mathf.Clamp(_distance * Mathf.Pow(0.88f, wheel), 3f, 100f);
                changed = true;
            }
            // Movement keys work only while the right button is held, so otherwise only orbit or
            // zoom changes are applied.
            if (!Input.GetMouseButton(1))
            {
                if (changed) ApplyPose();
                return;
            }
            float right = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float forward = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            float upward = (Input.GetKey(KeyCode.E) ? 1f : 0f) - (Input.GetKey(KeyCode.Q) ? 1f : 0f);
            if (right != 0f || forward != 0f || upward != 0f)
            {
                // Rotating by yaw alone keeps W/S and A/D horizontal whatever the pitch, while E/Q
                // move straight up and down.
                Vector3 delta = Quaternion.Euler(0f, _yaw, 0f) * (Vector3.right * right + Vector3.forward * forward) + Vector3.up * upward;
                float speed = Mathf.Max(4f, _distance * 0.5f);
                // Normalizing keeps diagonals from moving faster. Capping the frame time at 0.1 s
                // limits a long frame to speed × 0.1 units.
                _target += delta.normalized * speed * Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                _target = _anchor + Vector3.ClampMagnitude(_target - _anchor, 60f);
                changed = true;
            }
            if (changed) ApplyPose();
        }

        private void ApplyPose()
        {
            if (_camera == null) return;
            Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            // Stepping back distance units along the view direction keeps the target at the centre
            // of the screen.
            _camera.transform.SetPositionAndRotation(_target - rotation * Vector3.forward * _distance, rotation);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_camera != null)
            {
                // The local pose is restored because the camera may be a child of the controller's
                // transform.
                _camera.transform.localPosition = _savedLocalPosition;
                _camera.transform.localRotation = _savedLocalRotation;
            }
            if (_controller != null) _controller.enabled = _wasEnabled;
        }
    }
}
