/*
 * Draws one growing branch as two ribbon strands that wind around a straight axis starting at
 * spec.root and running along spec.dir. Each strand's quads are split between a back mesh and a
 * front mesh so the strands seem to weave over and under each other. The constructor creates both
 * renderers, and they share one static material whose texture is a bark image generated on first
 * use. Build regenerates the geometry whenever the grown length changes: Strand fills static
 * scratch lists and Fill copies them into the meshes. Every instance reuses those static lists, so
 * Build calls on different branches must not overlap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// One living branch of the hedge: two strands of dark wood twisted around a
    /// straight axis from the root to the tip, drawn as a back and a front mesh so
    /// the strands weave over and under each other.
    /// </summary>
    public sealed class BranchVine
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// One full turn of the twist spans this many radii: w = 2π / (R * 5.2), so with R = 1 a
        /// strand returns to the same side every 5.2 units.
        /// </summary>
        const float TwistRadii = 5.2f;

        /// <summary>
        /// Cross-strand offset at amplitude, as a factor of the branch radius.
        /// </summary>
        const float Amplitude = 0.42f;

        /// <summary>
        /// Half-width of a strand as a factor of R. Vertices sit at ±width along the normal, and
        /// the curl loop reuses this factor to shorten its steps.
        /// </summary>
        const float StrandWidth = 0.55f;

        readonly MeshRenderer back;
        readonly MeshRenderer front;
        readonly Mesh backMesh;
        readonly Mesh frontMesh;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        readonly MazeBranch spec;
        /// <summary>
        /// Fixed in [0, 2π) from the root position, so branches with different roots twist out of
        /// step. For a root of (1, 2): 7.3 + 6.2 = 13.5, which wraps to about 0.93.
        /// </summary>
        readonly float phase;

        static Material material;
        static Texture2D bark;

        // Scratch buffers shared by every branch.
        static readonly List<Vector3> bv = new List<Vector3>();
        static readonly List<Vector3> fv = new List<Vector3>();
        static readonly List<Vector2> buv = new List<Vector2>();
        static readonly List<Vector2> fuv = new List<Vector2>();
        static readonly List<Color> bc = new List<Color>();
        static readonly List<Color> fc = new List<Color>();
        static readonly List<int> bt = new List<int>();
        static readonly List<int> ft = new List<int>();
        static readonly List<Vector2> centre = new List<Vector2>();
        static readonly List<float> depth = new List<float>();
        static readonly List<float> width = new List<float>();

        /// <summary>
        /// Starts at -1 so the first Build always runs, even at grown 0 (|0 - (-1)| = 1).
        /// </summary>
        float builtLength = -1f;

        /// <summary>
        /// Both renderers are switched together.
        /// </summary>
        public bool Enabled
        {
            // Reads only the back renderer, which relies on the setter keeping both renderers in
            // step.
            get => back.enabled;
            set { back.enabled = value; front.enabled = value; }
        }

        public BranchVine(Transform parent, MazeBranch spec, int order, string name)
        {
            this.spec = spec;
            phase = Mathf.Repeat(spec.root.x * 7.3f + spec.root.y * 3.1f, Mathf.PI * 2f);
            // Unity's null check also treats a destroyed material as missing, so the shared
            // material is rebuilt once after ResetStatics or after destruction.
            if (!material)
            {
                material = new Material(Shader.Find("Sprites/Default"))
                {
                    hideFlags = HideFlags.DontSave,
                    name = "MazeBark",
                };
                material.mainTexture = BarkTexture;
            }
            (back, backMesh) = Part(parent, name + "Back", order);
            (front, frontMesh) = Part(parent, name + "Front", order + 1);
        }

        static (MeshRenderer renderer, Mesh mesh) Part(Transform parent, string name, int order)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0f, -0.0006f);
            Mesh mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
            // Marked dynamic because Build replaces the contents while the branch grows.
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.sortingOrder = order;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return (r, mesh);
        }

        /// <summary>
        /// Tints both strands through a shared property block.
        /// </summary>
        public void SetTint(Color c)
        {
            // Both renderers get the same block, and each call replaces the block set by the
            // previous call.
            block.SetColor(ColorId, c);
            back.SetPropertyBlock(block);
            front.SetPropertyBlock(block);
        }

        public void Destroy()
        {
            // The Unity null checks let Destroy run more than once, or after the objects are
            // already gone.
            if (back) Object.Destroy(back.gameObject);
            if (front) Object.Destroy(front.gameObject);
            if (backMesh) Object.Destroy(backMesh);
            if (frontMesh) Object.Destroy(frontMesh);
        }

        /// <summary>
        /// Rebuild the geometry for this fraction of its full length. Does nothing
        /// while the length has not changed, so the controller can call this every
        /// tick and the mesh is only remade while the branch is actually growing.
        /// </summary>
        public void Build(float grown)
        {
            // grown is clamped, so length stays between 0 and spec.length.
            float length = spec.length * Mathf.Clamp01(grown);
            if (Mathf.Abs(length - builtLength) < 0.0001f) return;
            builtLength = length;

            bv.Clear();
            fv.Clear();
            buv.Clear();
            fuv.Clear();
            bc.Clear();
            fc.Clear();
            bt.Clear();
            ft.Clear();

            // The radius starts at 0.35 of spec.radius and reaches the full radius at grown =
            // 0.25, since 0.35 + 0.25 * 2.6 = 1.
            float radius = spec.radius * Mathf.Clamp01(0.35f + grown * 2.6f);
            // Skipping zero length avoids a 0/0 in the taper. The meshes are still filled, which
            // leaves them empty.
            if (length > 0.0001f)
            {
                for (int strand = 0; strand < 2; strand++)
                    Strand(strand, length, radius);
            }

            Fill(backMesh, bv, buv, bc, bt);
            Fill(frontMesh, fv, fuv, fc, ft);
        }

        static void Fill(Mesh m, List<Vector3> v, List<Vector2> uv, List<Color> c, List<int> t)
        {
            // Clearing first keeps old triangle indices from pointing past a shorter new vertex
            // list.
            m.Clear();
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
        }

        /// <summary>
        /// One strand, offset to one side and twisted about the shared axis. Each
        /// segment goes to the front or the back mesh depending on its depth.
        /// </summary>
        void Strand(int strand, float length, float R)
        {
            Vector2 dir = spec.dir;
            Vector2 side = new Vector2(-dir.y, dir.x);
            float w = (2f * Mathf.PI) / (R * TwistRadii);
            // The π offset flips both sin and cos, so the second strand lies on the opposite side
            // and at the opposite depth.
            float p = phase + strand * Mathf.PI;

            float step = Mathf.Max(R * 0.22f, 0.003f);
            // Points fall about 0.22 radii apart, with at least 2 of them. For R = 1 and length 2:
            // ceil(2 / 0.22) + 1 = 11.
            int divisions = Mathf.Max(2, Mathf.CeilToInt(length / step) + 1);

            centre.Clear();
            depth.Clear();
            width.Clear();
            for (int k = 0; k < divisions; k++)
            {
                float s = length * k / (divisions - 1);
                float angle = w * s + p;
                // Tapers over the last third of the length.
                float taper = 1f - 0.45f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((s - length * 0.65f) / (length * 0.35f)));
                centre.Add(spec.root + dir * s + side * (R * Amplitude * Mathf.Sin(angle)));
                // depth runs from -1 to 1, with positive values toward the front. It also scales
                // width between 0.64 and 1.0 of R * 0.55.
                float d = Mathf.Cos(angle);
                depth.Add(d);
                width.Add(R * StrandWidth * (0.82f + 0.18f * d) * taper);
            }

            // Past the end of the twist the two strands curl away from each other.
            float sign = strand == 0 ? 1f : -1f;
            Vector2 end = centre[divisions - 1];
            // This needs at least two twist points, which divisions >= 2 guarantees.
            Vector2 endDir = (centre[divisions - 1] - centre[divisions - 2]).normalized;
            float endWidth = width[divisions - 1];
            float lead = 0f;
            // The curl is at full size once length reaches 4R, and it is skipped when length is at
            // most 0.2R.
            float splay = Mathf.Clamp01(length / (R * 4f));
            // Over 22 steps lead sums to 22 * 0.22 + 0.32 * 11.5 = 8.52 radians. Each step length
            // shrinks to 0.45 of its start by the last step, so the tip spirals inward.
            for (int k = 1; k <= 22 && splay > 0.05f; k++)
            {
                float u = k / 22f;
                lead += sign * (0.22f + 0.32f * u);
                Vector2 turned = Rotate(endDir, lead * Mathf.Rad2Deg);
                end += turned * R * 0.24f * (1f - StrandWidth * u) * splay;
                centre.Add(end);
                // Strand 0 peels off in front, strand 1 behind.
                depth.Add(strand == 0 ? 0.7f : -0.2f);
                // The curl narrows from the twist's end width down to 0.12R.
                width.Add(Mathf.Lerp(endWidth, R * 0.12f, u));
            }

            // Distance along the strand; the bark texture tiles once per 2.2 radii.
            float v = 0f;
            // Each pair of consecutive centre points becomes one quad.
            for (int k = 1; k < centre.Count; k++)
            {
                Vector2 a = centre[k - 1], b = centre[k];
                // The tangents come from the static centre list, which by now also holds the curl
                // points.
                Vector2 ta = Tangent(k - 1), tb = Tangent(k);
                Vector2 na = new Vector2(-ta.y, ta.x), nb = new Vector2(-tb.y, tb.x);
                float uLength = (b - a).magnitude;
                float ua = v / (R * 2.2f);
                float ub = (v + uLength) / (R * 2.2f);
                v += uLength;
                // A segment goes to the front mesh when its average depth is positive. This puts
                // strand 0's curl in front (0.7 + 0.7) and strand 1's curl behind (-0.4).
                bool front = depth[k - 1] + depth[k] > 0f;
                List<Vector3> mv = front ? fv : bv;
                List<Vector2> muv = front ? fuv : buv;
                List<Color> mc = front ? fc : bc;
                List<int> mt = front ? ft : bt;
                // Base index of this quad's four vertices in the chosen list.
                int i = mv.Count;
                mv.Add(a + na * width[k - 1]);
                mv.Add(a - na * width[k - 1]);
                mv.Add(b + nb * width[k]);
                mv.Add(b - nb * width[k]);
                // V is 1 on the +normal edge and 0 on the other, matching the bark texture's
                // across-strand profile.
                muv.Add(new Vector2(ua, 1f));
                muv.Add(new Vector2(ua, 0f));
                muv.Add(new Vector2(ub, 1f));
                muv.Add(new Vector2(ub, 0f));
                Color ca = Shade(depth[k - 1]), cb = Shade(depth[k]);
                mc.Add(ca);
                mc.Add(ca);
                mc.Add(cb);
                mc.Add(cb);
                // Two triangles, (i, i+2, i+1) and (i+1, i+2, i+3), cover the quad.
                mt.Add(i);
                mt.Add(i + 2);
                mt.Add(i + 1);
                mt.Add(i + 1);
                mt.Add(i + 2);
                mt.Add(i + 3);
            }
        }

        /// <summary>
        /// Central difference over neighbours, clamped at both ends. It falls back to +x when the
        /// neighbours coincide.
        /// </summary>
        static Vector2 Tangent(int i)
        {
            int a = Mathf.Max(0, i - 1);
            int b = Mathf.Min(centre.Count - 1, i + 1);
            Vector2 d = centre[b] - centre[a];
            return d.sqrMagnitude > 1e-12f ? d.normalized : Vector2.right;
        }

        /// <summary>
        /// Brightness is 0.58 + 0.42 * (depth * 0.5 + 0.5). For example, depth -1 gives 0.58, 0.7
        /// gives about 0.94, and 1 gives 1.0.
        /// </summary>
        static Color Shade(float depth)
        {
            float b = 0.58f + Amplitude * (depth * 0.5f + 0.5f);
            return new Color(b, b, b, 1f);
        }

        /// <summary>
        /// Rotates counter-clockwise by the given degrees using the standard 2D rotation.
        /// </summary>
        static Vector2 Rotate(Vector2 v, float degrees)
        {
            float a = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(a);
            float sin = Mathf.Sin(a);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        /// <summary>
        /// Clears the cached material and texture at subsystem registration, so both are created
        /// again on the next use.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            material = null;
            bark = null;
        }

        /// <summary>
        /// Mixes the two integers with wrapping multiplies and xor-shifts, then maps the low 16
        /// bits to 0..1.
        /// </summary>
        static float Hash(int x, int y)
        {
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return ((h ^ (int)((uint)h >> 16)) & 0xffff) / 65535f;
        }

        /// <summary>
        /// Smoothstep-interpolated value noise. Only x wraps with period, so the texture tiles
        /// along U; for x = 8.3 with period 8, the columns are 0 and 1.
        /// </summary>
        static float Noise(float x, float y, int period)
        {
            int xi = Mathf.FloorToInt(x);
            int yi = Mathf.FloorToInt(y);
            float tx = x - xi;
            float ty = y - yi;
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            // The double modulo keeps negative cells in range, for example -1 maps to period - 1.
            int x0 = ((xi % period) + period) % period;
            int x1 = (((xi + 1) % period) + period) % period;
            return Mathf.Lerp(Mathf.Lerp(Hash(x0, yi), Hash(x1, yi), tx), Mathf.Lerp(Hash(x0, yi + 1), Hash(x1, yi + 1), tx), ty);
        }

        /// <summary>
        /// Procedural bark, built on first use: grain along the strand, dark cracks,
        /// a little moss in the cracks and a soft, rounded edge across the strand.
        /// </summary>
        public static Texture2D BarkTexture
        {
            get
            {
                if (bark) return bark;

                const int W = 128;
                const int H = 48;
                // Mipmapped. U repeats to match the along-strand tiling and V clamps across the
                // strand.
                Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, true)
                {
                    name = "MazeBark",
                    hideFlags = HideFlags.DontSave,
                    wrapModeU = TextureWrapMode.Repeat,
                    wrapModeV = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 2,
                };

                Color[] pixels = new Color[W * H];
                Color crack = new Color(0.17f, 0.1f, 0.05f);
                Color dark = new Color(0.33f, 0.2f, 0.1f);
                Color light = new Color(0.58f, 0.4f, 0.22f);
                Color moss = new Color(0.3f, 0.42f, 0.15f);

                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        // u stops short of 1, so noise at u * 8 meets itself at the next tile and
                        // the texture repeats without a seam.
                        float u = x / (float)W;
                        float v = y / (float)(H - 1);
                        // across is 0 on the middle row and 1 on the edge rows.
                        float across = Mathf.Abs(v * 2f - 1f);
                        float round = Mathf.Sqrt(Mathf.Max(0f, 1f - across * across));
                        float warp = (Noise(u * 8f, v * 3f, 8) - 0.5f) * 0.8f;
                        // Ridges vary with v, so the grain runs along the strand, with about four
                        // bands across it.
                        float ridge = 0.5f + 0.5f * Mathf.Sin((v + warp * 0.15f) * 26f);
                        float fine = Noise(u * 32f, v * 10f, 32);

                        Color col = Color.Lerp(dark, light, Mathf.Clamp01(round * 0.75f + (ridge - 0.5f) * 0.35f + (fine - 0.5f) * 0.3f));
                        // Cracks appear only where ridge is below 0.18 and fine noise is above
                        // 0.45. They are full where ridge is 0 and fine is at least 0.7.
                        float cracked = Mathf.Clamp01((0.18f - ridge) / 0.18f) * Mathf.Clamp01((fine - 0.45f) / 0.25f);
                        col = Color.Lerp(col, crack, cracked * 0.85f);
                        // Moss needs noise above 0.68, and it is further limited to cracked
                        // pixels.
                        float mossy = Mathf.Clamp01((Noise(u * 16f + 7f, v * 4f, 16) - 0.68f) / 0.12f);
                        col = Color.Lerp(col, moss, mossy * cracked * 0.8f);
                        col *= 0.55f + 0.5f * round;
                        col = Color.Lerp(col, crack * 0.6f, Mathf.Clamp01((across - 0.78f) / 0.22f) * 0.75f);
                        // Alpha fades from 1 to 0 as across goes from 0.88 to 1, giving the strand
                        // a soft edge.
                        col.a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((across - 0.88f) / 0.12f));
                        pixels[y * W + x] = col;
                    }
                }

                tex.SetPixels(pixels);
                // Rebuilds the mipmaps and makes the texture non-readable, which releases its CPU
                // copy.
                tex.Apply(true, true);
                return bark = tex;
            }
        }
    }
}
