/// <summary>
/// Single-method contract, Recycle, for poolable objects.
/// </summary>
public interface IPoolable
{
    void Recycle();
}
