using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Plays attack, buff, trap and damage-over-time death scenes in the comic panel, one at a
    /// time in the order asked, and calls each caller's callback when its scene ends. A scene the
    /// panel cannot stage is skipped with a warning, so the callback still comes and combat goes
    /// on.
    /// </summary>
    public class ComicSceneDirector : MonoBehaviour
    {
        /// <summary>
        /// Scene size; it sets how long the panel stays on screen. Lua sees it as SceneType.
        /// </summary>
        public enum SceneType
        {
            Small,
            SmallMedium,
            Medium,
            Large
        }

        /// <summary>
        /// A text shown over a unit in the next scene, e.g. a heal amount added by a card script.
        /// </summary>
        public class ExtraPopupText
        {
            public CombatUnit unit;
            public string text;
            public Color color;
        }

        static ComicSceneDirector _instance;

        public ComicPanel comicPanel;
        public ComicPanelEffectManager effectManager;
        // Seconds a scene stays after the panel has slid in, by SceneType.
        public float[] sceneDurations = { 0.75f, 1f, 1.5f, 2f };
        // Longest wait for the slide to finish before the scene is held anyway.
        public float maxSlideWait = 2f;

        int _pendingScenes;
        bool _showing;

        public static ComicSceneDirector Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<ComicSceneDirector>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// True from the request of a scene until its callback has run.
        /// </summary>
        public bool IsShowingScene { get { return _pendingScenes > 0; } }

        public ComicPanelEffectManager EffectManager { get { return effectManager; } }

        // Effect tag sets added by card scripts for the next scene; Replace drops the card's own
        // tags. All are cleared when a scene ends.
        public List<string[]> ExtraAttackerTags { get; private set; } = new List<string[]>();
        public List<string[]> ExtraDefenderTags { get; private set; } = new List<string[]>();
        public bool ReplaceAttackerTags { get; set; }
        public bool ReplaceDefenderTags { get; set; }

        // Override the card's animations until CombatManager resets them when the card ends.
        public string[] ForceAttackerAnimations { get; set; }
        public string[] ForceDefenderAnimations { get; set; }

        // Override the card's sound tags for the next scene only.
        public string[] ForceAttackerSoundTags { get; set; }
        public string[] ForceDefenderSoundTags { get; set; }

        public List<ExtraPopupText> ExtraPopups { get; private set; } = new List<ExtraPopupText>();

        void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
            }
        }

        void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// An attack: the attacker against each result's target, results in the same order.
        /// </summary>
        public void ShowScene(Attack attack, AttackResult[] results, Action callback)
        {
            Card card = attack.card;
            var defenders = new List<CombatUnit>();
            foreach (AttackResult result in results)
            {
                defenders.Add(result.target);
                if (card == null)
                {
                    card = result.card;
                }
            }

            CombatUnit[] attackers = attack.attacker != null ? new CombatUnit[] { attack.attacker } : new CombatUnit[0];
            SceneType size = defenders.Count > 1 ? SceneType.Large : SceneType.Medium;
            Play(attack, card, attackers, defenders.ToArray(), results, size, null, callback);
        }

        /// <summary>
        /// A card that affects units without an attack result, e.g. a buff from attacker to defenders.
        /// </summary>
        public void ShowBuffScene(Card card, CombatUnit attacker, CombatUnit[] defenders, SceneType size, Action callback)
        {
            CombatUnit[] attackers = attacker != null ? new CombatUnit[] { attacker } : new CombatUnit[0];
            Play(null, card, attackers, defenders ?? new CombatUnit[0], null, size, null, callback);
        }

        public void ShowBuffScene(Card card, SceneType size, CombatUnit defender, Action callback)
        {
            Play(null, card, new CombatUnit[0], new CombatUnit[] { defender }, null, size, null, callback);
        }

        /// <summary>
        /// A trap sprung on the map: the trap card's effects, with no units.
        /// </summary>
        public void ShowTrapScene(Card card, Action callback)
        {
            Play(null, card, new CombatUnit[0], new CombatUnit[0], null, SceneType.Medium, null, callback);
        }

        /// <summary>
        /// A unit dying from damage over time; it plays a death animation unless one is forced.
        /// </summary>
        public void ShowDOTDeathScene(Card card, CombatUnit unit, Action callback)
        {
            string[] deathAnimations = null;
            if (comicPanel != null && comicPanel.defenderAnimations != null)
            {
                deathAnimations = comicPanel.defenderAnimations.deathRanged;
            }
            Play(null, card, new CombatUnit[0], new CombatUnit[] { unit }, null, SceneType.SmallMedium, deathAnimations, callback);
        }

        void Play(Attack attack, Card card, CombatUnit[] attackers, CombatUnit[] defenders, AttackResult[] results, SceneType size, string[] defenderAnimations, Action callback)
        {
            _pendingScenes++;
            if (AnimationManager.Instance != null)
            {
                AnimationManager.Instance.AnimationStart(gameObject);
            }
            StartCoroutine(PlayScene(attack, card, attackers, defenders, results, size, defenderAnimations, callback));
        }

        IEnumerator PlayScene(Attack attack, Card card, CombatUnit[] attackers, CombatUnit[] defenders, AttackResult[] results, SceneType size, string[] defenderAnimations, Action callback)
        {
            // The callback never comes before the caller has returned, even for a skipped scene.
            yield return null;

            // Scenes asked while another plays wait their turn.
            while (_showing)
            {
                yield return null;
            }
            _showing = true;

            // A scene's own animations never replace ones a script forced.
            bool forceAnimations = defenderAnimations != null && ForceDefenderAnimations == null;
            if (forceAnimations)
            {
                ForceDefenderAnimations = defenderAnimations;
            }

            List<GameObject> effects = new List<GameObject>();
            bool setUp = false, shown = false;
            try
            {
                // Player units stand on the left, so their scenes come in from the left.
                CombatUnit side = attackers.Length > 0 ? attackers[0] : (defenders.Length > 0 ? defenders[0] : null);
                bool leftSide = side == null || side.Team == CombatTeam.Player;

                comicPanel.SetupPanel(attack, card, results, leftSide);
                setUp = true;
                comicPanel.SetAttackers(attackers);
                comicPanel.SetDefenders(defenders);
                comicPanel.SetLabel(card != null ? card.LocalizedName : null, !leftSide);
                PlaceEffects(attack, card, results, effects);

                float width = ((RectTransform)comicPanel.transform).sizeDelta.x;
                comicPanel.ShowPanel((CombatUIManager.Instance.referenceResolution.x - width) / 2f, leftSide);
                shown = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("ComicSceneDirector: scene not shown: " + e.Message);
            }

            if (shown)
            {
                float waited = 0f;
                while (!comicPanel.SlideComplete && waited < maxSlideWait)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
                yield return new WaitForSeconds(sceneDurations[Mathf.Clamp((int)size, 0, sceneDurations.Length - 1)]);
            }

            foreach (GameObject effect in effects)
            {
                if (effect != null)
                {
                    Destroy(effect);
                }
            }

            // Hide also frees what SetupPanel made when a later step failed.
            if (setUp)
            {
                try
                {
                    comicPanel.Hide();
                }
                catch (Exception e)
                {
                    Debug.LogWarning("ComicSceneDirector: panel not hidden: " + e.Message);
                }
            }

            // What the scripts set for this scene is used up.
            if (forceAnimations)
            {
                ForceDefenderAnimations = null;
            }
            ExtraAttackerTags.Clear();
            ExtraDefenderTags.Clear();
            ReplaceAttackerTags = false;
            ReplaceDefenderTags = false;
            ForceAttackerSoundTags = null;
            ForceDefenderSoundTags = null;
            ExtraPopups.Clear();

            _showing = false;
            _pendingScenes--;
            if (AnimationManager.Instance != null)
            {
                AnimationManager.Instance.AnimationComplete(gameObject);
            }
            callback.SafeInvoke();
        }

        /// <summary>
        /// Attacker effects are placed once for the panel, defender effects once per defender.
        /// </summary>
        void PlaceEffects(Attack attack, Card card, AttackResult[] results, List<GameObject> effects)
        {
            if (effectManager == null)
            {
                return;
            }

            int level = card != null && card.Mod != null ? card.Mod.Level : 0;
            List<string[]> attackerTags = GetTagLists(card != null ? card.AttackerEffectTags : null, ExtraAttackerTags, ReplaceAttackerTags);
            List<string[]> defenderTags = GetTagLists(card != null ? card.DefenderEffectTags : null, ExtraDefenderTags, ReplaceDefenderTags);

            if (attackerTags.Count > 0)
            {
                AddEffects(effectManager.GetEffects(attackerTags, attack, results, level), attack, null, effects);
            }

            if (defenderTags.Count > 0)
            {
                foreach (UnitView view in comicPanel.DefenderViews)
                {
                    AddEffects(effectManager.GetEffects(defenderTags, attack, results, level), attack, view, effects);
                }
            }
        }

        void AddEffects(GameObject[] objects, Attack attack, UnitView target, List<GameObject> effects)
        {
            if (objects == null)
            {
                return;
            }

            foreach (GameObject effect in objects)
            {
                effects.Add(effect);
                IComicPanelEffect panelEffect = effect.GetComponent<IComicPanelEffect>();
                if (panelEffect != null)
                {
                    panelEffect.PlaceEffect(attack, comicPanel, target);
                }
            }
        }

        static List<string[]> GetTagLists(string[] cardTags, List<string[]> extraTags, bool replace)
        {
            var lists = new List<string[]>();
            if (!replace && cardTags != null && cardTags.Length > 0)
            {
                lists.Add(cardTags);
            }
            lists.AddRange(extraTags);
            return lists;
        }
    }
}
