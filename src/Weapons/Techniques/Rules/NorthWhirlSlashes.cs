/*
 * Lays out twelve fixed slash planes around a centre and counts how many of them a spherical
 * target touches. Rotation folds the facing yaw into one 60-degree step, Orientation places each
 * plane from that angle, and Hits tests an offset against each plane in turn.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Rules {
    /// <summary>Shared geometry for North's Wrath's fixed, rotating cuts.</summary>
    internal static class NorthWhirlSlashes {
        internal const int Count=12;
        internal const float ArcDegrees=150f;
        internal const float Thickness=0.35f;
        internal const float Share=0.25f;

        internal static float Rotation(Vector3 forward) {
            // The six slices repeat every 60 degrees, so only yaw modulo 60 matters; a yaw of 130
            // degrees gives 10.
            return Mathf.Repeat(Mathf.Atan2(forward.x,forward.z)*Mathf.Rad2Deg,60f);
        }

        internal static Quaternion Orientation(int index,float rotation) {
            // Indices 0 to 5 sit at slice*60 and tilt one way; indices 6 to 11 are shifted a
            // further 30 degrees and tilt the opposite way.
            int slice=index%6;
            float tilt=35f+20f*(slice%2); // 35/55 degrees, alternated.
            return index<6
                ? Quaternion.Euler(0f,rotation+slice*60f,0f)
                    * Quaternion.Euler(-tilt,0f,0f)
                : Quaternion.Euler(0f,rotation+30f+slice*60f,0f)
                    * Quaternion.Euler(tilt,0f,0f);
        }

        internal static int Hits(Vector3 offset,float targetRadius,float domeRadius,float rotation) {
            int result=0;
            for(int i=0;i<Count;i++) {
                // Moves the offset into the slash's own frame, so z is the distance from the cut
                // plane and x/y lie within it.
                Vector3 local=Quaternion.Inverse(Orientation(i,rotation))*offset;
                if(Mathf.Abs(local.z)>targetRadius+Thickness) continue;
                float sideways=Mathf.Sqrt(local.x*local.x+local.y*local.y);
                if(sideways>domeRadius+targetRadius) continue;
                // The arc widens by the target's angular half-size, and inside the target radius
                // the whole circle counts. A radius of 1 at 2 sideways adds 30 degrees, so angles
                // up to 105 are accepted.
                float expansion=sideways>targetRadius
                    ? Mathf.Asin(Mathf.Clamp01(targetRadius/sideways))*Mathf.Rad2Deg : 180f;
                if(Mathf.Abs(Mathf.Atan2(local.x,local.y)*Mathf.Rad2Deg)<=ArcDegrees*0.5f+expansion) result++;
            }
            return result;
        }
    }
}
