/*
 * A tab button for one research group. It shows the group's name in upper case and marks selection
 * by toggling an underline and swapping between two ColorBlocks on its Button. Gaining UI
 * selection also fires onClick, so navigating onto the tab acts like a click, while losing
 * selection only unmarks it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class ResearchListButton : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        public TextMeshProUGUI title;

        public GameObject underline;

        public ResearchGroup Group { get; private set; }

        [Header("Selected Colors")] public ColorBlock selectedButtonColors;

        [Header("Unselected Colors")] public ColorBlock unselectedButtonColors;

        public bool IsSelected { get; private set; }

        public void Initialize(ResearchGroup group)
        {
            Group = group;
            title.text = group.LocalizedName.ToUpper();
        }

        public void SetSelected(bool isOn)
        {
            underline.SetActive(isOn);

            var button = GetComponent<Button>();
            if (isOn)
            {
                button.colors = selectedButtonColors;
            }
            else
            {
                button.colors = unselectedButtonColors;
            }
            // Records the last state passed, after the underline and colours have been updated.
            IsSelected = isOn;
        }
        
        public void OnSelect(BaseEventData data)
        {
            SetSelected(true);
            // onClick runs after the tab is marked, so its handlers already see IsSelected as
            // true.
            if (GetComponent<Button>())
            {
                GetComponent<Button>().onClick.Invoke();
            }
        }

        public void OnDeselect(BaseEventData data)
        {
            SetSelected(false);
        }
    }
}
