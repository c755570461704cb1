/*
 * Shows the rewards after combat. Show stores the two callbacks, subscribes to the loot panel's
 * take events, locks the room UI and starts AnimateThings. AnimateThings grows and fades the panel
 * in, adds a level-up panel for each living character, and reveals the loot and buttons in timed
 * steps. A taken item is passed on to onItemTaken, and Leave and TakeAll both report onComplete.
 * Hide removes the subscription and the Select binding, unlocks the room UI, and destroys the
 * panel once it has faded out. Each Show adds another OnTakeItem handler, so Show and Hide must
 * come in pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
	public class CombatRewardsPanel : MonoBehaviour
	{
		public GameObject characterLevelUpPanelPrefab;
		public RectTransform characterLayout;
		public LootInventoryPanel lootInventoryPanel;
		public Button leaveButton;
		public Button takeAllButton;

		private Action<InventoryItem> _itemTakenCallback;
		private Action _completeCallback;
		private List<CharacterLevelUpPanel> _characterPanels;

		public void Show(int xpGained, List<InventoryItem> loot, Action<InventoryItem> onItemTaken, Action onComplete)
		{
			gameObject.SetActive(true);
			_itemTakenCallback = onItemTaken;
			_completeCallback = onComplete;
			
			lootInventoryPanel.CheckInventorySpace = false;
			lootInventoryPanel.OnTakeItem += OnTakeItem;

			UIManager.Instance.LockRoomUI();
			
			StartCoroutine(AnimateThings(xpGained, loot));
		}

		private IEnumerator AnimateThings(int xpGained, List<InventoryItem> items)
		{
			leaveButton.gameObject.SetActive(false);
			takeAllButton.gameObject.SetActive(false);
			
			var cg = GetComponent<CanvasGroup>();
			cg.alpha = 0;
			lootInventoryPanel.GetComponent<CanvasGroup>().alpha = 0;
			
			var thisRect = transform as RectTransform;
			float oldWidth = thisRect.sizeDelta.x;
			// The width is collapsed to zero and tweened back to its old value in the same 0.3 s
			// as the fade, so waiting on the fade covers both.
			thisRect.sizeDelta = new Vector2(0, thisRect.sizeDelta.y);
			
			Tweener twn = cg.DOFade(1, 0.3f);
			thisRect.DOSizeDelta(new Vector2(oldWidth, thisRect.sizeDelta.y), 0.3f);
			
			yield return twn.WaitForCompletion();
			
			// This coroutine is started but not awaited, so character panels appear while the loot
			// is being revealed.
			StartCoroutine(AddCharacterPanels(xpGained));

			var wait = new WaitForSeconds(0.15f);
			lootInventoryPanel.Show(items);

			yield return wait;
			
			// With loot, a Leave button is offered and the second button reads "UI/TakeAll".
			// Without loot, only that button is shown, labelled "Menu/Ok".
			if (items.Count > 0) {
				leaveButton.gameObject.SetActive(true);
				
				yield return wait;
				
				takeAllButton.transform.Find("Text").GetComponent<TMPro.TextMeshProUGUI>().text =
					Localize.GetText("UI/TakeAll");
			} else {
				takeAllButton.transform.Find("Text").GetComponent<TMPro.TextMeshProUGUI>().text =
					Localize.GetText("Menu/Ok");
			}
			
			takeAllButton.gameObject.SetActive(true);
			// The Select input is bound to TakeAll only once the button is visible, and Hide
			// removes the binding.
			InputManager.Instance.AddListener(InputManager.Actions.Select, TakeAll);
		}

		private IEnumerator AddCharacterPanels(int xpGained)
		{
			_characterPanels = new List<CharacterLevelUpPanel>();
			
			foreach (var character in GameManager.State.Characters) {
				// Only characters with positive health get a panel.
				if (!(character.Health > 0)) continue;
				
				var panel = Instantiate(characterLevelUpPanelPrefab).GetComponent<CharacterLevelUpPanel>();
				
				panel.transform.SetParent(characterLayout, false);

				// SetCharacter runs one frame after the panel is parented into the layout.
				yield return null;
				
				panel.SetCharacter(character);
				_characterPanels.Add(panel);

				yield return new WaitForSeconds(0.15f);
			}

			foreach (var panel in _characterPanels) {
				int myXp = xpGained;
				// XP is capped at the level-10 threshold. With a threshold of 5000, experience of
				// 4800 and 500 gained, the character receives 200.
				if (panel.Character.Experience + xpGained > GameManager.Config.GetLevelXP(10)) {
					myXp = GameManager.Config.GetLevelXP(10) - panel.Character.Experience;
				}
				panel.AddXP(myXp);
			}
		}

		private void OnTakeItem(InventoryItem item)
		{
			_itemTakenCallback.SafeInvoke(item);
		}
		
		public void Leave()
		{
			_completeCallback.SafeInvoke();
		}

		public void TakeAll()
		{
			lootInventoryPanel.TakeAll();
			_completeCallback.SafeInvoke();
		}

		public void Hide()
		{
			lootInventoryPanel.OnTakeItem -= OnTakeItem;
			InputManager.Instance.RemoveListener(InputManager.Actions.Select, TakeAll);
			
			// Cleanup and destruction wait for the 0.3 s fade, but the room UI is unlocked at
			// once.
			GetComponent<CanvasGroup>().DOFade(0, 0.3f).OnComplete(() => {
				lootInventoryPanel.Hide();
				
				foreach (var panel in _characterPanels) {
					Destroy(panel.gameObject);
				}
				
				_characterPanels.Clear();
				
				Destroy(gameObject);
			});
			
			UIManager.Instance.UnlockRoomUI();
		}
	}
}
