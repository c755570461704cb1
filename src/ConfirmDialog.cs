/*
 * A modal confirm dialog with up to three choices. The caller sets its texts through the
 * properties and then calls Show, which stores the callback, pushes a listener layer, binds
 * Select, Cancel and AlternativeAction to the three handlers, and fades the dialog in. Each
 * handler plays a sound, hides the dialog, and then reports Ok, Cancel or Option. Setting the
 * cancel or option text to null or empty hides that button.
 */
using System;
using UnityEngine;

namespace Derelicts
{
	public class ConfirmDialog : MonoBehaviour
    {
        public TMPro.TextMeshProUGUI title;
        public TMPro.TextMeshProUGUI details;
        public TMPro.TextMeshProUGUI cancelText;
        public TMPro.TextMeshProUGUI optionText;
        public TMPro.TextMeshProUGUI confirmText;
        public GameObject cancelButton;
        public GameObject optionButton;

        private Action<ConfirmDialogResult> _callback;

        public string Title
        {
	        get { return title.text; }
	        set { title.text = value; }
        }

        public string Details
        {
	        get { return details.text; }
	        set { details.text = value; }
        }

        public string CancelButtonText
        {
	        get { return cancelText.text; }
	        set {
		        cancelText.text = value;

		        // The null check lets dialogs without a cancel button still accept the text.
		        if (cancelButton != null) {
			        cancelButton.SetActive(!string.IsNullOrEmpty(value));
		        }
	        }
        }
        
        public string OptionButtonText
        {
	        get { return optionText.text; }
	        set {
		        optionText.text = value;

		        if (optionButton != null) {
			        optionButton.SetActive(!string.IsNullOrEmpty(value));
		        }
	        }
        }

        public string ConfirmButtonText
        {
	        get { return confirmText.text; }
	        set { confirmText.text = value; }
        }

        public void SetLinkTextProvider(ITMPLinkTextProvider provider)
        {
	        // The details object needs a TMPLinkPopup component. Without one, GetComponent returns
	        // null and this line throws.
	        details.GetComponent<TMPLinkPopup>().LinkTextProvider = provider;
        }
        
        public void Show(Action<ConfirmDialogResult> callback)
        {
            _callback = callback;
            
            InputManager.Instance.PushListeners();
            InputManager.Instance.AddListener(InputManager.Actions.Select, OnConfirmButton);
            InputManager.Instance.AddListener(InputManager.Actions.Cancel, OnCancelButton);
            InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction, OnOptionButton);
            
            GetComponent<PanelFader>().Show(true);
        }
        
        public void Hide()
        {
	        GetComponent<PanelFader>().Show(false);
	        // This pops the layer pushed in Show. Calling Hide without a matching Show would pop
	        // the caller's layer.
	        InputManager.Instance.PopListeners();
        }

        public void OnCancelButton()
        {
	        AudioManager.PlayUISound("Cancel");
            // Hide runs before the callback, so listeners the callback pushes or removes belong
            // to the screen it returns to.
            Hide();
            _callback.SafeInvoke(ConfirmDialogResult.Cancel);
        }

        public void OnOptionButton()
        {
	        AudioManager.PlayUISound("Confirm");
	        Hide();
	        _callback.SafeInvoke(ConfirmDialogResult.Option);
        }

        public void OnConfirmButton()
        {
	        AudioManager.PlayUISound("Confirm");
            Hide();
	        _callback.SafeInvoke(ConfirmDialogResult.Ok);
        }
    }
}
