using UnityEngine;

namespace OptimizedRaycast
{
    /// <summary>
    /// Result of a raycast against the collision tree; triangle is also the cached triangle that
    /// the next raycast tries first.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Triangle triangle;
    }
}
