/*
 * Groups the back and front chest stamp surfaces for one equipment. Each instance sits in a static
 * registry from Create until Dispose. A preview instance can Capture the other registered
 * instances on the same equipment, hiding their surfaces while remembering their visibility, and
 * Restore puts that visibility back. Apply hides a side with no data, and succeeds only if every
 * side with data has at least one surface that applied.
 */
using System;
using System.Collections.Generic;

namespace MarkYourGear
{
    internal sealed class ChestMarks : IDisposable
    {
        private readonly List<ChestStampSurface> back = new List<ChestStampSurface>();
        private readonly List<ChestStampSurface> front = new List<ChestStampSurface>();
        private VisEquipment equipment;
        /// <summary>
        /// Visibility each hidden surface had before Capture, keyed by surface.
        /// </summary>
        private readonly Dictionary<ChestStampSurface, bool> captured = new Dictionary<ChestStampSurface, bool>();
        private bool preview;
        /// <summary>
        /// Prevents a second Capture from overwriting the saved states with the already-hidden
        /// false values.
        /// </summary>
        private bool capturing;

        internal bool Valid
        {
            get
            {
                foreach (var face in back) if (!face.Valid) return false;
                foreach (var face in front) if (!face.Valid) return false;
                return true;
            }
        }

        internal static ChestMarks Create(VisEquipment equipment, MarkData backData, MarkData frontData, bool preview = false)
        {
            var marks = new ChestMarks { equipment = equipment, preview = preview };
            try
            {
                if (backData != null) marks.back.AddRange(ChestStampSurface.FindAll(equipment, false));
                if (frontData != null) marks.front.AddRange(ChestStampSurface.FindAll(equipment, true));
                // Registration happens only after both lookups succeed. On failure Dispose runs,
                // and its Remove is harmless.
                active.Add(marks);
                return marks;
            }
            catch { marks.Dispose(); throw; }
        }

        internal void Capture()
        {
            if (!preview || capturing) return;
            capturing = true; captured.Clear();
            foreach (var other in active)
                if (other != this && other.equipment == equipment)
                {
                    // Only surfaces of other instances on the same equipment are captured; this
                    // instance's own surfaces are left alone.
                    foreach (var face in other.back) { captured[face] = face.Visible; face.Visible = false; }
                    foreach (var face in other.front) { captured[face] = face.Visible; face.Visible = false; }
                }
        }
        internal void Restore()
        {
            if (!preview) return;
            // The preview's own surfaces are hidden before the captured ones regain their earlier
            // visibility.
            foreach (var face in back) face.Visible = false;
            foreach (var face in front) face.Visible = false;
            foreach (var pair in captured) pair.Key.Visible = pair.Value;
            captured.Clear(); capturing = false;
        }

        private static bool ApplySide(List<ChestStampSurface> surfaces, MarkData data)
        {
            bool ok = false;
            foreach (var face in surfaces)
            {
                if (data == null) face.Visible = false;
                else if (face.Apply(data)) ok = true;
            }
            // A side with no data counts as success. A side with data needs at least one surface
            // to apply.
            return data == null || ok;
        }

        internal bool Apply(MarkData backData, MarkData frontData)
        {
            bool b = ApplySide(back, backData);
            bool f = ApplySide(front, frontData);
            return b && f;
        }

        internal void ReleasePreview() { Dispose(); }

        public void Dispose()
        {
            // Restore acts only for previews. Unregistering before disposal keeps later captures
            // from touching disposed surfaces.
            Restore(); active.Remove(this);
            foreach (var face in back) face.Dispose(); foreach (var face in front) face.Dispose();
            back.Clear(); front.Clear();
        }

        private static readonly HashSet<ChestMarks> active = new HashSet<ChestMarks>();
    }
}
