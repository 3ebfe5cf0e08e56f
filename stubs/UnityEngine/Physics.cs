// Stand-in for Unity's physics (Rigidbody, Collider, BoxCollider, Physics queries). Not PhysX: bodies move by their
// velocity and fall under gravity each fixed step; queries test spheres and rays against axis-aligned BoxColliders.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public sealed class Rigidbody : Component
    {
        Vector3 velocity;
        public bool IsSleeping { get; private set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 linearVelocity { get => velocity; set { velocity = value; IsSleeping = false; } }
        public Vector3 angularVelocity { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 worldCenterOfMass => transform.position;
        public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; IsSleeping = true; }

        /// <summary>
        /// Only gravity and velocity apply. Nothing stops the body at a collider, and angular
        /// velocity never turns it, unlike PhysX.
        /// </summary>
        internal void Step(float seconds)
        {
            if (IsSleeping) return;
            velocity.y -= 9.81f * seconds;
            transform.position += velocity * seconds;
        }
    }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public sealed class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center, m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        /// <summary>
        /// Axis-aligned: rotation is ignored. Unity's BoxCollider turns with its transform.
        /// </summary>
        internal Bounds WorldBounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, LossyScale(transform)));
        static Vector3 LossyScale(Transform at) => at == null ? Vector3.one : Vector3.Scale(LossyScale(at.parent), at.localScale);
    }

    public static class Physics
    {
        static BoxCollider[] Boxes(int layerMask) => Object.FindObjectsByType<BoxCollider>()
            .Where(b => b.enabled && b.gameObject.activeInHierarchy && (layerMask & (1 << b.gameObject.layer)) != 0).ToArray();

        internal static void Step(float seconds)
        {
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>()) if (body.gameObject.activeInHierarchy) body.Step(seconds);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (BoxCollider box in Boxes(layerMask))
            {
                Bounds b = box.WorldBounds;
                Vector3 nearest = Vector3.Max(b.min, Vector3.Min(b.max, position));
                if ((nearest - position).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float best = float.MaxValue;
            Vector3 d = direction.normalized;
            foreach (BoxCollider box in Boxes(layerMask))
            {
                Bounds b = box.WorldBounds;
                float near = 0f, far = maxDistance;
                float[] o = { origin.x, origin.y, origin.z }, dir = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Math.Abs(dir[axis]) < 1e-7f) { if (o[axis] < lo[axis] || o[axis] > hi[axis]) near = float.MaxValue; continue; }
                    float t1 = (lo[axis] - o[axis]) / dir[axis], t2 = (hi[axis] - o[axis]) / dir[axis];
                    near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
                }
                // An origin inside a box gives a hit at distance 0. Unity's Raycast does not
                // report colliders that contain the origin.
                if (near <= far && near < best) { best = near; hitInfo = new RaycastHit { point = origin + d * near, distance = near, collider = box }; }
            }
            return best < float.MaxValue;
        }
    }
}
