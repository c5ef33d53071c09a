// Stand-in for Unity's physics and navigation (UnityEngine, UnityEngine.AI): colliders are axis-aligned boxes,
// rays and lines hit the non-trigger BoxColliders, the nav mesh is the top of those boxes, and an agent walks
// straight to its destination.
using System;
using System.Linq;
using UnityEngine.AI;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal abstract (Vector3 min, Vector3 max) Bounds { get; }
        internal bool Live => enabled && gameObject.activeInHierarchy;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override (Vector3 min, Vector3 max) Bounds
        {
            get
            {
                var c = transform.position + transform.rotation * Vector3.Scale(transform.lossyScale, center);
                var h = Vector3.Scale(transform.lossyScale, size) * 0.5f;
                return (c - h, c + h);
            }
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        internal override (Vector3 min, Vector3 max) Bounds
        {
            get
            {
                // Unlike Unity, the center is not scaled by lossyScale, and radius and height
                // ignore scale too, so a scaled capsule keeps its unscaled size in this stub.
                var c = transform.position + transform.rotation * center;
                var h = new Vector3(radius, Math.Max(radius, height * 0.5f), radius);
                return (c - h, c + h);
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class LayerMask
    {
        /// <summary>The stand-in knows no layer names.</summary>
        public static int NameToLayer(string name) => -1;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            float best = maxDistance;
            // The query argument is ignored and triggers are always skipped here, whereas in Unity
            // QueryTriggerInteraction.Collide makes the ray hit triggers.
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.Live || box.isTrigger || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (Slab(origin, dir, box.Bounds, out float d, out var n) && d <= best)
                {
                    best = d;
                    hitInfo = new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = box };
                }
            }
            return hitInfo.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, query);

        /// <summary>Where a ray enters a box (not from inside it), and the face's normal.</summary>
        private static bool Slab(Vector3 o, Vector3 d, (Vector3 min, Vector3 max) b, out float dist, out Vector3 normal)
        {
            float tMin = 0f, tMax = float.MaxValue;
            int axis = -1;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { b.min.x, b.min.y, b.min.z }, maxs = { b.max.x, b.max.y, b.max.z };
            normal = Vector3.zero; dist = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) return false;
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (axis < 0) return false;
            dist = tMin;
            float s = -Math.Sign(ds[axis]);
            normal = axis == 0 ? new Vector3(s, 0, 0) : axis == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);
            return true;
        }

        /// <summary>Each frame, a trigger whose box overlaps another collider, one of them with a Rigidbody,
        /// gets OnTriggerStay on its object's components.</summary>
        internal static void TriggerContacts()
        {
            var all = Object.FindObjectsOfType<Collider>().Where(c => c.Live).ToList();
            foreach (var trigger in all.Where(c => c.isTrigger))
            foreach (var other in all)
            {
                if (other == trigger || other.gameObject == trigger.gameObject) continue;
                if (trigger.GetComponent<Rigidbody>() == null && other.GetComponent<Rigidbody>() == null) continue;
                var (a0, a1) = trigger.Bounds;
                var (b0, b1) = other.Bounds;
                if (a0.x > b1.x || b0.x > a1.x || a0.y > b1.y || b0.y > a1.y || a0.z > b1.z || b0.z > a1.z) continue;
                // Only the trigger's own object gets the message in this stub; Unity also sends
                // OnTriggerStay to the other collider's object, and it sends OnTriggerEnter and
                // OnTriggerExit, which this stub never does.
                foreach (var c in trigger.gameObject.Components.OfType<MonoBehaviour>().ToList())
                    Engine.Call(c, "OnTriggerStay", other);
            }
        }
    }
}

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        /// <summary>The nearest point on the top face of a non-trigger BoxCollider within maxDistance.</summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = maxDistance;
            // The areaMask argument is ignored in this stub, unlike Unity, which samples only the
            // areas in the mask.
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.Live || box.isTrigger) continue;
                var (min, max) = box.Bounds;
                var p = new Vector3(Mathf.Clamp(source.x, min.x, max.x), max.y, Mathf.Clamp(source.z, min.z, max.z));
                float d = Vector3.Distance(p, source);
                if (d > best) continue;
                best = d;
                hit = new NavMeshHit { position = p, distance = d, hit = true };
            }
            return hit.hit;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public int agentTypeID;
        public float radius = 0.5f, height = 2f, baseOffset, speed = 3.5f, acceleration = 8f, angularSpeed = 120f, stoppingDistance;
        public bool autoBraking = true;
        public ObstacleAvoidanceType obstacleAvoidanceType;
        public Vector3 destination { get; set; }
        private bool _walking;

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            _walking = true;
            // This stub always returns true, even for an agent off the nav mesh, where Unity's
            // SetDestination returns false.
            return true;
        }

        private void Update()
        {
            if (!_walking) return;
            var to = destination - transform.position;
            float d = to.magnitude;
            if (d <= stoppingDistance) { _walking = false; return; }
            transform.position += to * (Math.Min(speed * Time.deltaTime, d - stoppingDistance) / d);
        }
    }
}
