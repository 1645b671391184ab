// Stand-in for the engine's renderers, assets, lights, audio, colliders and physics queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub, unlike Unity, which returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            foreach (KeyValuePair<string, Color> kv in source.m_Colors) m_Colors[kv.Key] = kv.Value;
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        /// <summary>
        /// True only for a colour set on this material or on the one it was copied from, unlike
        /// Unity, where the answer comes from the shader's properties.
        /// </summary>
        public bool HasProperty(string property) { return m_Colors.ContainsKey(property); }
        public Color GetColor(string property) { return m_Colors.TryGetValue(property, out Color c) ? c : Color.clear; }
        public void SetColor(string property, Color value) { m_Colors[property] = value; }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        public void SetColor(string property, Color value) { m_Colors[property] = value; }
        public Color GetColor(string property) { return m_Colors.TryGetValue(property, out Color c) ? c : Color.clear; }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Sprite : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        Material m_Instance;
        Dictionary<string, Color> m_Block = new Dictionary<string, Color>();

        public Material material
        {
            get
            {
                if (m_Instance == null && sharedMaterial) sharedMaterial = m_Instance = new Material(sharedMaterial);
                return sharedMaterial;
            }
            set { sharedMaterial = m_Instance = value; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.m_Colors.Clear();
            foreach (KeyValuePair<string, Color> kv in m_Block) properties.m_Colors[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_Block = new Dictionary<string, Color>(properties.m_Colors); }

        internal override void OnCloned() { m_Instance = null; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer
    {
        public float maxParticleSize = 0.5f;
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = Color.white;
        public float range = 10f;
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
            }
        }
    }

    public static class Physics
    {
        static IEnumerable<Collider> Live(int layerMask)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0) yield return c;
        }

        // Colliders whose bounds come within radius of the position.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            List<Collider> hits = new List<Collider>();
            foreach (Collider c in Live(layerMask))
            {
                Bounds b = c.bounds;
                Vector3 lo = b.min, hi = b.max;
                Vector3 p = new Vector3(Mathf.Clamp(position.x, lo.x, hi.x), Mathf.Clamp(position.y, lo.y, hi.y), Mathf.Clamp(position.z, lo.z, hi.z));
                if ((p - position).sqrMagnitude <= radius * radius) hits.Add(c);
            }
            return hits.ToArray();
        }

        // True when the segment crosses the bounds of any collider on the mask.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
        {
            foreach (Collider c in Live(layerMask))
                if (Crosses(c.bounds, start, end)) return true;
            return false;
        }

        static bool Crosses(Bounds b, Vector3 a, Vector3 e)
        {
            float t0 = 0f, t1 = 1f;
            float[] o = { a.x, a.y, a.z }, d = { e.x - a.x, e.y - a.y, e.z - a.z };
            float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float u = (lo[i] - o[i]) / d[i], v = (hi[i] - o[i]) / d[i];
                if (u > v) { float s = u; u = v; v = s; }
                t0 = Math.Max(t0, u);
                t1 = Math.Min(t1, v);
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}
