/*
 * On each enable, sets the LayoutElement's preferred height to the first child's text height,
 * measured within 800 by 100, plus 8 units of padding.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class ResponseButtonResize : MonoBehaviour
    {
        private void OnEnable()
        {
            var layout = GetComponent<LayoutElement>();
            var tmpText = transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>();
            var size = tmpText.GetPreferredValues(800, 100);
            layout.preferredHeight = size.y + 8;
        }
    }
}
