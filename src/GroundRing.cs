/*
 * Renders one ring as a closed band of quads on its own GameObject, which is kept across scene
 * loads, with each vertex dropped onto the ground by a raycast. Create first resolves a shader and
 * a raycast layer mask through EnsureResources and keeps both in static fields shared by all
 * rings. The constructor then fixes the mesh topology with every vertex at the origin and leaves
 * the object inactive. SetPosition, SetRadius and SetVisible only mark the ring dirty, and Rebuild
 * recomputes the vertices when dirty or every 30th call so the band keeps following the ground.
 * Destroy releases the GameObject, mesh and material that the ring owns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrollstavAim
{
    /// <summary>
    /// A floating circle drawn from a single quad strip, built on a plugin owned GameObject.
    /// The terrain follow uses physics raycasts.
    /// </summary>
    internal sealed class GroundRing
    {
        /// <summary>
        /// Marks s_rayMask as not yet resolved, so EnsureResources computes it only once.
        /// </summary>
        private const int RayMaskUnset = -1;

        /// <summary>
        /// Shared by every ring's material. Once it is found, EnsureResources stops searching.
        /// </summary>
        private static Shader s_shader;
        private static int s_rayMask = RayMaskUnset;

        private readonly GameObject m_root;
        private readonly Mesh m_mesh;
        private readonly Material m_material;
        private readonly MeshRenderer m_renderer;
        private readonly int m_segments;
        private readonly float m_thickness;
        private readonly float m_heightOffset;

        /// <summary>
        /// Reused on each Rebuild instead of allocating, with an inner and an outer vertex for each
        /// segment.
        /// </summary>
        private readonly List<Vector3> m_buffer = new List<Vector3>();

        private Vector3 m_position;
        private float m_radius;
        private bool m_active;
        private bool m_dirty = true;
        /// <summary>
        /// Counts Rebuild calls since the last recompute. At 30 the ring recomputes even when
        /// nothing changed, so the ground under a still ring is sampled again.
        /// </summary>
        private int m_framesSinceRebuild = 999;

        public bool Valid { get { return m_root != null; } }

        private GroundRing(string name, int segments, float thickness, float heightOffset, Color color)
        {
            // Whatever the config holds, segments are clamped to 6..200 and thickness to at least
            // 0.02.
            m_segments = Mathf.Clamp(segments, 6, 200);
            m_thickness = Mathf.Max(0.02f, thickness);
            m_heightOffset = heightOffset;

            m_root = new GameObject("TrollstavAim_" + name);
            Object.DontDestroyOnLoad(m_root);
            // The identity transform matters because Rebuild writes world-space positions straight
            // into the vertices.
            m_root.transform.position = Vector3.zero;
            m_root.transform.rotation = Quaternion.identity;
            m_root.transform.localScale = Vector3.one;

            m_material = new Material(s_shader);
            m_material.name = "TrollstavAim_" + name + "_mat";
            m_material.mainTexture = Texture2D.whiteTexture;
            // 3000 is Unity's transparent queue, so the band draws after opaque geometry.
            m_material.renderQueue = 3000;
            ApplyColor(color);

            m_mesh = new Mesh();
            m_mesh.name = "TrollstavAim_" + name + "_mesh";
            // Marked dynamic because Rebuild rewrites the vertex positions again and again.
            m_mesh.MarkDynamic();

            MeshFilter filter = m_root.AddComponent<MeshFilter>();
            filter.sharedMesh = m_mesh;
            m_renderer = m_root.AddComponent<MeshRenderer>();
            m_renderer.sharedMaterial = m_material;
            m_renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m_renderer.receiveShadows = false;
            m_renderer.enabled = true;

            BuildTopology();
            // Starts inactive with m_active false, so the first SetVisible(true) switches it on.
            m_root.SetActive(false);
        }

        public static GroundRing Create(string name, int segments, float thickness, float heightOffset,
            Color color, out string error)
        {
            error = null;
            // Without a shader the ring cannot render, so Create returns null along with the error
            // from EnsureResources.
            if (!EnsureResources(out error)) return null;

            try
            {
                GroundRing ring = new GroundRing(name, segments, thickness, heightOffset, color);
                TrollstavAimPlugin.Log.LogInfo("Ring '" + name + "' ready: shader=" + s_shader.name
                    + " segments=" + ring.m_segments + " thickness=" + ring.m_thickness.ToString("0.##")
                    + " rayMask=" + s_rayMask);
                return ring;
            }
            catch (System.Exception ex)
            {
                // Construction exceptions are returned through error instead of being thrown, and
                // the caller logs them.
                error = ex.ToString();
                return null;
            }
        }

        private static bool EnsureResources(out string error)
        {
            error = null;

            // The mask is resolved before the shader check, so it is set even if no shader is ever
            // found.
            if (s_rayMask == RayMaskUnset)
            {
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                if (s_rayMask == 0)
                {
                    // GetMask drops unknown names, and an empty mask makes every raycast miss.
                    s_rayMask = Physics.DefaultRaycastLayers;
                    TrollstavAimPlugin.Log.LogWarning("Valheim layer names not found, ring will use the default raycast layers.");
                }
            }

            if (s_shader != null) return true;

            // The names are tried in order, and the first one Shader.Find returns is used.
            string[] names = new string[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "UI/Default", "Legacy Shaders/Diffuse" };
            foreach (string candidate in names)
            {
                // A lookup that throws counts as not found and moves on to the next name.
                try { s_shader = Shader.Find(candidate); }
                catch { s_shader = null; }
                if (s_shader != null) break;
            }

            if (s_shader == null)
            {
                error = "no unlit/transparent shader found in this build";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Triangles, UVs and colours are set once here, and Rebuild replaces only the positions.
        /// Changing the segment count therefore needs a new ring.
        /// </summary>
        private void BuildTopology()
        {
            int n = m_segments;

            Vector3[] verts = new Vector3[n * 2];
            m_buffer.Capacity = n * 2;
            Vector2[] uvs = new Vector2[n * 2];
            Color32[] colors = new Color32[n * 2];
            int[] tris = new int[n * 6];

            for (int i = 0; i < n; i++)
            {
                // Vertex 2i lies on the inner edge and 2i+1 on the outer edge of segment i.
                int v0 = i * 2;
                int v1 = v0 + 1;
                // The modulo closes the loop: with n = 40, segment 39 joins vertices 78 and 79 to
                // vertices 0 and 1.
                int nextV0 = ((i + 1) % n) * 2;
                int nextV1 = nextV0 + 1;

                int t = i * 6;
                // Each quad is two triangles: inner i, inner next, outer next, and then inner i,
                // outer next, outer i.
                tris[t + 0] = v0;
                tris[t + 1] = nextV0;
                tris[t + 2] = nextV1;
                tris[t + 3] = v0;
                tris[t + 4] = nextV1;
                tris[t + 5] = v1;

                // U runs across the band, 0 on the inner edge and 1 on the outer. V runs around
                // the circle from 0 up to (n-1)/n.
                uvs[v0] = new Vector2(0f, (float)i / n);
                uvs[v1] = new Vector2(1f, (float)i / n);
                colors[v0] = new Color32(255, 255, 255, 255);
                colors[v1] = new Color32(255, 255, 255, 255);

                // Placeholder positions that the first Rebuild replaces.
                verts[v0] = Vector3.zero;
                verts[v1] = Vector3.zero;
            }

            m_mesh.vertices = verts;
            m_mesh.uv = uvs;
            m_mesh.colors32 = colors;
            m_mesh.triangles = tris;
            m_mesh.RecalculateBounds();
        }

        public void ApplyColor(Color color)
        {
            if (m_material == null) return;
            // _Color for the Sprites/Default shader, _TintColor for the legacy particle shaders.
            if (m_material.HasProperty("_Color")) m_material.SetColor("_Color", color);
            if (m_material.HasProperty("_TintColor")) m_material.SetColor("_TintColor", color);
        }

        public void SetPosition(Vector3 position)
        {
            // Moves under 0.01 (a squared distance of 0.0001) are ignored, so small jitter of the
            // centre does not force a rebuild.
            if ((m_position - position).sqrMagnitude > 0.0001f) { m_position = position; m_dirty = true; }
        }

        public void SetRadius(float radius)
        {
            radius = Mathf.Max(0.05f, radius);
            if (!Mathf.Approximately(m_radius, radius)) { m_radius = radius; m_dirty = true; }
        }

        public void SetVisible(bool visible)
        {
            if (m_root == null) return;
            // Repeated calls with the same state return early, so SetActive is not called every
            // frame.
            if (m_active == visible) return;
            m_active = visible;
            m_root.SetActive(visible);
            // Marking it dirty makes a newly shown ring recompute at once, since hidden rings skip
            // Rebuild.
            m_dirty = true;
        }

        public void Destroy()
        {
            if (m_root != null) Object.Destroy(m_root);
            if (m_mesh != null) Object.Destroy(m_mesh);
            if (m_material != null) Object.Destroy(m_material);
        }

        public void Rebuild()
        {
            // Hidden rings cost nothing per frame, and their frame counter does not advance.
            if (!m_active || m_root == null) return;

            m_framesSinceRebuild++;
            // A ring recomputes when something changed or on every 30th call.
            if (!m_dirty && m_framesSinceRebuild < 30) return;

            m_dirty = false;
            m_framesSinceRebuild = 0;

            int n = m_segments;
            // The band spans m_radius minus to plus half the thickness. Radius 4 and thickness
            // 0.35 give 3.825 and 4.175. The inner edge never drops below 0.02.
            float innerR = Mathf.Max(0.02f, m_radius - m_thickness * 0.5f);
            float outerR = m_radius + m_thickness * 0.5f;

            m_buffer.Clear();
            Vector3 c = m_position;

            for (int i = 0; i < n; i++)
            {
                // Angle 0 points along +z, because sin feeds x and cos feeds z.
                float angle = (float)i / n * Mathf.PI * 2f;
                float sin = Mathf.Sin(angle);
                float cos = Mathf.Cos(angle);

                float inX = c.x + sin * innerR;
                float inZ = c.z + cos * innerR;
                // Each edge vertex samples the ground on its own, so the band follows slopes
                // across its width.
                float inY = SampleGround(inX, c.y, inZ);

                float outX = c.x + sin * outerR;
                float outZ = c.z + cos * outerR;
                float outY = SampleGround(outX, c.y, outZ);

                m_buffer.Add(new Vector3(inX, inY + m_heightOffset, inZ));
                m_buffer.Add(new Vector3(outX, outY + m_heightOffset, outZ));
            }

            m_mesh.SetVertices(m_buffer);
            // Bounds must follow the moved vertices, or the ring may be culled while on screen.
            m_mesh.RecalculateBounds();
        }

        // Downward raycast. Returns the ground point under (referenceY + 60), or just referenceY
        // when nothing is hit.
        private static float SampleGround(float x, float referenceY, float z)
        {
            // The ray starts 60 above the reference height and has a range of 240, so it finds
            // ground from 60 above down to 180 below the centre.
            float startY = referenceY + 60f;
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(x, startY, z), Vector3.down, out hit, 240f, s_rayMask))
                return hit.point.y;
            return referenceY;
        }
    }
}
