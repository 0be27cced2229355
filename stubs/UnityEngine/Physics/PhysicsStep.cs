// Stand-in for the engine's physics simulation, no physics engine: Engine.Step runs it after each
// fixed step's FixedUpdate. Joint drives pull their bodies, then every non-kinematic body gets
// gravity and damping, keeps to its constraints, turns by its angular velocity and moves by its
// velocity one axis at a time (up and down first). Where its colliders' bounds would pass into the
// bounds of an enabled solid collider of something else, it stops at the contact, and friction
// slows its slide along the surface and its turn. A pair that starts touching sends OnCollisionEnter to both
// sides. Trigger colliders stop nothing; no script implements a trigger message, so none is sent.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        static readonly int[] UpFirst = { 1, 0, 2 };
        static HashSet<(Collider, Collider)> _touching = new();

        sealed class Solid
        {
            public Collider Collider;
            public Rigidbody Body;
            public Bounds Box;
        }

        internal static void Simulate(float deltaTime)
        {
            foreach (ConfigurableJoint joint in Engine.LiveObjects<ConfigurableJoint>(false).ToList()) joint.Drive(deltaTime);
            List<Solid> solids = Engine.LiveObjects<Collider>(false).Where(c => c.enabled && !c.isTrigger)
                .Select(c => new Solid { Collider = c, Body = c.attachedRigidbody, Box = c.bounds }).ToList();
            var touching = new HashSet<(Collider, Collider)>();
            var entered = new List<(Collider, Collision)>();
            foreach (Rigidbody body in Engine.LiveObjects<Rigidbody>(false).ToList())
                if (!body.isKinematic) Move(body, deltaTime, solids, touching, entered);
            _touching = touching;
            foreach ((Collider self, Collision collision) in entered) SendCollision(self, collision);
        }

        static void Move(Rigidbody body, float dt, List<Solid> solids, HashSet<(Collider, Collider)> touching, List<(Collider, Collision)> entered)
        {
            Vector3 v = body.linearVelocity, w = body.angularVelocity;
            if (body.useGravity) v += gravity * dt;
            v /= 1f + body.linearDamping * dt;
            w = Vector3.ClampMagnitude(w / (1f + body.angularDamping * dt), body.maxAngularVelocity);
            for (int i = 0; i < 3; i++)
            {
                if (((int)body.constraints & (2 << i)) != 0) v[i] = 0f;
                if (((int)body.constraints & (16 << i)) != 0) w[i] = 0f;
            }
            if (w.sqrMagnitude > 0f) body.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * body.rotation;

            List<Solid> own = solids.Where(s => s.Body == body).ToList();
            foreach (Solid s in own) s.Box = s.Collider.bounds;
            Vector3 moved = Vector3.zero;
            foreach (int axis in UpFirst)
            {
                float step = v[axis] * dt, sign = Mathf.Sign(step);
                if (step == 0f) continue;
                var hits = new List<(Solid mine, Solid other, Bounds box)>();
                foreach (Solid mine in body.detectCollisions ? own : new List<Solid>())
                    foreach (Solid other in solids)
                    {
                        if (other.Body == body || (other.Body != null && !other.Body.detectCollisions) || GetIgnoreCollision(mine.Collider, other.Collider)) continue;
                        Bounds box = mine.Box;
                        box.center += moved;
                        if (!Across(box, other.Box, axis) || sign * (other.Box.center[axis] - box.center[axis]) <= 0f) continue;
                        float reach = sign > 0f ? other.Box.min[axis] - box.max[axis] : other.Box.max[axis] - box.min[axis];
                        // Up or down a body is pushed out of what it sank into; sideways only what it meets stops it.
                        if (sign * reach > sign * step + 1e-5f || (axis != 1 && sign * reach < -1e-3f)) continue;
                        if (sign * reach < sign * step - 1e-5f) hits.Clear();
                        if (hits.Count == 0) step = reach;
                        hits.Add((mine, other, box));
                    }
                moved[axis] = step;
                if (hits.Count == 0) continue;

                Vector3 against = hits[0].other.Body != null ? hits[0].other.Body.linearVelocity : Vector3.zero, relative = v - against, slide = relative;
                slide[axis] = 0f;
                float slow = Mathf.Min(1f, Friction(hits[0].mine.Collider, hits[0].other.Collider) * Mathf.Abs(relative[axis]) / Mathf.Max(slide.magnitude, 1e-6f));
                v -= slide * slow;
                w *= 1f - slow;
                v[axis] = 0f;
                foreach ((Solid mine, Solid other, Bounds box) in hits)
                {
                    if (!touching.Add((mine.Collider, other.Collider)) || touching.Contains((other.Collider, mine.Collider))
                        || _touching.Contains((mine.Collider, other.Collider)) || _touching.Contains((other.Collider, mine.Collider))) continue;
                    Vector3 normal = Vector3.zero, point = Vector3.Min(Vector3.Max(box.center, other.Box.min), other.Box.max);
                    normal[axis] = -sign;
                    point[axis] = (sign > 0f ? box.max[axis] : box.min[axis]) + step;
                    Vector3 impulse = normal * (body.mass * Mathf.Abs(relative[axis]));
                    entered.Add((mine.Collider, new Collision { collider = other.Collider, relativeVelocity = relative, impulse = impulse,
                        Contacts = new[] { new ContactPoint { point = point, normal = normal, thisCollider = mine.Collider, otherCollider = other.Collider } } }));
                    entered.Add((other.Collider, new Collision { collider = mine.Collider, relativeVelocity = relative, impulse = -impulse,
                        Contacts = new[] { new ContactPoint { point = point, normal = -normal, thisCollider = other.Collider, otherCollider = mine.Collider } } }));
                }
            }
            // A body at rest stays put: rounding at a contact moves nothing.
            if (moved != Vector3.zero) body.position += moved;
            foreach (Solid s in own) s.Box = s.Collider.bounds;
            body.linearVelocity = v;
            body.angularVelocity = w;
        }

        /// <summary>Whether two boxes overlap on the two axes other than <paramref name="axis"/> (touching faces do not).</summary>
        static bool Across(Bounds a, Bounds b, int axis)
        {
            for (int i = 0; i < 3; i++)
                if (i != axis && (a.min[i] >= b.max[i] - 1e-4f || a.max[i] <= b.min[i] + 1e-4f)) return false;
            return true;
        }

        /// <summary>The pair's dynamic friction, combined as the materials say (the higher of the two modes wins, as in Unity).</summary>
        static float Friction(Collider a, Collider b)
        {
            PhysicsMaterial x = a.sharedMaterial ?? new PhysicsMaterial(), y = b.sharedMaterial ?? new PhysicsMaterial();
            return (PhysicsMaterialCombine)Mathf.Max((int)x.frictionCombine, (int)y.frictionCombine) switch
            {
                PhysicsMaterialCombine.Minimum => Mathf.Min(x.dynamicFriction, y.dynamicFriction),
                PhysicsMaterialCombine.Multiply => x.dynamicFriction * y.dynamicFriction,
                PhysicsMaterialCombine.Maximum => Mathf.Max(x.dynamicFriction, y.dynamicFriction),
                _ => (x.dynamicFriction + y.dynamicFriction) / 2f,
            };
        }
    }
}
