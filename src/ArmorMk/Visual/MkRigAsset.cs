/*
 * Plain rig data: a source mesh, bone names indexed by bone-weight index, and joints with parent
 * names and rest positions.
 */
using System.Collections.Generic;
using PRIRONOR.ArmorMk.Equipment;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Visual
{
    internal sealed class MkRigAsset
    {
        internal Mesh Mesh;
        internal string[] Bones;
        internal readonly List<MkJoint> Joints = new List<MkJoint>();
    }

    internal sealed class MkJoint { internal string Name; internal string Parent; internal Vector3 Position; }
}
