/*
 * BarkStarter that sets up the shared bark UI before barking. It copies the portrait settings,
 * looks up the speaker name through localization, and works out the bark's position in
 * reference-space coordinates. It then points the conversant at the bark UI's transform and calls
 * TryBark.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts {
    public class BarkUITrigger : BarkStarter {
        public bool showPortrait;
        public Sprite overridePortrait;
        public string portraitName;
        public TextAnchor speechBubbleAlignment;

        [Space]
        public bool useCustomPosition;
        [Tooltip("Position in the 1920x1080 reference space.\n0,0 is bottom left.")]
        public Vector2 customPosition;

        BarkUI _barkUI;
        public BarkUI BarkUI {
            get {
                // Looked up lazily and cached; Bark refreshes it on every call.
                if (_barkUI == null) {
                    _barkUI = DerelictsDialogueUI.Instance.barkUI;
                }
                return _barkUI;
            }
        }

        public virtual void Bark() {
            _barkUI = DerelictsDialogueUI.Instance.barkUI;
            _barkUI.ShowPortrait = showPortrait;
            _barkUI.OverridePortrait = overridePortrait;

            string localizePath = string.Format("Actor/{0}/Name", portraitName);
            // Uses the localized "Actor/<portraitName>/Name" entry if there is one, and otherwise
            // the raw portraitName.
            if (Localize.ContainsField(localizePath, Localize.TextTable.ActorsQuests)) {
                _barkUI.PortraitName = Localize.GetText(localizePath, Localize.TextTable.ActorsQuests);
            } else {
                _barkUI.PortraitName = portraitName;
            }

            _barkUI.SpeechBubbleAlignment = speechBubbleAlignment;

            if (useCustomPosition) {
                _barkUI.TriggerPosition = customPosition;

            } else {
                Canvas canvas = DerelictsDialogueUI.Instance.dialogueCanvas;
                // Uses the canvas camera in screen-space-camera mode and the main camera
                // otherwise.
                Vector2 worldScreenPoint = (canvas.renderMode == RenderMode.ScreenSpaceCamera) ? (Vector2)canvas.worldCamera.WorldToScreenPoint(transform.position) : (Vector2)Camera.main.WorldToScreenPoint(transform.position);

                Vector2 referenceResolution = UIManager.ReferenceResolution;
                // Converts pixels to reference space by matching the width. With reference width
                // 1920, a 1280x720 screen and the point (640, 360): x = 960, relativeHeight = 1920
                // / (16/9) = 1080, and y = 540.
                float relativeHeight = referenceResolution.x / Camera.main.aspect;
                float x = worldScreenPoint.x / Screen.width * referenceResolution.x;
                float y = worldScreenPoint.y / Screen.height * relativeHeight;

                _barkUI.TriggerPosition = new Vector2(x, y);
            }

            conversant = _barkUI.transform;
            TryBark(null);
        }
    }
}
