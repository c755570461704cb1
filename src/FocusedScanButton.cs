/*
 * Lets the player spend energy to scan one chosen tile. The FocusedScan input or the button calls
 * Scan, which collects eligible tiles in range and passes them to the tile picker, and the
 * picker's result comes back in OnTileSelected. The scanner buttons and top menu are disabled
 * while picking, and re-enabled as soon as the picker returns, whether or not a tile was chosen.
 * The tooltip shows the same energy cost that is charged.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class FocusedScanButton : MonoBehaviour
    {
        public void Start()
        {
            UpdateTooltip();
        }

        private void OnEnable()
        {
            // Paired with OnDisable, so the shortcut works only while this object is enabled.
            InputManager.Instance.AddListener(InputManager.MapActions.FocusedScan, Scan);
        }

        private void OnDisable()
        {
            if (InputManager.HasInstance)
            {
                InputManager.Instance.RemoveListener(InputManager.MapActions.FocusedScan, Scan);
            }
        }

        public void UpdateTooltip()
        {
            var tooltip = GetComponent<DetailsTooltip>();
            // In a magnetically interfered room without active hazard protection, the tooltip is
            // turned off instead of showing a cost.
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.MagneticInterference) && GameManager.State.HazardProtectionDuration <= 0)
            {
                // Disable tooltip
                tooltip.enabled = false;
                return;
            }

            tooltip.enabled = true;
            var tooltipText = new StringBuilder();
            tooltipText.Append(Localize.GetText("Actions/FocusedScan/Description"));
            tooltipText.Append("\n\n");
            tooltipText.Append(string.Format(Localize.GetText("UI/EnergyCostFormat"),
                GetEnergyCost()));
            tooltip.SetText(tooltipText.ToString());
        }

        private int GetEnergyCost()
        {
            // Example: a base scan cost of 10 with a multiplier of 1.5 gives 15.
            return Stats.RoundToInt(GameManager.State.GetScanEnergyCost() *
                                    GameManager.Config.poweredScanEnergyCostMultiplier);
        }

        public void Scan()
        {
            // Hotkey presses respect the same interactable state as the on-screen button.
            if (!UIManager.Instance.focusedScanButton.interactable)
            {
                return;
            }

            var map = GameManager.Instance.MapView.Map;
            var radius = GameManager.State.GetScanRadius();
            // Eligible tiles lie within scan radius of the player, have no magnetic interference
            // themselves and are not invisible.
            var tiles = map.Tiles.Where(t =>
                {
                    return map.Distance(GameManager.Player.Position, t.Position) <= radius &&
                           !t.HasStatus(MapTile.StatusFlags.MagneticInterference) &&
                           t.Coverage != TileCoverage.Invisible;
                })
                .ToArray();
            if (tiles.Length == 0)
            {
                return;
            }

            UIManager.Instance.EnableScannerButtons(false);
            UIManager.Instance.EnableTopMenu(false);
            // Passing forcePick false lets the player cancel, which reports a null tile.
            UIManager.TilePicker.PickTile(tiles,
                Localize.GetText("Actions/FocusedScan/SelectTarget"), OnTileSelected, false);
        }

        private void OnTileSelected(MapTile tile)
        {
            UIManager.Instance.EnableScannerButtons(true);
            UIManager.Instance.EnableTopMenu(true);
            // On cancel, nothing is spent.
            if (tile == null)
            {
                return;
            }

            AudioManager.PlayUISound("Scan");
            // Energy is charged only after a target is chosen.
            GameManager.State.UseEnergyRaw(GetEnergyCost());

            var trap = tile.GetContents<TrapTile>();
            if (trap != null)
            {
                trap.Reveal();
                AudioManager.PlayUISound("Scan Spotting");
            }

            var hiddenContent = tile.GetContents<HiddenContent>();
            // Only the first spotting sets the flag and plays the sound.
            if (hiddenContent != null && !hiddenContent.HasBeenSpotted)
            {
                hiddenContent.HasBeenSpotted = true;
                AudioManager.PlayUISound("Scan Spotting");
            }

            GameManager.Player.ScanTile(tile.Position, GameManager.State.GetScanRadius());
        }
    }
}
