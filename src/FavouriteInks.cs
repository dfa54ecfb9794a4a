using System;
using System.Collections.Generic;

namespace MarkYourGear
{
    // The saved favourite ink colours, kept as upper-case RGB hex codes.
    internal sealed class FavouriteInks
    {
        private const int Max = 12;
        internal readonly List<string> Colors = new List<string>();

        /// <summary>
        /// Reads the comma-separated setting, keeping valid 6-digit hex codes once each, 12 at most.
        /// </summary>
        internal void Load(string encoded)
        {
            Colors.Clear();
            foreach (string part in (encoded ?? "").Split(','))
            {
                string hex = part.Trim().ToUpperInvariant();
                bool valid = hex.Length == 6;
                foreach (char c in hex) if (!Uri.IsHexDigit(c)) valid = false;
                if (valid && Colors.Count < Max && !Colors.Contains(hex)) Colors.Add(hex);
            }
        }
        internal string Encode() { return string.Join(",", Colors); }
        /// <summary>
        /// Removes a saved colour or adds a new one while fewer than 12 are saved; a full list takes
        /// no new colour. Returns whether the list changed.
        /// </summary>
        internal bool Toggle(string hex)
        {
            if (Colors.Remove(hex)) return true;
            if (Colors.Count >= Max) return false;
            Colors.Add(hex); return true;
        }
        /// <summary>
        /// The favourite after hex, wrapping; the first one when hex is not saved.
        /// </summary>
        internal string Next(string hex)
        {
            return Colors.Count == 0 ? hex : Colors[(Colors.IndexOf(hex) + 1) % Colors.Count];
        }
    }
}
