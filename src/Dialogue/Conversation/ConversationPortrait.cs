/*
 * Renders a close-up of the conversation NPC's face into a small off-screen texture. One camera,
 * render texture and point light are held statically and are created on the first StartPortrait. A
 * component on the camera's object moves the camera every LateUpdate and switches the light on
 * only around this camera's render. StopPortrait disables these without destroying them; Release
 * destroys them.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Dialogue.Conversation
{
    /// Cámara de conversación: se coloca delante de la cara del NPC y pinta su
    /// RenderTexture, que se ofrece por Texture mientras la cámara está activa.
    public sealed class ConversationPortrait : MonoBehaviour
    {
        private const int Width = 304;
        private const int Height = 376;
        private const float Distance = 0.95f;
        private const float FieldOfView = 32f;
        private const float HeadOffset = 0.06f;
        /// <summary>
        /// Reads the Character's non-public m_head field by name; HeadPoint uses it only to decide
        /// whether the head point can be used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Transform> HeadRef =
            AccessTools.FieldRefAccess<Character, Transform>("m_head");
        private static Camera _camera;
        private static RenderTexture _renderTexture;
        private static Light _light;
        private static Character _npc;

        /// <summary>
        /// Null whenever the camera is off, so a stopped portrait offers no texture.
        /// </summary>
        public static Texture Texture
        {
            get { return _camera != null && _camera.enabled ? _renderTexture : null; }
        }

        /// <summary>
        /// Reuses the camera from an earlier conversation; it is created only when none exists.
        /// </summary>
        public static void StartPortrait(Character npc)
        {
            _npc = npc;
            if (_camera == null) Create();
            _camera.enabled = true;
            PositionCamera();
        }

        private static void Create()
        {
            var holder = new GameObject("MT_ConversationPortrait");
            // The holder survives scene loads, so the objects stay until Release destroys them.
            DontDestroyOnLoad(holder);
            _camera = holder.AddComponent<Camera>();
            _camera.enabled = false;
            holder.AddComponent<ConversationPortrait>();
            // 16-bit depth buffer. The aspect below is 304 / 376 ≈ 0.81, which matches the texture
            // so the face is not stretched.
            _renderTexture = new RenderTexture(Width, Height, 16) { name = "MT_Retrato" };
            _camera.targetTexture = _renderTexture;
            _camera.aspect = (float)Width / Height;
            _camera.fieldOfView = FieldOfView;
            // The near and far planes limit the render to a few units around the face.
            _camera.nearClipPlane = 0.05f;
            _camera.farClipPlane = 6f;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.09f, 0.08f, 0.07f, 1f);
            // El retrato lleva su propia luz para que la cara no sea una
            // silueta oscura.
            var lightHolder = new GameObject("LuzRetrato");
            lightHolder.transform.SetParent(holder.transform, false);
            lightHolder.transform.localPosition = new Vector3(-0.15f, 0.18f, 0f);
            _light = lightHolder.AddComponent<Light>();
            _light.enabled = false;
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.93f, 0.84f);
            _light.intensity = 1.6f;
            _light.range = 2f;
            _light.shadows = LightShadows.None;
            _light.renderMode = LightRenderMode.ForcePixel;
        }

        public static void StopPortrait()
        {
            _npc = null;
            if (_camera != null) _camera.enabled = false;
            DisableLight();
        }

        internal static void Release()
        {
            StopPortrait();
            if (_camera != null) Destroy(_camera.gameObject);
            // Destroying the camera's object also removes its child light; the texture is released
            // and destroyed separately.
            if (_renderTexture != null)
            {
                _renderTexture.Release();
                Destroy(_renderTexture);
            }
            _camera = null;
            _renderTexture = null;
            _light = null;
        }

        private void LateUpdate()
        {
            if (_camera != null && _camera.enabled) PositionCamera();
        }

        /// <summary>
        /// Places the camera 0.95 units in front of the NPC along its facing, at head height plus
        /// 0.06, and turns it back toward that point. A missing or destroyed NPC stops the portrait
        /// instead.
        /// </summary>
        private static void PositionCamera()
        {
            if (_npc == null || _camera == null)
            {
                StopPortrait();
                return;
            }
            var point = HeadPoint(_npc) + Vector3.up * HeadOffset;
            _camera.transform.position = point + _npc.transform.forward * Distance;
            _camera.transform.LookAt(point);
        }

        /// <summary>
        /// Uses the game's head point when a head transform is set, otherwise the eye transform's
        /// position.
        /// </summary>
        private static Vector3 HeadPoint(Character npc)
        {
            if (HeadRef.Invoke(npc) != null) return npc.GetHeadPoint();
            if (npc.m_eye != null) return npc.m_eye.position;
            // Sin cabeza ni ojos declarados se toma lo alto del collider y,
            // si no lo hay, una altura fija sobre los pies.
            var collider = npc.GetComponent<Collider>();
            if (collider != null)
                return new Vector3(npc.transform.position.x, collider.bounds.max.y - 0.15f, npc.transform.position.z);
            return npc.transform.position + Vector3.up * 1.6f;
        }

        /// <summary>
        /// Unity calls OnPreCull and OnPostRender on scripts attached to a camera's object.
        /// Lighting only between the two keeps the portrait light out of the other cameras.
        /// </summary>
        private void OnPreCull()
        {
            if (_light != null) _light.enabled = _npc != null;
        }

        private void OnPostRender()
        {
            DisableLight();
        }

        /// <summary>
        /// A disabled component gets no post-render call, so the light is switched off here as
        /// well.
        /// </summary>
        private void OnDisable()
        {
            DisableLight();
        }

        private static void DisableLight()
        {
            if (_light != null) _light.enabled = false;
        }
    }
}
