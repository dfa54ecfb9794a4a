/*
 * Holds the math for placing an emblem on a flattened body layout and copies emblem data between
 * items. Barycentric tests whether a point lies inside a triangle and gives its weights. EmblemUV
 * maps a layout point into the emblem's texture square. MarkTransfer copies emblem entries that
 * pass MarkData.TryParse.
 */
using System;
using System.Collections.Generic;

namespace MarkYourGear
{
    public static class ProjectionMath
    {
        public static bool Barycentric(float x, float y, float ax, float ay, float bx, float by, float cx, float cy,
            out float a, out float b, out float c)
        {
            // The determinant is twice the triangle's signed area; near zero the triangle is
            // degenerate and no weights are meaningful.
            float denom = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
            a = b = c = 0;
            if (Math.Abs(denom) < 1e-9f) return false;
            a = ((by - cy) * (x - cx) + (cx - bx) * (y - cy)) / denom;
            b = ((cy - ay) * (x - cx) + (ax - cx) * (y - cy)) / denom;
            c = 1 - a - b;
            // The 1e-4 tolerance counts points on an edge as inside. The centroid gives 1/3 for
            // each weight.
            return a >= -1e-4f && b >= -1e-4f && c >= -1e-4f;
        }

        public static bool EmblemUV(float x, float y, float bodyWidth, float bodyHeight, MarkData mark,
            out float u, out float v)
        {
            // Height is scaled by the body aspect so the emblem stays square. Size 1 on a 0.5 by
            // 0.8 body gives 0.48 by 0.3.
            float width = mark.Width, height = width * bodyWidth / bodyHeight;
            u = (x - 0.5f) / width + 0.5f; v = (y - mark.CenterY) / height + 0.5f;
            return u >= 0 && u <= 1 && v >= 0 && v <= 1;
        }
    }

    // Copies valid emblem entries from one item's custom data to another.
    internal static class MarkTransfer
    {
        /// <summary>
        /// Keeps keys that start "MarkYourGear." and end "Emblem", such as MarkData.Key, and only
        /// when their value parses. A null source gives an empty dictionary.
        /// </summary>
        internal static Dictionary<string, string> Capture(Dictionary<string, string> source)
        {
            var saved = new Dictionary<string, string>();
            if (source == null) return saved;
            foreach (KeyValuePair<string, string> pair in source)
                if (pair.Key.StartsWith("MarkYourGear.", StringComparison.Ordinal) &&
                    pair.Key.EndsWith("Emblem", StringComparison.Ordinal) && MarkData.TryParse(pair.Value, out _))
                    saved[pair.Key] = pair.Value;
            return saved;
        }
        /// <summary>
        /// Writes only entries that are missing or different and reports whether any changed.
        /// Target keys absent from saved are left alone.
        /// </summary>
        internal static bool Restore(Dictionary<string, string> saved, Dictionary<string, string> target)
        {
            bool changed = false;
            foreach (KeyValuePair<string, string> pair in saved)
                if (!target.TryGetValue(pair.Key, out string current) || current != pair.Value)
                {
                    target[pair.Key] = pair.Value;
                    changed = true;
                }
            return changed;
        }
    }
}
