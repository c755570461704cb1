using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Marks a [Flags] enum field to be edited as a set of flags, under the given label.
    /// </summary>
    public class EnumFlagsAttribute : PropertyAttribute
    {
        public string enumName;

        public EnumFlagsAttribute(string name)
        {
            enumName = name;
        }
    }
}
