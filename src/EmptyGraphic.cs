/*
 * Supplies a Graphic that draws nothing, because it clears its mesh.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class EmptyGraphic : Graphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }
}
