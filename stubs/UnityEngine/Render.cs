// Stand-in for the Unity engine: shaders, materials, renderers, meshes, cameras, projectors, particles, audio and gizmos; nothing is drawn or heard, they keep the values set on them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        Shader()
        {
        }

        /// <summary>
        /// Any non-null name gives a shader here, made and cached on first request, so a name that
        /// matches no shader never gives null, unlike Unity, where Shader.Find returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (!found.TryGetValue(name, out Shader s) || s == null)
            {
                s = new Shader { name = name };
                found[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        List<string> keys = new List<string>();
        List<object> values = new List<object>();

        Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
            SetColor("_Color", Color.white);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            keys = new List<string>(source.keys);
            values = new List<object>(source.values);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        /// <summary>
        /// True only for names set on this material (the constructor sets _Color), not for every
        /// property the shader declares, as it is in Unity.
        /// </summary>
        public bool HasProperty(string name)
        {
            return keys.Contains(name);
        }

        void Set(string name, object value)
        {
            int i = keys.IndexOf(name);
            if (i < 0)
            {
                keys.Add(name);
                values.Add(value);
            }
            else
            {
                values[i] = value;
            }
        }

        object Get(string name)
        {
            int i = keys.IndexOf(name);
            return i < 0 ? null : values[i];
        }

        public void SetColor(string name, Color value)
        {
            Set(name, value);
        }

        public Color GetColor(string name)
        {
            return Get(name) is Color c ? c : default(Color);
        }

        public void SetFloat(string name, float value)
        {
            Set(name, value);
        }

        public float GetFloat(string name)
        {
            return Get(name) is float f ? f : 0f;
        }

        public void SetTexture(string name, Texture value)
        {
            Set(name, value);
        }

        public Texture GetTexture(string name)
        {
            return Get(name) as Texture;
        }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        [NonSerialized] readonly List<Material> owned = new List<Material>();

        public bool enabled { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>
        /// True whenever the renderer is enabled on an active object, while in Unity it means some
        /// camera is actually rendering the object.
        /// </summary>
        public bool isVisible
        {
            get { return enabled && gameObject != null && gameObject.activeInHierarchy; }
        }

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                if (mats.Length == 0)
                {
                    mats = new Material[1];
                }
                mats[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Material material
        {
            get
            {
                if (sharedMaterial == null)
                {
                    material = new Material(Shader.Find("Standard")) { name = "Default-Material (Instance)" };
                }
                return Instance(0);
            }
            set
            {
                sharedMaterial = value;
                owned.Add(value);
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                {
                    Instance(i);
                }
                return sharedMaterials;
            }
            set
            {
                sharedMaterials = value;
                owned.AddRange(mats);
            }
        }

        Material Instance(int i)
        {
            Material m = mats[i];
            if (m != null && !owned.Contains(m))
            {
                m = new Material(m) { name = m.name + " (Instance)" };
                mats[i] = m;
                owned.Add(m);
            }
            return m;
        }

        internal virtual Mesh BoundsMesh()
        {
            return null;
        }

        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh();
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = mesh.bounds;
                Vector3 c = local.center, e = local.extents;
                var world = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(transform.TransformPoint(c + corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh BoundsMesh()
        {
            return sharedMesh;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;

        /// <summary>
        /// An empty body: the trail keeps no points here, whereas Unity's Clear removes all points
        /// of the trail.
        /// </summary>
        public void Clear()
        {
        }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Mesh()
        {
        }

        public Bounds bounds { get; set; }

        public int vertexCount
        {
            get { return verts.Length; }
        }

        public Vector3[] vertices
        {
            // The stored array itself comes back, so edits to it change the mesh without
            // recalculating bounds, while Unity's getter returns a copy.
            get { return verts; }
            set
            {
                verts = value ?? new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get { return norms; }
            set { norms = value ?? new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { return uvs; }
            set { uvs = value ?? new Vector2[0]; }
        }

        public int[] triangles
        {
            get
            {
                if (subMeshes.Count == 1)
                {
                    // With one submesh the stored array itself is returned, not a copy as in
                    // Unity, so edits to it reach the mesh directly.
                    return subMeshes[0];
                }
                var all = new List<int>();
                foreach (int[] s in subMeshes)
                {
                    all.AddRange(s);
                }
                return all.ToArray();
            }
            set
            {
                subMeshes = new List<int[]> { value ?? new int[0] };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new int[0]);
                }
                if (value >= 0 && subMeshes.Count > value)
                {
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
                }
            }
        }

        public int[] GetTriangles(int submesh)
        {
            return (int[])subMeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            subMeshes[submesh] = triangles ?? new int[0];
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] tris in subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = verts[tris[i]];
                    Vector3 face = Vector3.Cross(verts[tris[i + 1]] - a, verts[tris[i + 2]] - a);
                    n[tris[i]] += face;
                    n[tris[i + 1]] += face;
                    n[tris[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            norms = n;
        }

        internal Mesh Copy()
        {
            var m = new Mesh { name = name + " Instance", verts = (Vector3[])verts.Clone(), norms = (Vector3[])norms.Clone(), uvs = (Vector2[])uvs.Clone(), bounds = bounds };
            m.subMeshes = new List<int[]>();
            foreach (int[] s in subMeshes)
            {
                m.subMeshes.Add((int[])s.Clone());
            }
            return m;
        }
    }

    public class MeshFilter : Component
    {
        Mesh shared;
        [NonSerialized] bool ownsMesh;

        public Mesh sharedMesh
        {
            get { return shared; }
            set
            {
                shared = value;
                ownsMesh = false;
            }
        }

        public Mesh mesh
        {
            get
            {
                if (shared == null)
                {
                    shared = new Mesh();
                    ownsMesh = true;
                }
                else if (!ownsMesh)
                {
                    shared = shared.Copy();
                    ownsMesh = true;
                }
                return shared;
            }
            set
            {
                shared = value;
                ownsMesh = true;
            }
        }
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public DepthTextureMode depthTextureMode { get; set; }

        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                // When no enabled camera has the MainCamera tag, any camera found is returned,
                // whereas Unity returns null.
                return FindObjectOfType<Camera>();
            }
        }
    }

    public class Projector : Behaviour
    {
        public Material material { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 10f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 100f;
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            float min, max;

            public MinMaxCurve(float constant)
            {
                min = max = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                this.min = min;
                this.max = max;
            }

            public float constant
            {
                get { return max; }
                set { min = max = value; }
            }

            public float constantMin
            {
                get { return min; }
                set { min = value; }
            }

            public float constantMax
            {
                get { return max; }
                set { max = value; }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public Color color { get; set; }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public MinMaxGradient startColor { get { return ps.startColor; } set { ps.startColor = value; } }
            public MinMaxCurve startSize { get { return ps.startSize; } set { ps.startSize = value; } }
            public MinMaxCurve startLifetime { get { return ps.startLifetime; } set { ps.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return ps.startSpeed; } set { ps.startSpeed = value; } }
            public float duration { get { return ps.duration; } set { ps.duration = value; } }
            public bool loop { get { return ps.loop; } set { ps.loop = value; } }
        }

        public struct EmitParams
        {
            Vector3 pos, vel;
            float life, size, rot, angVel;
            uint seed;
            Color col;
            int flags;

            public Vector3 position { get { return pos; } set { pos = value; flags |= 1; } }
            public Vector3 velocity { get { return vel; } set { vel = value; flags |= 2; } }
            public float startLifetime { get { return life; } set { life = value; flags |= 4; } }
            public float startSize { get { return size; } set { size = value; flags |= 8; } }
            public float rotation { get { return rot; } set { rot = value; flags |= 16; } }
            public float angularVelocity { get { return angVel; } set { angVel = value; flags |= 32; } }
            public uint randomSeed { get { return seed; } set { seed = value; flags |= 64; } }
            public Color startColor { get { return col; } set { col = value; flags |= 128; } }

            internal bool lifetimeSet
            {
                get { return (flags & 4) != 0; }
            }

            public void ResetPosition()
            {
                pos = default(Vector3);
                flags &= ~1;
            }

            public void ResetVelocity()
            {
                vel = default(Vector3);
                flags &= ~2;
            }

            public void ResetStartSize()
            {
                size = 0f;
                flags &= ~8;
            }

            public void ResetRotation()
            {
                rot = 0f;
                flags &= ~16;
            }

            public void ResetAngularVelocity()
            {
                angVel = 0f;
                flags &= ~32;
            }
        }

        MinMaxGradient startColor = new MinMaxGradient(Color.white);
        MinMaxCurve startSize = 1f, startLifetime = 5f, startSpeed = 5f;
        float duration = 5f;
        bool loop = true;
        bool playing;
        float playStart;
        readonly List<float> deaths = new List<float>();

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public int Emitted { get; private set; }

        public int particleCount
        {
            get
            {
                deaths.RemoveAll(d => d <= Time.time);
                return deaths.Count;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (playing && !loop && Time.time - playStart >= duration && particleCount == 0)
                {
                    playing = false;
                }
                return playing;
            }
        }

        public void Emit(int count)
        {
            Spawn(count, startLifetime.constantMax);
        }

        /// <summary>
        /// Of the emit parameters, only startLifetime has any effect here. Position, velocity,
        /// size, color and the rest are kept in the struct but never used.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Spawn(count, emitParams.lifetimeSet ? emitParams.startLifetime : startLifetime.constantMax);
        }

        void Spawn(int count, float lifetime)
        {
            for (int i = 0; i < count; i++)
            {
                deaths.Add(Time.time + lifetime);
            }
            Emitted += Math.Max(count, 0);
        }

        public void Play(bool withChildren = true)
        {
            ForAll(withChildren, ps =>
            {
                if (!ps.isPlaying)
                {
                    ps.playing = true;
                    ps.playStart = Time.time;
                }
            });
        }

        public void Stop(bool withChildren = true)
        {
            ForAll(withChildren, ps => ps.playing = false);
        }

        public void Clear(bool withChildren = true)
        {
            ForAll(withChildren, ps => ps.deaths.Clear());
        }

        public bool IsAlive(bool withChildren = true)
        {
            bool alive = false;
            ForAll(withChildren, ps => alive |= ps.isPlaying || ps.particleCount > 0);
            return alive;
        }

        void ForAll(bool withChildren, Action<ParticleSystem> action)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                action(ps);
            }
        }
    }

    public class AudioClip : Object
    {
        AudioClip()
        {
        }

        public float length { get; private set; }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public AudioClip LastPlayed { get; private set; }
        public int PlayCount { get; private set; }

        void OnEnable()
        {
            if (playOnAwake && clip != null)
            {
                Play();
            }
        }

        void OnDisable()
        {
            isPlaying = false;
        }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            time = 0f;
            // Time never advances and isPlaying never clears by itself at the end of the clip, as
            // it does in Unity, so sound stops only through Stop, Pause or disabling.
            isPlaying = true;
            LastPlayed = clip;
            PlayCount++;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        public void Pause()
        {
            isPlaying = false;
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null)
            {
                LastPlayed = clip;
                PlayCount++;
            }
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }
    }
}
