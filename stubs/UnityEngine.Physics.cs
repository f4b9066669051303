// Stand-in for Unity's physics types (Collider, BoxCollider, SphereCollider, Bounds, Rigidbody,
// Physics.RaycastAll, RaycastHit), which only run inside Unity. Colliders answer bounds, closest points
// and ray hits from their transform; there is no simulation step, so an impulse changes a body's
// velocity and nothing moves it.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; }

        public Vector3 size { get; }

        /// <summary>
        /// The squared distance from the point to the box; 0 inside it.
        /// </summary>
        public float SqrDistance(Vector3 point)
        {
            Vector3 half = size * 0.5f;
            Vector3 outside = new Vector3(
                Outside(point.x, center.x - half.x, center.x + half.x),
                Outside(point.y, center.y - half.y, center.y + half.y),
                Outside(point.z, center.z - half.z, center.z + half.z));
            return outside.sqrMagnitude;
        }

        private static float Outside(float value, float min, float max)
        {
            return value < min ? min - value : value > max ? value - max : 0f;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public abstract Bounds bounds { get; }

        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>
        /// The distance along a unit direction at which the ray enters the collider. A ray that
        /// starts inside it does not hit it, as in Unity.
        /// </summary>
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, out float distance);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 min = Vector3.one * float.MaxValue;
                Vector3 max = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    Vector3 world = transform.TransformPoint(center + Vector3.Scale(size, corner));
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }

                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center;
            Vector3 half = size * 0.5f;
            Vector3 clamped = new Vector3(
                Mathf.Clamp(local.x, -half.x, half.x),
                Mathf.Clamp(local.y, -half.y, half.y),
                Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(center + clamped);
        }

        /// <summary>
        /// A slab test in the box's own space, where the ray keeps the same parameter.
        /// </summary>
        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 start = transform.InverseTransformPoint(origin) - center;
            Vector3 step = transform.InverseTransformPoint(origin + direction) - center - start;
            float enter = float.MinValue;
            float exit = float.MaxValue;
            bool crosses = Slab(start.x, step.x, size.x * 0.5f, ref enter, ref exit) &&
                           Slab(start.y, step.y, size.y * 0.5f, ref enter, ref exit) &&
                           Slab(start.z, step.z, size.z * 0.5f, ref enter, ref exit);
            distance = enter;
            return crosses && enter >= 0f && enter <= exit;
        }

        private static bool Slab(float start, float step, float half, ref float enter, ref float exit)
        {
            if (Mathf.Abs(step) < 1e-8f)
            {
                return start >= -half && start <= half;
            }

            float near = (-half - start) / step;
            float far = (half - start) / step;
            enter = Mathf.Max(enter, Mathf.Min(near, far));
            exit = Mathf.Min(exit, Mathf.Max(near, far));
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        private Vector3 WorldCenter
        {
            get { return transform.TransformPoint(center); }
        }

        private float WorldRadius
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            }
        }

        public override Bounds bounds
        {
            get { return new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius)); }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - WorldCenter;
            if (offset.magnitude <= WorldRadius)
            {
                return position;
            }

            return WorldCenter + offset.normalized * WorldRadius;
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 toCenter = WorldCenter - origin;
            float along = Vector3.Dot(toCenter, direction);
            float missSquared = toCenter.sqrMagnitude - along * along;
            float radiusSquared = WorldRadius * WorldRadius;
            distance = along - System.MathF.Sqrt(System.MathF.Max(0f, radiusSquared - missSquared));
            return missSquared <= radiusSquared && distance >= 0f;
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;

        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        /// <summary>
        /// Only impulses are applied: with no simulation step there is nothing to spread a force over.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (mode == ForceMode.Impulse)
            {
                velocity += force / mass;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (mode == ForceMode.Impulse)
            {
                // The torque is divided by mass here, while Unity's torque impulse changes angular
                // velocity through the body's inertia tensor, so angular speeds differ from
                // Unity's.
                angularVelocity += torque / mass;
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }

        public Collider collider { get; internal set; }

        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Every object is on the default layer, so the layer mask selects them all.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 unit = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>(false))
            {
                if (!collider.enabled || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                if (collider.Raycast(origin, unit, out float distance) && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit { point = origin + unit * distance, collider = collider, distance = distance });
                }
            }

            return hits.ToArray();
        }
    }

    public enum ForceMode
    {
        Impulse = 1
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }
}
