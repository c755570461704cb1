// Stand-in for the Dialogue System's DialogueSystemEvents: turns the conversation and quest messages into UnityEvents.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace PixelCrushers.DialogueSystem
{
    [Serializable] public class TransformEvent : UnityEvent<Transform> { }
    [Serializable] public class StringEvent : UnityEvent<string> { }
    [Serializable] public class SubtitleEvent : UnityEvent<Subtitle> { }
    [Serializable] public class ResponsesEvent : UnityEvent<Response[]> { }
    [Serializable] public class QuestEntryEvent : UnityEvent<string, int> { }

    /// <summary>Put on the Dialogue Manager object, which receives the conversation and quest messages.</summary>
    public class DialogueSystemEvents : MonoBehaviour
    {
        [Serializable]
        public class ConversationEvents
        {
            public TransformEvent onConversationStart = new TransformEvent();
            public TransformEvent onConversationEnd = new TransformEvent();
            public TransformEvent onConversationCancelled = new TransformEvent();
            public SubtitleEvent onConversationLine = new SubtitleEvent();
            public SubtitleEvent onConversationLineEnd = new SubtitleEvent();
            public ResponsesEvent onConversationResponseMenu = new ResponsesEvent();
        }

        [Serializable]
        public class QuestEvents
        {
            public StringEvent onQuestStateChange = new StringEvent();
            public QuestEntryEvent onQuestEntryStateChange = new QuestEntryEvent();
            public UnityEvent onQuestTrackingEnabled = new UnityEvent();
        }

        public ConversationEvents conversationEvents = new ConversationEvents();
        public QuestEvents questEvents = new QuestEvents();

        public void OnConversationStart(Transform actor) => conversationEvents.onConversationStart.Invoke(actor);
        public void OnConversationEnd(Transform actor) => conversationEvents.onConversationEnd.Invoke(actor);
        public void OnConversationCancelled(Transform actor) => conversationEvents.onConversationCancelled.Invoke(actor);
        public void OnConversationLine(Subtitle subtitle) => conversationEvents.onConversationLine.Invoke(subtitle);
        public void OnConversationLineEnd(Subtitle subtitle) => conversationEvents.onConversationLineEnd.Invoke(subtitle);
        public void OnConversationResponseMenu(Response[] responses) => conversationEvents.onConversationResponseMenu.Invoke(responses);
        public void OnQuestStateChange(string questName) => questEvents.onQuestStateChange.Invoke(questName);
        public void OnQuestEntryStateChange(string questName, int entryNumber) => questEvents.onQuestEntryStateChange.Invoke(questName, entryNumber);
    }
}
