// Stand-in for the Unity engine (not Unity's code): rendering, the UnityEngine.Rendering types the game uses, written from the game's calls.
namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }

    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }

    public enum GraphicsDeviceType { Null = 4 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }

    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    // Nine coefficients for each of red, green and blue; a new one is all zero. A copy never shares its coefficients.
    public struct SphericalHarmonicsL2
    {
        float[] c;

        public float this[int rgb, int coefficient] => c == null ? 0f : c[rgb * 9 + coefficient];

        // A flat ambient colour lands in the constant term of each channel.
        public void AddAmbientLight(Color color)
        {
            var n = c == null ? new float[27] : (float[])c.Clone();
            n[0] += color.r;
            n[9] += color.g;
            n[18] += color.b;
            c = n;
        }
    }
}
