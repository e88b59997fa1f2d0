/*
 * Value struct for one blueprint piece: prefab id, category, info text, and the float groups Px to
 * Pz, Rx to Rw and Sx to Sz.
 */
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Construction
{
    public struct BlueprintPiece
    {
        public string PrefabId;
        public string Category;
        public string Info;
        public float Px;
        public float Py;
        public float Pz;
        public float Rx;
        public float Ry;
        public float Rz;
        public float Rw;
        public float Sx;
        public float Sy;
        public float Sz;
    }
}
