// The start's ship parts: what the star map and the exploration scenes' panels hold beyond their roots.
using Derelicts;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static partial class Scenes
    {
        // Called from Finish for every root, after its references are filled.
        static void ShipParts(GameObject root)
        {
            // The map mesh's tile atlas: one tile texture and one overlay texture.
            foreach (var m in root.GetComponentsInChildren<TileMapMesh>(true))
            {
                m.numTileTextures = System.Math.Max(m.numTileTextures, 1);
                m.textureRows = m.textureColumns = m.overlayTextureRows = m.overlayTextureColumns = 1;
                var renderer = m.GetComponent<MeshRenderer>();
                if (renderer != null && renderer.sharedMaterial == null) renderer.sharedMaterial = Resources.Load<Material>("Materials/Tile Map");
            }
            // The scene's serialized colour set (Unity gives a [Serializable] field an instance; the stand-in leaves it null).
            foreach (var v in root.GetComponentsInChildren<TileMapView>(true)) v.tileColors ??= new MapTileColors();
            // The scanner panel's buttons report to the UI manager; the focused scan button scans a picked tile.
            // The room's status icons sit on a canvas of their own, which the game shows and hides as a whole.
            foreach (var ui in root.GetComponentsInChildren<UIManager>(true))
            {
                var scan = ui.scanButton; var wait = ui.waitButton;
                if (scan != null) scan.onClick.AddListener(() => ui.OnScannerPanelButtonsClicked(scan));
                if (wait != null) wait.onClick.AddListener(() => ui.OnScannerPanelButtonsClicked(wait));
                if (ui.focusedScanButton != null && ui.focusedScanButton.GetComponent<FocusedScanButton>() == null)
                {
                    Add<DetailsTooltip>(ui.focusedScanButton.gameObject);
                    ui.focusedScanButton.onClick.AddListener(Add<FocusedScanButton>(ui.focusedScanButton.gameObject).Scan);
                }
                if (ui.statusIconRow != null && ui.statusIconRow.transform.root == ui.transform.root)
                    ui.statusIconRow.transform.SetParent(Canvas("StatusIconCanvas").transform, false);
            }
            // The actions menu makes one element per crew action from its list element prefab.
            foreach (var m in root.GetComponentsInChildren<ActionsMenu>(true))
                if (m.listElement == null || m.listElement.GetComponent<ActionsMenuElement>() == null)
                {
                    if (m.listElement != null) Object.DestroyImmediate(m.listElement);
                    m.listElement = Resources.Load<GameObject>("Prefabs/ActionsMenu.listElement");
                }
            foreach (var p in root.GetComponentsInChildren<StarmapScreen>(true))
            {
                // Seven info rows (name, registry, distance, level, mass, two hazards): a label, then the value text.
                string[] labels = { "Name", "Registry", "Distance", "Level", "Mass", "Status", "" };
                for (int i = p.infoLayout.childCount; i < labels.Length; i++)
                {
                    var row = Go("Row" + (i + 1), p.infoLayout, true);
                    Ui<TextMeshProUGUI>("Label", row.transform).text = labels[i];
                    Ui<TextMeshProUGUI>("Value", row.transform);
                }
                p.distanceScale = 10; p.buttonRadius = 20; p.centerLineOffset = 30;
            }
        }
    }
}
