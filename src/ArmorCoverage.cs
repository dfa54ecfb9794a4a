/*
 * Builds a 256×256 byte mask of how opaque the armor texture is over the projected placement
 * space, so chest and cape stamps can be hidden where the armor is see-through. Build first copies
 * the texture through a temporary render target into a readable Texture2D. It then rasterises each
 * projected triangle over the mask grid, maps every covered cell back to texture UV by barycentric
 * interpolation, and stores the highest alpha found. Sample reads that mask at a normalised
 * position.
 */
using System;
using UnityEngine;

namespace MarkYourGear
{
    // Rasterises the armor texture's alpha into the projected placement space.
    internal static class ArmorCoverage
    {
        /// <summary>
        /// Side length of the square mask in cells. The mask holds Size*Size bytes in rows by y, at
        /// index y * Size + x.
        /// </summary>
        internal const int Size = 256;

        internal static byte[] Build(Texture armor, Vector2[] uv, Vector2[] projected, int[] triangles)
        {
            // uv and projected are indexed by the same vertex indices from triangles, so their
            // lengths must match.
            if (!armor || uv.Length != projected.Length) throw new Exception("Missing clothing texture coordinates.");
            // The texture is drawn into a temporary render target so its pixels can be read even
            // when the source texture is not CPU-readable. The previous active target is saved
            // here and put back in finally.
            var oldTarget = RenderTexture.active;
            var rt = RenderTexture.GetTemporary(armor.width, armor.height, 0, RenderTextureFormat.ARGB32);
            Texture2D copy = null;
            try
            {
                Graphics.Blit(armor, rt);
                RenderTexture.active = rt;
                copy = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                copy.Apply();
                var pixels = copy.GetPixels32();
                var mask = new byte[Size * Size];

                int width = armor.width, height = armor.height;
                // The t + 2 bound skips a trailing incomplete triangle.
                for (int t = 0; t + 2 < triangles.Length; t += 3)
                {
                    int i0 = triangles[t], i1 = triangles[t + 1], i2 = triangles[t + 2];
                    var a = projected[i0]; var b = projected[i1]; var c = projected[i2];
                    // Converts the triangle's bounding box to cells. For example, x values 0.1,
                    // 0.3 and 0.2 give minX = (int)25.6 = 25 and maxX = ceil(76.8) = 77, both
                    // clamped to 0..255.
                    int minX = Math.Max(0, (int)(Math.Min(a.x, Math.Min(b.x, c.x)) * Size));
                    int maxX = Math.Min(Size - 1, (int)Math.Ceiling(Math.Max(a.x, Math.Max(b.x, c.x)) * Size));
                    int minY = Math.Max(0, (int)(Math.Min(a.y, Math.Min(b.y, c.y)) * Size));
                    int maxY = Math.Min(Size - 1, (int)Math.Ceiling(Math.Max(a.y, Math.Max(b.y, c.y)) * Size));
                    for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
                    {
                        // Tests each cell at its centre; cells for which Barycentric returns false
                        // are skipped.
                        if (!ProjectionMath.Barycentric((x + 0.5f) / Size, (y + 0.5f) / Size, a.x, a.y, b.x, b.y, c.x, c.y, out float wa, out float wb, out float wc)) continue;
                        var point = uv[i0] * wa + uv[i1] * wb + uv[i2] * wc;
                        // Wraps tiled UVs into [0,1), so 1.25 becomes 0.25 and -0.25 becomes 0.75.
                        point.x = Mathf.Repeat(point.x, 1f); point.y = Mathf.Repeat(point.y, 1f);
                        int px = Mathf.Clamp((int)(point.x * width), 0, width - 1);
                        int py = Mathf.Clamp((int)(point.y * height), 0, height - 1);
                        byte alpha = pixels[py * width + px].a;
                        // Taking the maximum means overlapping triangles keep the most opaque
                        // sample for a cell.
                        mask[y * Size + x] = Math.Max(mask[y * Size + x], alpha);
                    }
                }
                return mask;
            }
            finally
            {
                RenderTexture.active = oldTarget;
                RenderTexture.ReleaseTemporary(rt);
                if (copy) UnityEngine.Object.Destroy(copy);
            }
        }

        /// <summary>
        /// A null mask counts as fully opaque (255), and positions outside the unit square count as
        /// 0. For example, x 0.5 and y 0.25 read index 64 * 256 + 128.
        /// </summary>
        internal static byte Sample(byte[] mask, float x, float y)
        {
            if (mask == null) return 255;
            if (x < 0 || x >= 1 || y < 0 || y >= 1) return 0;
            return mask[(int)(y * Size) * Size + (int)(x * Size)];
        }
    }
}
