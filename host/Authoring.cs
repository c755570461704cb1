// The start's scene authoring rules: what a scene's objects carry beyond their roots (panel buttons and their handlers, composite panels' parts, hidden panels).
using System;
using Derelicts;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        // Fills the inspector references now (the load would do it after the builder) so that panels are set up before anything wakes.
        static void Finish(GameObject root)
        {
            // The loops below read panel fields such as cancelButton, acceptButton or tabs, so the
            // fill has to come first; objects made later in this method get their own fill where
            // needed (see the combat popup).
            Engine.FillReferences(root);
            ShipParts(root);
            SaveParts(root);
            // BasePanels runs before the button wiring below, so its tabs and reparenting are in
            // place when the GameSettingsPanel loop checks for tabs.
            BasePanels(root);
            // Panels' buttons and their handlers, as the scene's persistent listeners hold them.
            foreach (var d in root.GetComponentsInChildren<ConfirmDialog>(true))
            {
                // Cancel and option come from the dialog's own fields; the confirm button goes by
                // the name "ConfirmButton" under the dialog's transform.
                Btn(d.cancelButton, "Cancel", d.OnCancelButton); Btn(d.optionButton, "Option", d.OnOptionButton);
                Btn(d.transform, "ConfirmButton", "OK", d.OnConfirmButton);
                // Links in the details (a cost's breakdown) pop up a details panel.
                Add<TMPLinkPopup>(d.details.gameObject).panelPrefab = Resources.Load<GameObject>("Prefabs/detailsPanelPrefab");
            }
            foreach (var p in root.GetComponentsInChildren<SaveSlotPanel>(true))
            {
                // Btn's result is used to reach the button's TextMeshPro label, which is handed to
                // Localized with the key "Menu/Ok".
                Localized(Btn(p.startButton, "OK", p.OnOkButton).GetComponentInChildren<TextMeshProUGUI>(), "Menu/Ok");
                Btn(p.cancelButton, "Cancel", p.OnCancelButton);
            }
            foreach (var p in root.GetComponentsInChildren<GameSettingsPanel>(true))
            {
                // BasePanels has usually filled tabs already through Tabs, so this branch only
                // makes tabs when they are still empty; tabs made here get no toggle group or
                // value listener.
                if (p.tabs == null || p.tabs.Length == 0)
                {
                    p.tabs = new MenuTabButton[4];
                    for (int i = 0; i < 4; i++)
                    {
                        // Names run Tab1 to Tab4 while index runs 0 to 3.
                        var tab = p.tabs[i] = Ui<MenuTabButton>("Tab" + (i + 1), p.transform);
                        tab.index = i;
                        Add<Toggle>(tab.gameObject);
                        tab.background = Add<Image>(tab.gameObject);
                        tab.label = Localized(Label(tab.transform, ""), "");
                    }
                }
                // Apply and bug report are fields on the panel; the back button goes by the name
                // "BackButton".
                Btn(p.applyButton, "Apply", p.OnApplyButton); Btn(p.transform, "BackButton", "Back", p.OnBackButton);
                Btn(p.bugReportButton, "Report a Bug", p.OnBugReportButton);
            }
            foreach (var p in root.GetComponentsInChildren<PauseMenu>(true))
            {
                Btn(p.saveButton, "Save", p.OnSaveButton); Btn(p.saveToFileButton, "Save to File", p.OnSaveToFileButton);
                Btn(p.loadButton, "Load", p.OnLoadButton); Btn(p.settingsButton, "Options", p.OnOptionsButton);
                Btn(p.codexButton, "Codex", p.OnCodexButton); Btn(p.bugReportButton, "Report a Bug", p.OnBugReportButton);
                Btn(p.mainMenuButton, "Main Menu", p.OnMainMenuButton); Btn(p.saveQuitButton, "Save and Quit", p.OnSaveAndQuitButton);
            }
            foreach (var p in root.GetComponentsInChildren<StarmapScreen>(true))
            {
                Btn(p.launchButton, "Launch", p.OnLaunchButtonClicked);
                // The refill control is a toggle, not a button, so its handler listens for value
                // changes instead of clicks.
                p.refillEnergyToggle.onValueChanged.AddListener(p.OnRefillEnergyToggled);
            }
            foreach (var p in root.GetComponentsInChildren<BarScreen>(true))
            {
                Btn(p.contractsButton.gameObject, "Contracts", p.OnContractsButton); Btn(p.mercenariesButton.gameObject, "Mercenaries", p.OnMercenariesButton);
                Btn(p.transform, "CloseButton", "Close", p.OnCloseButton);
            }
            foreach (var p in root.GetComponentsInChildren<ContractsPanel>(true))
            {
                Btn(p.acceptButton, "Accept", p.OnAcceptButton);
                if (p.contractListLayout.childCount == 0) Go("Spacer", p.contractListLayout);   // the list's last item: contracts go before it
            }
            foreach (var p in root.GetComponentsInChildren<MercenariesPanel>(true))
            {
                // Both buttons start with an empty label; their TextMeshPro children are stored on
                // the panel as inspectButtonText and acceptButtonText.
                p.inspectButtonText = Btn(p.inspectButton, "", p.OnInspectButton).GetComponentInChildren<TextMeshProUGUI>();
                p.acceptButtonText = Btn(p.acceptButton, "", p.OnAcceptButton).GetComponentInChildren<TextMeshProUGUI>();
                p.hireSound = Resources.Load<AudioClip>("Audio/UI/Hire"); p.dismissSound = Resources.Load<AudioClip>("Audio/UI/Dismiss");
            }
            foreach (var s in root.GetComponentsInChildren<MercenaryInspectScreen>(true))
            {
                Btn(s.crewButton.gameObject, "Crew", s.OnCrewButton); Btn(s.forHireButton.gameObject, "For Hire", s.OnForHireButton);
                s.acceptButtonText = Btn(s.acceptButton, "", s.OnAcceptButton).GetComponentInChildren<TextMeshProUGUI>();
                // Previous and next are labelled "<" and ">"; all three buttons go by name under
                // the screen.
                Btn(s.transform, "PreviousButton", "<", s.OnPreviousButton); Btn(s.transform, "NextButton", ">", s.OnNextButton);
                Btn(s.transform, "ReturnButton", "Return", s.OnReturnButton);
                s.hireSound = Resources.Load<AudioClip>("Audio/UI/Hire"); s.dismissSound = Resources.Load<AudioClip>("Audio/UI/Dismiss");
            }
            foreach (var p in root.GetComponentsInChildren<ShopPanel>(true))
            {
                Btn(p.buyButton.gameObject, "Buy", p.OnBuyButton); Btn(p.sellButton.gameObject, "Sell", p.OnSellButton);
                Btn(p.acceptButton, "Accept", p.OnAcceptButton); Btn(p.sellJunkButtonFrame.transform, "SellJunkButton", "Sell Junk", p.OnSellJunkButton);
                p.NPCCreditsDisplay.gameObject.SetActive(false);   // shown only when trading with an NPC
                // A new "EnergyPanel" object is made under the shop first, and the energy button
                // is placed under it.
                Btn(Go("EnergyPanel", p.transform).transform, "EnergyButton", "Energy", p.OnEnergyButton); Btn(p.transform, "CloseButton", "Close", p.OnCloseButton);
            }
            foreach (var p in root.GetComponentsInChildren<MedicalScreen>(true)) Btn(p.transform, "CloseButton", "Close", p.OnCloseButton);
            foreach (var p in root.GetComponentsInChildren<ResearchScreen>(true)) { Btn(p.acceptButton, "Accept", p.OnAcceptButton); Btn(p.transform, "CloseButton", "Close", p.OnCloseButton); }
            foreach (var c in root.GetComponentsInChildren<CreditsPanel>(true))
            {
                // The asset array follows the listed codes in order, en at 0 and zh at 6; a code
                // with no asset in Credits gets English, so a missing "Credits/pl" leaves English
                // text at index 4.
                if (c.creditsTexts == null || c.creditsTexts.Length == 0)   // per language, as its code indexes them
                    c.creditsTexts = Array.ConvertAll(new[] { "en", "fr", "de", "es", "pl", "ru", "zh" }, l => Resources.Load<TextAsset>("Credits/" + l) ?? Resources.Load<TextAsset>("Credits/en"));
                // Back calls the panel's Hide directly.
                Btn(c.backButton, "Back", c.Hide);
                // Credits is not in the Faded list below, so it is hidden here instead.
                c.gameObject.SetActive(false);
            }

            // Composite panels: the parts their code expects beside or below them.
            foreach (var p in root.GetComponentsInChildren<ShopInventoryPanel>(true)) Add<InventoryPanel>(p.gameObject);
            // Only an EquipmentPanel with no elements gets parts: four elements, Equipment1 to
            // Equipment4, each with three mod slots, ModSlot1 to ModSlot3, for twelve mod slot
            // views in all.
            foreach (var p in root.GetComponentsInChildren<EquipmentPanel>(true))
                if (p.elements == null || p.elements.Length == 0)
                {
                    p.elements = new EquipmentElement[4];
                    for (int i = 0; i < 4; i++)
                    {
                        var e = p.elements[i] = Ui<EquipmentElement>("Equipment" + (i + 1), p.transform);
                        e.modSlotViews = new EquipmentModSlotView[3];
                        for (int j = 0; j < 3; j++) e.modSlotViews[j] = Ui<EquipmentModSlotView>("ModSlot" + (j + 1), e.transform);
                    }
                }
            // Each of the two columns is padded to nine ability buttons, counting inactive ones
            // too; a column that already has 3 gets AbilityButton4 through AbilityButton9.
            foreach (var l in root.GetComponentsInChildren<CharacterAbilityLayout>(true))
                foreach (var column in new[] { l.primaryColumn, l.secondaryColumn })
                    for (int i = column.GetComponentsInChildren<AbilityButton>(true).Length; i < 9; i++) Ui<AbilityButton>("AbilityButton" + (i + 1), column);
            // This loop also reaches the ability buttons just made above; one that already has a
            // "CardButton+" child keeps its children as they are.
            foreach (var b in root.GetComponentsInChildren<AbilityButton>(true))
                if (Add<Button>(b.gameObject) != null && b.transform.Find("CardButton+") == null)
                {
                    Add<Button>(Go("CardButton+", b.transform, true));
                    Add<Button>(Go("CardButton-", b.transform, true));
                }
            // The new "BugReport" object is made under the panel's old parent before the panel
            // moves into it, so it takes the panel's place in the hierarchy.
            foreach (var b in root.GetComponentsInChildren<BugReportPanel>(true))
            {
                var box = Go("BugReport", b.transform.parent);   // the panel shows and hides its parent
                Add<CanvasGroup>(box);   // and fades it
                // Passing false keeps the panel's local position, rotation and scale relative to
                // the new box.
                b.transform.SetParent(box.transform, false);
                box.SetActive(false);
            }
            // The OK button is made only when missing and gets a null handler.
            foreach (var c in root.GetComponentsInChildren<CardSelectorPanel>(true))
                if (c.transform.Find("OkButton") == null) Btn(c.transform, "OkButton", "OK", null);
            // The combat unit popup: its info panel and equipment stats, and the unit's hand, in "Contents".
            foreach (var c in root.GetComponentsInChildren<CharacterCombatPopup>(true))
                if (c.transform.Find("Contents/HandPanelLayout/HandPanel") == null)
                {
                    // Nothing is made when "Contents/HandPanelLayout/HandPanel" already exists, so
                    // a popup is never filled twice.
                    var contents = Go("Contents", c.transform, true).transform;
                    // These panels are made after the fill at the top of Finish, so their
                    // references are filled here.
                    Engine.FillReferences(Ui<CharacterInfoPanel>("InfoPanel", contents).gameObject);
                    Engine.FillReferences(Ui<EquipmentStatsPanel>("EquipmentStats", contents).gameObject);
                    Ui<HandPanel>("HandPanel", Go("HandPanelLayout", contents).transform);
                }
            // Every slot view gets a background image; the icon child is made only when the slot
            // has no children.
            foreach (var v in root.GetComponentsInChildren<DragAndDropSlotView>(true))
            {
                Add<Image>(v.gameObject);
                if (v.transform.childCount == 0) Ui<Image>("Icon", v.transform);   // the icon is the slot's first child
            }
            // Conversation areas get their ScrollRect before the next loop, so they also receive a
            // viewport and content.
            foreach (var a in root.GetComponentsInChildren<ConversationScrollArea>(true)) Add<ScrollRect>(a.gameObject);
            foreach (var r in root.GetComponentsInChildren<ScrollRect>(true))
            {
                // Content goes under the viewport, so the viewport has to be set first.
                if (r.viewport == null) r.viewport = Go("Viewport", r.transform, true).GetComponent<RectTransform>();
                if (r.content == null) r.content = Go("Content", r.viewport, true).GetComponent<RectTransform>();
            }
            // Speech bubbles: Layout and Frame are vertical layout groups around the text; the tail points at the speaker.
            foreach (var b in root.GetComponentsInChildren<TMPSpeechBubble>(true))
                if (b.transform.childCount == 0)
                {
                    // The result is Layout/Frame/Text under the bubble, with Tail beside Layout;
                    // only bubbles with no children get these parts.
                    var layout = Go("Layout", b.transform, true);
                    Add<VerticalLayoutGroup>(layout);
                    var frame = Ui<Image>("Frame", layout.transform);
                    Add<VerticalLayoutGroup>(frame.gameObject);
                    Ui<TextMeshProUGUI>("Text", frame.transform);
                    Add<UIFlippable>(Ui<Image>("Tail", b.transform).gameObject);
                }

            // The game's UI panels fade through a CanvasGroup of their own; every control has a background image and, first, a label in a font.
            foreach (var m in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (m.transform is RectTransform && !(m is UIBehaviour)) Add<CanvasGroup>(m.gameObject);
            // Toggle buttons get a Button here, before the next loop, so they also get the
            // background and the default label.
            foreach (var t in root.GetComponentsInChildren<ToggleButton>(true)) Add<Button>(t.gameObject);
            foreach (var c in root.GetComponentsInChildren<Selectable>(true))
                if (c is Button || c is Toggle)
                {
                    Add<Image>(c.gameObject);
                    // The label's text is the control's object name, so a button named "Close"
                    // with no text of its own reads "Close".
                    if (c.GetComponentInChildren<TMP_Text>(true) == null) Label(c.transform, c.name).transform.SetSiblingIndex(0);
                }
            // This runs after every label above is made, so the labels made in this method also
            // get the Exo font when theirs is unset.
            foreach (var t in root.GetComponentsInChildren<TMP_Text>(true)) if (t.font == null) t.font = Resources.Load<TMP_FontAsset>("Fonts/Exo");

            // Panels shown through PanelFader wait inactive; the base screens start active and hide themselves.
            Faded<ConfirmDialog>(root, true); Faded<SaveSlotPanel>(root, true); Faded<GameSettingsPanel>(root, true); Faded<CrewCreationPanel>(root, true);
            Faded<ClassInfoPanel>(root, true); Faded<PortraitSelectorPanel>(root, true); Faded<CodexPanel>(root, true); Faded<PauseMenu>(root, true);
            Faded<ListBox>(root, true); Faded<TextDropdown>(root, true); Faded<CardTipPanel>(root, true); Faded<MercenaryInspectScreen>(root, true);
            Faded<NPCContractsPanel>(root, true); Faded<ShopPanel>(root, true); Faded<CrewActionMenu>(root, true); Faded<AbilitySpecializationPanel>(root, true);
            // StarmapScreen and BarScreen pass false: they get a fader but stay active.
            Faded<QuestLogPanel>(root, true); Faded<StarmapScreen>(root, false); Faded<GovernorOfficeScreen>(root, true); Faded<BarScreen>(root, false);
            // The base shop, medical and research screens pass false as well and stay active.
            Faded<BaseShop>(root, false); Faded<MedicalScreen>(root, false); Faded<ResearchScreen>(root, false);
            // This must follow Faded<ShopPanel>, which hid every shop panel; the one inside a
            // BaseShop is switched back on.
            foreach (var b in root.GetComponentsInChildren<BaseShop>(true)) b.shopPanel.gameObject.SetActive(true);   // shown through the BaseShop's fader
        }

        /// <summary>
        /// Each T under root, inactive ones included, gets a CanvasGroup and a PanelFader, and is
        /// deactivated when hidden is true.
        /// </summary>
        static void Faded<T>(GameObject root, bool hidden) where T : Component
        {
            foreach (var p in root.GetComponentsInChildren<T>(true))
            {
                Add<CanvasGroup>(p.gameObject);
                Add<PanelFader>(p.gameObject);
                if (hidden) p.gameObject.SetActive(false);
            }
        }
    }
}
