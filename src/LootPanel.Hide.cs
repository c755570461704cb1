namespace Derelicts
{
    public partial class LootPanel
    {
        bool _isHidden;

        /// <summary>
        /// Undoes SelectItems and reports completion once; the owner then removes the panel. Taking
        /// the last item with Take All reaches here twice, so later calls do nothing.
        /// </summary>
        public void Hide()
        {
            if (_isHidden)
            {
                return;
            }
            _isHidden = true;

            lootInventoryPanel.OnTakeItem -= OnTakeItem;
            lootInventoryPanel.OnAllItemsTaken -= OnAllItemsTaken;
            InputManager.Instance.RemoveListener(InputManager.Actions.Select, TakeAll);
            UIManager.Instance.UnlockRoomUI();

            _completeCallback.SafeInvoke();
        }
    }
}
