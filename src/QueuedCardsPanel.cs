using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Moves played cards into a row and remembers each card's origin so the last one can be sent
    /// back.
    /// </summary>
    public class QueuedCardsPanel : MonoBehaviour
    {
        public GameObject cardPanelPrefab;
        public float spacing;

        private List<CardPanel> _queuedCards = new List<CardPanel>();
        private List<Rect> _cardPositions = new List<Rect>();
        private float _cardWidth;
        
        void Start()
        {
            // Calculate card width
            RectTransform rt = cardPanelPrefab.transform as RectTransform;
            float aspect = rt.sizeDelta.x / rt.sizeDelta.y;
            RectTransform thisRt = (RectTransform)transform;
            // Queued cards take the container height and keep the prefab's aspect.
            _cardWidth = thisRt.sizeDelta.y * aspect;
        }

        public void QueueCard(CardPanel card)
        {
            // Calculate the position of the new card in the queue.
            float pos = transform.position.x + _queuedCards.Count * (_cardWidth + spacing);
            
            // Add the card and remember where it came from.
            _queuedCards.Add(card);
            Vector2 size = card.GetSize();
            // The origin is stored in world position, in the same order as the cards, so Dequeue
            // can pop both lists together.
            _cardPositions.Add(new Rect(
                card.transform.position.x, card.transform.position.y,
                size.x, size.y));
            
            // Move the card into the queue.
            RectTransform rt = (RectTransform) transform;
            card.Move(new Rect(pos, transform.position.y, _cardWidth, rt.sizeDelta.y), true);
        }

        public void Dequeue()
        {
            // Move the last card back to where it came from.
            if (_queuedCards.Count == 0)
            {
                return;
            }
            
            // Last in, first out: only the most recent card returns.
            _queuedCards[_queuedCards.Count - 1].Move(_cardPositions[_queuedCards.Count - 1],true);
            _queuedCards.RemoveAt(_queuedCards.Count - 1);
            _cardPositions.RemoveAt(_cardPositions.Count - 1);
        }
    }
}
