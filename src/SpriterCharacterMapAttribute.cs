using UnityEngine;

namespace Derelicts
{
    // Marks a field as holding Spriter character map names
    public class SpriterCharacterMapAttribute : PropertyAttribute
    {
    }
}
