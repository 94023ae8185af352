/*
 * Draws two 32×32 icons in code, white where a shape test passes and transparent everywhere else.
 * Each icon is built on its first request and then reused from a static field.
 */
using UnityEngine;

namespace BuildMenu
{
    // Two small marks drawn from shapes: a magnifier and a clock.
    internal static class Glyphs
    {
        private static Sprite magnifier, clock;

        public static Sprite Magnifier()
        {
            return magnifier ?? (magnifier = Draw("magnifier", (x, y) =>
            {
                var ring = Dist(x, y, 13f, 19f);
                bool rim = ring >= 7.5f && ring <= 11f;                                // the lens: a ring, not a disc
                // The handle runs from (20, 12) to (28, 4). The term t projects the pixel onto
                // that diagonal and clamps it, so (28, 4) gives (8 + 8) / 2 / 8 = 1.
                float t = Mathf.Clamp01(((x - 20) * 1f + (12 - y) * 1f) / 2f / 8f);   // position along the handle
                // A pixel belongs to the handle when it lies within 2.6 of its projected point on
                // that segment.
                bool handle = Dist(x, y, 20 + t * 8, 12 - t * 8) <= 2.6f && x >= 19;
                return rim || handle;
            }));
        }

        public static Sprite Clock()
        {
            return clock ?? (clock = Draw("clock", (x, y) =>
            {
                var r = Dist(x, y, 16f, 16f);
                bool rim = r >= 11f && r <= 14f;
                bool hour = System.Math.Abs(x - 16) <= 1.4f && y >= 16 && y <= 24; // straight up from the centre
                bool minute = System.Math.Abs(y - 16) <= 1.4f && x >= 16 && x <= 23; // straight right from it
                return rim || hour || minute;
            }));
        }

        private static float Dist(float x, float y, float cx, float cy)
        {
            return Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
        }

        /// <summary>
        /// Pixel (x, y) is stored at y * 32 + x, and SetPixels32 fills from the bottom row, so y
        /// grows upward. The sprite has a centred pivot and 100 pixels per unit.
        /// </summary>
        private static Sprite Draw(string name, System.Func<int, int, bool> on)
        {
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "BuildMenu " + name,
            };
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    px[y * 32 + x] = on(x, y) ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            tex.SetPixels32(px);
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }
    }
}
