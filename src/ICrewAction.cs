/*
 * Describes a crew action: its name, description, icons for available and unavailable states,
 * stock and charges per item, and a Validate that gives text through an out parameter.
 */
using Polenter.Serialization;

namespace Derelicts
{
    public interface ICrewAction
    {
        string Name { get; }

        string Description { get; }

        string ItemName { get; }

        string AvailableIconPath { get; }

        string UnavailableIconPath { get; }

        int GetStock();

        int GetChargesPerItem();

        bool IsAvailable();

        bool Validate(out string text);

        void Execute();
    }
}
