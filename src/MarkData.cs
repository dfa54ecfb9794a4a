/*
 * Holds one stamp's settings and converts them to and from a short pipe-separated string. Format 1
 * stores a built-in ink index, format 2 a custom RRGGBB colour, and format 3 any colour plus an
 * opacity. Encode uses 1 or 2 at full opacity and 3 otherwise. Format 3 writes ColorHex, so a
 * built-in ink is re-read as a custom hex.
 */
using System;
using System.Globalization;

namespace MarkYourGear
{
    // Compact gameplay data: version|ID|colour|size|height. Custom colours use RRGGBB.
    public sealed class MarkData
    {
        public const string Key = "MarkYourGear.Emblem";
        public const string NetKey = "MYG.Cape";
        public static readonly string[] InkNames = {"Ivory", "Raven black", "Old gold", "Crimson", "Sky blue", "Forest green"};
        public static readonly string[] InkHex = {"EEE3C7", "171C22", "CFA34D", "A92932", "65B9E7", "4B9564"};
        /// <summary>
        /// Indexed by Size, so only 0 to 2 are valid, the same range TryParse enforces.
        /// </summary>
        private static readonly float[] Widths = {0.35f, 0.48f, 0.6f};

        public string Pattern = "raven";
        public int Ink;
        public string CustomInk;
        public string ColorHex => CustomInk ?? InkHex[Ink];
        public int Size = 1;
        public int Height = 2;
        public int Opacity = 100;
        public float Width => Widths[Size];
        /// <summary>
        /// Height 0 to 4 moves the centre from 0.63 to 0.85; the default 2 gives 0.74.
        /// </summary>
        public float CenterY => 0.63f + Height * 0.055f;
        /// <summary>
        /// The default mark encodes as "1|raven|0|1|2".
        /// </summary>
        public string Encode() =>
            Opacity == 100 ? (CustomInk != null ? "2|" + Pattern + "|" + CustomInk + "|" + Size + "|" + Height : "1|" + Pattern + "|" + Ink + "|" + Size + "|" + Height)
                : "3|" + Pattern + "|" + ColorHex + "|" + Size + "|" + Height + "|" + Opacity;

        public MarkData Copy() => new MarkData { Pattern = Pattern, Ink = Ink, CustomInk = CustomInk, Size = Size, Height = Height, Opacity = Opacity };

        public float InkAlpha => Opacity / 100f;

        public static bool TryParse(string text, out MarkData data)
        {
            data = null;
            if (string.IsNullOrEmpty(text) || text.Length > 64) return false;
            string[] p = text.Split('|'); int ink = 0, width, height; int opacity = 100; string custom = null;
            // The first field always exists after Split, and format 3 needs six fields.
            // NumberStyles.None rejects signs, spaces and decimals.
            if (p.Length != (p[0] == "3" ? 6 : 5) || PatternCatalog.Find(p[1]) == null ||
                !int.TryParse(p[3], NumberStyles.None, CultureInfo.InvariantCulture, out width) ||
                !int.TryParse(p[4], NumberStyles.None, CultureInfo.InvariantCulture, out height) ||
                width < 0 || width > 2 || height < 0 || height > 4) return false;
            if (p[0] == "1") { if (!int.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out ink) || ink < 0 || ink >= InkHex.Length) return false; }
            else if (p[0] == "2" || p[0] == "3") {
                if (p[2].Length != 6) return false;
                foreach (char hex in p[2].ToCharArray()) if (!((hex >= '0' && hex <= '9') || (hex >= 'A' && hex <= 'F') || (hex >= 'a' && hex <= 'f'))) return false;
                // Custom hex is stored in uppercase, matching the colour editor's output.
                custom = p[2].ToUpperInvariant();
            }
            else return false;
            if (p[0] == "3" && (!int.TryParse(p[5], NumberStyles.None, CultureInfo.InvariantCulture, out opacity) || opacity < 0 || opacity > 100)) return false;
            // Ink stays 0 when a custom colour is given, and ColorHex then ignores it.
            data = new MarkData { Pattern = p[1], Ink = ink, CustomInk = custom, Size = width, Height = height, Opacity = opacity }; return true;
        }
    }
}
