/*
 * Draws the stance overlay for one player. It is built lazily on the first State call with
 * positive seconds and then driven every LateUpdate. State stores the charge fraction and end
 * time, plays the audio code and enables the component. LateUpdate hides everything once time runs
 * out, the player dies, staggers, teleports or unequips fists. While blocking it shows the frame
 * and four cells; otherwise it shows the knuckles when charged or just released. One
 * MaterialPropertyBlock tints every renderer. Nothing is built while FistBastionModel.Surface is
 * null.
 */
using PRIRONOR.Weapons.Presentation;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Fists
{
    // A local/remote overlay: a guard frame with four charge cells in front of
    // the body and knuckles on both hands.
    internal sealed class FistBastionVisual : MonoBehaviour
    {
        internal static void ClearMaterial()
        {
            FistBastionModel.Clear();
        }
        private static readonly int Tint = Shader.PropertyToID("_Color");
        private readonly MeshRenderer[] _plates = new MeshRenderer[4];
        private readonly MeshRenderer[] _hands = new MeshRenderer[2];
        private MeshRenderer _frame;
        private MaterialPropertyBlock _properties;
        private FistBastionAudio _audio;
        private Player _player;
        private Transform _root;
        private float _until;
        private float _changed;
        private float _fraction;
        private float _releaseUntil;
        private bool _built;

        internal void State(Player player, float fraction, float seconds, int sound)
        {
            _player = player;
            // Built only when turning on, so a zero-seconds update on an unbuilt visual does
            // nothing.
            if (!_built && seconds > 0f)
            {
                Build();
            }
            if (!_built)
            {
                return;
            }

            _fraction = fraction;
            _until = Time.time + seconds;
            _changed = Time.time;
            if (sound == 3)
            {
                // A release keeps the knuckles visible for 0.45 s even after the fraction falls to
                // zero.
                _releaseUntil = Time.time + 0.45f;
            }
            // Hide also resets the _until value set just above.
            if (seconds <= 0f)
            {
                Hide();
            }
            else
            {
                enabled = true;
            }
            if (sound > 0)
            {
                _audio?.Play(sound);
            }
        }

        private void Build()
        {
            if (FistBastionModel.Surface == null)
            {
                return;
            }

            _properties = new MaterialPropertyBlock();
            var rootObject = new GameObject("MT_FistBastionBlender");
            _root = rootObject.transform;
            _root.SetParent(transform, false);
            // The root sits about 1.05 m up and 0.75 m in front of the body.
            _root.localPosition = new Vector3(0f, 1.05f, 0.75f);
            _audio = new FistBastionAudio(_player, _root);
            _frame = Create("BastionForgedFrame", _root, FistBastionModel.Frame);
            for (int index = 0; index < _plates.Length; index++)
            {
                _plates[index] = Create("BastionChargeCell", _root, FistBastionModel.Cell(index));
            }

            VisEquipment equipment = _player.GetVisEquipment();
            if (equipment != null)
            {
                if (equipment.m_leftHand != null)
                {
                    _hands[0] = Create("BastionKnuckles", equipment.m_leftHand, FistBastionModel.Knuckles);
                }
                if (equipment.m_rightHand != null)
                {
                    _hands[1] = Create("BastionKnuckles", equipment.m_rightHand, FistBastionModel.Knuckles);
                }
            }
            _built = true;
            // Build leaves everything hidden and disabled, and State re-enables the component
            // right after when seconds is positive.
            Hide();
        }

        private static MeshRenderer Create(string name, Transform parent, Mesh mesh)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = FistBastionModel.Surface;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            return renderer;
        }

        private void LateUpdate()
        {
            if (!_built || _player == null)
            {
                Hide();
                return;
            }
            if (Time.time >= _until || _player.IsDead() || _player.IsTeleporting() ||
                _player.IsStaggering() || !FistRuntime.Equipped(_player))
            {
                Hide();
                return;
            }

            bool drawEffects = SwordPresentationConfig.SlashEffects;
            bool guarding = drawEffects && _player.IsBlocking();
            bool show = drawEffects && (_fraction > 0f || Time.time < _releaseUntil) && !guarding;
            // A flash that decays from 1 to 0 over 0.24 s after each State call. Example: 0.12 s
            // later it is 0.5.
            float refresh = Mathf.Clamp01(1f - (Time.time - _changed) / 0.24f);
            _frame.enabled = guarding;
            _properties.SetColor(Tint, new Color(1f + refresh * 0.3f, 1f + refresh * 0.2f, 1f, 0.66f + 0.2f * _fraction));
            _frame.SetPropertyBlock(_properties);
            _root.localScale = Vector3.one * (1f + refresh * 0.018f);
            for (int index = 0; index < _plates.Length; index++)
            {
                _plates[index].enabled = guarding;
                // Example: a fraction of 0.6 fills the cells as 1, 1, 0.4 and 0.
                float cell = Mathf.Clamp01(_fraction * _plates.Length - index);
                _properties.SetColor(Tint, new Color(1f + refresh * 0.4f, 1f + refresh * 0.2f, 1f,
                    0.035f + cell * 0.29f + refresh * 0.045f));
                _plates[index].SetPropertyBlock(_properties);
            }
            // Knuckle alpha runs from 0.38 at no charge to 0.83 at full charge.
            float power = 0.38f + _fraction * 0.45f;
            _properties.SetColor(Tint, new Color(1f + refresh * 0.8f, 1f + refresh * 0.5f, 1f + refresh * 0.25f, power));
            for (int index = 0; index < _hands.Length; index++)
            {
                if (_hands[index] != null)
                {
                    // Knuckles are drawn only when not guarding, so they never show together with
                    // the frame.
                    _hands[index].enabled = show;
                    _hands[index].SetPropertyBlock(_properties);
                }
            }
        }

        internal void Hide()
        {
            ResetVisuals();
            enabled = false;
        }

        private void ResetVisuals()
        {
            _until = _releaseUntil = 0f;
            _audio?.Stop();
            if (_frame != null)
            {
                _frame.enabled = false;
            }
            for (int index = 0; index < _plates.Length; index++)
            {
                if (_plates[index] != null)
                {
                    _plates[index].enabled = false;
                }
            }
            for (int index = 0; index < _hands.Length; index++)
            {
                if (_hands[index] != null)
                {
                    _hands[index].enabled = false;
                }
            }
        }

        private void OnDisable()
        {
            ResetVisuals();
        }

        private void OnDestroy()
        {
            if (_root != null)
            {
                Destroy(_root.gameObject);
            }
            // Knuckles are parented to the hand bones, outside the root, so they are destroyed on
            // their own.
            for (int index = 0; index < _hands.Length; index++)
            {
                if (_hands[index] != null)
                {
                    Destroy(_hands[index].gameObject);
                }
            }
        }
    }
}
