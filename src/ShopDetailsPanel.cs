/*
 * Fills the shop's detail view for one item: its name, a trimmed description, a preview hand of
 * the item's cards if it has any, and the price button. The button's label and interactable state
 * depend on the owning ShopPanel's mode, so Initialize must run before SetItem. Show measures the
 * hand panel's current width, initialises the panel and pins it to that width.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class ShopDetailsPanel : MonoBehaviour
    {
        public TMPro.TextMeshProUGUI itemName;
        public TMPro.TextMeshProUGUI itemDetails;
        public HandPanel handPanel;
        public TMPro.TextMeshProUGUI buttonText;

        private ShopPanel _shopPanel;

        public void Initialize(ShopPanel shop)
        {
            _shopPanel = shop;
        }

        public void Show()
        {
            var width = UIHelpers.GetRectTransformSize(handPanel.GetComponent<RectTransform>()).x;
            handPanel.Initialize(false);
            handPanel.FixedWidth = width;
        }

        public void SetItem(InventoryItem item)
        {
            // A null item blanks every field and hides the hand; the shop passes null whenever
            // nothing is selected.
            if (item == null)
            {
                itemName.text = "";
                itemDetails.text = "";
                handPanel.ShowHand(null);
                handPanel.enabled = false;
                buttonText.text = "";
                return;
            }

            itemName.text = item.LocalizedName.ToUpper();

            var text = UIHelpers.GetItemDetailsText(item);
            // charsSinceNewline is never reset, so it counts every non-newline character scanned
            // so far. The scan stops at 300 such characters or at the 10th newline.
            var charsSinceNewline = 0;
            var lineCount = 0;
            var newlineIndex = 0;
            // A carriage return becomes a newline, so a CRLF pair counts as two line breaks toward
            // the limit of 10.
            text = text.Replace('\r', '\n');
            for (int i = 0; i < text.Length; ++i)
            {
                // Example: twelve lines of 20 characters each. The 10th newline sits at index 209,
                // so lineCount reaches 10 there and newlineIndex is 209. The text keeps its first
                // ten lines and gets "[...]" appended.
                if (text[i] == '\n')
                {
                    ++lineCount;
                    newlineIndex = i;
                }
                else
                {
                    ++charsSinceNewline;
                }
                
                if (charsSinceNewline >= 300 || lineCount >= 10)
                    break;
            }

            if (charsSinceNewline >= 300 || lineCount >= 10)
            {
                // Cuts at the last newline seen; if none was seen, newlineIndex is 0 and the text
                // is cut after 300 characters.
                text = text.Substring(0, newlineIndex > 0 ? newlineIndex : 300) + "[...]";
            }
            
            itemDetails.text = text;

            var prop = item.GetProperty<CardsProperty>();
            if (prop != null && prop.Cards.Count > 0)
            {
                var cards = item.CreateCards();
                // The selected crew member's combat unit is made current before the descriptions
                // are expanded against that same character's Stats.
                LuaCombat.UpdateCurrentUnit(CrewUI.Instance.GetCurrentCharacter().GetCombatUnit());
                foreach (var card in cards)
                {
                    card.Description = card.ExpandValues(card.LocalizedDescription, CrewUI.Instance.GetCurrentCharacter().Stats, true);
                }
                var hand = new Hand(cards);

                handPanel.enabled = true;
                handPanel.ShowHand(hand);
                handPanel.LayoutCards(false);
                handPanel.IsActive = true;
            }
            else
            {
                handPanel.ShowHand(null);
                handPanel.enabled = false;
            }

            // The button is the parent of the label, so the label must stay a direct child of it.
            var button = buttonText.transform.parent.GetComponent<Button>();
            if (_shopPanel.Mode == ShopPanel.ShopMode.Buy)
            {
                buttonText.text = string.Format(Localize.GetText("Shop/BuyFormat"), item.AdjustedBuyPrice);
                // In buy mode the button is disabled when credits fall short of the adjusted
                // price. In sell mode it is always enabled here, and ShopInventoryPanel may
                // override this through BuySellButtonEnabled right after the call.
                button.interactable = GameManager.State.Credits >= item.AdjustedBuyPrice;
            }
            else
            {
                buttonText.text = string.Format(Localize.GetText("Shop/SellFormat"), item.AdjustedSellPrice);
                button.interactable = true;
            }
        }
    }
}
