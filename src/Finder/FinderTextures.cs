/*
 * Builds two procedural textures on first access and caches them in static fields. Each pixel gets
 * a signed distance to the shape, positive inside, which Rimmed turns into a colour. The arrow is
 * wrapped in a sprite for the screen marker. The chevron stays a repeating texture for the trail
 * material.
 */
using UnityEngine;

namespace DvergrWorkers.Finder
{
    /// <summary>Procedural sprites for the finder cue.</summary>
    internal static class FinderTextures
    {
        private static Sprite _arrow;
        private static Texture2D _chevron;

        /// <summary>
        /// Uses Unity's null check, so a destroyed sprite is rebuilt on the next access.
        /// </summary>
        public static Sprite Arrow => _arrow != null ? _arrow : _arrow = MakeArrow();
        public static Texture2D Chevron => _chevron != null ? _chevron : _chevron = MakeChevron();

        /// <summary>Soft-edged arrow for the screen indicator.</summary>
        private static Sprite MakeArrow()
        {
            Texture2D texture = NewTexture(64, 64, TextureWrapMode.Clamp);
            Color[] pixels = new Color[64 * 64];
            const float HeadTip = -0.75f;
            const float StemEnd = 0.55f;
            const float HeadSlope = 0.61538464f;
            float invLength = 1f / Mathf.Sqrt(1f + HeadSlope * HeadSlope);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixel centres onto -1..1. For example, x = 0 gives -0.984 and x = 63
                    // gives 0.984.
                    float px = (x + 0.5f) / 64f * 2f - 1f;
                    float py = (y + 0.5f) / 64f * 2f - 1f;
                    // Positive below StemEnd, which cuts the shape off at the top.
                    float stem = StemEnd - py;
                    // Perpendicular distance inside two slanted edges that meet at (0, HeadTip).
                    // Multiplying by invLength makes it a true distance. Taking the minimum with
                    // the stem distance gives a wedge that widens upward from the tip near the
                    // bottom.
                    float head = (HeadSlope * (py - HeadTip) - Mathf.Abs(px)) * invLength;
                    float distance = Mathf.Min(stem, head);
                    // Rim width is 0.07 in the -1..1 pixel units.
                    pixels[y * 64 + x] = Rimmed(distance, 0.07f);
                }

            texture.SetPixels(pixels);
            texture.Apply();
            // Pivot at the centre, 100 pixels per unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        /// <summary>One forward chevron; the strip repeats along its stretched axis.</summary>
        private static Texture2D MakeChevron()
        {
            Texture2D texture = NewTexture(64, 64, TextureWrapMode.Repeat);
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // u runs 0..1 along the strip and v runs -1..1 across it.
                    float u = (x + 0.5f) / 64f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    // Centre of the V stroke: at u 0.7 on the middle row and 0.35 at the edges, so
                    // the V points toward +u.
                    float tip = 0.7f - 0.35f * Mathf.Abs(v);
                    // Stroke half-width is 0.13 in u, and the shape is clipped at |v| = 0.85.
                    float distance = Mathf.Min(0.13f - Mathf.Abs(u - tip), 0.85f - Mathf.Abs(v));
                    pixels[y * 64 + x] = Rimmed(distance, 0.05f);
                }

            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>Solid core fading out and darkening over a rim at the shape's edge.</summary>
        private static Color Rimmed(float inside, float rim)
        {
            // Alpha rises from 0 at one rim width outside the shape to 1 at 0.3 rim inside the
            // edge. Brightness goes from 0.12 at the edge to 1 at 0.6 rim inside. With rim 0.07
            // and inside = 0, alpha is 1 and brightness is 0.12, which makes a dark outline.
            float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-rim, -rim * 0.3f, inside));
            float shine = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, rim * 0.6f, inside));
            float brightness = Mathf.Lerp(0.12f, 1f, shine);
            return new Color(brightness, brightness, brightness, alpha);
        }

        private static Texture2D NewTexture(int width, int height, TextureWrapMode wrap)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.wrapMode = wrap;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return texture;
        }
    }
}
