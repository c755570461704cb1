// The start's Base scene parts: what the station screens hold beyond their roots (patient rows, …).
using Derelicts;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        // Run on every scene root after its references are filled: parts of panels that several scenes hold.
        static void BasePanels(GameObject root)
        {
            foreach (var p in root.GetComponentsInChildren<ShopInventoryPanel>(true)) Add<InventoryPanel>(p.gameObject);
            foreach (var p in root.GetComponentsInChildren<InventoryPanel>(true)) InventoryParts(p);
            foreach (var p in root.GetComponentsInChildren<ShopPanel>(true))
            {
                // One details panel, shared with the inventory panel; its price text is the accept button's label.
                p.inventoryPanel.detailsPanel = p.detailsPanel;
                p.detailsPanel.buttonText = Label(p.acceptButton.transform, "Accept");
            }
            foreach (var p in root.GetComponentsInChildren<CodexPanel>(true))
            {
                Add<CanvasGroup>(p.listLayout.gameObject);   // the list fades in once filled
                // The pause menu hides itself when it opens the codex: the codex sits beside it, not inside it.
                var menu = p.GetComponentInParent<PauseMenu>(true);
                if (menu != null) p.transform.SetParent(menu.transform.parent, false);
                if (p.tabs == null || p.tabs.Length == 0) p.tabs = Tabs(p.transform, "CodexTab");
                foreach (var tab in p.tabs)   // the tab names are in the tutorial tips' table
                    tab.label.GetComponent<LocalizedTMP>().localizedTextTable = Resources.Load<PixelCrushers.DialogueSystem.LocalizedTextTable>("Localized Texts/Tutorial Tips");
            }
            foreach (var p in root.GetComponentsInChildren<GameSettingsPanel>(true))
            {
                // Options hides the pause menu too: the settings sit beside it, as the codex does.
                var menu = p.GetComponentInParent<PauseMenu>(true);
                if (menu != null) p.transform.SetParent(menu.transform.parent, false);
                if (p.tabs == null || p.tabs.Length == 0) p.tabs = Tabs(p.transform, "Tab");
            }
            foreach (var p in root.GetComponentsInChildren<CharacterPanel>(true)) CharacterParts(p);
            foreach (var p in root.GetComponentsInChildren<SkillsPanel>(true))   // an icon with its value per skill
                if (p.layout.childCount == 0)
                    foreach (var stat in new[] { StatType.Weaponry, StatType.Tech, StatType.Medical, StatType.Scavenging, StatType.Speech })
                    {
                        var icon = Ui<SkillsIcon>(stat.ToString(), p.layout);
                        icon.skill = stat;
                        Engine.FillReferences(icon.gameObject);
                    }
            foreach (var p in root.GetComponentsInChildren<AbilityPanel>(true))
            {
                // Apply and cancel sit in frames of their own, which the panel shows while changes are pending.
                foreach (var b in new[] { p.cancelButton, p.applyButton })
                    if (b.transform.parent == p.transform) b.transform.SetParent(Add<Image>(Go(b.name + "Frame", p.transform, true)).transform, false);
                Btn(p.cancelButton, "Cancel", p.OnCancelButton); Btn(p.applyButton, "Apply", p.OnApplyButton);
            }
        }

        // The crew screen's character panel: "Frame/Title", the info panel and the equipment stats.
        static void CharacterParts(CharacterPanel p)
        {
            var frame = p.transform.Find("Frame") ?? Go("Frame", p.transform, true).transform;
            if (frame.Find("Title") != null) return;
            Ui<TextMeshProUGUI>("Title", frame);
            Engine.FillReferences(Ui<CharacterInfoPanel>("InfoPanel", frame).gameObject);
            Engine.FillReferences(Ui<EquipmentStatsPanel>("EquipmentStats", frame).gameObject);
        }

        // Four tab buttons in one toggle group; each toggle's change goes to its tab (which tells the panel on a switch).
        static MenuTabButton[] Tabs(Transform parent, string name)
        {
            var group = Add<ToggleGroup>(parent.gameObject);
            var tabs = new MenuTabButton[4];
            for (int i = 0; i < 4; i++)
            {
                var tab = tabs[i] = Ui<MenuTabButton>(name + (i + 1), parent);
                tab.index = i;
                var toggle = Add<Toggle>(tab.gameObject);
                toggle.group = group;
                toggle.onValueChanged.AddListener(tab.OnValueChanged);
                tab.background = Add<Image>(tab.gameObject);
                tab.label = Localized(Label(tab.transform, ""), "");
            }
            return tabs;
        }

        // An inventory panel's slot grid (its code finds it at "Frame/InventorySlotLayout"): 6 x 3 slots of 100.
        static void InventoryParts(InventoryPanel p)
        {
            if (p.transform.Find("Frame/InventorySlotLayout") != null) return;
            var frame = p.transform.Find("Frame") ?? Go("Frame", p.transform, true).transform;
            var grid = Ui<GridLayoutGroup>("InventorySlotLayout", frame);
            ((RectTransform)grid.transform).sizeDelta = new Vector2(600, 300);
        }

        static void BaseParts(BaseUIManager ui)
        {
            var shop = ui.baseShop;   // restock sizes
            shop.equipmentMin = 2; shop.equipmentMax = 4; shop.coreModMin = 1;
            shop.energyCellMin = 1; shop.energyCellMax = 2; shop.mapEquipmentMin = 0; shop.mapEquipmentMax = 1;

            var medical = ui.medicalScreen;
            medical.patientRows = new PatientRow[3];
            for (int i = 0; i < 3; i++)
            {
                int row = i;
                var p = medical.patientRows[i] = Ui<PatientRow>("Patient" + (i + 1), medical.transform);
                p.smallHealButton = Btn(p.transform, "SmallHealButton", "", () => medical.OnSmallHealButton(row));
                p.mediumHealButton = Btn(p.transform, "MediumHealButton", "", () => medical.OnMediumHealButton(row));
                p.fullHealButton = Btn(p.transform, "FullHealButton", "", () => medical.OnFullHealButton(row));
                p.smallHealButtonText = p.smallHealButton.GetComponentInChildren<TextMeshProUGUI>();
                p.mediumHealButtonText = p.mediumHealButton.GetComponentInChildren<TextMeshProUGUI>();
                p.fullHealButtonText = p.fullHealButton.GetComponentInChildren<TextMeshProUGUI>();
            }
        }
    }
}
