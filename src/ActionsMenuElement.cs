/*
 * Shows one row of the actions menu, with the action's icon, tooltip and stock bars, and passes
 * clicks to the menu only while the action validates. UpdateStatus refreshes availability first,
 * and the stock bars then use it to choose between the available and unavailable sprite sets, so
 * the two steps must run in that order.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class ActionsMenuElement : MonoBehaviour
    {
        public Button button;
        public Image border;
        public Image itemIcon;
        public Image[] stockIcons;
        public Image stockPlusIcon;
        public Sprite[] borders;
        public Sprite[] stockAvailableIcons;
        public Sprite[] stockUnavailableIcons;
        public DetailsTooltip tooltip;

        private ICrewAction _action;
        private bool _isAvailable;
        private Action<ICrewAction> _callback;

        private const int NumStockIcons = 5;

        public void Initialize(int index, ICrewAction action, Action<ICrewAction> clickCallback)
        {
            // Borders cycle by row index; for example, with 3 border sprites, row 4 uses
            // borders[1].
            border.sprite = borders[index % borders.Length];
            _action = action;
            _callback = clickCallback;
            UpdateStatus();
            UpdateStock();
        }

        public void UpdateStatus()
        {
            UpdateAvailability();
            UpdateStock();
        }

        public void UpdateAvailability()
        {
            // When Validate gives a non-empty reason, the tooltip shows it as a third paragraph.
            _isAvailable = _action.Validate(out var reason);
            itemIcon.sprite = InventoryItem.LoadItemIcon(_isAvailable ? _action.AvailableIconPath : _action.UnavailableIconPath);

            var tooltipBuilder = new StringBuilder();
            tooltipBuilder.Append(_action.Name);
            tooltipBuilder.Append("\n\n");
            tooltipBuilder.Append(_action.Description);
            if (!string.IsNullOrEmpty(reason))
            {
                tooltipBuilder.Append("\n\n");
                tooltipBuilder.Append(reason);
            }
            tooltip.SetText(tooltipBuilder.ToString());
        }

        public void UpdateStock()
        {
            var stock = _action.GetStock();
            // Each full bar is one item's worth of charges, capped at NumStockIcons;
            // GetChargesPerItem must not return zero.
            var numFullBars = Mathf.Min(stock / _action.GetChargesPerItem(), NumStockIcons);
            for (var i = 0; i < numFullBars; i++)
            {
                // Index NumStockIcons is the full-bar sprite, so each sprite array needs at least
                // NumStockIcons + 1 entries.
                stockIcons[i].sprite = _isAvailable ? stockAvailableIcons[NumStockIcons] : stockUnavailableIcons[NumStockIcons];
            }

            stockPlusIcon.enabled = false;
            // Counts everything beyond the bars drawn. With 4 charges per item, stock 9 gives 2
            // full bars and remainder 1; stock 24 caps at 5 bars with remainder 4, which the plus
            // icon shows.
            var remainder = stock - (numFullBars * _action.GetChargesPerItem());
            if (remainder > 0)
            {
                // The partial bar scales the fraction to the sprite range and adds 1, so a nonzero
                // remainder never shows empty sprite 0. With 6 sprites and remainder 1 of 4, 0.25
                // × 5 = 1.25 rounds to 1, giving sprite 2.
                var stockIndex = Stats.RoundToInt((float) remainder / _action.GetChargesPerItem() *
                                                  (stockAvailableIcons.Length - 1)) + 1;
                if (numFullBars < NumStockIcons)
                {
                    stockIcons[numFullBars].sprite = _isAvailable
                        ? stockAvailableIcons[stockIndex]
                        : stockUnavailableIcons[stockIndex];
                    numFullBars++;
                }
                else
                {
                    stockPlusIcon.enabled = true;
                }
            }

            // Any slot not yet drawn gets empty sprite 0.
            for (; numFullBars < NumStockIcons; ++numFullBars)
            {
                stockIcons[numFullBars].sprite = _isAvailable
                    ? stockAvailableIcons[0]
                    : stockUnavailableIcons[0];
            }
        }

        public void OnClick()
        {
            // Uses the availability from the last UpdateAvailability call, not a fresh Validate.
            if (!_isAvailable)
            {
                return;
            }
            _callback.SafeInvoke(_action);
        }
    }
}
