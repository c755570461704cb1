/*
 * Runs one loot session. SelectItems stores the caller's callbacks, locks the room UI, wires the
 * inner LootInventoryPanel's events and the Select input to TakeAll, and starts an opening
 * animation that fills the item grid only at its end. Each item taken is passed straight to the
 * caller's per-item callback. The panel closes through Hide when the inventory panel reports no
 * items left, when TakeAll succeeds, or when the player leaves.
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
    public partial class LootPanel : MonoBehaviour
    {
        public LootInventoryPanel lootInventoryPanel;
        public Button leaveButton;
        public Button takeAllButton;

        Action<InventoryItem> _itemTakenCallback;
        Action _completeCallback;

        public void SelectItems(List<InventoryItem> items, Action<InventoryItem> onItemTaken, Action onComplete)
        {
            _itemTakenCallback = onItemTaken;
            _completeCallback = onComplete;

            UIManager.Instance.LockRoomUI();
            lootInventoryPanel.OnTakeItem += OnTakeItem;
            lootInventoryPanel.OnAllItemsTaken += OnAllItemsTaken;
            InputManager.Instance.AddListener(InputManager.Actions.Select, TakeAll);

            StartCoroutine(BootAnimation(items));
        }

        IEnumerator BootAnimation(List<InventoryItem> items)
        {
            // The panel widens from 0 to its stored width while fading in over 0.3 s. The grid
            // then appears, the leave button follows 0.15 s later, and take-all another 0.15 s
            // after that.
            var show = 0.3f;
            var delay = 0.15f;

            leaveButton.gameObject.SetActive(false);
            takeAllButton.gameObject.SetActive(false);
            var canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            var rectTransform = transform as RectTransform;
            var width = rectTransform.sizeDelta.x;
            rectTransform.sizeDelta = new Vector2(0f, rectTransform.sizeDelta.y);

            var animToFull = canvasGroup.DOFade(1f, show);
            rectTransform.DOSizeDelta(new Vector2(width, rectTransform.sizeDelta.y), show);

            yield return animToFull.WaitForCompletion();

            // One WaitForSeconds instance serves both pauses.
            var wait = new WaitForSeconds(delay);
            lootInventoryPanel.Show(items);
            yield return wait;
            leaveButton.gameObject.SetActive(true);
            yield return wait;
            takeAllButton.gameObject.SetActive(true);
        }

        void OnTakeItem(InventoryItem item)
        {
            _itemTakenCallback.SafeInvoke(item);
        }

        void OnAllItemsTaken()
        {
            Hide();
        }

        public void TakeAll()
        {
            // A false result means items were left behind for lack of space, so the panel stays
            // open.
            if (lootInventoryPanel.TakeAll())
            {
                Hide();
            }
        }

        public void Leave()
        {
            Hide();
        }
        
    }
}
