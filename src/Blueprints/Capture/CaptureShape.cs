/*
 * Three capture shapes, pinned to the explicit values 0, 1 and 2.
 */
namespace PRIRONOR.Blueprints.Capture
{
    internal enum CaptureShape
    {
        Box = 0,
        Cylinder = 1,
        Sphere = 2,
    }
}
