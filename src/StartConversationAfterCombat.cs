/*
 * Combat tile trigger that, after combat, may add an NPC unit loaded from a template path. It then
 * starts a Dialogue System conversation and invokes the trigger's stored callback when that
 * conversation ends. The save data holds the template path and the conversation title, and its
 * DidStartConversation flag gates the end handler.
 */
using PixelCrushers.DialogueSystem;
using System.Collections;
using System.Xml.Serialization;
using UnityEngine;

namespace Derelicts
{
    public class StartConversationAfterCombat : CombatTileTrigger
    {
        public StartConversationAfterCombatData saveData;

        public override TileContentData SaveData
        {
            get
            {
                return saveData;
            }
            set
            {
                // The setter also copies StartAfterRetreat from the incoming data, so assigning
                // SaveData restores that setting; data of another type fails the cast.
                saveData = (StartConversationAfterCombatData)value;
                StartAfterRetreat = saveData.StartAfterRetreat;
            }
        }

        protected override IEnumerator PostCombatAction(CombatResult result)
        {
            if (!string.IsNullOrEmpty(saveData.NPCTemplate))
            {
                UnitTemplate template = AssetPathAttribute.AssetPath.Load<UnitTemplate>(saveData.NPCTemplate);
                if (template == null)
                {
                    Debug.Log("Unit template not found, path: " + saveData.NPCTemplate);
                    // A missing template stops the coroutine, so no conversation starts.
                    yield break;
                }
                CombatManager.Instance.AddUnit(template.GetUnit(), template.GetUnitView(), template.PickCharacterMap());
            }
            
            // StartConversationAfterCombatData has a ConversationTitle in its data
            // This should start the conversation and also call the OnConversationEnd function at the end
            saveData.DidStartConversation = true;
            // Registered on the dialogue manager's shared events before the conversation starts;
            // OnConversationEnd removes it after firing the callback.
            DialogueManager.Instance.GetComponent<DialogueSystemEvents>().conversationEvents.onConversationEnd.AddListener(OnConversationEnd);
            DialogueManager.StartConversation(saveData.ConversationTitle, GameManager.Player.transform);

        }

        public void OnConversationEnd(Transform actor)
        {
            if (saveData.DidStartConversation)
            {
                DialogueManager.Instance.GetComponent<DialogueSystemEvents>().conversationEvents.onConversationEnd.RemoveListener(OnConversationEnd);
                _callback.SafeInvoke();
            }
        }
    }
}
