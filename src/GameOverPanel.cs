/*
 * Game-over screen. On Start it hides the scanner console, fills or hides the arena panel, hides
 * the Load button in Hardcore mode, fades in, shows the reason and unlocks the crew-killed
 * achievements. OutOfEnergy and ShowArenaScore are read only in Start, so they must be set before
 * it runs. Each button disables the Canvas and reports its choice through OnButtonPressed, leaving
 * the follow-up to the subscriber.
 */
using System.Text;
using System.Text.RegularExpressions;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace Derelicts
{
    public class GameOverPanel : MonoBehaviour
    {
        /// <summary>
        /// The result passed to OnButtonPressed, one value for each button handler.
        /// </summary>
        public enum GameOverResult
        {
            Quit,
            Restart,
            Reload
        }

        public GameObject panel;
        public TextMeshProUGUI reasonText;
        public GameObject arenaPanel;
        public TextMeshProUGUI crewText;
        public TextMeshProUGUI killedByText;
        public GameObject loadButton;

        public event System.Action<GameOverPanel, GameOverResult> OnButtonPressed;

        public bool OutOfEnergy { get; set; }
        public bool ShowArenaScore { get; set; }

        private void Start()
        {
            UIManager.Instance.ShowScannerConsole(false);

            if (ShowArenaScore)
            {
                ShowArenaPanel();
            }
            else
            {
                arenaPanel.SetActive(false);
            }

            // Hide the Load button in Hardcore mode
            loadButton.SetActive(GameManager.SaveManager.SaveMode != SaveMode.Hardcore);

            CanvasGroup canvasGroup = panel.GetComponent<CanvasGroup>();
            // Alpha is set to 0 first so the half-second fade always starts from invisible.
            canvasGroup.alpha = 0;
            canvasGroup.DOFade(1, 0.5f);

            reasonText.text = OutOfEnergy ? Localize.GetText("UI/GameOverReasonEnergy", Localize.TextTable.Default) : Localize.GetText("UI/GameOverReasonCombat", Localize.TextTable.Default);
            GameManager.Achievements.UnlockAchievement("ACH_CREW_KILLED");
            // Running out of energy and Hardcore mode each unlock one more achievement on top of
            // the general one.
            if (OutOfEnergy)
            {
                GameManager.Achievements.UnlockAchievement("ACH_CREW_KILLED_OUT_OF_ENERGY");
            }
            if (GameManager.SaveManager.SaveMode == SaveMode.Hardcore)
            {
                GameManager.Achievements.UnlockAchievement("ACH_CREW_KILLED_HARDCORE");
            }
        }

        public void ShowArenaPanel()
        {
            arenaPanel.SetActive(true);
            StringBuilder sb = new StringBuilder();
            // One line per crew member with name, level and class; a character without a class
            // gets an empty class name.
            foreach (Character c in GameManager.State.Characters)
            {
                string className = c.Class != null ? c.Class.LocalizedName : "";
                string characterName = UIHelpers.GetCharacterNameWithFontTags(c, LanguageFontType.Exo);
                sb.Append($"{characterName} - Lvl {c.Level} {className}\n");
            }

            crewText.text = sb.ToString();

            // Splits a KilledBy value such as "Raider (3/5)" into the name "Raider" and the count
            // "(3/5)". The name is looked up as an arena localization key and the count is
            // appended unchanged; text that does not match is shown as is.
            var regex = new Regex(@"(.*) +(\(\d*/\d*\))");
            Match match = regex.Match(GameManager.State.ArenaScore.KilledBy);
            if (match.Success)
            {
                string enemyName = Localize.GetText($"Arena/{match.Groups[1].Value}/Name", Localize.TextTable.ActorsQuests);
                killedByText.text = enemyName + " " + match.Groups[2].Value;
            } else
            {
                killedByText.text = GameManager.State.ArenaScore.KilledBy;
            }
        }

        public void OnQuitButton()
        {
            // Each button disables the Canvas before notifying listeners, so the panel is hidden
            // whatever the listener does.
            GetComponent<Canvas>().enabled = false;
            OnButtonPressed.SafeInvoke(this, GameOverResult.Quit);
        }

        public void OnRestartButton()
        {
            GetComponent<Canvas>().enabled = false;
            OnButtonPressed.SafeInvoke(this, GameOverResult.Restart);
        }

        public void OnLoadButton()
        {
            GetComponent<Canvas>().enabled = false;
            OnButtonPressed.SafeInvoke(this, GameOverResult.Reload);
        }
    }
}
