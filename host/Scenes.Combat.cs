// The start's combat scenes: the parts the Combat scene's UI holds, and the combat test scene (managers, combat, and UnitTemplates placed in it).
using Derelicts;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Host
{
    public static partial class Scenes
    {
        public const string CombatTestScene = "CombatTest";
        // The UnitTemplates the combat test scene holds: player units first (FindTestCharacters), then enemies (FindTestUnits).
        public static string[] CombatTestUnits = { "UnitTemplates/Combat/Combat Test Merc", "UnitTemplates/Enemies/Scrapper Drone" };

        // The UI pieces the combat scene's panels hold beyond their roots.
        static void CombatParts(CombatUIManager ui)
        {
            ui.retreatButton = Btn(ui.transform, "RetreatButton", "Retreat", null);
            ui.statusText = Ui<TMPro.TextMeshProUGUI>("StatusText", ui.transform);
            ui.cardPrompt = Ui<TMPro.TextMeshProUGUI>("CardPrompt", ui.transform);
            ui.hudContainer = Go("HUDContainer", ui.transform, true).GetComponent<RectTransform>();
            // The improvised card on show is a card panel like the hand's.
            var card = Object.Instantiate(Resources.Load<GameObject>("Prefabs/HandPanel.cardPrefab"), ui.transform);
            card.name = "SpecialCard";
            card.SetActive(false);
            ui.specialCard = card.GetComponent<CardPanel>();
        }

        // The comic panel: a RectTransform panel with its render image, the card label on a backing, and a speech bubble each side.
        static void ComicParts(ComicSceneDirector director)
        {
            var panel = director.comicPanel = Ui<ComicPanel>("ComicPanel", director.transform);
            ((RectTransform)panel.transform).sizeDelta = new Vector2(1200, 500);
            panel.panelImage = Ui<UnityEngine.UI.RawImage>("PanelImage", panel.transform);
            panel.attackLabel = Ui<TMPro.TextMeshProUGUI>("AttackLabel", Go("LabelBacking", panel.transform, true).transform);
            panel.leftSpeechBubble = Ui<TMPSpeechBubble>("LeftSpeechBubble", panel.transform);
            panel.rightSpeechBubble = Ui<TMPSpeechBubble>("RightSpeechBubble", panel.transform);
            panel.defenderAnimations = Config<UnitAnimations>("DefenderAnimations");
            panel.cameraDistance = 10; panel.baseCameraSize = 3; panel.multipleUnitsCameraDistance = 12; panel.unitCircleRadius = 2;
            panel.panelSlideDuration = 0.15f; panel.animationDuration = 0.3f; panel.resultPopupInterval = 0.05f;
            // Short scenes, as the scene sets them: an AI card's whole scene must finish within its tree's loop guard (50 ticks).
            director.sceneDurations = new[] { 0.2f, 0.25f, 0.3f, 0.35f };
            director.maxSlideWait = 0.3f;
        }

        // Editor-style combat test: the managers of build index 1, the Combat scene and the test units, with combatTestMode set.
        static void CombatTest()
        {
            Managers();
            GameObject.Find("GameSceneManager").GetComponent<GameSceneManager>().combatTestMode = true;
            Cam("Main Camera", true);   // the test scene's own camera; UI layout measures against Camera.main
            CombatScene();
            var units = Go("TestUnits");
            foreach (var path in CombatTestUnits)
            {
                var prefab = Resources.Load<GameObject>(path);
                if (prefab == null) { Debug.LogError("Combat test: no unit template " + path); continue; }
                var unit = Object.Instantiate(prefab, units.transform);
                unit.name = prefab.name;
            }
        }
    }
}
