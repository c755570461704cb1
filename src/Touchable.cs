/*
 * A Text subclass whose Awake only calls the base Awake.
 */
using UnityEngine.UI;

namespace Derelicts
{
    public class Touchable : Text
    {
        protected override void Awake()
        {
            base.Awake();
        }
    }
}
