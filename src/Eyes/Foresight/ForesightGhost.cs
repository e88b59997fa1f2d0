/*
 * Short-lived capsule markers placed where a threatening creature stands. Spawn takes a pooled
 * ghost or builds one, copies the creature's position and rotation and arms a 1.2 s expiry; each
 * ghost's Update recycles it on expiry into a pool of up to four, destroying the rest.
 * ActiveGhosts and Pool are static and shared by every ghost, and DisposePool empties both.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Eyes.Foresight
{
    public sealed class ForesightGhost : MonoBehaviour
    {
        private static readonly List<ForesightGhost> ActiveGhosts = new(4);
        private static readonly Queue<ForesightGhost> Pool = new(4);
        /// <summary>
        /// One material built lazily and shared by all ghosts.
        /// </summary>
        private static Material _ghostMaterial;

        private float _expireTime;

        public static void Spawn(Character target, string trigger, float distance)
        {
            // Once MaxConcurrentSilhouettes are shown, new spawns are dropped, not queued.
            if (target == null || ActiveGhosts.Count >= ForesightRules.MaxConcurrentSilhouettes)
            {
                return;
            }

            var ghost = Pool.Count > 0 ? Pool.Dequeue() : CreateGhostObject();

            // Unity's overloaded null check also catches a pooled ghost whose object has been
            // destroyed.
            if (ghost == null)
            {
                return;
            }

            ghost.transform.position = target.transform.position;
            ghost.transform.rotation = target.transform.rotation;
            ghost._expireTime = Time.time + 1.2f;
            ghost.gameObject.SetActive(true);

            ActiveGhosts.Add(ghost);
        }

        private static ForesightGhost CreateGhostObject()
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.name = "MT_ForesightGhost";
            // The collider is removed so the marker does not collide or take physics hits.
            Destroy(go.GetComponent<Collider>());
            var ghost = go.AddComponent<ForesightGhost>();

            if (_ghostMaterial == null)
            {
                _ghostMaterial = new Material(
                    Shader.Find("Custom/Lit") ??
                    Shader.Find("Standard")
                )
                {
                    color = new Color(1f, 0.78f, 0.15f, 0.35f)
                };
            }

            go.GetComponent<Renderer>().sharedMaterial = _ghostMaterial;

            return ghost;
        }

        private void Update()
        {
            if (Time.time >= _expireTime)
            {
                Recycle();
            }
        }

        private void Recycle()
        {
            ActiveGhosts.Remove(this);
            gameObject.SetActive(false);

            // The pool holds at most four idle ghosts; extra ones are destroyed.
            if (Pool.Count < 4)
            {
                Pool.Enqueue(this);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        public static void ClearAll()
        {
            // Walks backwards because Recycle removes each ghost from this same list.
            for (var i = ActiveGhosts.Count - 1; i >= 0; i--)
            {
                ActiveGhosts[i].Recycle();
            }

            ActiveGhosts.Clear();
        }

        public static void DisposePool()
        {
            ClearAll();

            while (Pool.Count > 0)
            {
                var ghost = Pool.Dequeue();

                if (ghost != null && ghost.gameObject != null)
                {
                    Destroy(ghost.gameObject);
                }
            }
        }
    }
}
