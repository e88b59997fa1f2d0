/*
 * Grants a player a timed guide-wisp status effect and, for the local player only, attaches a
 * floating light that also clears mist. TryApply adds or refreshes the status effect that
 * MagicGuideWispRegistration registered, overrides its time to live, then calls
 * MagicGuideWispVisual.Show, which builds the wisp object under the player once and reuses it on
 * later casts. GuideWispFollower bobs that object and pulses its light, and it destroys the object
 * when its own countdown ends or the object loses its parent. The status effect's Stop removes the
 * object early through Hide. Register must run first, because TryApply returns false while
 * ObjectDB does not know the effect.
 */
using HarmonyLib;
using PRIRONOR.Magic.Localization;
using UnityEngine;

namespace PRIRONOR.Magic.Execution
{
    internal static class MagicGuideWispExecutor
    {
        internal static bool TryApply(Player player, float duration)
        {
            // Zero, negative, NaN and infinite durations are rejected here, so the time to live
            // written below is always a finite positive number.
            if (player == null || player.IsDead() || ObjectDB.instance == null || duration <= 0f ||
                float.IsNaN(duration) || float.IsInfinity(duration)) return false;
            if (ObjectDB.instance.GetStatusEffect(GuideWispStatusEffect.Hash) == null) return false;
            var seMan = player.GetSEMan();
            if (seMan == null) return false;
            // This is read before adding, so a null result from AddStatusEffect counts as failure
            // only when the effect was not already running; a refresh of an existing wisp still
            // reports success.
            bool existing = seMan.HaveStatusEffect(GuideWispStatusEffect.Hash);
            var effect = seMan.AddStatusEffect(GuideWispStatusEffect.Hash, true);
            if (effect == null && !existing)
                return false;
            // The requested duration replaces the 300 seconds set at registration.
            if (effect != null) effect.m_ttl = duration;
            // Remote players get the status effect but no wisp object from this call; the visual
            // exists only on the local client.
            if (player == Player.m_localPlayer) MagicGuideWispVisual.Show(player, duration);
            return true;
        }
    }

    /// <summary>Shared visible guide Will-o'-the-wisp status effect.</summary>
    internal sealed class GuideWispStatusEffect : StatusEffect
    {
        internal const string EffectName = "MT_Magic_GuideWisp";
        internal static readonly int Hash = EffectName.GetStableHashCode();

        public override void Stop()
        {
            if (m_character is Player player && player == Player.m_localPlayer)
                MagicGuideWispVisual.Hide(player);
            base.Stop();
        }
    }

    internal static class MagicGuideWispVisual
    {
        internal static void Show(Player player, float duration)
        {
            if (player == null) return;
            // The search includes inactive children, so an existing wisp is reused instead of a
            // second one being stacked under the player.
            var follower = player.GetComponentInChildren<GuideWispFollower>(true);
            if (follower == null)
            {
                var root = new GameObject("PRIRONOR.Magic.GuideWisp");
                root.transform.SetParent(player.transform, false);
                // The offset is in player-local space: 0.55 to the right, 1.8 up and 0.35 behind.
                // The follower later reads this as its bob origin.
                root.transform.localPosition = new Vector3(0.55f, 1.8f, -0.35f);
                var ball = PRIRONOR.Magic.Execution.Vfx.MagicFx.Prefab("demister_ball");
                GameObject localBall = PRIRONOR.Magic.Execution.Vfx.MagicFx.LocalCopy(
                    ball, root.transform.position, Quaternion.identity);
                if (localBall != null)
                {
                    localBall.transform.SetParent(root.transform, false);
                    localBall.transform.localPosition = Vector3.zero;
                    // The visible ball is a copy of the prefab shrunk to 75%. Its force fields are
                    // removed and its own lights are switched off, so the only lighting comes from
                    // the light added to the root below.
                    localBall.transform.localScale = Vector3.one * 0.75f;
                    foreach (var field in localBall.GetComponentsInChildren<ParticleSystemForceField>(true))
                        Object.Destroy(field);
                    foreach (var ballLight in localBall.GetComponentsInChildren<Light>(true)) ballLight.enabled = false;
                }
                // Mist clearing comes from a separate copy of the prefab's Demister made by
                // PushMist, not from the visible ball.
                PushMist(ball, root.transform);
                var light = root.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 28f;
                light.intensity = 0.85f;
                light.color = new Color(1f, 0.92f, 0.78f);
                // A wide, shadowless point light. Its 0.85 intensity holds only until the
                // follower's first LateUpdate replaces it.
                light.shadows = LightShadows.None;
                // The follower is added last so that its Awake finds the Light added just before
                // and records the final local position as the bob origin.
                follower = root.AddComponent<GuideWispFollower>();
            }
            // Runs for both new and reused followers, so each cast restarts the visual countdown
            // at the new duration.
            follower.Refresh(duration);
        }

