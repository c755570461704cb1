/*
 * Collects a user bug report through Unity Cloud User Reporting while a modal panel holds input
 * focus. Show swaps in controller listeners and keeps the panel invisible until a screenshot is
 * captured. It also requests a report, which gets the current save file and a combined platform
 * and version dimension. OnSend later adds the description, log text and game fields, sends the
 * report and closes through Hide. Hide runs the caller's callback and pops the listener set pushed
 * by Show. Once Show has created the reporting updater, Update drives it every frame.
 */
using Unity.Cloud.UserReporting;
using Unity.Cloud.UserReporting.Client;
using Unity.Cloud.UserReporting.Plugin;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.IO;
using System.Text;

namespace Derelicts
{
#pragma warning disable 0649
    
    public class BugReportPanel : MonoBehaviour
    {
        public bool IsVisible { get; private set; }

        public TMP_InputField descriptionField;
        public GameObject sendingPopup;
        public Button sendButton;
        public Button cancelButton;
        public Button dataPrivacyButton;
        public TextMeshProUGUI infoText;

        private UnityUserReportingUpdater _bugReportingUpdater;
        private System.Action _callback;
        private UserReport _currentReport;

        /// <summary>
        /// When automatic is true, the BugHappened text and a blank line are put before the usual
        /// info text. Each Show must be matched by a Hide, since only Hide pops the listener set
        /// pushed here.
        /// </summary>
        public void Show(System.Action callback, bool automatic = false)
        {
            InputManager.Instance.PushListeners();
            InputManager.Instance.AddListener(InputManager.Actions.Select, OnSendController);
            InputManager.Instance.AddListener(InputManager.Actions.Cancel, OnCancelController);
            InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction, OnDataPrivacyButtonController);
            InputManager.Instance.DisableOtherActions();

            // The parent is activated but kept fully transparent. ShowPanel raises alpha to 1 only
            // from the screenshot callback, so the panel is not drawn into the captured image.
            transform.parent.gameObject.SetActive(true);
            transform.parent.GetComponent<CanvasGroup>().alpha = 0;

            if (automatic) {
                var txt = Localize.GetText("BugReport/BugHappened", Localize.TextTable.Default) + "\n\n" + Localize.GetText("BugReport/InfoText", Localize.TextTable.Default);
                infoText.text = txt;
            } else {
                infoText.text = Localize.GetText("BugReport/InfoText", Localize.TextTable.Default);
            }
            

            sendingPopup.SetActive(false);
            
            // Configuration happens once per panel instance, and later calls to Show reuse the
            // same updater and client configuration.
            if (_bugReportingUpdater == null) {
                Debug.Log("*** init bug reporter");
                _bugReportingUpdater = new UnityUserReportingUpdater();
                UnityUserReporting.Configure(new UserReportingClientConfiguration(
                    100,
                    MetricsGatheringMode.Disabled, 
                    0, 0, 1));
            }

            Debug.Log("*** take screenshot");
            // The panel becomes visible and its buttons usable from the screenshot callback.
            // _currentReport is set only from the report callback, and OnSend depends on it.
            UnityUserReporting.CurrentClient.TakeScreenshot(1024, 1024, (s) => {
                ShowPanel(callback);
            });

            UnityUserReporting.CurrentClient.CreateUserReport(br => {
                Debug.Log("*** bug report initialized");
                _currentReport = br;

                // A report without a project identifier is still kept in _currentReport, but it
                // gets neither the save attachment nor the Platform.Version dimension.
                if(string.IsNullOrEmpty(br.ProjectIdentifier)) {
                    Debug.LogError("Missing project id for bug reporting");
                    return;
                }

                // The save is attached under its bare file name only when a save name is set and
                // reading the file returns data.
                var saveFile = GameManager.Instance.SaveFileName;
                if (!string.IsNullOrEmpty(saveFile)) {
                    var bytes = GameManager.SaveManager.ReadSaveFile(saveFile);
                    if (bytes != null) {
                        var fn = Path.GetFileName(saveFile);
                        var attachment = new UserReportAttachment(fn, fn, "application/octet-stream", bytes);
                        br.Attachments.Add(attachment);
                    }
                }

                // The defaults stand when device metadata lacks an entry. For example, Platform
                // "Win" with no Version entry gives the dimension "Win.0.0", and neither entry
                // gives "Unknown.0.0".
                var platform = "Unknown";
                var ver = "0.0";
                foreach (var value in br.DeviceMetadata) {
                    if (value.Name == "Platform") {
                        platform = value.Value;
                    }
                    if (value.Name == "Version") {
                        ver = value.Value;
                    }
                }
                br.Dimensions.Add(new UserReportNamedValue("Platform.Version", $"{platform}.{ver}"));
            });
        }

