/*
 * Builds a shuffled deck of every suit and value pair and deals cards from it in order, marking
 * each as hidden or visible.
 */
using System;
using System.Collections.Generic;

namespace PokerGameServer
{
  public class Deck
  {
    Queue<Card> lstShuffled = new Queue<Card>(52);

    public Deck()
    {
      List<Card> cards = new List<Card>(52);
      foreach (CardSuit suit in Enum.GetValues(typeof(CardSuit)))
        for (int val = 2; val <= 14; val++)
          cards.Add(new Card(val, suit));

      while (cards.Count > 0)
      {
        // Each round draws one of the remaining cards, so every order is possible as long as
        // RandomNext returns indexes below its argument.
        int index = Util.RandomNext(cards.Count);
        lstShuffled.Enqueue(cards[index]);
        cards.RemoveAt(index);
      }
    }

    public Card GetCardHidden()
    {
      // Dequeue throws once every card has been dealt.
      var card = lstShuffled.Dequeue();
      card.IsHidden = true;
      return card;
    }

    public Card GetCardVisible()
    {
      var card = lstShuffled.Dequeue();
      card.IsHidden = false;
      return card;
    }
  }
}
