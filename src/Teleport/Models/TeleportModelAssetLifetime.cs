/*
 * Holds one reference on a named model asset for as long as its GameObject lives. Retain is tried
 * from both Initialize and Awake, and the _retained flag stops a second TryRetain. OnDestroy
 * releases only when a retain succeeded.
 */
using UnityEngine;

namespace PRIRONOR.Teleport.Models
{
    internal sealed class TeleportModelAssetLifetime : MonoBehaviour
    {
        [SerializeField] private string _modelName;
        /// <summary>
        /// Not serialized, so an instantiated copy starts unretained and takes its own reference in
        /// Awake from the copied model name.
        /// </summary>
        [System.NonSerialized] private bool _retained;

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
            if (_retained || string.IsNullOrEmpty(_modelName)) return;
            _retained = TeleportModelAssets.TryRetain(_modelName);
        }

        private void OnDestroy()
        {
            if (!_retained) return;
            _retained = false;
            TeleportModelAssets.Release(_modelName);
        }
    }
}
