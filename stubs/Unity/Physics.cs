// Stand-in for Unity's physics queries (UnityEngine): box colliders that the host places, and rays
// cast against the live ones. Not a physics engine: nothing moves by itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    // An axis-aligned box of the given size, centred at the object's position plus center.
    public class Collider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public bool isTrigger;
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Resources.FindObjectsOfTypeAll<Collider>())
            {
                if (!c.gameObject.scene.IsValid() || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                Vector3 min = c.transform.position + c.center - c.size / 2f, max = min + c.size;
                // Slab test: the ray is inside the box between the last entry and the first exit.
                float enter = 0f, exit = maxDistance;
                int face = -1;
                for (int a = 0; a < 3 && enter <= exit; a++)
                {
                    if (Math.Abs(dir[a]) < 1e-9f)
                    {
                        if (origin[a] < min[a] || origin[a] > max[a]) enter = float.MaxValue;
                        continue;
                    }
                    float t1 = (min[a] - origin[a]) / dir[a], t2 = (max[a] - origin[a]) / dir[a];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; face = a; }
                    exit = Math.Min(exit, t2);
                }
                if (enter > exit) continue;
                // A ray that starts inside the box hits it at distance 0.
                Vector3 normal = -dir;
                if (face >= 0) normal = new Vector3(face == 0 ? -Math.Sign(dir.x) : 0f, face == 1 ? -Math.Sign(dir.y) : 0f, face == 2 ? -Math.Sign(dir.z) : 0f);
                hits.Add(new RaycastHit { point = origin + dir * enter, normal = normal, distance = enter, collider = c });
            }
            return hits.ToArray();
        }
    }
}
