/*
 * Turns a hex colour string such as #FF8000 or 0xFF8000CC into a Color, and returns white for null
 * or empty input.
 */
using UnityEngine;

namespace Derelicts
{
    public static class HexRGB
    {
        public static Color Color(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return UnityEngine.Color.white;

            hex = hex.Replace("0x", "");
            hex = hex.Replace("#", "");

            byte a = 255;
            byte r = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            byte g = byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            byte b = byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            // Only an eight-digit string sets alpha, and six digits stay opaque. Fewer than six
            // digits throw from Substring.
            if (hex.Length == 8)
            {
                a = byte.Parse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
            }

            return new Color32(r, g, b, a);
        }
    }
}
