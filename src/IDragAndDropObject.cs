/*
 * A draggable item exposes a sprite icon and a Use method returning a bool.
 */
using System.Xml.Schema;
using UnityEngine;

namespace Derelicts
{
    public interface IDragAndDropObject
    {
        Sprite Icon { get; }

        bool Use();
    }

}
