/*
 * Fills the SkillsIcon children with a character's stat values and shows a stat's details beside
 * an icon while it is hovered. Icons are collected once in Awake. Hover handlers are attached on
 * enable and removed on disable, so a disabled panel does not react. SetCharacter must run before
 * UpdatePanel or any hover, since both read _character.
 */
using UnityEngine;

namespace Derelicts
{
    public class SkillsPanel : MonoBehaviour
    {
        public Transform layout;

        private SkillsIcon[] _icons;
        private Character _character;

        private void Awake()
        {
            // Icons under objects that are inactive at Awake are not collected, because
            // GetComponentsInChildren skips inactive objects by default.
            _icons = layout.GetComponentsInChildren<SkillsIcon>();
        }

        private void OnEnable()
        {
            foreach (var icon in _icons)
            {
                icon.OnPointer += OnIconHover;
            }
        }

        private void OnDisable()
        {
            foreach (var icon in _icons)
            {
                icon.OnPointer -= OnIconHover;
            }
        }

        public void SetCharacter(Character character)
        {
            _character = character;
            UpdatePanel();
        }

        public void UpdatePanel()
        {
            var stats = _character.Stats;
            foreach (var icon in _icons)
            {
                icon.SetValue((int)stats[icon.skill]);
            }
        }

        private void OnIconHover(SkillsIcon icon, bool hover)
        {
            var detailsPanel = CrewUI.Instance.DetailsPanel;
            if (hover)
            {
                detailsPanel.SetDetails("", Skills.GetDetailsText(icon.skill, _character.Stats[icon.skill]));
                detailsPanel.SetRightSide(true);
                detailsPanel.ShowConnector(false);

                var corners = new Vector3[4];
                ((RectTransform)icon.transform).GetWorldCorners(corners);
                // corners[2] and corners[3] are the top-right and bottom-right corners, so pos is
                // the middle of the icon's right edge.
                var pos = (corners[2] + corners[3]) / 2;

                CrewUI.Instance.MoveDetails(pos);

                detailsPanel.Show();
            }
            else
            {
                detailsPanel.Hide();
            }
        }
    }
}
