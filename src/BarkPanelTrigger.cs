/*
 * Ties a bark to a PanelFader. When the panel finishes fading in, the bark plays once per game
 * object name, as tracked by a Dialogue System Lua variable. When the panel starts fading out, the
 * bark UI is dismissed, and if destroyOnHide is set this component removes itself.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts {
    public class BarkPanelTrigger : BarkUITrigger {
        public bool destroyOnHide;
        public PanelFader fader;

        /// <summary>
        /// Set only when a fader is assigned at Start; OnDestroy unsubscribes from that same fader.
        /// </summary>
        PanelFader _fader;

        protected override void Start() {
            base.Start();

            if (fader != null) {
                _fader = fader;
                _fader.OnFadeStart += OnFadeStart;
                _fader.OnFadeComplete += OnFadeComplete;
            }
        }

        void OnDestroy() {
            if (_fader != null) {
                _fader.OnFadeStart -= OnFadeStart;
                _fader.OnFadeComplete -= OnFadeComplete;
            }
        }

        void OnFadeStart(PanelFader fader, bool show) {
            if (!show) {
                BarkUI.OnContinue();

                if (destroyOnHide) {
                    Destroy(this);
                }
            }
        }

        void OnFadeComplete(PanelFader fader, bool show) {
            if (show) {
                // Check shown variable to avoid showing bark multiple times.
                string var = gameObject.name + "_Shown";
                if (!DialogueLua.GetVariable(var).AsBool) {
                    Bark();
                    DialogueLua.SetVariable(var, true);
                }
            }
        }
    }
}
