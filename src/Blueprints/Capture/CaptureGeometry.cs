/*
 * Tests whether world positions lie inside a capture region placed at an origin and turned by a
 * yaw about the vertical axis. CaptureVolume checks its bounds once, caches the inverse yaw
 * rotation and moves each point into volume-local coordinates. It then passes the local x, y and z
 * to CaptureVolumeRules.Contains, which applies the test for the chosen shape.
 */
using UnityEngine;
namespace PRIRONOR.Blueprints.Capture {
 internal readonly struct CaptureVolume {
  internal Vector3 Origin { get; } internal float Yaw { get; } internal CaptureShape Shape { get; }
  internal float Radius { get; } internal float Below { get; } internal float Above { get; }
  internal Quaternion InverseRotation { get; }
  internal CaptureVolume(Vector3 origin, float yaw, CaptureShape shape, float radius, float below, float above) {
   // Accepted ranges are radius in (0, 60], below and above in [0, 120] and a shape value from 0
   // to 2, all finite; anything else throws ArgumentOutOfRangeException.
   if (!CaptureVolumeRules.IsFinite(origin.x)||!CaptureVolumeRules.IsFinite(origin.y)||
    !CaptureVolumeRules.IsFinite(origin.z)||!CaptureVolumeRules.IsFinite(yaw)||
    !CaptureVolumeRules.IsFinite(radius)||radius<=0f||radius>60f||
    !CaptureVolumeRules.IsFinite(below)||below<0f||below>120f||
    !CaptureVolumeRules.IsFinite(above)||above<0f||above>120f||(int)shape<0||(int)shape>2)
    throw new System.ArgumentOutOfRangeException("radius", "Invalid capture volume.");
   Origin=origin;Yaw=yaw;Shape=shape;Radius=radius;Below=below;Above=above;
   // Caching the inverse of the yaw turn lets ToLocal and the capture code undo the volume's
   // rotation with a single multiply.
   InverseRotation=Quaternion.Inverse(Quaternion.Euler(0,yaw,0));
  }
  internal Vector3 ToLocal(Vector3 position) { return InverseRotation*(position-Origin); }
  internal bool Contains(Vector3 position) {
   Vector3 local=ToLocal(position);
   return CaptureVolumeRules.Contains(Shape,local.x,local.y,local.z,Radius,Below,Above);
  }
 }
 internal static class CaptureVolumeRules {
  internal static bool IsFinite(float value) { return !float.IsNaN(value)&&!float.IsInfinity(value); }
  internal static bool Contains(CaptureShape shape,float x,float y,float z,float radius,float below,float above) {
   if (!IsFinite(x)||!IsFinite(y)||!IsFinite(z)||!IsFinite(radius)||!IsFinite(below)||!IsFinite(above)||
    radius<=0f||below<0f||above<0f) return false;
   // A sphere ignores below and above, and the squares are summed in double; for example (3, 0, 4)
   // with radius 5 gives 25 <= 25, which is inside.
   if (shape==CaptureShape.Sphere) return (double)x*(double)x+(double)y*(double)y+(double)z*(double)z<=(double)radius*(double)radius;
   // Box and cylinder share this vertical band, which runs from -below to above around the origin.
   if (y<-below||y>above) return false;
   // The box has a square footprint that extends radius on each side of the origin along local x
   // and z.
   if (shape==CaptureShape.Box) return System.Math.Abs(x)<=radius && System.Math.Abs(z)<=radius;
   // Any shape value that is not handled above returns false.
   return shape==CaptureShape.Cylinder && (double)x*(double)x+(double)z*(double)z<=(double)radius*(double)radius;
  }
 }
}
