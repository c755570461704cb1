/*
 * Keeps a draw pile and a discard pile of cards. Draws take from the front of the draw pile. A
 * drawn card is in neither list until AddToDiscardPile takes it back. An empty draw pile triggers
 * Shuffle, which first moves the discard pile back.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Derelicts
{
	public class Deck
	{
		List<Card>				_cards;
		List<Card>				_discardPile;
		
		public Deck()
		{
			_cards = new List<Card>();
			_discardPile = new List<Card>();
		}
		
		public Deck( List<Card> initialCards )
		{
			_cards = new List<Card>( initialCards );
			_discardPile = new List<Card>();
		}
		
		public List<Card> Cards
		{
			get
			{
				return _cards;
			}
		}
		
		public int Count
		{
			get
			{
				if ( _cards != null )
				{
					return _cards.Count;
				}
				return 0;
			}
		}
		
		public int DiscardCount
		{
			get
			{
				if ( _discardPile != null )
				{
					return _discardPile.Count;
				}
				return 0;
			}
		}
		
		public bool IsEmpty
		{
			get
			{
				return Count == 0 ;
			}
		}
		
		public void AddCard( Card card )
		{
			_cards.Add( card );
		}
		
		public Card DrawCard()
		{
			// Returns null only when both piles are empty. With 0 cards left and 3 discarded,
			// Shuffle refills the pile with those 3 and the first is drawn.
			if ( _cards.Count == 0 && _discardPile.Count == 0 )
			{
				return null;
			}
			
			if ( _cards.Count == 0 )
			{
				Shuffle();
			}
			
			Card c = _cards[0];
			_cards.RemoveAt(0);
			return c;
		}
		
		public Card DrawCard( int index ){
			// Draws from any position without reshuffling. An index past the end gives null.
			if (_cards.Count <= index) {
				return null;
			}
			Card r = _cards [index];
			_cards.RemoveAt (index);
			return r;

		}

		public Card[] PeekCards( int amount )
		{
			// Returns null instead of an empty array when the pile is empty. The amount is
			// clamped, so asking for 5 of 3 returns 3, and the cards stay in the pile.
			if ( _cards.Count == 0 )
			{
				return null;
			}
			if ( amount > _cards.Count )
			{
				amount = _cards.Count;
			}
			Card[] r = new Card[ amount ];
			for ( int i = 0; i < amount; i++ )
			{
				r[i] = _cards[i];
			}
			return r;
		}
		
		public void AddToDiscardPile( Card card )
		{
			_discardPile.Add( card );
			card.DisableCount = 0;

			card.Enable();
		}
		
		public void ReturnDiscardPileToDeck()
		{
			_cards.AddRange( _discardPile );
			_discardPile.Clear();
		}
		
		public void Shuffle()
		{
			ReturnDiscardPileToDeck();
			
			// http://en.wikipedia.org/wiki/Fisher%E2%80%93Yates_shuffle#The_modern_algorithm
			for ( int i = 0; i < _cards.Count; i++)
			{
				Card tmp = _cards[i];
				// Range excludes its upper bound, so position i may swap with itself or with any
				// later card.
				int swapIndex = Random.Range( i, _cards.Count );
				_cards[i] = _cards[swapIndex];
				_cards[swapIndex] = tmp;
			}
		}
		
		public void DeleteTemporaryCards()
		{
			// A flagged card that is currently drawn is in neither list, so it is untouched.
			_cards.RemoveAll( c=>c.DeleteOnDiscard );
			_discardPile.RemoveAll( c=>c.DeleteOnDiscard );
		}
		
	}
}
