/*
 * Shows a one-time tutorial speech bubble with party portraits when a matching tutorial event
 * arrives, then fades it out and destroys it. Start subscribes to the tutorial and dialogue events
 * and hides the object, so it waits inactive until OnTutorial activates it and starts the Show
 * coroutine. Show fills the portraits (from PickPortraitCharacter), sets the text, sizes the click
 * button to the bubble, then waits for a click or a timeout. The shared _clicked flag lets OnClick
 * or any non-matching tutorial event end that wait early, and a starting dialogue destroys a
 * visible bark at once.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    // Trigger a tutorial bark based on tutorial events
    public class TutorialBarkTrigger : MonoBehaviour
    {
        public string tutorialEvent;
        public string tutorialTextId;
        public float duration;
        public float fadeTime;
        public LocalizedTextTable tutorialTextTable;
        public TextAnchor textAnchor;
        public bool overrideColor;
        public Color color;

        private bool _clicked;
        private Coroutine _showCoroutine;

        void Start()
        {
            Events.OnTutorialEvent += OnTutorial;
            Events.OnDialogueStarted += OnDialogueStarted;
            // Start has already run while active, so the handlers stay subscribed while the object
            // sits hidden until its event arrives.
            gameObject.SetActive(false);
        }

        void OnDisable()
        {
            gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            Events.OnTutorialEvent -= OnTutorial;
            Events.OnDialogueStarted -= OnDialogueStarted;
        }

        // Callback when the tutorial event is triggered
        void OnTutorial(string eventId)
        {
            if (eventId == tutorialEvent && DialogueManager.HasInstance && !DialogueManager.Instance.IsConversationActive)
            {
                // The Lua variable is keyed by the object's name, e.g. "Bark_Move" gives
                // "Bark_Move_Shown", so each bark shows at most once while that variable stays
                // true.
                string varName = $"{gameObject.name}_Shown";
                if (!DialogueLua.GetVariable(varName).AsBool)
                {
                    gameObject.SetActive(true);
                    _showCoroutine = StartCoroutine(Show());
                    DialogueLua.SetVariable(varName, true);
                }
            }
            else
            {
                // Reached for a different event id, or when no dialogue manager exists or a
                // conversation is active; if this bark is showing, that dismisses it.
                if (gameObject.activeSelf)
                {
                    _clicked = true;
                }
            }
        }

        void OnDialogueStarted()
        {
            if (gameObject.activeSelf)
            {
                if (_showCoroutine != null)
                {
                    StopCoroutine(_showCoroutine);
                    _showCoroutine = null;
                }
                // The shown flag was already set in OnTutorial, so a bark cut off by dialogue does
                // not come back.
                Destroy(gameObject);
            }
        }

        // Show the tutorial bark
        IEnumerator Show()
        {
            Debug.Log("show tutorial " + tutorialTextId);

            // If we don't have any party yet, stop
            if (GameManager.State.Characters.Count == 0)
            {
                Destroy(gameObject);
                yield break;
            }

            // Make sure we're on top of all canvases
            transform.SetAsLastSibling();

            // Initialize the party character portraits
            foreach (Image img in GetComponentsInChildren<Image>())
            {
                // Only images whose object name contains "portrait" in any case, e.g.
                // "PortraitLeft", get a character; each one picks separately, so two may show the
                // same one.
                if (img.gameObject.name.IndexOf("portrait", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                var showChar = PickPortraitCharacter();
                if (showChar == null)
                {
                    // Fallback when no living or eligible unit exists; the count check at the top
                    // of Show guarantees at least one character here, dead ones included.
                    var chars = GameManager.State.Characters;
                    showChar = chars[UnityEngine.Random.Range(0, chars.Count)];
                }
                img.sprite = showChar.Portrait;
                TextMeshProUGUI textComp = img.gameObject.GetComponentInChildren<TextMeshProUGUI>();
                if (textComp != null)
                {
                    UIHelpers.SetCharacterName(textComp, showChar.Name, showChar.OriginalLanguageCode);
                }
            }

            // Make sure we're visible
            CanvasGroup cg = GetComponent<CanvasGroup>();
            cg.alpha = 1f;

            // Set and show the tutorial text
            TMPSpeechBubble bubble = GetComponentInChildren<TMPSpeechBubble>();
            bubble.SetText(tutorialTextTable[tutorialTextId], textAnchor, overrideColor ? this.color : Color.white, false);
            // Waits one frame after setting the text, so FinalizeLayout and Show run in the next
            // frame.
            yield return null;
            bubble.FinalizeLayout();
            bubble.Show(Vector2.zero);

            // Make the button match the bubble
            RectTransform buttonTrans = (RectTransform)GetComponentInChildren<Button>().transform;
            buttonTrans.anchoredPosition = Vector2.zero;
            RectTransform trans = (RectTransform)bubble.transform.Find("Layout/Frame").transform;
            buttonTrans.sizeDelta = trans.sizeDelta;

            // Wait for a click or timeout
            float endTime = Time.time + duration;
            // Ends after duration seconds or once _clicked is set; a duration of zero or less
            // skips straight to the fade.
            while (Time.time < endTime && !_clicked)
            {
                yield return null;
            }

            // Fade it out
            Tweener fade = cg.DOFade(0f, fadeTime);
            yield return fade.WaitForCompletion();

            Debug.Log("hide tutorial " + tutorialTextId);
            Destroy(gameObject);
        }

        // Pick a random player unit for the portraits
        Character PickPortraitCharacter()
        {
            if (!CombatManager.HasInstance || !CombatManager.Instance.IsCombatActive)
            {
                // Outside combat, any party member with Health above zero qualifies.
                var chars = GameManager.State.Characters.Where(c => c.Health > 0).ToArray();
                if (chars.Length == 0)
                {
                    return null;
                }
                return chars[Random.Range(0, chars.Length)];
            }

            // Filter to only active player members
            var units = new List<Character>();
            foreach (var unit in CombatManager.Instance.Units)
            {
                // In combat only units on the player team that belong to the party and are not
                // dead qualify.
                if (unit.Team != CombatTeam.Player || !GameManager.State.Characters.Contains(unit.Character) ||
                    unit.IsDead)
                {
                    continue;
                }
                units.Add(unit.Character);
            }

            if (units.Count > 0)
            {
                return units[Random.Range(0, units.Count)];
            }

            return null;
        }

        // Click to dismiss
        public void OnClick()
        {
            _clicked = true;
        }
    }
}
