/*
 * Callback signature that takes a single TargetSelectorResult argument.
 */
namespace Derelicts
{
    public delegate void TargetSelectorDelegate(TargetSelectorResult result);
}
