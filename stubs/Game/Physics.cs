// Stand-in for the engine's physics: colliders and rigidbodies as data, and trigger messages. Each
// frame every enabled trigger collider on an active object is tested against every enabled
// non-trigger collider (a body, e.g. a player's capsule): a body is inside when its
// transform.position lies in the trigger's world-space shape (a capsule trigger and a capsule body
// touch when the capsules overlap). No forces are simulated.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world-space box around the shape.</summary>
        public Bounds bounds => ShapeBounds();

        /// <summary>A box of the object's scale; shapes narrow it.</summary>
        internal virtual Bounds ShapeBounds() => WorldBounds(Vector3.zero, Vector3.one * 0.5f);

        /// <summary>Stand-in: whether a world point lies in the collider's shape (a box of the object's scale).</summary>
        public virtual bool ContainsPoint(Vector3 worldPoint) => bounds.Contains(worldPoint);

        /// <summary>Stand-in: whether a body collider is inside this trigger (its position lies in the shape).</summary>
        internal virtual bool Touches(Collider body) => ContainsPoint(body.transform.position);

        /// <summary>The axis-aligned box around a local box (centre, half extents) under the transform.</summary>
        internal Bounds WorldBounds(Vector3 localCenter, Vector3 localExtents)
        {
            var t = transform;
            var e = Vector3.Scale(localExtents, t.lossyScale);
            Vector3 ax = t.rotation * new Vector3(e.x, 0, 0), ay = t.rotation * new Vector3(0, e.y, 0), az = t.rotation * new Vector3(0, 0, e.z);
            var ext = new Vector3(MathF.Abs(ax.x) + MathF.Abs(ay.x) + MathF.Abs(az.x), MathF.Abs(ax.y) + MathF.Abs(ay.y) + MathF.Abs(az.y), MathF.Abs(ax.z) + MathF.Abs(ay.z) + MathF.Abs(az.z));
            return new Bounds(t.TransformPoint(localCenter), ext * 2f);
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }

        internal override Bounds ShapeBounds() => WorldBounds(center, Vector3.one * radius);

        public override bool ContainsPoint(Vector3 worldPoint) => (transform.InverseTransformPoint(worldPoint) - center).sqrMagnitude <= radius * radius;
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis the capsule lies along: 0 = X, 1 = Y, 2 = Z (local).</summary>
        public int direction { get; set; } = 1;
        public Vector3 center { get; set; }

        internal override Bounds ShapeBounds()
        {
            var e = Vector3.one * radius;
            e[direction] = MathF.Max(height * 0.5f, radius);
            return WorldBounds(center, e);
        }

        /// <summary>Inside when within radius of the segment between the two cap centres.</summary>
        public override bool ContainsPoint(Vector3 worldPoint)
        {
            var p = transform.InverseTransformPoint(worldPoint) - center;
            float half = MathF.Max(height * 0.5f - radius, 0f);
            p[direction] = p[direction] - Mathf.Clamp(p[direction], -half, half);
            return p.sqrMagnitude <= radius * radius;
        }

        /// <summary>A capsule body (a player) touches when the two capsules' axis segments come within the sum of their radii.</summary>
        internal override bool Touches(Collider body)
        {
            if (body is not CapsuleCollider other) return base.Touches(body);
            var (p1, q1) = Segment();
            var (p2, q2) = other.Segment();
            return SegmentDistance(p1, q1, p2, q2) <= radius + other.radius;
        }

        /// <summary>The world-space segment between the two cap centres.</summary>
        private (Vector3, Vector3) Segment()
        {
            var axis = Vector3.zero;
            axis[direction] = MathF.Max(height * 0.5f - radius, 0f);
            return (transform.TransformPoint(center - axis), transform.TransformPoint(center + axis));
        }

        /// <summary>The least distance between two segments (closest points, clamped to both).</summary>
        private static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), b = Vector3.Dot(d1, d2), c = Vector3.Dot(d1, r), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s = 0f, t = 0f;
            if (a < 1e-8f) t = e < 1e-8f ? 0f : Mathf.Clamp01(f / e);
            else if (e < 1e-8f) s = Mathf.Clamp01(-c / a);
            else
            {
                float denom = a * e - b * b;
                s = denom > 1e-8f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                t = (b * s + f) / e;
                if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh? sharedMesh { get; set; }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }
}

namespace StandIn
{
    /// <summary>Trigger messages: OnTriggerEnter/Stay/Exit(Collider other) on the trigger object's behaviours.</summary>
    public static class Triggers
    {
        private static HashSet<(UnityEngine.Collider Trigger, UnityEngine.Collider Body)> s_inside = new();

        private static bool Live(UnityEngine.Collider c) => c && c.enabled && c.gameObject.activeInHierarchy;

        /// <summary>Run by the frame loop once a frame, before Update.</summary>
        internal static void Step()
        {
            var colliders = Frames.AllObjects<UnityEngine.Collider>().Where(Live).ToList();
            var bodies = colliders.Where(c => !c.isTrigger).ToList();
            var now = new HashSet<(UnityEngine.Collider, UnityEngine.Collider)>();
            foreach (var trigger in colliders.Where(c => c.isTrigger))
                foreach (var body in bodies)
                    if (body.gameObject != trigger.gameObject && trigger.Touches(body))
                    {
                        now.Add((trigger, body));
                        Send(trigger, s_inside.Contains((trigger, body)) ? "OnTriggerStay" : "OnTriggerEnter", body);
                    }
            // As in the engine, a trigger that was disabled, deactivated or destroyed gets no exit message.
            foreach (var (trigger, body) in s_inside)
                if (!now.Contains((trigger, body)) && Live(trigger)) Send(trigger, "OnTriggerExit", body);
            s_inside = now;
        }

        private static void Send(UnityEngine.Collider trigger, string message, UnityEngine.Collider other)
        {
            // The engine sends trigger messages to disabled behaviours as well.
            foreach (var mb in trigger.gameObject.GetComponents<UnityEngine.MonoBehaviour>())
                if (!mb.m_destroyed) mb.Invoke(message, other);
        }
    }
}
