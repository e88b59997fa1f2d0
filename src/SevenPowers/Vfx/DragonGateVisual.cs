/*
 * Shows one shared, lazily loaded dragon gate model at a given pose for a set time, spinning it
 * slowly about its own axis before hiding it. A failed load is remembered, so later calls return
 * false at once without retrying and callers can draw something else.
 */
using UnityEngine;

namespace PRIRONOR.SevenPowers.Vfx
{
    /// <summary>Puerta de Dragón: el modelo 3D embebido, mostrado un tiempo y girando despacio.</summary>
    public sealed class DragonGateVisual : MonoBehaviour
    {
        private const float Scale = 0.55f;
        private const float DegreesPerSecond = 20f;
        private static DragonGateVisual _instance;
        private static bool _missingModel;
        private float _until;
        public static bool Show(Vector3 position, Quaternion rotation, float seconds)
        {
            if (_missingModel) return false;
            if (_instance == null)
            {
                var go = Monument.EmbeddedObjModel.CreateLoose(typeof(DragonGateVisual).Assembly, "puerta_dragon");
                if (go == null) { _missingModel = true; return false; }
                go.transform.localScale = Vector3.one * Scale; DontDestroyOnLoad(go); _instance = go.AddComponent<DragonGateVisual>();
            }
            // The model is tilted 90 degrees about X relative to the given rotation. A new call
            // moves the same instance and restarts its timer.
            _instance.transform.SetPositionAndRotation(position, rotation * Quaternion.Euler(90f, 0f, 0f));
            _instance._until = Time.time + seconds; _instance.gameObject.SetActive(true); return true;
        }
        /// <summary>
        /// At 20 degrees per second, a 3 second showing turns the model 60 degrees.
        /// </summary>
        private void Update() { if (Time.time >= _until) gameObject.SetActive(false); else transform.Rotate(0f, DegreesPerSecond * Time.deltaTime, 0f, Space.Self); }
        private void OnDestroy() { if (_instance == this) _instance = null; }
    }
}