        /// <summary>
        /// Stores the callback that Hide will invoke. It also re-enables both buttons, which a
        /// previous OnSend left disabled.
        /// </summary>
        private void ShowPanel(System.Action callback)
        {
            Debug.Log("*** ShowPanel");
            IsVisible = true;

            _callback = callback;
            sendButton.interactable = true;
            cancelButton.interactable = true;

            transform.parent.GetComponent<CanvasGroup>().alpha = 1;
        }
        
        /// <summary>
        /// Reached from OnCancel and from the send callback. It clears the report, runs the stored
        /// callback and deactivates the parent, then pops the listener set pushed in Show before
        /// re-enabling other actions.
        /// </summary>
        public void Hide()
        {
            _currentReport = null;
            IsVisible = false;
            _callback.SafeInvoke();
            transform.parent.GetComponent<CanvasGroup>().alpha = 0;
            transform.parent.gameObject.SetActive(false);
            
            InputManager.Instance.PopListeners();
            InputManager.Instance.EnableOtherActions();
        }

        private void Update()
        {
            // Reset rewinds the updater so that each frame's StartCoroutine drives it from its
            // start. Nothing runs until Show has created the updater.
            if (_bugReportingUpdater != null) {
                _bugReportingUpdater.Reset();
                StartCoroutine(_bugReportingUpdater);
            }
        }

        public void OnSend()
        {
            Debug.Log("*** send");

            // Assumes the report callback started in Show has already stored _currentReport.
            _currentReport.Summary = descriptionField.text;

            var logger = GameManager.Instance.GetComponent<BugReportLogCollector>();
            // Without a BugReportLogCollector on the game manager, the report keeps its collected
            // events and gets no log attachment or extra fields. With one, the events are dropped
            // in favour of the log text attachment.
            if (logger != null) {
                _currentReport.Events.Clear();

                _currentReport.Attachments.Add(new UserReportAttachment(
                    "Output log", "output_log.txt", "text/plain", Encoding.UTF8.GetBytes(logger.GetText())));

                // Map position is recorded only when a player with a current tile exists.
                if (GameManager.Player != null && GameManager.Player.CurrentTile != null) {
                    _currentReport.Fields.Add(new UserReportNamedValue("Map Position", GameManager.Player.CurrentTile.Position.ToString()));
                }
                _currentReport.Fields.Add(new UserReportNamedValue("Game Version", "1.2.1"));
                _currentReport.Fields.Add(new UserReportNamedValue("Initial Game Version", GameManager.SaveManager.InitialSaveVersion));
            }

            // Disabling both buttons also blocks the controller handlers, which check
            // interactable, until the send callback closes the panel.
            sendButton.interactable = false;
            cancelButton.interactable = false;
            sendingPopup.SetActive(true);

            // The callback hides the panel whether or not sending succeeded.
            UnityUserReporting.CurrentClient.SendUserReport(_currentReport, (success, br2) => {
                Debug.Log("*** sent");
                sendingPopup.SetActive(false);
                Hide();
            });
        }
        
        public void OnSendController() {
            // Only input from a device binding triggers a send here, and only while the send
            // button is interactable.
            if (InputManager.Actions.LastInputType != InControl.BindingSourceType.DeviceBindingSource || !sendButton.interactable) {
                return;
            }
            
            OnSend();
        }
        
        private void OnCancelController() {
            if (InputManager.Actions.LastInputType != InControl.BindingSourceType.DeviceBindingSource || !cancelButton.interactable) {
                return;
            }
            
            OnCancel();
        }

        public void OnCancel()
        {
            _currentReport = null;
            Hide();
        }

        /// <summary>
        /// The controller's alternative action fires the privacy button's onClick listeners as if
        /// the button had been clicked.
        /// </summary>
        private void OnDataPrivacyButtonController() {
            if (InputManager.Actions.LastInputType != InControl.BindingSourceType.DeviceBindingSource) {
                return;
            }
            
            OnDataPrivacyButton();
        }
        
        private void OnDataPrivacyButton()
        {
            dataPrivacyButton.onClick.Invoke();
        }
    }
#pragma warning restore 0649
}
