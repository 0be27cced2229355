// Stand-in for Unity's physics, no physics engine: after each fixed step's FixedUpdate the step
// (PhysicsStep.cs) moves the non-kinematic bodies and stops them at contacts, sending the collision
// messages; MovePosition / MoveRotation set the pose; colliders answer with their world bounds, and
// raycasts and overlaps are worked out from the enabled colliders' bounds.
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's physics types with no engine behind them: rigidbodies and colliders hold
    /// their settings, forces and torques change velocity straight away, and raycasts, sphere and
    /// capsule casts, overlaps and penetration are worked out against the axis-aligned world bounds
    /// boxes of colliders, not their real shapes. The cast and overlap queries first filter the
    /// live colliders by enabled state, trigger setting and layer mask. The cast results come back
    /// sorted by distance, and each NonAlloc form copies as many results as fit into the caller's
    /// array. Collision messages reach the scripts on each side by reflection.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public sealed class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider thisCollider { get; set; }
        public Collider otherCollider { get; set; }
    }

    public class Collision
    {
        internal ContactPoint[] Contacts = Array.Empty<ContactPoint>();
        public Collider collider { get; set; }
        public Vector3 relativeVelocity { get; set; }
        public Vector3 impulse { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public int contactCount => Contacts.Length;
        public ContactPoint GetContact(int index) => Contacts[index];
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 inertiaTensor { get => _inertiaTensor ?? BoxInertia(); set => _inertiaTensor = value; }
        Vector3? _inertiaTensor;
        public float sleepThreshold { get; set; } = 0.005f;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// MovePosition and MoveRotation set the transform at once in this stub; Unity applies them
        /// during the next physics step instead.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;

        /// <summary>
        /// Changes linearVelocity at once in this stub, so the new velocity can be read straight
        /// after the call; Unity gathers forces and applies them only in the next physics step. A
        /// kinematic body ignores the call here, as in Unity.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            linearVelocity += Change(mode, force, force / Mathf.Max(mass, 1e-7f));
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>Torque about the centre of mass: the inertia tensor lies along the body's own axes.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Vector3 local = Quaternion.Inverse(rotation) * torque, inertia = Vector3.Max(inertiaTensor, Vector3.one * 1e-7f);
            angularVelocity += Change(mode, torque, rotation * new Vector3(local.x / inertia.x, local.y / inertia.y, local.z / inertia.z));
        }

        /// <summary>The velocity change: Force and Acceleration act over a fixed step, Impulse and VelocityChange at once;
        /// Force and Impulse are divided by the mass (the inertia).</summary>
        static Vector3 Change(ForceMode mode, Vector3 amount, Vector3 perMass) => mode switch
        {
            ForceMode.Force => perMass * Time.fixedDeltaTime,
            ForceMode.Acceleration => amount * Time.fixedDeltaTime,
            ForceMode.Impulse => perMass,
            _ => amount,
        };

        /// <summary>The tensor Unity works out from the colliders when none is set: here a solid box of their bounds.</summary>
        Vector3 BoxInertia()
        {
            Bounds? box = null;
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.attachedRigidbody == this)
                {
                    Bounds b = c.bounds;
                    if (box is Bounds sum) b.Encapsulate(sum);
                    box = b;
                }
            Vector3 s = box is Bounds found ? Vector3.Scale(found.size, found.size) : Vector3.one;
            return new Vector3(s.y + s.z, s.x + s.z, s.x + s.y) * (mass / 12f);
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        /// <summary>
        /// WakeUp does nothing in this stub, unlike Unity, where it wakes a sleeping body.
        /// </summary>
        public void WakeUp() { }
        public void Sleep() { linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public bool IsSleeping() => linearVelocity.sqrMagnitude < sleepThreshold && angularVelocity.sqrMagnitude < sleepThreshold;
        public void ResetCenterOfMass() => centerOfMass = Vector3.zero;
        public void ResetInertiaTensor() => _inertiaTensor = null;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself in this stub and creates one only when none is set.
        /// Unity instead gives each collider its own copy on first access. So a change made through
        /// this property here also reaches every collider that shares the material.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial ??= new PhysicsMaterial(); set => sharedMaterial = value; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>The world-space box this collider fills.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }

        internal abstract Bounds LocalBounds();

        /// <summary>
        /// Clamps the point into the world bounds box in this stub. For a sphere, a capsule or a
        /// rotated box, the answer can therefore lie outside the real shape, unlike Unity, which
        /// gives the closest point on the collider itself.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds b = bounds;
            return new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y), Mathf.Clamp(position.z, b.min.z, b.max.z));
        }

        public Vector3 ClosestPointOnBounds(Vector3 position) => ClosestPoint(position);

        /// <summary>
        /// Tests the ray against the world bounds box here, not against the collider's shape as
        /// Unity does. A ray that starts inside the box is hit at distance 0, with its normal
        /// pointing back along the ray.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
            => Physics.HitBox(this, bounds, ray.origin, ray.direction, maxDistance, out hitInfo);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds() => new(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0, 1, 2: the capsule's axis is X, Y or Z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * (radius * 2f);
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~(1 << IgnoreRaycastLayer);
        public const int AllLayers = -1;

        static readonly HashSet<(Collider, Collider)> Ignored = new();

        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }

        /// <summary>
        /// Does nothing in this stub, whereas Unity pushes pending Transform changes into the
        /// physics scene. No sync is needed here, since every query reads the colliders' transforms
        /// each time it runs.
        /// </summary>
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) Ignored.Add((collider1, collider2));
            else Ignored.Remove((collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
            => Ignored.Contains((collider1, collider2)) || Ignored.Contains((collider2, collider1));

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Engine.LiveObjects<Collider>(false).Where(c => c.enabled && (hitTriggers || !c.isTrigger) && ((1 << c.gameObject.layer) & layerMask) != 0);
        }

        /// <summary>Ray against a box (slab test); the hit carries the face normal.</summary>
        internal static bool HitBox(Collider collider, Bounds box, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            float enter = 0f, exit = maxDistance;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < box.min[i] || origin[i] > box.max[i]) return false;
                    continue;
                }
                float t1 = (box.min[i] - origin[i]) / dir[i], t2 = (box.max[i] - origin[i]) / dir[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > enter) { enter = near; axis = i; sign = -Mathf.Sign(dir[i]); }
                exit = Mathf.Min(exit, far);
                if (enter > exit) return false;
            }
            Vector3 normal = Vector3.zero;
            if (axis >= 0) normal[axis] = sign;
            else normal = -dir;
            hit = new RaycastHit { collider = collider, distance = enter, point = origin + dir * enter, normal = normal };
            return true;
        }

        /// <summary>Colliders the ray starts inside (the sphere starts overlapping) are not hit, as in Unity,
        /// unless <paramref name="startOverlaps"/>: SphereCastAll/NonAlloc report them at distance 0.</summary>
        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers,
            bool startOverlaps = false)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                Bounds box = c.bounds;
                box.Expand(radius * 2f);
                if (!startOverlaps && box.Contains(origin)) continue;
                if (HitBox(c, box, origin, direction, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The capsule's box swept along the direction; colliders it starts in are hit at distance 0.</summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 center = (point1 + point2) * 0.5f;
            Vector3 size = new Vector3(Mathf.Abs(point2.x - point1.x), Mathf.Abs(point2.y - point1.y), Mathf.Abs(point2.z - point1.z)) + Vector3.one * (radius * 2f);
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds box = c.bounds;
                box.extents += size * 0.5f;
                if (HitBox(c, box, center, direction, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        static int Fill<T>(List<T> found, T[] results)
        {
            int count = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        static Collider[] Overlap(Bounds area, int layerMask, QueryTriggerInteraction triggers)
            => Candidates(layerMask, triggers).Where(c => c.bounds.Intersects(area)).ToArray();

        static Bounds BoxArea(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var area = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                area.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return area;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction).ToList(), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(BoxArea(center, halfExtents, orientation.Equals(default(Quaternion)) ? Quaternion.identity : orientation), layerMask, queryTriggerInteraction);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).ToList(), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var area = new Bounds(point0, Vector3.one * (radius * 2f));
            area.Encapsulate(new Bounds(point1, Vector3.one * (radius * 2f)));
            return Overlap(area, layerMask, queryTriggerInteraction);
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>Overlap of two colliders' boxes placed at the given poses: the shortest way out, along one axis.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Bounds a = colliderA.bounds, b = colliderB.bounds;
            a.center += positionA - colliderA.transform.position;
            b.center += positionB - colliderB.transform.position;
            direction = Vector3.zero;
            distance = 0f;
            if (!a.Intersects(b)) return false;
            distance = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float push = a.max[i] - b.min[i], pull = b.max[i] - a.min[i];
                float depth = Mathf.Min(push, pull);
                if (depth >= distance) continue;
                distance = depth;
                direction = Vector3.zero;
                direction[i] = push < pull ? -1f : 1f;
            }
            return distance > 0f;
        }

        /// <summary>
        /// Stand-in only, for tests of the rules: the collision the physics step reports when two
        /// colliders meet, here at a chosen <paramref name="relativeVelocity"/>:
        /// OnCollisionEnter(Collision) on the scripts of each side's rigidbody object (the collider's
        /// own without one), disabled ones too, as Unity sends it; none for an ignored pair.
        /// </summary>
        public static void Collide(Collider a, Collider b, Vector3 relativeVelocity)
        {
            if (GetIgnoreCollision(a, b)) return;
            SendCollision(a, new Collision { collider = b, relativeVelocity = relativeVelocity });
            SendCollision(b, new Collision { collider = a, relativeVelocity = relativeVelocity });
        }

        static void SendCollision(Collider self, Collision collision)
        {
            if (self == null) return;
            GameObject target = self.attachedRigidbody != null ? self.attachedRigidbody.gameObject : self.gameObject;
            foreach (MonoBehaviour script in target.GetComponents<MonoBehaviour>())
            {
                // Only an OnCollisionEnter that takes one Collision is found here. Unity also
                // calls an OnCollisionEnter with no parameter, which this lookup skips.
                MethodInfo handler = script.GetType().GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(Collision) }, null);
                if (handler == null) continue;
                try { handler.Invoke(script, new object[] { collision }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException, script); }
            }
        }
    }
}
