using UnityEngine;

namespace MarkYourGear
{
    internal static class InkMath
    {
        /// <summary>
        /// One 5 % brightness step up (+1) or down (-1) from the whole percent the wheel shows,
        /// clamped to 0..1.
        /// </summary>
        internal static float StepBrightness(float value, int direction)
        {
            return Mathf.Clamp01((Mathf.RoundToInt(value * 100) + direction * 5) / 100f);
        }
    }
}
