/*
 * Ties one retain of a named model asset to this component's lifetime. Initialize or Awake,
 * whichever first sees a non-empty name, takes the retain, and OnDestroy gives it back.
 */
using UnityEngine;

namespace PRIRONOR.Guild.Models
{
    internal sealed class GuildModelAssetLifetime : MonoBehaviour
    {
        [SerializeField]
        private string _modelName;

        [System.NonSerialized]
        private bool _retained;

        internal void Initialize(string modelName)
        {
            _modelName = modelName;
            Retain();
        }

        private void Awake()
        {
            Retain();
        }

        private void Retain()
        {
            if (!_retained && !string.IsNullOrEmpty(_modelName))
                _retained = GuildModelAssets.TryRetain(_modelName);
        }

        private void OnDestroy()
        {
            if (!_retained)
                return;
            _retained = false;
            GuildModelAssets.Release(_modelName);
        }
    }
}
