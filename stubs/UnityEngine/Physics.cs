// Stand-in for the Unity engine's physics (UnityEngine.PhysicsModule): no simulation; casts and overlaps test the
// colliders' world bounds, and a Rigidbody keeps its velocity and moves its transform on each fixed step.
using System;
using System.Collections.Generic;
using System.Linq;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("assembly_valheim")]

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public partial class PhysicMaterial : Object { public float dynamicFriction { get; set; } public float staticFriction { get; set; } public float bounciness { get; set; } }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Unlike Unity, whose bounds box the collider's real shape, this base gives a box at the
        /// transform's position as large as its lossyScale; every cast and overlap here tests such
        /// axis-aligned bounds rather than shapes.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.Scale(transform.lossyScale, Vector3.one));
        /// <summary>
        /// Both return the nearest point on the bounds box, where Unity's ClosestPoint uses the
        /// collider's own shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Physics.RayBounds(this, ray, maxDistance, out hit);
    }
    public partial class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale)); }
    public partial class SphereCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * radius * 2f * transform.lossyScale.x); }
    public partial class CapsuleCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public int direction { get; set; } = 1; public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(radius * 2f, height, radius * 2f)); }
    public partial class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }
    public partial class TerrainCollider : Collider { }
    public partial class CharacterController : Collider { public float height { get; set; } = 2f; public float radius { get; set; } = 0.5f; public Vector3 center { get; set; } public bool isGrounded => true; public CollisionFlags Move(Vector3 m) { transform.position += m; return CollisionFlags.None; } }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>Set by a body whose owner moves it itself (a character): the fixed step leaves it alone.</summary>
        internal bool m_ownerMoves;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        /// <summary>
        /// Gravity and drag are never applied: the fixed step only moves free bodies by velocity
        /// times the step, while Unity also adds Physics.gravity to bodies with useGravity.
        /// </summary>
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.position + centerOfMass;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            // Velocity changes at once, so it shows the force as soon as it is read; Unity changes
            // velocity only in its next simulation step.
            switch (mode) { case ForceMode.Force: velocity += f / mass * Time.fixedDeltaTime; break; case ForceMode.Acceleration: velocity += f * Time.fixedDeltaTime; break; case ForceMode.Impulse: velocity += f / mass; break; default: velocity += f; break; }
        }
        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));
        public void AddRelativeForce(Vector3 f) => AddForce(transform.TransformDirection(f));
        public void AddRelativeForce(Vector3 f, ForceMode mode) => AddForce(transform.TransformDirection(f), mode);
        /// <summary>
        /// Torque is dropped and angularVelocity never changes, unlike Unity, which spins the body.
        /// </summary>
        public void AddTorque(Vector3 t) { } public void AddTorque(Vector3 t, ForceMode m) { }
        public void AddRelativeTorque(Vector3 t) { } public void AddRelativeTorque(Vector3 t, ForceMode m) { }
        /// <summary>
        /// The point is ignored, so none of the torque Unity adds for an off-centre push is
        /// produced.
        /// </summary>
        public void AddForceAtPosition(Vector3 f, Vector3 p) => AddForce(f);
        public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode m) => AddForce(f, m);
        public void AddExplosionForce(float force, Vector3 pos, float radius) { }
        public Vector3 GetPointVelocity(Vector3 p) => velocity;
        public void Sleep() { velocity = Vector3.zero; }
        public void WakeUp() { }
        public bool IsSleeping() => velocity == Vector3.zero;
        public void ResetCenterOfMass() { centerOfMass = Vector3.zero; }
        /// <summary>Casts the body's position along direction against the colliders of other bodies.</summary>
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction q)
        {
            // Unity sweeps the shapes of the body's colliders; here a thin ray from the body's
            // position stands for them.
            foreach (var h in Physics.RaycastAll(new Ray(position, direction), maxDistance, Physics.AllLayers, q))
                if (h.collider.attachedRigidbody != this) { hitInfo = h; return true; }
            hitInfo = default; return false;
        }
    }

    /// <summary>Cloth: not simulated; keeps its settings.</summary>
    public partial class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public CapsuleCollider[] capsuleColliders { get; set; } = new CapsuleCollider[0];
        public ClothSphereColliderPair[] sphereColliders { get; set; } = new ClothSphereColliderPair[0];
        public float worldVelocityScale { get; set; } = 0.5f;
        public float worldAccelerationScale { get; set; } = 1f;
        public float clothSolverFrequency { get; set; } = 120f;
        public float stretchingStiffness { get; set; } = 1f;
        public float bendingStiffness { get; set; }
        public float damping { get; set; }
        public void ClearTransformMotion() { }
    }
    public partial struct ClothSphereColliderPair { }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Vector2 textureCoord => Vector2.zero;
        public int triangleIndex => -1;
        public Vector3 barycentricCoordinate => Vector3.zero;
    }

    public partial class Collision
    {
        public Collider collider { get; set; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Vector3 relativeVelocity { get; set; }
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int i) => contacts[i];
    }
    public partial struct ContactPoint { public Vector3 point { get; set; } public Vector3 normal { get; set; } public Collider thisCollider { get; set; } public Collider otherCollider { get; set; } public float separation { get; set; } }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider a, Collider b) { }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore) { }
        public static void IgnoreLayerCollision(int a, int b, bool ignore) { }
        /// <summary>The fixed step: every free body (not kinematic, not moved by its owner) moves by its velocity.</summary>
        internal static void Step(float dt) { foreach (Rigidbody b in Object.FindObjectsOfType<Rigidbody>()) if (!b.isKinematic && !b.m_ownerMoves) b.transform.position += b.velocity * dt; }

        private static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && ((1 << c.gameObject.layer) & mask) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

        internal static bool RayBounds(Collider c, Ray ray, float max, out RaycastHit hit)
        {
            hit = default; Bounds b = c.bounds; Vector3 o = ray.origin, d = ray.direction;
            float tmin = 0f, tmax = max; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float inv = 1f / d[i], t1 = (b.min[i] - o[i]) * inv, t2 = (b.max[i] - o[i]) * inv; float s = -Mathf.Sign(d[i]);
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Mathf.Min(tmax, t2); if (tmin > tmax) return false;
            }
            // As in the engine, a ray does not find a collider that it starts inside.
            if (axis < 0) return false;
            Vector3 n = Vector3.zero; n[axis] = sign;
            hit = new RaycastHit { point = ray.GetPoint(tmin), normal = n, distance = tmin, collider = c };
            return true;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<RaycastHit>();
            foreach (var c in All(layerMask, q)) if (RayBounds(c, ray, maxDistance, out var h)) list.Add(h);
            return list.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(new Ray(origin, dir), maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(RaycastAll(ray, maxDistance, layerMask, q), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 dir, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(RaycastAll(new Ray(origin, dir), maxDistance, layerMask, q), results);
        private static int Fill(RaycastHit[] hits, RaycastHit[] results) { int n = Math.Min(hits.Length, results.Length); Array.Copy(hits, results, n); return n; }
        public static bool Raycast(Vector3 origin, Vector3 dir, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(new Ray(origin, dir), maxDistance, layerMask, q).Length > 0;
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(new Ray(origin, dir), out hit, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray, maxDistance, layerMask, q).Length > 0;
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, q); hit = hits.Length > 0 ? hits[0] : default; return hits.Length > 0;
        }
        public static bool Linecast(Vector3 a, Vector3 b, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, (b - a).magnitude, layerMask, q);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, out hit, (b - a).magnitude, layerMask, q);
        /// <summary>
        /// Here and in the SphereCast overloads below the radius is ignored, so this is a thin ray
        /// and can miss what Unity's swept sphere hits.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, q);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray, out hit, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 dir, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(new Ray(origin, dir), maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 dir, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(SphereCastAll(origin, radius, dir, maxDistance, layerMask, q), results);
        /// <summary>
        /// A thin ray from the midpoint of the two points, with radius ignored, stands for Unity's
        /// swept capsule.
        /// </summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast((point1 + point2) * 0.5f, direction, maxDistance, layerMask, q);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast((point1 + point2) * 0.5f, direction, out hitInfo, maxDistance, layerMask, q);
        /// <summary>
        /// halfExtents and orientation are ignored; a thin ray from center stands for Unity's swept
        /// box.
        /// </summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 dir, out RaycastHit hit, Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(center, dir, out hit, maxDistance, layerMask, q);
        /// <summary>
        /// A collider counts when its bounds come within radius of p, even if its shape does not.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 p, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => All(layerMask, q).Where(c => c.bounds.SqrDistance(p) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 p, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { var all = OverlapSphere(p, radius, layerMask, q); int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n; }
        public static bool CheckSphere(Vector3 p, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(p, radius, layerMask, q).Length > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { var box = new Bounds(center, halfExtents * 2f); return All(layerMask, q).Where(c => c.bounds.Intersects(box)).ToArray(); }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { var all = OverlapBox(center, halfExtents, orientation, layerMask, q); int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n; }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapBox(center, halfExtents, orientation, layerMask, q).Length > 0;
        /// <summary>
        /// Unity tests the capsule itself; this tests one sphere enclosing it, so it finds more:
        /// p0=(0,0,0), p1=(0,2,0) and radius 0.5 give a sphere at (0,1,0) of radius 1.5.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere((p0 + p1) * 0.5f, radius + (p1 - p0).magnitude * 0.5f, layerMask, q);
        public static int OverlapCapsuleNonAlloc(Vector3 p0, Vector3 p1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { var all = OverlapCapsule(p0, p1, radius, layerMask, q); int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n; }
        public static bool CheckCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapCapsule(p0, p1, radius, layerMask, q).Length > 0;
        /// <summary>
        /// Always returns false with zero direction and distance, where Unity computes how far to
        /// move a out of b.
        /// </summary>
        public static bool ComputePenetration(Collider a, Vector3 pa, Quaternion ra, Collider b, Vector3 pb, Quaternion rb, out Vector3 direction, out float distance) { direction = Vector3.zero; distance = 0f; return false; }
        /// <summary>
        /// pos and rot are ignored in favour of the collider's current placement; Unity poses the
        /// collider at them for the query.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 p, Collider c, Vector3 pos, Quaternion rot) => c.ClosestPoint(p);
    }
}
