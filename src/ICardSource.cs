namespace Derelicts
{
    /// <summary>
    /// What a card came from (an ability or a piece of equipment); see Card.Source.
    /// </summary>
    public interface ICardSource
    {
    }
}
