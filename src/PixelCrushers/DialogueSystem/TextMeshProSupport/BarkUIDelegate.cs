/*
 * Defines a callback signature that receives a single TextMeshProBarkUI instance.
 */
namespace PixelCrushers.DialogueSystem.TextMeshProSupport
{
    public delegate void BarkUIDelegate(TextMeshProBarkUI barkUI);
}
