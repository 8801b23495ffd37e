/*
 * Casts line segments against collider triangles through a precomputed uniform grid over the XZ
 * plane. Offline, TriangleQuadtree splits the triangles' XZ footprint into leaves,
 * CalculateRaycastNodes maps each grid cell to one leaf, and TriangleContainer packs the
 * per-triangle flags, the leaf index lists and that grid into a serializable form. At runtime
 * InitRaycast deserializes the container, rebuilds the Triangle array from scene colliders in guid
 * order and requires its length to equal the stored flag count, because flags and leaf lists refer
 * to triangles by array position. DoRaycast tests only the leaf under the segment's start, using
 * shared static scratch fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using UnityEngine;


namespace OptimizedRaycast
{
    /// <summary>
    /// Segment from start along a unit direction; end is start + direction * distance, so the
    /// default puts end 1000 units out, and start2D/end2D keep x and z with z stored in the
    /// vector's y.
    /// </summary>
    public struct Ray
    {
        public readonly Vector3 start;
        public readonly Vector3 direction;
        public readonly float distance;
        public readonly Vector3 end;

        public readonly Vector2 start2D;
        public readonly Vector2 end2D;
        public Ray(Vector3 _start, Vector3 _direction, float _distance = 1000f)
        {
            start = _start;
            // Normalizing makes distance a length in world units; a zero direction normalizes to
            // zero, which leaves end equal to start.
            direction = _direction.normalized;
            distance = _distance;
            end = start + direction * distance;

            start2D = new Vector2(start.x, start.z);
            end2D = new Vector2(end.x, end.z);
        }
    }

    public static class Raycast
    {
        /// <summary>
        /// Indexed by the positions stored in triangleContainer's leaf lists, so its order must
        /// match the order the container was built from.
        /// </summary>
        public static Triangle[] triangles;
        public static TriangleContainer triangleContainer;
        private static ushort[] hitTriangles;
        /// <summary>
        /// Scratch values below are overwritten by every DoRaycast, DoQuickRaycast and
        /// InitRaycast-free call path; nothing in them carries meaning between calls.
        /// </summary>
        private static float closestDist = float.MaxValue;
        private static Triangle closestTriangle = null;
        private static Vector3 closestPoint = Vector3.zero;
        private static Vector3 zeroVec = new Vector3(0f, 0f, 0f);
        private static Vector3 rayDir;
        private static float startDist, endDist, pointSqDist, t, u, v, w;
        private static Vector3 point, pointDir;
        private static Triangle tri;
        private static Vec3Serializable triN, triEdgeBCN, triEdgeCAN;
        private static float triD;
        private static int hitTriangleCount;

        /// <summary>
        /// Finds the nearest front-facing triangle crossed by the segment start→end. A cheap test
        /// of the triangle already in hit comes first; otherwise every triangle in the grid leaf
        /// under start is tested and the nearest accepted one is written into hit.
        /// </summary>
        public static bool DoRaycast(Vector3 start, Vector3 end, ref RaycastHit hit)
        {
            // Not normalized, so t below is a fraction of the segment and t * rayDir is the offset
            // from start to the hit.
            rayDir.x = end.x - start.x;
            rayDir.y = end.y - start.y;
            rayDir.z = end.z - start.z;
            //check prioritized triangle
            if (hit.triangle != null)
            {
                // A triangle flagged with triangles on top may be hidden by a closer one, so only
                // unflagged triangles can end the call here.
                if (!hit.triangle.hasTrianglesOnTop)
                {
                    tri = hit.triangle;
                    triN = tri.p.n;
                    triD = tri.p.d;
                    // With a unit normal this is start's signed distance to the plane; start must
                    // be on the side the normal faces and end strictly behind, so back faces and
                    // segments that stop short are rejected.
                    startDist = start.x * triN.x + start.y * triN.y + start.z * triN.z - triD;
                    if (startDist >= 0)
                    {
                        endDist = end.x * triN.x + end.y * triN.y + end.z * triN.z - triD;
                        if (endDist < 0)
                        {
                            // Example: normal (0,1,0), d 0, start y 10, end y -10 gives startDist
                            // 10, endDist -10, t 0.5, pointDir (0,-10,0) and a hit distance of 10.
                            t = startDist / (startDist - endDist);
                            pointDir.x = t * rayDir.x;
                            pointDir.y = t * rayDir.y;
                            pointDir.z = t * rayDir.z;
                            point.x = start.x + pointDir.x;
                            point.y = start.y + pointDir.y;
                            point.z = start.z + pointDir.z;
                            triEdgeBCN = tri.edgePlaneBC.n;
                            // Because the Triangle constructor scales edgePlaneBC so vertex a
                            // evaluates to 1 and edge BC to 0, u is a's barycentric weight; v
                            // below is b's and w is c's, and the point is inside when all three
                            // are non-negative.
                            u = point.x * triEdgeBCN.x + point.y * triEdgeBCN.y + point.z * triEdgeBCN.z - tri.edgePlaneBC.d;
                            if (u >= 0 && u <= 1)
                            {
                                triEdgeCAN = tri.edgePlaneCA.n;
                                v = point.x * triEdgeCAN.x + point.y * triEdgeCAN.y + point.z * triEdgeCAN.z - tri.edgePlaneCA.d;
                                if (v >= 0)
                                {
                                    w = 1 - u - v;
                                    if (w >= 0)
                                    {
                                        pointSqDist = pointDir.x * pointDir.x + pointDir.y * pointDir.y + pointDir.z * pointDir.z;
                                        // On this early path only distance and point are written;
                                        // hit.triangle and hit.normal keep the values the caller
                                        // passed in.
                                        hit.distance = Mathf.Sqrt(pointSqDist);
                                        hit.point = point;

                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Only start selects the grid cell, so triangles the segment reaches in other cells
            // are never tested; start must lie inside the grid's XZ extent or the lookup indexes
            // outside the arrays.
            hitTriangles = triangleContainer.GetTriangleIndices(start);
            hitTriangleCount = hitTriangles.Length;
            // Reset per call so a previous closest hit cannot suppress candidates in this search.
            closestDist = float.MaxValue;
            closestPoint = zeroVec;
            closestTriangle = null;
            for (int a = 0; a < hitTriangleCount; a++)
            {
                tri = triangles[hitTriangles[a]];

                triN = tri.p.n;
                triD = tri.p.d;
                startDist = start.x * triN.x + start.y * triN.y + start.z * triN.z - triD;
                if (startDist < 0)
                {
                    continue;
                }
                endDist = end.x * triN.x + end.y * triN.y + end.z * triN.z - triD;
                if (endDist >= 0)
                {
                    continue;
                }
                t = startDist / (startDist - endDist);
                pointDir.x = t * rayDir.x;
                pointDir.y = t * rayDir.y;
                pointDir.z = t * rayDir.z;
                pointSqDist = pointDir.x * pointDir.x + pointDir.y * pointDir.y + pointDir.z * pointDir.z;
                // Squared comparison avoids a square root; with closestDist 5 any candidate whose
                // squared offset exceeds 25 is skipped, while an equal distance still replaces the
                // current best.
                if (pointSqDist > closestDist * closestDist) continue;
                point.x = start.x + pointDir.x;
                point.y = start.y + pointDir.y;
                point.z = start.z + pointDir.z;
                triEdgeBCN = tri.edgePlaneBC.n;
                u = point.x * triEdgeBCN.x + point.y * triEdgeBCN.y + point.z * triEdgeBCN.z - tri.edgePlaneBC.d;
                if (u < 0 || u > 1)
                {
                    continue;
                }
                triEdgeCAN = tri.edgePlaneCA.n;
                v = point.x * triEdgeCAN.x + point.y * triEdgeCAN.y + point.z * triEdgeCAN.z - tri.edgePlaneCA.d;
                if (v < 0)
                {
                    continue;
                }
                w = 1 - u - v;
                if (w < 0)
                {
                    continue;
                }

                // The square root is taken only for a triangle that passed every test.
                closestDist = Mathf.Sqrt(pointSqDist);
                closestPoint = point;
                closestTriangle = tri;

                // Leaf lists put high-priority (road) triangles first, so the first accepted
                // triangle with nothing on top ends the search; one with triangles on top keeps
                // the loop running, and later candidates must be no farther by the check above.
                if (!tri.hasTrianglesOnTop)
                {
                    break;
                }
            }

            // On a miss this leaves distance at float.MaxValue, point at zero and triangle null,
            // so the next call skips the early test.
            hit.distance = closestDist;
            hit.point = closestPoint;
            hit.triangle = closestTriangle;

            if (closestTriangle != null)
            {
                // The plane's unit normal becomes the hit normal, pointing to the side the segment
                // came from.
                hit.normal.x = closestTriangle.p.n.x;
                hit.normal.y = closestTriangle.p.n.y;
                hit.normal.z = closestTriangle.p.n.z;
                return true;
            }
            hit.normal = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Re-intersects only the plane of hit.triangle: there is no edge test and no side test, so
        /// the returned point may lie on the plane outside the triangle and either side of the
        /// plane is accepted.
        /// </summary>
        public static bool DoQuickRaycast(Vector3 start, Vector3 end, ref RaycastHit hit)
        {
            tri = hit.triangle;

            if (tri == null)
            {
                return false;
            }

            triN = tri.p.n;
            triD = tri.p.d;
            rayDir.x = end.x - start.x;
            rayDir.y = end.y - start.y;
            rayDir.z = end.z - start.z;

            // Example: normal (0,1,0), d 0, start y 4, end y -4 gives t = (0 - 4) / -8 = 0.5. A
            // segment parallel to the plane divides by zero, giving infinity or NaN, and both fail
            // the range check below.
            t = (triD - (triN.x * start.x + triN.y * start.y + triN.z * start.z)) /
                (rayDir.x * triN.x + rayDir.y * triN.y + rayDir.z * triN.z);

            if (t >= 0 && t <= 1)
            {
                pointDir.x = t * rayDir.x;
                pointDir.y = t * rayDir.y;
                pointDir.z = t * rayDir.z;
                point.x = start.x + pointDir.x;
                point.y = start.y + pointDir.y;
                point.z = start.z + pointDir.z;
                pointSqDist = pointDir.x * pointDir.x + pointDir.y * pointDir.y + pointDir.z * pointDir.z;

                hit.point = point;
                hit.distance = Mathf.Sqrt(pointSqDist);

                return true;
            }
            // Clearing triangle makes the caller's next DoRaycast do the full grid search instead
            // of the early test.
            hit.triangle = null;
            hit.point = zeroVec;
            hit.normal = zeroVec;
            hit.distance = 0f;
            return false;
        }

        /// <summary>
        /// t is measured in lengths of rayDirection. A denominator of zero or more means the ray is
        /// parallel to the plane or moves toward the normal's side, and t stays 0. Example: origin
        /// y 5, direction (0,-1,0), plane through the origin with normal (0,1,0) gives denom -1,
        /// dot -5 and t 5; an origin at y -5 gives t -5, a plane behind the ray.
        /// </summary>
        public static void RaycastPlane(Vector3 rayOrigin, Vector3 rayDirection, Vector3 pointOnPlane, Vector3 planeNormal, out float t)
        {
            denom = planeNormal.x * rayDirection.x + planeNormal.y * rayDirection.y + planeNormal.z * rayDirection.z;
            diffX = pointOnPlane.x - rayOrigin.x;
            diffY = pointOnPlane.y - rayOrigin.y;
            diffZ = pointOnPlane.z - rayOrigin.z;
            t = 0;
            if (denom >= 0)
            {
                return;
            }
            t = (diffX * planeNormal.x + diffY * planeNormal.y + diffZ * planeNormal.z) / denom;
        }
        /// <summary>
        /// Scratch values for RaycastPlane, overwritten on each call.
        /// </summary>
        private static float denom, diffX, diffY, diffZ;

        /// <summary>
        /// Must run before DoRaycast, since it fills both triangleContainer and triangles. On a
        /// count mismatch it logs, clears SceneReferences.Instance.collisionTree and leaves an
        /// empty triangle array with a null container.
        /// </summary>
        public static void InitRaycast(TextAsset collisionTree)
        {
            var bf = new BinaryFormatter();
            using (var ms = new MemoryStream(collisionTree.bytes))
            {
                triangleContainer = (TriangleContainer)bf.Deserialize(ms);
            }

            var colliderList = UnityEngine.Object.FindObjectsOfType<MeshColliderGUID>();
            // Sorting by guid fixes the collider order independently of FindObjectsOfType's order,
            // which the positional flag lookup below depends on.
            Array.Sort(colliderList, (x, y) => x.guid.CompareTo(y.guid));
            var triList = new List<Triangle>();

            for (int i = 0; i < colliderList.Length; i++)
            {
                // Box triangles skip the steepness filter and get no surface data or stored flag
                // here, yet they still take array positions and count toward the check at the end.
                if (colliderList[i].isBox)
                {
                    triList.AddRange(ExtraMath.GetTriangles(colliderList[i].boxCollider));
                    continue;
                }

                Vector3[] verts = colliderList[i].collisionMesh.vertices;
                int[] tris = colliderList[i].collisionMesh.triangles;
                var meshCollider = colliderList[i].GetComponent<MeshCollider>();

                for (int j = 0; j < tris.Length; j += 3)
                {
                    // Vertices are converted to world space with the collider's transform, so
                    // plane distances are world-space values.
                    var a = colliderList[i].transform.TransformPoint(verts[tris[j]]);
                    var b = colliderList[i].transform.TransformPoint(verts[tris[j + 1]]);
                    var c = colliderList[i].transform.TransformPoint(verts[tris[j + 2]]);
                    var triangle = new Triangle(a, b, c);
                    
                    // Looked up per triangle, though it is the same component for every triangle
                    // of this collider.
                    var surfaceData = colliderList[i].GetComponent<SurfaceData>();
                    
                    bool isRoad = surfaceData != null ? surfaceData.isRoad : false;
                    triangle.highPriority = isRoad;
                    // The dot with up is the normal's y; below 0.01 drops faces within roughly
                    // half a degree of vertical and faces pointing down, while road triangles are
                    // kept at any angle.
                    if (Vector3.Dot(Vector3.up, triangle.p.n) < 0.01f && !isRoad)
                    {
                        //No need to add horizontal (too steep) triangles in the array
                        continue;
                    }

                    triangle.surfaceData = surfaceData;
                    // Reads the flag by the index this triangle will take in the list; triangles
                    // beyond the stored data are left to the count check below.
                    triangle.hasTrianglesOnTop = triList.Count < triangleContainer.hasTrianglesOnTop.Length && triangleContainer.hasTrianglesOnTop[triList.Count];

                    triList.Add(triangle);
                }
            }

            triangles = triList.ToArray();
            // A mismatch means positions in the leaf lists would point at the wrong triangles, so
            // the loaded data is discarded.
            if (triangles.Length != triangleContainer.hasTrianglesOnTop.Length)
            {
                Debug.LogError("SOMEHOW TRIANGLES DON'T MATCH THE COLLISION DATA!");
                Debug.LogError("Triangle Count: " + triangles.Length + " Count should be: " + triangleContainer.hasTrianglesOnTop.Length);
                SceneReferences.Instance.collisionTree = null;
                triangles = new Triangle[0];
                triangleContainer = null;
                return;
            }
        }
    }

    /// <summary>
    /// Plane as the set n·x = d; when n is unit length, n·x − d is the signed distance used by
    /// every raycast test.
    /// </summary>
    [Serializable]
    public struct Plane
    {
        public Vec3Serializable n;

        //normalized n
        public float d;

        /// <summary>
        /// Stores the normal unchanged, which lets the scaling operator produce non-unit normals.
        /// </summary>
        public Plane(Vector3 normal, float dist)
        {
            n = normal;
            d = dist;
        }

        public Plane(Vector3 normal, Vector3 pointOnPlane)
        {
            n = normal.normalized;
            d = Vector3.Dot(n, pointOnPlane);
        }

        /// <summary>
        /// The normal follows the a→b→c winding by the right-hand rule, so reversing the vertex
        /// order flips which side counts as front.
        /// </summary>
        public Plane(Vector3 a, Vector3 b, Vector3 c)
        {
            n = Vector3.Cross(b - a, c - a).normalized;
            d = Vector3.Dot(n, a);
        }

        /// <summary>
        /// Scaling both n and d scales the value n·x − d by the same factor while leaving the set
        /// of points on the plane the same for any nonzero scalar.
        /// </summary>
        public static Plane operator *(Plane p, float scalar)
        {
            return new Plane(p.n * scalar, p.d * scalar);
        }
    }

    /// <summary>
    /// Only hasTrianglesOnTop and the three planes are serialized; vertices, priority and surface
    /// data are NonSerialized and are filled only by this constructor and by InitRaycast.
    /// </summary>
    [Serializable]
    public class Triangle
    {
        [NonSerialized] public Vector3 a, b, c;
        public bool hasTrianglesOnTop;
        [HideInInspector] public Plane p, edgePlaneBC, edgePlaneCA;
        [NonSerialized] public bool highPriority;
        [NonSerialized] public SurfaceData surfaceData;

        public Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
            hasTrianglesOnTop = false;
            highPriority = false;

            // Left unnormalized here; the Plane constructors below normalize it.
            var normal = Vector3.Cross(b - a, c - a);

            p = new Plane(normal, a);

            //instead of calculating ( normal @ (c - b) == 0 ), just multiply ( normal @ (c - b) ) by the inverse of itself and save the result in the triangle so we don't have to calculate it in raycast
            edgePlaneBC = new Plane(Vector3.Cross(normal, c - b), b);
            // Plane through c, lying across the triangle's plane and perpendicular to edge CA.
            edgePlaneCA = new Plane(Vector3.Cross(normal, a - c), c);

            //multiplying by the inverse
            edgePlaneBC *= (1 / (Vector3.Dot(a, edgePlaneBC.n) - edgePlaneBC.d));
            // After scaling, b evaluates to 1 and edge CA to 0 whatever the winding: if b is 4
            // units from CA the factor is ±1/4, and a point 1 unit from CA on b's side gives v =
            // 0.25.
            edgePlaneCA *= (1 / (Vector3.Dot(b, edgePlaneCA.n) - edgePlaneCA.d));
        }

        /// <summary>
        /// Draws the three edges in world space; after deserialization a, b and c are zero vectors.
        /// </summary>
        public void DrawTriangle(Color col)
        {
            Debug.DrawLine(a, b, col);
            Debug.DrawLine(b, c, col);
            Debug.DrawLine(a, c, col);
        }
    }

    /// <summary>
    /// Compact runtime form of a TriangleQuadtree: per-triangle top flags, each node's triangle
    /// index list as ushort, the grid mapping cells to node indices, and per-cell dynamic-surface
    /// flags, plus a copy of the grid origin and cell size.
    /// </summary>
    [Serializable]
    public class TriangleContainer
    {
        public bool[] hasTrianglesOnTop;
        public ushort[][] quadtreeNodes;
        public ushort[] raycastNodes;
        public bool[] nodeContainsMovingSurface;

        //RAYCAST NODES STRUCT COPY
        [SerializeField, HideInInspector] private Vec3Serializable rNodeStart;
        /// <summary>
        /// Number of cells along each side; rows are laid out one after another in raycastNodes.
        /// </summary>
        [SerializeField, HideInInspector] private int rNodeCount;
        [SerializeField, HideInInspector] private float xSize;
        [SerializeField, HideInInspector] private float ySize;

        public TriangleContainer(TriangleQuadtree qt)
        {
            // The quadtree's 2D y coordinate is world z, so it is stored in z here.
            rNodeStart = new Vec3Serializable(qt.rNodeStart.x, 0, qt.rNodeStart.y);
            rNodeCount = qt.rNodeCount;
            xSize = qt.xSize;
            ySize = qt.ySize;

            // Kept in the quadtree's triangle order, which InitRaycast must reproduce.
            hasTrianglesOnTop = new bool[qt.triangles.Length];

            for (int i = 0; i < hasTrianglesOnTop.Length; i++)
            {
                hasTrianglesOnTop[i] = qt.triangles[i].hasTrianglesOnTop;
            }

            // Node and triangle indices must fit 0..65535; the cast does not check and larger
            // values wrap.
            raycastNodes = Array.ConvertAll(qt.raycastNodes, x => (ushort)x);

            quadtreeNodes = new ushort[qt.nodes.Count][];
            for (int i = 0; i < quadtreeNodes.Length; i++)
            {
                quadtreeNodes[i] = Array.ConvertAll(qt.nodes[i].triangleIndices.ToArray(), x => (ushort)x);
            }

            // One flag per grid cell, copied from the node the cell maps to; it is set only if
            // CheckDynamicSurfaces ran on the quadtree before this constructor.
            nodeContainsMovingSurface = new bool[raycastNodes.Length];
            for (int i = 0; i < raycastNodes.Length; i++)
            {
                nodeContainsMovingSurface[i] = qt.nodes[raycastNodes[i]].hasDynamicSurfaces;
            }
        }

        /// <summary>
        /// Column and row are truncated offsets from the grid origin. Example: origin (0,0,0), cell
        /// size 10, rNodeCount 4, start (25, y, 37) gives column 2, row 3 and index 2 + 4·3 = 14.
        /// </summary>
        public ushort[] GetTriangleIndices(Vector3 start)
        {
            int rNodeIndex = (int)((start.x - rNodeStart.x) / xSize)
                             + rNodeCount * ((int)((start.z - rNodeStart.z) / ySize));

            return quadtreeNodes[raycastNodes[rNodeIndex]];
        }

        public bool NodeHasDynamicSurfaces(Vector3 start)
        {
            int rNodeIndex = (int)((start.x - rNodeStart.x) / xSize)
                             + rNodeCount * ((int)((start.z - rNodeStart.z) / ySize));

            //THIS WOULD CHANGE IF USING CUSTOM QUADTREES
            return false;
        }
    }

    /// <summary>
    /// Build-time quadtree over the triangles' XZ footprint; nodes live in a flat list and refer to
    /// children by index. After inserting, CalculateRaycastNodes must run before DoRaycast2 or a
    /// TriangleContainer is built.
    /// </summary>
    [Serializable]
    public class TriangleQuadtree
    {
        public Triangle[] triangles;
        public List<TriangleQuadtreeNode> nodes;
        public int[] raycastNodes;
        public int depth;
        public QuadtreeBoundingBox smallestBounds;

        /// <summary>
        /// Passed to every child intersection test in TriangleQuadtreeNode.
        /// </summary>
        public const float padding = 1f;

        [HideInInspector]
        public Vector2 rNodeStart;
        [HideInInspector]
        public int rNodeCount;
        [HideInInspector]
        public float xSize;
        [HideInInspector]
        public float ySize;

        /// <summary>
        /// Starts with one root node at level 1 and inserts each triangle by its array position,
        /// which is the index every leaf list stores.
        /// </summary>
        public TriangleQuadtree(List<Triangle> triangleList, QuadtreeBoundingBox bounds, int maxObjects, int maxLevels)
        {
            depth = 1;
            nodes = new List<TriangleQuadtreeNode>();
            nodes.Add(new TriangleQuadtreeNode(bounds, maxObjects, maxLevels));
            triangles = triangleList.ToArray();

            for (int i = 0; i < triangles.Length; i++)
            {
                nodes[0].Insert(triangles[i], i, this);
            }

            Debug.Log("Node count: " + nodes.Count);
        }
        
        public void DoRaycast(Vector2 start, Vector2 end, List<Triangle> hitTriangles)
        {
            nodes[0].DoRaycast(start, end, hitTriangles, this);
        }

        /// <summary>
        /// Same cell arithmetic as TriangleContainer.GetTriangleIndices, using the 2D y of
        /// rNodeStart for world z.
        /// </summary>
        public List<int> DoRaycast2(Vector3 start)
        {
            int index = (int)((start.x - rNodeStart.x) / xSize) + rNodeCount * ((int)((start.z - rNodeStart.y) / ySize));
            return nodes[raycastNodes[index]].triangleIndices;
        }

        /// <summary>
        /// Calls func for every ordered pair of distinct triangles sharing a leaf, so each pair is
        /// seen in both orders and once per leaf they share.
        /// </summary>
        public void ProcessTriangles(Action<Triangle, Triangle> func)
        {
            nodes[0].ProcessTriangles(func, this);
        }

        /// <summary>
        /// Builds a uniform grid whose cells match the deepest leaf size. Example: root half-width
        /// 80 (width 160) and depth 4 give 8 cells per side, smallest half-width 10 and cell width
        /// 20, and 8·20 = 160 tiles the root exactly.
        /// </summary>
        public void CalculateRaycastNodes()
        {
            //NODE GENERATION 
            int cellsPerSide = (int)Mathf.Pow(2, depth - 1);

            //size of the node is always twice as much as the smallest quadtree node
            float xSize = smallestBounds.halfWidth;
            float ySize = smallestBounds.halfHeight;

            //Our Quadtree is now centered around the triangles, but in terms of the overall grid, it is off-center
            Vector2 rNodeStart = nodes[0].Bounds.BottomLeft;

            // Row-major: cell (j, y) is stored at y * cellsPerSide + j.
            raycastNodes = new int[cellsPerSide * cellsPerSide];

            Debug.Log("Raycast node count: " + raycastNodes.Length);

            this.rNodeStart = rNodeStart;
            rNodeCount = cellsPerSide;

            //save to array for static sizes (COPY FROM THIS ARRAY LATER)
            this.xSize = xSize * 2;
            this.ySize = ySize * 2;

            for (int y = 0; y < cellsPerSide; y++)
            {
                for (int j = 0; j < cellsPerSide; j++)
                {
                    // The cell box is given by centre and half extents: the centre sits half a
                    // cell in from the root's BottomLeft plus j or y whole cells.
                    RaycastNode node = new RaycastNode(new QuadtreeBoundingBox(rNodeStart.x + xSize + j * 2 * xSize,
                        rNodeStart.y + ySize + y * 2 * ySize, 
                        xSize, ySize));

                    // Walks all leaves; the cell keeps the last overlapping leaf in child order,
                    // or -1 if none passes the test.
                    nodes[0].OverlapsNode(node, this);

                    raycastNodes[y * cellsPerSide + j] = node.overlappingNode;
                }
            }
        }

        /// <summary>
        /// Marks every leaf whose bounds overlap the given box; TriangleContainer later copies the
        /// mark into each grid cell.
        /// </summary>
        public void CheckDynamicSurfaces(QuadtreeBoundingBox bounds)
        {
            nodes[0].CheckDynamicSurface(bounds, this);
        }

        public void DrawBounds()
        {
            nodes[0].DrawBounds(this);
        }
    }

    /// <summary>
    /// Node stored in TriangleQuadtree.nodes; children are the four list entries in childIndices,
    /// ordered (+x,+y), (+x,−y), (−x,+y), (−x,−y) around this node's centre.
    /// </summary>
    [Serializable]
    public class TriangleQuadtreeNode
    {
        //We only want triangles inside the leaves
        [HideInInspector] public List<int> triangleIndices;
        public bool hasDynamicSurfaces;
        /// <summary>
        /// The root is level 1 and each split adds one; maxLevels caps how deep a node may split.
        /// </summary>
        int maxLevels, maxObjects, level;
        [HideInInspector] [SerializeField] private bool hasChildren;
        [SerializeField] private int index;
        [SerializeField] private int[] childIndices;
        QuadtreeBoundingBox bounds;

        public QuadtreeBoundingBox Bounds => bounds;

        public TriangleQuadtreeNode(QuadtreeBoundingBox _bounds, int _maxObjects, int _maxLevels) : this(1, _bounds, _maxObjects, _maxLevels, 0) { }

        TriangleQuadtreeNode(int _level, QuadtreeBoundingBox _bounds, int _maxObjects, int _maxLevels, int _index)
        {
            level = _level;
            bounds = _bounds;
            maxObjects = _maxObjects;
            maxLevels = _maxLevels;
            triangleIndices = new List<int>();
            hasChildren = (false);
            index = _index;
        }

        /// <summary>
        /// Appends four children with half this node's half extents at the end of the shared list,
        /// so their indices are the list count before adding.
        /// </summary>
        void Split(TriangleQuadtree qt)
        {
            float newHeight = bounds.halfHeight / 2;
            float newWidth = bounds.halfWidth / 2;
            float x = bounds.x;
            float y = bounds.y;

            int cachedCount = qt.nodes.Count;

            childIndices = new int[] { cachedCount, cachedCount + 1, cachedCount + 2, cachedCount + 3 };

            qt.nodes.Add(new TriangleQuadtreeNode(level + 1, new QuadtreeBoundingBox(x + newWidth, y + newHeight, newWidth, newHeight), maxObjects, maxLevels, childIndices[0]));
            qt.nodes.Add(new TriangleQuadtreeNode(level + 1, new QuadtreeBoundingBox(x + newWidth, y - newHeight, newWidth, newHeight), maxObjects, maxLevels, childIndices[1]));
            qt.nodes.Add(new TriangleQuadtreeNode(level + 1, new QuadtreeBoundingBox(x - newWidth, y + newHeight, newWidth, newHeight), maxObjects, maxLevels, childIndices[2]));
            qt.nodes.Add(new TriangleQuadtreeNode(level + 1, new QuadtreeBoundingBox(x - newWidth, y - newHeight, newWidth, newHeight), maxObjects, maxLevels, childIndices[3]));

            // Records the deepest level reached and a box of that size, which sets the grid cell
            // size in CalculateRaycastNodes.
            if (qt.nodes[cachedCount].level > qt.depth)
            {
                qt.depth = qt.nodes[cachedCount].level;
                qt.smallestBounds = qt.nodes[cachedCount].bounds;
            }

            hasChildren = true;
        }

        /// <summary>
        /// Returns the child positions 0..3 (not node indices) whose padded bounds the triangle
        /// intersects; a triangle on a border can land in several.
        /// </summary>
        List<int> GetIndices(Triangle t, TriangleQuadtree qt)
        {
            List<int> indices = new List<int>();

            if (ExtraMath.TriangleRectIntersect(t, qt.nodes[childIndices[0]].bounds, TriangleQuadtree.padding))
            {
                indices.Add(0);
            }
            if (ExtraMath.TriangleRectIntersect(t, qt.nodes[childIndices[1]].bounds, TriangleQuadtree.padding))
            {
                indices.Add(1);
            }
            if (ExtraMath.TriangleRectIntersect(t, qt.nodes[childIndices[2]].bounds, TriangleQuadtree.padding))
            {
                indices.Add(2);
            }
            if (ExtraMath.TriangleRectIntersect(t, qt.nodes[childIndices[3]].bounds, TriangleQuadtree.padding))
            {
                indices.Add(3);
            }

            return indices;
        }

        /// <summary>
        /// Inner nodes pass the triangle to every intersecting child; it is kept here only in a
        /// leaf or when no child matches.
        /// </summary>
        public void Insert(Triangle triangleToAdd, int index, TriangleQuadtree qt)
        {
            if (hasChildren)
            {
                var indices = GetIndices(triangleToAdd, qt);

                if (indices.Count > 0)
                {
                    for (int i = 0; i < indices.Count; i++)
                    {
                        qt.nodes[childIndices[indices[i]]].Insert(triangleToAdd, index, qt);
                    }

                    return;
                }
                else
                {
                    Debug.LogError("NO suitable index found! This should not happen");
                }
            }

            // Duplicates are ignored; high-priority triangles go to the front so DoRaycast's loop
            // tests them first.
            if (!triangleIndices.Contains(index))
            {
                if (triangleToAdd.highPriority)
                {
                    triangleIndices.Insert(0, index);
                }
                else
                {
                    triangleIndices.Add(index);
                }
            }

            // count + 1 > maxObjects means the split starts once the list holds maxObjects
            // entries, e.g. on the 4th triangle when maxObjects is 4; nodes at maxLevels keep
            // growing instead.
            if (triangleIndices.Count + 1 > maxObjects && level < maxLevels)
            {
                //we don't want any triangles in the split nodes, but we still want to know how big the subdivision has to be
                if (!hasChildren)
                {
                    Split(qt);
                }
                
                // i advances only when a triangle stays, because RemoveAt shifts the next entry
                // into position i.
                for (int i = 0; i < triangleIndices.Count;)
                {
                    var indices = GetIndices(qt.triangles[triangleIndices[i]], qt);

                    if (indices.Count > 0)
                    {

                        for (int j = 0; j < indices.Count; j++)
                        {
                            qt.nodes[childIndices[indices[j]]].Insert(qt.triangles[triangleIndices[i]], triangleIndices[i], qt);
                        }

                        triangleIndices.RemoveAt(i);
                    }
                    else
                    {
                        Debug.LogError("NO suitable index found! This should not happen");
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Only leaves compare against the cell; an overlap with margin 0.5 overwrites
        /// overlappingNode, so among several matching leaves the last visited wins.
        /// </summary>
        public void OverlapsNode(RaycastNode rayNode, TriangleQuadtree qt)
        {
            if (hasChildren)
            {
                for (int i = 0; i < 4; i++)
                {
                    qt.nodes[childIndices[i]].OverlapsNode(rayNode, qt);
                }
                return;
            }

            if (ExtraMath.BoundingBoxOverlap(rayNode.bounds, bounds, 0.5f))
            {
                rayNode.overlappingNode = index;
            }
        }

        /// <summary>
        /// Recurses to the leaves and sets the flag on each leaf overlapping bounds with no margin;
        /// flags are never cleared here.
        /// </summary>
        public void CheckDynamicSurface(QuadtreeBoundingBox bounds, TriangleQuadtree qt)
        {
            if (hasChildren)
            {
                for (int i = 0; i < 4; i++)
                {
                    qt.nodes[childIndices[i]].CheckDynamicSurface(bounds, qt);
                }
                return;
            }

            if (ExtraMath.BoundingBoxOverlap(bounds, this.bounds, 0f))
            {
                hasDynamicSurfaces = true;
            }
        }

        public void DoRaycast(Vector2 start, Vector2 end, List<Triangle> hitTriangles, TriangleQuadtree qt)
        {
        }

        /// <summary>
        /// Only leaves hold triangles, so only their lists are paired.
        /// </summary>
        public void ProcessTriangles(Action<Triangle, Triangle> func, TriangleQuadtree qt)
        {
            if (hasChildren)
            {
                for (int i = 0; i < 4; i++)
                {
                    qt.nodes[childIndices[i]].ProcessTriangles(func, qt);
                }

                return;
            }

            for (int i = 0; i < triangleIndices.Count; i++)
            {
                for (int j = 0; j < triangleIndices.Count; j++)
                {
                    if (i != j)
                    {
                        func.Invoke(qt.triangles[triangleIndices[i]], qt.triangles[triangleIndices[j]]);
                    }
                }
            }
        }

        /// <summary>
        /// Draws this node's box and then every descendant's, so nested boxes overlap on screen.
        /// </summary>
        public void DrawBounds(TriangleQuadtree qt)
        {
            bounds.DrawBox(Color.magenta);

            if (hasChildren)
            {
                for (int i = 0; i < 4; i++)
                {
                    qt.nodes[childIndices[i]].DrawBounds(qt);
                }

                return;
            }
        }
    }

    /// <summary>
    /// One grid cell during CalculateRaycastNodes; overlappingNode is -1 until a leaf overlaps it.
    /// </summary>
    [Serializable]
    public class RaycastNode
    {
        public QuadtreeBoundingBox bounds;
        public int overlappingNode;

        public RaycastNode(QuadtreeBoundingBox _bounds)
        {
            bounds = _bounds;
            overlappingNode = -1;
        }
    }
}
