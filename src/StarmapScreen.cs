/*
 * Builds the starmap: one destination button and one connecting line for each entry in
 * GameManager.State.Starmap, placed radially from the map origin by distance and heading. Colors
 * and level warning signs are derived from quest state and the party's average level. The button
 * and line lists share indices with Starmap, and OnDestinationButton, AnimateNewShips and
 * OnLaunchButtonClicked all rely on that. Initialize must run before Show; Show(true) builds the
 * map, and Show(false) fades it out and destroys it. Selecting a destination fills the info rows
 * one by one and only then enables launch, which raises OnLaunchButton with the chosen ship.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Derelicts
{
#pragma warning disable 0649

    public class StarmapScreen : MonoBehaviour
    {
        public Transform infoLayout;
        public TextMeshProUGUI priceText;
        public TextMeshProUGUI energyPriceText;
        public Toggle refillEnergyToggle;

        public RectTransform mapOrigin;
        public RectTransform bgCenter;
        public float centerLineOffset;
        public float buttonRadius;
        public float distanceScale;
        public GameObject linePrefab;
        public GameObject shipDestinationButtonPrefab;
        public GameObject planetDestinationButtonPrefab;

        public Sprite redWarningSign;
        public Sprite yellowWarningSign;

        public Color visitedShipColor;
        public Color unvisitedShipColor;
        public Color mothershipColor;
        public Color completedShipColor;
        public Color normalShipLineColor;
        public Color completedShipLineColor;

        [Header("Default Button Colors")]
        public ColorBlock defaultButtonColors;
        [Header("Selected Button Colors")]
        public ColorBlock selectedButtonColors;

        public Button launchButton;

        public event Action<SavedShipInfo> OnLaunchButton;

        private List<Button> _destinationButtons;
        private List<GameObject> _destinationLines;

        /// <summary>
        /// Set to -1 when nothing is selected. Show(true) resets it and OnDestinationButton sets
        /// it.
        /// </summary>
        private int _selectedShipIndex;
        private TextMeshProUGUI _launchButtonText;
        private Color _launchTextColor;
        /// <summary>
        /// Holds the info rows' original texts; its length is the number of rows that Show(true)
        /// clears.
        /// </summary>
        private string[] _infoTextLines;

        /// <summary>
        /// Each child of infoLayout is a row whose second child holds the value text. Those texts
        /// are captured here and blanked, so rows start empty.
        /// </summary>
        public void Initialize()
        {
            _destinationButtons = new List<Button>();
            _destinationLines = new List<GameObject>();

            infoLayout.gameObject.SetActive(false);

            _launchButtonText = launchButton.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            _launchTextColor = _launchButtonText.color;

            _infoTextLines = new string[infoLayout.childCount];

            for (var i=0; i<_infoTextLines.Length; i++) {
                var textElement = infoLayout.GetChild(i).GetChild(1).GetComponent<TextMeshProUGUI>();
                _infoTextLines[i] = textElement.text;
                textElement.text = "";
            }
        }

        /// <summary>
        /// Show(true) resets the selection, disables launch, refreshes the prices and the refill
        /// toggle from state, fades in and builds the map. It then pops the current listener set
        /// and binds Exit to return to base. Show(false) pops listeners and, after the fade-out
        /// ends, destroys every button root and line.
        /// </summary>
        public void Show(bool show)
        {
            var panelFader = GetComponent<PanelFader>();

            if (show) {
                launchButton.interactable = false;

                _selectedShipIndex = -1;
                for (var i=0; i<_infoTextLines.Length; i++) {
                    var textElement = infoLayout.GetChild(i).GetChild(1).GetComponent<TextMeshProUGUI>();
                    textElement.text = "";
                }

                // The energy price text always shows the refill cost, while priceText counts it
                // only when refill is on.
                var energyPrice = GameManager.State.GetEnergyRefillCost(out var energyPriceTier);
                energyPriceText.text = string.Format(Localize.GetText("UI/CreditsFormat", Localize.TextTable.Default), energyPrice);
                refillEnergyToggle.isOn = GameManager.State.StarmapEnergyRefill;
                UpdatePrice();

                panelFader.Show(true, null, 0);
                AddButtons();

                InputManager.Instance.PopListeners();
                InputManager.Instance.AddListener(InputManager.Actions.Exit, CloseStarmap);
            } else {
                InputManager.Instance.PopListeners();
                panelFader.Show(false, () => {
                    EventSystem.current.SetSelectedGameObject(null);

                    // Loops over the button count and indexes lines with the same i, relying on
                    // both lists holding one entry per ship.
                    for (var i=0; i<_destinationButtons.Count; i++) {
                        Destroy(_destinationButtons[i].transform.parent.gameObject);
                        Destroy(_destinationLines[i]);
                    }

                    _launchButtonText.color = _launchTextColor;

                }, 0);
            }
        }

        private void CloseStarmap()
        {
            BaseUIManager.Instance.ReturnToBase();
        }

        /// <summary>
        /// The index i is the Starmap index, which keeps the lists aligned. Ships not yet shown on
        /// the map are animated once all buttons exist.
        /// </summary>
        private void AddButtons()
        {
            _destinationButtons.Clear();
            _destinationLines.Clear();

            var newShips = new List<int>();
            
            for (var i=0; i<GameManager.State.Starmap.Count; i++) {
                var ship = GameManager.State.Starmap[i];
                AddDestinationButton(i, ship);
                if (!ship.HasBeenShownOnMap) {
                    newShips.Add(i);
                }
            }

            AnimateNewShips(newShips);
        }

        private void AddDestinationButton(int index, SavedShipInfo ship)
        {
            // calc
            var origin = mapOrigin.anchoredPosition;
            // Heading is measured in degrees clockwise from straight up. With Distance 10 and
            // distanceScale 20, the offset (0, 200) rotated by Heading 90 becomes (200, 0), to the
            // right of the origin.
            var offset = new Vector2(0, ship.Distance*distanceScale);
            offset = Quaternion.AngleAxis(ship.Heading, -Vector3.forward) * offset;

            // add button
            var prefab = (ship.ShipParameters.PieceSet.StartsWith("Planetary") ? planetDestinationButtonPrefab : shipDestinationButtonPrefab);
            var go = Instantiate(prefab);
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(mapOrigin.parent, false);
            rect.anchoredPosition = origin + offset;

            // set button color
            var completedQuests = new List<string>();
            // get a list of all completed quests associated with this ship 
            foreach (var quest in ship.Quests) {
                // A ship counts as completed when any of its quests in the "Main" group has ended
                // in success or failure.
                if (QuestTracker.GetQuestGroup(quest) == "Main") {
                    if (QuestLog.GetQuestState(quest) == QuestState.Success || QuestLog.GetQuestState(quest) == QuestState.Failure)
                    {
                        completedQuests.Add(quest);
                    }
                }
            }

            // Only ships with completed quests get special treatment
            var isShipCompleted = completedQuests.Count > 0;

            var shipName = rect.Find("TitleLayout/Title").GetComponent<TextMeshProUGUI>();
            if (index == GameManager.State.LastVisitedStarmapIndex) {
                shipName.text = $"{ship.LocalizedShipName.ToUpper()} - {Localize.GetText("Starmap/LastVisited", Localize.TextTable.Default)}";
            } else {
                shipName.text = $"{ship.LocalizedShipName.ToUpper()}";
            }

            // Colors follow a priority: the mothership first, then completed ships, then visited
            // versus unvisited by VisitCount.
            var background = rect.GetComponent<Image>();

            // Mothership gets a special color
            if (ship.ShipName == "ShipNames/Mothership")
            {
                shipName.color = mothershipColor;
                background.color = mothershipColor;
            }
            else if (isShipCompleted)
            {
                shipName.color = completedShipColor;
                background.color = completedShipColor;
            }
            else
            {
                var shipColor = ship.VisitCount > 0 ? visitedShipColor : unvisitedShipColor;

                shipName.color = shipColor;
                background.color = shipColor;
            }

            var warningSign = rect.Find("TitleLayout/WarningSign").GetComponent<Image>();
            // With an average level of 3, a level 3 ship shows no sign, a level 4 ship shows the
            // yellow sign, and level 5 or higher shows the red sign.
            var avgLevel = GameManager.State.GetAverageCharacterLevel();
            if (avgLevel >= ship.ShipParameters.ShipLevel) {
                warningSign.gameObject.SetActive(false);
            } else if (avgLevel+1 >= ship.ShipParameters.ShipLevel) {
                warningSign.gameObject.SetActive(true);
                warningSign.sprite = yellowWarningSign;
            } else {
                warningSign.gameObject.SetActive(true);
                warningSign.sprite = redWarningSign;
            }

            var button = rect.GetComponentInChildren<Button>();
            // index is this call's parameter, so each listener keeps its own ship index.
            button.onClick.AddListener(() => OnDestinationButton(index));
            _destinationButtons.Add(button);

            // add connecting line
            var goLine = Instantiate(linePrefab);
            var rectLine = goLine.GetComponent<RectTransform>();
            rectLine.SetParent(bgCenter.parent, false);

            // The line starts centerLineOffset away from bgCenter along the heading and is rotated
            // the same way. Heading-90 turns the x axis onto the heading, so heading 0 points up.
            var centerLineOffsetVector = new Vector2(centerLineOffset, 0);
            centerLineOffsetVector = Quaternion.AngleAxis(ship.Heading-90, -Vector3.forward) * centerLineOffsetVector;
            rectLine.anchoredPosition = bgCenter.anchoredPosition + centerLineOffsetVector;

            rectLine.Rotate(-Vector3.forward, ship.Heading-90);
            // The line stops short of the button. Distance 10, scale 20, centerLineOffset 30 and
            // buttonRadius 20 give 150 units. That is stored as 300 when localScale.x is 0.5, so
            // the scaled line still spans 150.
            rectLine.sizeDelta = new Vector2((ship.Distance*distanceScale-centerLineOffset-buttonRadius)/rectLine.localScale.x, rectLine.sizeDelta.y);
            rectLine.GetComponent<Image>().color = isShipCompleted ? completedShipLineColor : normalShipLineColor;

            // Moving the line to the first sibling draws it behind the other children of that
            // parent.
            rectLine.SetAsFirstSibling();

            _destinationLines.Add(goLine);
        }

        /// <summary>
        /// Each ship is marked as shown here, so it animates only once. The button root and title
        /// are hidden and the line is collapsed to zero width. The line then grows back over 0.5 s
        /// while fading in from white, and then the name sequence reveals the button, shrinks it
        /// from 1.5x scale and scrambles in the title. Each new ship starts 0.5 s after the
        /// previous one, so the third begins at 1.0 s.
        /// </summary>
        private void AnimateNewShips(List<int> shipIndexes)
        {
            var delay = 0.0f;

            if (shipIndexes.Count > 0) {
                AudioManager.PlayUISound("Scan", false);
            }
            
            foreach (var i in shipIndexes) {
                var ship = GameManager.State.Starmap[i];
                var button = _destinationButtons[i];
                var line = _destinationLines[i];

                ship.HasBeenShownOnMap = true;

                // use the long name
                var buttonRT = (RectTransform)button.transform;
                // The first TextMeshProUGUI under the button root is taken as the title, and its
                // current text becomes the scramble target.
                var shipName = buttonRT.parent.GetComponentInChildren<TextMeshProUGUI>();
                var text = shipName.text;

                // initialially hide the button and text
                buttonRT.parent.gameObject.SetActive(false);
                shipName.gameObject.SetActive(false);

                var lineRT = (RectTransform)line.transform;
                var lineSize = lineRT.sizeDelta;
                lineRT.sizeDelta = new Vector2(0, lineRT.sizeDelta.y);

                // shows shipname with a scramble blink
                var showShipNameSeq = DOTween.Sequence();
                showShipNameSeq.AppendCallback(() => {
                    // show button
                    buttonRT.parent.gameObject.SetActive(true);
                });
                showShipNameSeq.AppendCallback(() => {
                    // show text
                    shipName.gameObject.SetActive(true);
                });
                showShipNameSeq.AppendCallback(() => {
                    AudioManager.PlayUISound("Scan Spotting", false);
                });
                // The background flashes from white over five yoyo loops of 0.25 s. The odd loop
                // count means it ends on its own color.
                showShipNameSeq.Append(buttonRT.parent.GetComponent<Image>().DOColor(Color.white, 0.25f).From().SetLoops(5, LoopType.Yoyo));
                showShipNameSeq.Insert(0.05f, buttonRT.parent.DOScale(new Vector3(1.5f, 1.5f, 1.0f), 0.4f).From());
                showShipNameSeq.Insert(0.05f, shipName.DOText(text, 1.0f, false, ScrambleMode.Uppercase));

                var sendLineSeq = DOTween.Sequence();
                sendLineSeq.Append(lineRT.DOSizeDelta(lineSize, 0.5f, true).SetEase(Ease.InSine));
                sendLineSeq.Insert(0.0f, line.GetComponent<Image>().DOColor(Color.white, 1).From());
                sendLineSeq.Append(showShipNameSeq);
                // The delay is prepended after the sequence is built, so the whole reveal waits
                // for it before starting.
                sendLineSeq.PrependInterval(delay);

                delay += 0.5f;
            }
        }

        /// <summary>
        /// Only the chosen button gets selectedButtonColors and a white flash on its line; every
        /// other button returns to the default colors.
        /// </summary>
        public void OnDestinationButton(int shipIndex)
        {
            for (var i=0; i<_destinationButtons.Count; i++) {
                _destinationButtons[i].colors = (i == shipIndex) ? selectedButtonColors : defaultButtonColors;

                if (i == shipIndex) {
                    _destinationLines[i].GetComponent<Image>().DOColor(Color.white, 0.4f).From();
                }
            }

            infoLayout.gameObject.SetActive(true);

            _selectedShipIndex = shipIndex;
            // Any previous info coroutine is stopped so only the latest selection writes the rows.
            StopAllCoroutines();
            StartCoroutine(ShowInfoText(shipIndex));
        }

        /// <summary>
        /// The text is assigned, then scrambled in with uppercase characters over one second.
        /// </summary>
        private void SetTextRow(int row, string text)
        {
            var textElement = infoLayout.GetChild(row).GetChild(1).GetComponent<TextMeshProUGUI>();
            textElement.text = text;
            textElement.DOText(text, 1, false, ScrambleMode.Uppercase);
        }

        /// <summary>
        /// Requires at least seven rows under infoLayout. Launch stays disabled while five 0.2 s
        /// waits fill the rows, about one second in all. Row 6 is filled only when the ship has two
        /// or more conditions, and with none, row 5 shows the available status.
        /// </summary>
        private IEnumerator ShowInfoText(int shipIndex)
        {
            for (var i=0; i<7; i++) {
                SetTextRow(i, "");
            }
            launchButton.interactable = false;

            var ship = GameManager.State.Starmap[shipIndex];
            
            SetTextRow(0, ship.LocalizedShipName.ToUpper());
            yield return new WaitForSeconds(0.2f);

            SetTextRow(1, ship.Registry.ToUpper());
            yield return new WaitForSeconds(0.2f);

            SetTextRow(2, string.Format(Localize.GetText("Starmap/DistanceFormat", Localize.TextTable.Default), ship.Distance));
            yield return new WaitForSeconds(0.2f);

            // A ship without ShipParameters shows level 1.
            var shipLvl = ship.ShipParameters != null ? ship.ShipParameters.ShipLevel : 1;
            SetTextRow(3, shipLvl.ToString());
            yield return new WaitForSeconds(0.2f);

            if (ship.ShipParameters.PieceSet.StartsWith("Planetary")) {
                SetTextRow(4, "PLANET");
            } else {
                SetTextRow(4, ship.Mass);
            }
            yield return new WaitForSeconds(0.2f);

            if (ship.ShipConditions != null && ship.ShipConditions.Length > 0) {
                var key = $"Map/Hazard/{ship.ShipConditions[0]}/Name";
                SetTextRow(5, Localize.GetText(key, Localize.TextTable.Default));

                if (ship.ShipConditions.Length > 1) {
                    key = $"Map/Hazard/{ship.ShipConditions[1]}/Name";
                    SetTextRow(6, Localize.GetText(key, Localize.TextTable.Default));
                }
            } else {
                SetTextRow(5, Localize.GetText("Starmap/StatusAvailable", Localize.TextTable.Default));
            }

            UpdatePrice();

            launchButton.interactable = true;
            _launchButtonText.color = new Color(0xD0/255.0f, 0xC8/255.0f, 0xC8/255.0f);
        }

        /// <summary>
        /// Stores the choice in game state, so Show(true) restores the toggle later, and then
        /// refreshes the price.
        /// </summary>
        public void OnRefillEnergyToggled(bool isOn)
        {
            if (isOn) {
                AudioManager.PlayUISound("Option On", false);
            } else {
                AudioManager.PlayUISound("Option Off", false);
            }
            GameManager.State.StarmapEnergyRefill = isOn;
            UpdatePrice();
        }

        /// <summary>
        /// The price is 0 unless energy refill is on, in which case it is the refill cost.
        /// </summary>
        private void UpdatePrice()
        {
            var price = 0;

            if (GameManager.State.StarmapEnergyRefill) {
                price = GameManager.State.GetEnergyRefillCost(out var priceTier);
            }

            priceText.text = string.Format(Localize.GetText("UI/CreditsFormat", Localize.TextTable.Default), price);
        }

        public void OnLaunchButtonClicked()
        {
            // Disabled at once so the event fires only once, until ShowInfoText enables launch
            // again. After Show(true), launch becomes interactable only at the end of
            // ShowInfoText, when a ship is selected.
            launchButton.interactable = false;

            AudioManager.PlayUISound("Transportation", true);
            OnLaunchButton.SafeInvoke(GameManager.State.Starmap[_selectedShipIndex]);
        }
    }

#pragma warning restore 0649
}
