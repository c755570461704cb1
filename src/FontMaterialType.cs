/*
 * Names the font material variants, such as glow, hover, outline and soft mask.
 */
using System.Xml.Schema;

namespace Derelicts
{
    public enum FontMaterialType
    {
        Normal,
        ActiveGlow,
        Hover,
        Outline,
        SoftMask
    }

   
}
