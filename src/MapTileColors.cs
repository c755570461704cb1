/*
 * A serializable set of tile colors, one per named display state, each starting from a hex string
 * parsed by HexRGB.Color. As plain public fields, they can be changed wherever the containing
 * object is serialized.
 */
using UnityEngine;

namespace Derelicts
{
    [System.Serializable]
    public class MapTileColors
    {
        public Color highlighted = HexRGB.Color("b7adad");
        public Color highlightedDarker = HexRGB.Color("b7adad");
        public Color confirmedPath = HexRGB.Color("b7adad");
        public Color covered = HexRGB.Color("242b39");
        public Color scanned = HexRGB.Color("556473");
        public Color scannedFog = HexRGB.Color("242b39");
        public Color self = HexRGB.Color("b7adad");
        public Color enemy = HexRGB.Color("702d2d");
        public Color powered = HexRGB.Color("7e95aa");
        public Color poweredFog = HexRGB.Color("485a73");
    }
}
