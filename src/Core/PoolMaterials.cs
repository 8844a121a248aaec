using UnityEngine;

namespace ElteRel.Core
{
    /// <summary>
    /// Builds the 3D-look surface materials. A template material wins; otherwise a Standard
    /// shader material is created; otherwise (stripped builds) an unlit fallback.
    /// </summary>
    public static class PoolMaterials
    {
        /// <summary>Copy of the template, or a new opaque Standard material.</summary>
        public static Material Opaque(Material template, float smoothness)
        {
            // The template is copied, never modified, and the caller owns the returned material.
            Material m = template ? new Material(template) : CreateStandard(smoothness);
            m.hideFlags = HideFlags.DontSave;
            return m;
        }

        public static Material Cutout(Material template, float smoothness)
        {
            Material m;
            if (template)
            {
                // A template is used as-is; it is not switched to cutout here, so it must already
                // be set up for cutout.
                m = new Material(template);
            }
            else
            {
                m = CreateStandard(smoothness);
                ConfigureCutout(m, 0.5f);
            }
            m.hideFlags = HideFlags.DontSave;
            return m;
        }

        public static Material CreateStandard(float smoothness)
        {
            Shader shader = Shader.Find("Standard");
            if (!shader)
            {
                Debug.LogWarning("[ElteRel] Standard shader not found; using an unlit fallback. Assign the materials in PoolSettings (ElteRel > Create 3D Look Materials).");
                // Sprites/Default lacks _Glossiness and _Metallic, so the SetFloat calls below
                // have no visible effect on it.
                shader = Shader.Find("Sprites/Default");
            }
            Material m = new Material(shader);
            m.SetFloat("_Glossiness", smoothness);
            m.SetFloat("_Metallic", 0f);
            return m;
        }

        /// <summary>Normal map on BumpMap, metallic-gloss (smoothness in its alpha) on MetallicGlossMap.</summary>
        public static void SetSurfaceMaps(Material m, Texture2D normal, Texture2D metallicGloss)
        {
            if (normal)
            {
                m.SetTexture("_BumpMap", normal);
                m.SetFloat("_BumpScale", 1f);
                m.EnableKeyword("_NORMALMAP");
            }
            if (metallicGloss)
            {
                m.SetTexture("_MetallicGlossMap", metallicGloss);
                m.SetFloat("_GlossMapScale", 1f);
                m.SetFloat("_SmoothnessTextureChannel", 0f); // smoothness is stored in the map's alpha
                m.EnableKeyword("_METALLICGLOSSMAP");
            }
        }

        /// <summary>Detail albedo + normal layered over a flat colour (felt weave).</summary>
        public static void SetClothDetail(Material m, Texture2D detailAlbedo, Texture2D detailNormal, Vector2 tiling, float normalScale = 0.6f)
        {
            m.SetTexture("_DetailAlbedoMap", detailAlbedo);
            m.SetTextureScale("_DetailAlbedoMap", tiling);
            m.EnableKeyword("_DETAIL_MULX2"); // albedo x 2 keeps the flat felt colour at mid-grey weaves
            if (detailNormal)
            {
                m.SetTexture("_DetailNormalMap", detailNormal);
                m.SetFloat("_DetailNormalMapScale", normalScale);
                m.EnableKeyword("_NORMALMAP");
            }
        }

        /// <summary>Switches a Standard material to cutout rendering mode.</summary>
        public static void ConfigureCutout(Material m, float cutoff = 0.5f)
        {
            // Mode, tag, blend, ZWrite, keywords and queue must all be set together. Setting _Mode
            // from script alone changes nothing else.
            m.SetFloat("_Mode", 1f);
            m.SetOverrideTag("RenderType", "TransparentCutout");
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            m.SetInt("_ZWrite", 1);
            m.EnableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetFloat("_Cutoff", cutoff);
            m.renderQueue = 2450; // AlphaTest
        }
    }
}
