using System;

namespace MarkYourGear
{
    // Finds the hips, neck and upper-arm bones by name. Hips and neck are
    // required, while arms are optional (a forward-torso fallback is used
    // when absent).
    internal static class ChestSkeleton
    {
        /// <summary>
        /// Matches substrings after lowercasing and dropping underscores and spaces. When several
        /// bones match, the last one wins. Arms are -1 when not found.
        /// </summary>
        internal static bool Resolve(string[] names, out int hips, out int neck, out int left, out int right)
        {
            hips = neck = left = right = -1;
            for (int i = 0; i < names.Length; i++)
            {
                string value = (names[i] ?? "").ToLowerInvariant().Replace("_", "").Replace(" ", "");
                if (value.Contains("hips") || value.Contains("pelvis")) hips = i;
                if (value.Contains("neck")) neck = i;
                // The arm test must pass before the side test, so names like "lefthand" are
                // ignored.
                if (value.Contains("upperarm") || value.EndsWith("leftarm") || value.EndsWith("rightarm"))
                {
                    if (value.Contains("left") || value.EndsWith(".l")) left = i;
                    if (value.Contains("right") || value.EndsWith(".r")) right = i;
                }
            }
            return hips >= 0 && neck >= 0;
        }
    }
}
