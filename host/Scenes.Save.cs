// The start's authoring for the save/load, console, bug-report, game-over and tutorial jobs.
using Derelicts;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        static void SaveParts(GameObject root)
        {
            // The alert popup (save and load messages) sizes its text through a LayoutElement.
            foreach (var a in root.GetComponentsInChildren<AlertPopup>(true)) Add<LayoutElement>(a.content.gameObject);
            // The settings panel hides itself while its bug report shows, and a script error opens the report with the
            // pause menu closed: the report sits beside them. The pause menu shares it; its buttons send or cancel.
            foreach (var g in root.GetComponentsInChildren<GameSettingsPanel>(true))
            {
                var menu = g.GetComponentInParent<PauseMenu>(true);
                g.bugReportPanel.transform.SetParent((menu != null ? menu.transform : g.transform).parent, false);
            }
            foreach (var p in root.GetComponentsInChildren<PauseMenu>(true)) p.bugReportPanel = p.settingsPanel.bugReportPanel;
            foreach (var b in root.GetComponentsInChildren<BugReportPanel>(true)) { Btn(b.sendButton, "Send", b.OnSend); Btn(b.cancelButton, "Cancel", b.OnCancel); }
            // The base's tutorial barks wait hidden for their tutorial event; each is shown once, by name.
            if (root.GetComponent<BaseUIManager>() != null)
                foreach (var bark in Resources.LoadAll<GameObject>("Prefabs/Tutorial"))
                    Object.Instantiate(bark, root.transform, false).name = bark.name;
        }
    }
}
