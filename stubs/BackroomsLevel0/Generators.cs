// Stand-in for The Complex's BackroomsLevel0.dll, which can't be had here: the seven procedural texture
// generators that TheComplexProcTextures caches. Each paints its pixels from its int arguments alone.
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
    public static class GrimeTextures
    {
        public static Texture2D Make(int seed, int size) => Painter.Paint($"Grime_{seed}", size, seed, 70, 60, 40);
        public static Texture2D MakeTear(int seed, int size) => Painter.Paint($"GrimeTear_{seed}", size, seed + 1000, 110, 95, 60);
        public static Texture2D MakeFloor(int seed, int size) => Painter.Paint($"GrimeFloor_{seed}", size, seed + 2000, 50, 45, 35);
        public static Texture2D[] MakeWear(int count, int size) =>
            Enumerable.Range(0, count).Select(i => Painter.Paint($"GrimeWear_{i}", size, 3000 + i, 90, 85, 70)).ToArray();
    }

    public static class L0Carpet
    {
        public static Texture2D StainTexture(int size) => Painter.Paint("CarpetStain", size, 4000, 120, 100, 40);
    }

    public static class PoolroomsLight
    {
        public static Texture2D[] MakeCaustics(int frames, int size) =>
            Enumerable.Range(0, frames).Select(i => Painter.Paint($"Caustics_{i}", size, 5000 + i, 180, 240, 255)).ToArray();
        public static Texture2D MakeHaze(int size) => Painter.Paint("Haze", size, 6000, 200, 230, 240, TextureWrapMode.Clamp);
    }

    static class Painter
    {
        // Paints a size x size RGBA32 texture: the colour scaled by a hash of pixel and seed, which is also the alpha.
        internal static Texture2D Paint(string name, int size, int seed, int r, int g, int b, TextureWrapMode wrap = TextureWrapMode.Repeat)
        {
            var px = new byte[size * size * 4];
            for (int i = 0; i < size * size; i++)
            {
                uint h = (uint)(i * 73856093 ^ seed * 19349663);
                h = (h ^ (h >> 13)) * 0x5bd1e995;
                int n = (int)((h ^ (h >> 15)) & 0xFF);
                px[4 * i] = (byte)(r * n / 255); px[4 * i + 1] = (byte)(g * n / 255); px[4 * i + 2] = (byte)(b * n / 255); px[4 * i + 3] = (byte)n;
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, 1, false)
            {
                name = name, wrapModeU = wrap, wrapModeV = wrap, wrapModeW = wrap,
                filterMode = FilterMode.Bilinear, anisoLevel = 4, mipMapBias = -0.5f, hideFlags = HideFlags.HideAndDontSave,
            };
            tex.LoadRawTextureData(px);
            tex.Apply(false, true);
            return tex;
        }
    }
}
