namespace Derelicts
{
    /// <summary>
    /// Keep Description stable for code use; only LocalizedDescription is meant for display.
    /// </summary>
    public interface IModifierSource
    {
        /// code name of the source
        string Description { get; }

        /// human readable description of the source as displayed in the tooltip
        string LocalizedDescription { get; }
    }
}
