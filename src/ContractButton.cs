/*
 * A contract list entry. Initialize parents it under a list without keeping its world position and
 * sets its title. SetExtended recolors it. Gaining selection clicks its own Button.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class ContractButton : MonoBehaviour, ISelectHandler
    {
        public TextMeshProUGUI titleText;
        public RectTransform borderExtension;
        public Color selectedColor;
        public Color unselectedColor;

        public void Initialize( RectTransform parent, string title)
        {
            transform.SetParent( parent, false );
            titleText.text = title;
        }

        public void SetExtended( float width )
        {
            // Only zero versus non-zero matters; zero gets the unselected colors and any other
            // width gets the selected ones.
            if ( width == 0 )
            {
                GetComponent<Image>().color = unselectedColor;
                titleText.color = unselectedColor;
            }
            else
            {
                GetComponent<Image>().color = selectedColor;
                titleText.color = selectedColor;
            }
        }

        public void OnSelect( BaseEventData data )
        {
            // Selection through navigation fires the Button's click, so highlighting an entry acts
            // like clicking it; with no Button, nothing happens.
            if ( GetComponent<Button>() )
            {
                GetComponent<Button>().onClick.Invoke();
            }
        }
    }
}
