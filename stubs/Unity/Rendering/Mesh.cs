// Stand-in for the Unity engine (not Unity's code): rendering, meshes as vertex data, written from the game's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Meshes hold one submesh of vertex data and work out bounds from it. RecalculateTangents does
    /// nothing, whereas Unity computes tangents from the normals and UVs, and any submesh index
    /// other than 0 is refused.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        int[] tris = new int[0];

        public Mesh() { }

        // Getters hand out copies, as the engine does.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = Copy(value); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = Copy(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Copy(value); }
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }

        public int[] triangles
        {
            get => (int[])tris.Clone();
            set
            {
                // Bad indices are refused with an error, as the engine does.
                var t = Copy(value);
                if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
                foreach (int i in t)
                    if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                tris = t;
            }
        }

        static T[] Copy<T>(T[] a) => a != null ? (T[])a.Clone() : new T[0];

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();

        public void SetUVs(int channel, List<Vector2> uvList)
        {
            // Only the first UV channel is kept.
            if (channel == 0) uv = uvList?.ToArray();
        }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            if (submesh != 0) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            triangles = inTriangles?.ToArray();
        }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; cols = new Color[0]; tris = new int[0];
            bounds = default;
        }

        public void MarkDynamic() { }

        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
