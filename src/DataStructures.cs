/*
 * Declares a delegate that builds database entries from an XmlReader, flag and type enums for
 * stats and stat modifiers, and a named stat source.
 */
using Polenter.Serialization;
using System;
using System.Xml;
using System.Xml.Schema;

namespace Derelicts
{
    public delegate DatabaseEntry DatabaseEntryFactoryDelegate(XmlReader reader);

    /// <summary>
    /// Values are distinct powers of two so they can be combined, e.g. PercentValue | RoundToInt
    /// gives 5.
    /// </summary>
    [Flags]
    public enum StatFlags
    {
        None = 0,
        PercentValue = 1,
        Support = 2,
        RoundToInt = 4,
        PositiveEffect = 8,
        NegativeEffect = 16,
        UniqueItem = 32
    }

    [Flags]
    public enum StatModifierFlags
    {
        None = 0,
        HideIcon = 1,
        HideDescription = 2,
        Temporary = 4,
        IgnoreHandlers = 8
    }

    public enum StatModifierType
    {
        None,
        Add,
        AddToBase,
        Multiply,
        Override
    }

    public interface IStatSource
    {
        string Name { get; }
    }
}