        /// <summary>
        /// Copies the prefab's <c>Demister</c> under <paramref name="parent"/> with network init disabled,
        /// hides its renderers and lights and removes every other behaviour, so only the mist clearing remains.
        /// </summary>
        private static void PushMist(GameObject ballPrefab, Transform parent)
        {
            if (ballPrefab == null) return;
            foreach (var script in ballPrefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!(script is Demister)) continue;
                bool previous = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                GameObject copy;
                // The finally block restores the global ZNetView flag even if Instantiate throws,
                // so later spawns are not left with network init disabled.
                try { copy = Object.Instantiate(script.gameObject, parent); }
                finally { ZNetView.m_forceDisableInit = previous; }
                copy.transform.localPosition = Vector3.zero;
                foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                foreach (var light in copy.GetComponentsInChildren<Light>(true)) light.enabled = false;
                foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!(behaviour is Demister)) Object.Destroy(behaviour);
                }
                // Only the first Demister found is copied.
                return;
            }
        }

        internal static void Hide(Player player)
        {
            if (player == null) return;
            var follower = player.GetComponentInChildren<GuideWispFollower>(true);
            // Destroying the follower's GameObject removes the whole wisp root, including the
            // ball, the mist copy and the light.
            if (follower != null) Object.Destroy(follower.gameObject);
        }
    }

    /// <summary>
    /// Animates the wisp root and keeps its own lifetime, separate from the status effect's timer.
    /// </summary>
    internal sealed class GuideWispFollower : MonoBehaviour
    {
        private Light _light;
        private Vector3 _origin;
        private float _remaining;
        /// <summary>
        /// Accumulated angle in radians that drives both the bob and the light pulse.
        /// </summary>
        private float _phase;

        private void Awake()
        {
            _light = GetComponent<Light>();
            _origin = transform.localPosition;
        }

        internal void Refresh(float duration)
        {
            _remaining = duration;
        }

        private void LateUpdate()
        {
            // If the wisp has been detached from the player, it removes itself instead of floating
            // in place.
            if (transform.parent == null)
            {
                Destroy(gameObject);
                return;
            }
            _remaining -= Time.deltaTime;
            // For example, Refresh(60) gives about 60 seconds of frames before this branch
            // destroys the wisp, unless Refresh is called again first.
            if (_remaining <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            // The phase advances 1.4 rad per second, giving a bob of ±0.12 m with a period of
            // about 4.5 seconds.
            _phase += Time.deltaTime * 1.4f;
            transform.localPosition = _origin + Vector3.up * (Mathf.Sin(_phase) * 0.12f);
            // Intensity oscillates between 0.83 and 1.07, 1.7 times faster than the bob.
            if (_light != null) _light.intensity = 0.95f + Mathf.Sin(_phase * 1.7f) * 0.12f;
        }
    }

    internal static class MagicGuideWispRegistration
    {
        /// <summary>
        /// Set only after a successful add, so a call made before Jotunn's ItemManager exists is
        /// retried on the next call.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            if (_registered || Jotunn.Managers.ItemManager.Instance == null) return;
            var status = ScriptableObject.CreateInstance<GuideWispStatusEffect>();
            status.name = GuideWispStatusEffect.EffectName;
            status.m_name = Tr.Token("status_guide_wisp_name");
            status.m_tooltip = Tr.Token("status_guide_wisp_description");
            status.m_ttl = 300f;
            var icon = PRIRONOR.Foundation.Public.Icons.IconService.GetIcon("hechizo_espiritu_guia");
            if (icon != null)
                status.m_icon = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f);
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(status, false));
            _registered = true;
        }
    }
}
