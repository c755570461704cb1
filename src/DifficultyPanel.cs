/*
 * Two toggles choose the save mode. SaveMode reports Hardcore only when the hardcore toggle is on,
 * and Normal otherwise. The controller handlers just switch a toggle on, and each value change
 * plays a UI sound.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class DifficultyPanel : MonoBehaviour
    {
        public Toggle normalToggle;
        public Toggle hardcoreToggle;

        public SaveMode SaveMode
        {
            get { return hardcoreToggle.isOn ? SaveMode.Hardcore : SaveMode.Normal; }
        }

        public void OnToggleValueChanged()
        {
            AudioManager.PlayUISound("Main Menu Button", false);
        }

        public void OnNormal()
        {
            normalToggle.isOn = true;
        }

        public void OnHardcore()
        {
            hardcoreToggle.isOn = true;
        }
    }
}
