/*
 * Builds and caches the textures and the shared sphere mesh used to draw pool balls. Get paints
 * each ball on the CPU as a longitude/latitude map: the base colour, a white band for stripes, and
 * two white circles facing +z and −z for numbered balls. PrintNumber then draws the digits into
 * both circles on the GPU and reads the result back. The mesh's UVs and the painter both come from
 * Direction, so a texel at (u, v) lands on the sphere point the painter assumed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Core {
  public static class BallTextures {
    static readonly Color White = new Color(0.97f, 0.96f, 0.91f);
    static readonly Color Ink = new Color(0.06f, 0.06f, 0.06f);
    static readonly Dictionary<(int, Color), Texture2D> cache = new Dictionary<(int, Color), Texture2D>();
    static Mesh sphere;
    public static Vector3 NumberDirection => Vector3.forward;
    public static Mesh SphereMesh => sphere ? sphere : sphere = BuildSphere();
    public static Texture2D Get(int number, Color color) {
      // The second test is Unity's destroyed-object check, so an entry whose texture was destroyed
      // is rebuilt and overwritten.
      if (cache.TryGetValue((number, color), out var tex) && tex) return tex;
      return cache[(number, color)] = Build(number, color);
    }
    /// <summary>
    /// A UV sphere of radius 0.5. With 32 × 48 segments it has 33 × 49 = 1617 vertices and 32 × 48
    /// × 6 = 9216 triangle indices.
    /// </summary>
    static Mesh BuildSphere() {
      // The extra column repeats the u = 0 vertices at u = 1, so the seam quads get their own UVs
      // and don't stretch back across the texture.
      int cols = LonSegments + 1;
      var verts = new Vector3[(LatSegments + 1) * cols];
      var normals = new Vector3[verts.Length];
      var uvs = new Vector2[verts.Length];
      for (int la = 0; la <= LatSegments; la++) {
        float v = (float)la / LatSegments;
        float lat = (v - 0.5f) * Mathf.PI;
        for (int lo = 0; lo <= LonSegments; lo++) {
          float u = (float)lo / LonSegments;
          Vector3 dir = Direction(u, lat);
          int i = la * cols + lo;
          verts[i] = dir * 0.5f;
          normals[i] = dir;
          uvs[i] = new Vector2(u, v);
        }
      }
      var tris = new int[LatSegments * LonSegments * 6];
      int n = 0;
      for (int la = 0; la < LatSegments; la++)
        for (int lo = 0; lo < LonSegments; lo++) {
          // a and b are neighbours in one ring, and c and d are the same columns one ring higher;
          // each quad is split into two triangles.
          int a = la * cols + lo, b = a + 1, c = a + cols, d = c + 1;
          tris[n++] = a; tris[n++] = c; tris[n++] = d;
          tris[n++] = a; tris[n++] = d; tris[n++] = b;
        }
      var m = new Mesh { name = "PoolBallSphere", hideFlags = HideFlags.DontSave };
      m.vertices = verts;
      m.normals = normals;
      m.uv = uvs;
      m.triangles = tris;
      m.RecalculateTangents();
      m.RecalculateBounds();
      return m;
    }
    static Vector3 Direction(float u, float lat) {
      // u = 0.25 gives longitude π/2, pointing at +z, and u = 0.75 points at −z; these are the two
      // circle centres.
      float lon = u * Mathf.PI * 2f, c = Mathf.Cos(lat);
      return new Vector3(c * Mathf.Cos(lon), Mathf.Sin(lat), c * Mathf.Sin(lon));
    }
    static Texture2D Build(int number, Color color) {
      var kind = BallCatalog.KindOf(number);
      bool numbered = kind != BallKind.Cue;
      bool stripe = kind == BallKind.Stripe;
      bool underlined = number == 6 || number == 9;
      // The angle covered by one column, 2π / 512 ≈ 0.0123 rad; a row covers π / 256, the same
      // angle.
      float texel = 2f * Mathf.PI / Width;
      // The circle spans 2 × 0.42 / 0.0123 ≈ 68 texels, so the glyphs are about 0.56 × 68 ≈ 38
      // texels tall.
      float glyphHeight = 2f * CircleAngle / texel * GlyphHeightFraction;
      float glyphCentreY = Height * 0.5f + (underlined ? glyphHeight * 0.1f : 0f);
      var pixels = new Color[Width * Height];
      for (int y = 0; y < Height; y++) {
        float lat = ((y + 0.5f) / Height - 0.5f) * Mathf.PI;
        for (int x = 0; x < Width; x++) {
          Vector3 dir = Direction((x + 0.5f) / Width, lat);
          var px = color;
          if (stripe) {
            // d is how far dir.y changes over one row at this latitude, so the +0.5 and clamp give
            // a one-texel soft edge. The floor keeps the division finite at the poles.
            float d = Mathf.Max(Mathf.Cos(lat) * texel, 0.0001f);
            float inStripe = Mathf.Clamp01((StripeHalfHeight - Mathf.Abs(dir.y)) / d + 0.5f);
            px = Color.Lerp(White, color, inStripe);
          }
          if (numbered) {
            // Measures the angle from whichever of +z and −z is nearer, so one test paints both
            // circles. The clamp keeps Acos inside its domain despite rounding.
            float lon = Mathf.Acos(Mathf.Clamp(Mathf.Abs(dir.z), -1f, 1f));
            float inCircle = Mathf.Clamp01((CircleAngle - lon) / texel + 0.5f);
            px = Color.Lerp(px, White, inCircle);
            if (underlined && IsUnderline(x, y, glyphHeight, glyphCentreY)) px = Ink;
          }
          pixels[y * Width + x] = px;
        }
      }
      var tex = new Texture2D(Width, Height, TextureFormat.RGBA32, mipChain: true) {
        name = $"Ball_{number}",
        wrapMode = TextureWrapMode.Clamp,
        filterMode = FilterMode.Trilinear,
        anisoLevel = 4,
        hideFlags = HideFlags.DontSave
      };
      // Repeats across the u seam so sampling there blends both edges, but clamps vertically so
      // the poles don't bleed into each other.
      tex.wrapModeU = TextureWrapMode.Repeat;
      tex.SetPixels(pixels);
      // Uploads the painted pixels so PrintNumber can blit them; mipmaps wait until the digits are
      // in.
      tex.Apply(updateMipmaps: false);
      if (numbered) PrintNumber(tex, number.ToString(), glyphHeight, glyphCentreY);
      // Builds the mipmaps and drops the CPU copy, so the texture can't be repainted later. If
      // PrintNumber returned early, the ball has no digits.
      tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
      return tex;
    }
    const int Width = 512;
    const int Height = 256;
    const int LonSegments = 48;
    const int LatSegments = 32;
    const float CircleAngle = 0.42f;
    const float StripeHalfHeight = 0.55f;
    const float GlyphHeightFraction = 0.56f;
    const int FontSize = 96;

    static bool IsUnderline(int x, int y, float glyphHeight, float glyphCentreY) {
      // The bar is 0.6 glyph heights wide and 0.1 tall. With a 38-texel glyph centred at row
      // 131.8, it covers the rows whose centres lie between about 105.0 and 108.9, just under the
      // raised digit.
      float halfStroke = glyphHeight * 0.5f * 0.60f, height = glyphHeight * 0.1f;
      float topMirrored = glyphCentreY - glyphHeight * 0.5f - glyphHeight * 0.1f;
      float bottomMirrored = topMirrored - height;
      if (y + 0.5f < bottomMirrored || y + 0.5f > topMirrored) return false;
      foreach (float cx in CircleCentresX())
        if (Mathf.Abs(x + 0.5f - cx) <= halfStroke) return true;
      return false;
    }

    static float[] CircleCentresX() => new float[] { Width * 0.25f, Width * 0.75f }; // the circle centres, at u 0.25 and 0.75

    static void PrintNumber(Texture2D tex, string text, float glyphHeight, float centreY) {
      if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return; // -batchmode headless
      var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
      if (!font) return;
      font.RequestCharactersInTexture(text, FontSize, FontStyle.Bold);
      var glyphs = new CharacterInfo[text.Length];
      // Measures the whole string's ink box in font units, advancing the pen by 92% of each
      // glyph's advance to pull the digits closer.
      float pen = 0f, left = float.MaxValue, right = float.MinValue, bottom = float.MaxValue, top = float.MinValue;
      var origins = new float[text.Length];
      for (int i = 0; i < text.Length; i++) {
        if (!font.GetCharacterInfo(text[i], out glyphs[i], FontSize, FontStyle.Bold)) return; // can't draw the glyph
        var g = glyphs[i];
        origins[i] = pen;
        left = Mathf.Min(left, pen + g.minX);
        right = Mathf.Max(right, pen + g.maxX);
        bottom = Mathf.Min(bottom, g.minY);
        top = Mathf.Max(top, g.maxY);
        pen += g.advance * 0.92f;
      }
      if (top <= bottom || right <= left) return;
      float scale = glyphHeight / (top - bottom);
      float widthBudget = 2f * CircleAngle / (2f * Mathf.PI / Width) * 0.8f; // 80% of the circle's width in texels
      // Caps the width at 80% of the circle, about 55 texels, so two-digit numbers shrink to fit.
      scale = Mathf.Min(scale, widthBudget / (right - left));
      var target = RenderTexture.GetTemporary(Width, Height, 0, RenderTextureFormat.ARGB32);
      var prevActive = RenderTexture.active;
      // Copies the painted ball into the target first, so the glyphs land on top of it.
      Graphics.Blit(tex, target);
      RenderTexture.active = target;
      GL.PushMatrix();
      GL.LoadPixelMatrix(0f, Width, 0f, Height);
      font.material.SetPass(0);
      GL.Begin(GL.QUADS);
      GL.Color(Ink);
      foreach (float cx in CircleCentresX()) {
        float originX = cx - (left + right) * 0.5f * scale, originY = centreY - (bottom + top) * 0.5f * scale;
        for (int i = 0; i < glyphs.Length; i++) {
          var g = glyphs[i];
          float x0 = originX + (origins[i] + g.minX) * scale, x1 = originX + (origins[i] + g.maxX) * scale;
          float y0 = originY + g.minY * scale, y1 = originY + g.maxY * scale;
          GL.TexCoord(g.uvBottomLeft); GL.Vertex3(x0, y0, 0f);
          GL.TexCoord(g.uvTopLeft); GL.Vertex3(x0, y1, 0f);
          GL.TexCoord(g.uvTopRight); GL.Vertex3(x1, y1, 0f);
          GL.TexCoord(g.uvBottomRight); GL.Vertex3(x1, y0, 0f);
        }
      }
      GL.End();
      GL.PopMatrix();
      // Reads from the active target, so it must come before the previous target is restored.
      tex.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, recalculateMipMaps: false);
      RenderTexture.active = prevActive;
      RenderTexture.ReleaseTemporary(target);
    }
  }
}
