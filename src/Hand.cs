/*
 * Evaluates poker hands: Analyse pools a hand's own and table cards, picks the strongest category
 * and splits the cards into Best, the cards that make that category, and Breaker, the kickers that
 * fill it up to five. TexasHoldEm and SevenStud are scored directly from all cards, while Omaha
 * builds one TexasHoldEm sub-hand per pair of own cards and set of table cards and keeps the
 * strongest. CompareTo ranks analysed hands by Type and then card by card through Best and
 * Breaker, and FindBestHand, IsBetterThan and SameValueAs all build on it, so Analyse must run
 * before any comparison. ChanceToWin estimates the odds by dealing random completions from the
 * rest of the deck and comparing the simulated hands.
 */
namespace PokerGameServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    public class Hand : IComparable<Hand>
    {
        // List stocking the cards representing the best 5 of player hand
        public List<Card> Best = new List<Card>();

        // List stocking the cards representing the breaker
        public List<Card> Breaker = new List<Card>();

        // Player cards
        public List<Card> PlayerCards = new List<Card>();

        // Public card from table
        public List<Card> PublicCards = new List<Card>();

        public Hand(VariantType variant)
        {
            this.Variant = variant;
        }

        /// <summary>
        /// Number of table cards a simulation fills in: five for every variant except SevenStud,
        /// which deals all cards to the player and so gets zero.
        /// </summary>
        private int MaxNumberPublicCards
        {
            get
            {
                if (this.Variant != VariantType.SevenStud)
                {
                    return 5;
                }

                return 0;
            }
        }

        public VariantType Variant { get; set; }

        public Player Player { get; set; }

        public HandType Type { get; set; }

        public int BreakerUsed { get; set; }

        /// <summary>
        /// Analyse PlayerCards and PublicCards to determine the best Hand
        /// </summary>
        public void Analyse()
        {
            // Both lists are cleared first because AnalyseTexas only appends kickers to Breaker; a
            // Variant matched by no case keeps empty lists and its previous Type.
            this.Best.Clear();
            this.Breaker.Clear();

            switch (this.Variant)
            {
                case VariantType.TexasHoldEm:
                    this.AnalyseTexas();
                    break;

                case VariantType.Omaha:
                case VariantType.Omaha5:
                    this.AnalyseOmaha();
                    break;

                // SevenStud uses Texas for calculation
                case VariantType.SevenStud:
                    this.AnalyseTexas();
                    break;
            }
        }

        #region Texas calcultations

        /// <summary>
        /// Analyse PlayerCards and PublicCards by Texas approach
        /// </summary>
        private void AnalyseTexas()
        {
            // Put player cards in the list of public cards
            List<Card> cardsHand = new List<Card>(this.PlayerCards.Count + this.PublicCards.Count);
            // Own and table cards are pooled because Texas scoring may use any five of them.
            cardsHand.AddRange(this.PlayerCards);
            cardsHand.AddRange(this.PublicCards);

            // Sort cards by number or by color if same number
            cardsHand.Sort(
                (x, y) =>
                    {
                        // Descending Number, with equal numbers ordered by Suit. Every check in
                        // FindHandType and the kicker loop below relies on this order to take the
                        // highest cards first. Example: Kd 9s Kc becomes K K 9.
                        if (x.Number != y.Number)
                        {
                            return y.Number - x.Number;
                        }

                        return x.Suit - y.Suit;
                    });

            // Check straight flush, else flush, else straight, else the cards List
            // will reflect the best 5 cards and if needed cards for the breaker
            this.Type = FindHandType(cardsHand, out this.Best);

            // Complete the breaker if applicable
            int remainingBreaker = 5 - this.Best.Count;

            // Since ordered breaker is already defined
            if (remainingBreaker <= 0)
            {
                // Straights, flushes, full houses and straight flushes already hold five cards, so
                // no kicker is added.
                return;
            }

            // Kickers are the highest cards not already in Best, taken in sorted order until Best
            // and Breaker together hold five. Example: a pair of kings among seven cards gives
            // Best K K and Breaker the next three highest cards; a high-card hand has one card in
            // Best and gets four kickers. Contains relies on Card equality to skip the cards used
            // in Best.
            foreach (Card card in cardsHand)
            {
                if (this.Best.Contains(card))
                {
                    continue;
                }

                this.Breaker.Add(card);
                remainingBreaker--;

                if (remainingBreaker == 0)
                {
                    break;
                }
            }
        }
        #endregion

        #region Omaha calcultations

        /// <summary>
        /// Analyse PlayerCards and PublicCards by Omaha approach
        /// </summary>
        private void AnalyseOmaha()
        {
            // From all player cards select all cards duo
            List<IEnumerable<Card>> combinations = Combinator.Combinations(this.PlayerCards, 2).ToList();

            // Create all hands for check while considering also the combinations of table cards
            List<Hand> hands = new List<Hand>();

            // Omaha takes exactly two own cards and three table cards; with a three-card board all
            // three are used, and with fewer than three every table card is used.
            int nbTableCardsToTake = Math.Min(3, this.PublicCards.Count);
            foreach (IEnumerable<Card> commonTableCardSeriesEnum in Combinator.Combinations(this.PublicCards, nbTableCardsToTake))
            {
                var commonTableCardSeries = commonTableCardSeriesEnum.ToList();
                foreach (var playerCardDuo in combinations)
                {
                    // Each sub-hand is scored as TexasHoldEm, so its cards are just the chosen two
                    // plus the chosen table cards. The table list is shared by all sub-hands of
                    // one set, which analysis only reads.
                    Hand handSeries = new Hand(VariantType.TexasHoldEm);
                    handSeries.PlayerCards = playerCardDuo.ToList();
                    handSeries.PublicCards = commonTableCardSeries;
                    hands.Add(handSeries);
                }
            }

            // Sub-hands are analysed in parallel; each one writes only its own Type, Best and
            // Breaker.
            Parallel.ForEach(hands, hs => hs.Analyse());

            Hand best = FindBestHand(hands);
            if (best != null)
            {
                this.Type = best.Type;
                // The winning sub-hand's lists are taken over by reference.
                this.Best = best.Best;
                this.Breaker = best.Breaker;
            }
            else
            {
                // Reached only when no sub-hand was built, because FindBestHand returns null just
                // for an empty sequence; Best and Breaker then stay empty after the clearing in
                // Analyse.
                this.Type = HandType.High;
                ExceptionLog.Log(
                    "Unable to analyses player card for Omaha " + string.Join(", ", combinations),
                    new Exception(),
                    false);
            }
        }

        /// <summary>
        /// Returns the hand CompareTo ranks first. On ties the earliest hand is kept, and an empty
        /// sequence gives null. Relies on Type, Best and Breaker already being set by Analyse.
        /// </summary>
        public static Hand FindBestHand(IEnumerable<Hand> hands)
        {
            Hand best = null;
            foreach (Hand hand in hands)
            {
                if (best == null)
                {
                    best = hand;
                }
                else
                {
                    if (hand.CompareTo(best) < 0)
                    {
                        best = hand;
                    }
                }
            }

            return best;
        }

        #endregion

        #region Find hand best cards

        /// <summary>
        /// Find the best type of hand with the tables castds
        /// </summary>
        /// <param name="cards">
        /// Cards already sorted in descending number
        /// </param>
        /// <returns>
        /// List of the best card hand
        /// </returns>
        private static HandType FindHandType(IList<Card> cards, out List<Card> best)
        {
            // Type starts at High and is raised as groups of equal numbers are found; best is a
            // fresh list that replaces the caller's Best field through out.
            HandType type = HandType.High;
            best = new List<Card>(5);

            // Find if Straight Flush
            bool check = CheckStraightFlush(cards, best);
            // Straight flush, flush and straight are tested before equal-number groups. With seven
            // or fewer cards a flush or straight cannot be made alongside four of a kind or a full
            // house, so no stronger group is missed. A failed check leaves best empty for the scan
            // below.
            if (check)
            {
                return HandType.StraightFlush;
            }

            // Find Flush
            check = CheckFlush(cards, best);
            if (check)
            {
                return HandType.Flush;
            }

            // Find Straight
            check = CheckStraight(cards, best);
            if (check)
            {
                return HandType.Straight;
            }

            // Test for duplicate cards
            Dictionary<int, int> duplicateChecker = new Dictionary<int, int>(cards.Count);
            // Counts the cards of each Number. Example: K K 9 9 9 4 2 gives K→2, 9→3, 4→1 and 2→1.
            foreach (Card card in cards)
            {
                if (duplicateChecker.ContainsKey(card.Number))
                {
                    duplicateChecker[card.Number]++;
                }
                else
                {
                    duplicateChecker.Add(card.Number, 1);
                }
            }

            // Numbers are scanned from 14 down to 2, so the higher group of each kind is taken
            // first. A number with no cards reads a count of zero from TryGetValue and matches no
            // branch.
            for (int i = 14; i >= 2; i--)
            {
                int nbCards;
                duplicateChecker.TryGetValue(i, out nbCards);

                if (nbCards == 4)
                {
                    // Four of a kind returns at once: any higher pair or three gathered so far is
                    // discarded and only the four cards are kept, and AnalyseTexas adds the
                    // kicker.
                    best.Clear();
                    // Found it.
                    foreach (Card card in cards)
                    {
                        if (card.Number == i)
                        {
                            best.Add(card);
                        }
                    }

                    return HandType.FourOfaKind;
                }
                else if (nbCards == 3)
                {
                    type = HandType.Tripple;
                    // The first three found fills Best; a higher pair found earlier is handled in
                    // the branch below instead.
                    if (best.Count == 0)
                    {
                        foreach (Card card in cards)
                        {
                            if (card.Number == i)
                            {
                                best.Add(card);
                                if (best.Count == 3)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else if (best.Count == 2 || best.Count == 3 || best.Count == 4)
                    {
                        // With two pairs already held, the lower pair is dropped so that the three
                        // and the higher pair make a full house.
                        if (best.Count == 4)
                        {
                            best.RemoveRange(2, 2);
                        }

                        // isPart1 is true when Best holds one pair, so the three is inserted in
                        // front and Best reads three then pair. When Best already holds a higher
                        // three, the lower three supplies only two cards at the end. Example: K K
                        // 9 9 9 gives 9 9 9 K K; A A A 7 7 7 gives A A A 7 7.
                        bool isPart1 = best.Count == 2;
                        foreach (Card card in cards)
                        {
                            if (card.Number == i)
                            {
                                if (isPart1)
                                {
                                    best.Insert(0, card);
                                }
                                else
                                {
                                    best.Add(card);
                                }

                                if (best.Count == 5)
                                {
                                    return HandType.FullHouse;
                                }
                            }
                        }
                    }
                }
                else if (nbCards == 2)
                {
                    // This also stops two pair from growing past four cards when three pairs
                    // occur. Example: A A 8 8 3 3 keeps A A 8 8, and the threes stay available to
                    // Breaker.
                    if (best.Count == 4 || best.Count == 5)
                    {
                        // Already two pairs or full house, no more pair needed
                        continue;
                    }

                    // A pair raises High to Pair, Pair to TwoPair and Tripple to FullHouse; its
                    // cards are appended after those already in Best, so higher groups come first.
                    switch (type)
                    {
                        case HandType.High:
                            type = HandType.Pair;
                            break;
                        case HandType.Pair:
                            type = HandType.TwoPair;
                            break;
                        case HandType.Tripple:
                            type = HandType.FullHouse;
                            break;
                    }

                    foreach (Card card in cards)
                    {
                        if (card.Number == i)
                        {
                            best.Add(card);
                        }
                    }
                }
            }

            // With no group found, Best holds only the highest card and AnalyseTexas adds four
            // kickers; an empty card list leaves Best empty and Type High.
            if (best.Count == 0)
            {
                if (cards.Any())
                {
                    best.Add(cards[0]);
                }
            }

            return type;
        }

        /// <summary>
        /// Each card in turn, highest first, is tried as the top of a run: the inner loop looks for
        /// the four numbers below it in the same suit, and any gap ends that start. The first
        /// complete run is the highest one and is left in the list; on failure the list is cleared.
        /// </summary>
        private static bool CheckStraightFlush(IList<Card> cards, List<Card> cardsStraightFlush)
        {
            if (cards.Count < 5)
            {
                return false;
            }

            for (int i = 0; i < cards.Count - 3; i++)
            {
                Card seriesStart = cards[i];

                cardsStraightFlush.Clear();
                for (int j = 1; j < 5; j++)
                {
                    // NormalizedCard turns 1 into 14, so a run starting at 5 looks for 4, 3, 2 and
                    // then 14, and finds 5 4 3 2 14 as the lowest straight, with the 5 first so it
                    // compares as five-high.
                    Card c = cards.FirstOrDefault(c1 => (c1.Number == NormalizedCard(seriesStart.Number - j) && c1.Suit == seriesStart.Suit));
                    if (c == null)
                    {
                        break;
                    }

                    // The start card is added only once the first lower card is found, so a start
                    // with no neighbour leaves the list empty.
                    if (cardsStraightFlush.Count == 0)
                    {
                        cardsStraightFlush.Add(seriesStart);
                    }

                    cardsStraightFlush.Add(c);
                }

                if (cardsStraightFlush.Count >= 5)
                {
                    return true;
                }
            }

            cardsStraightFlush.Clear();
            return false;
        }

        private static bool CheckStraight(IList<Card> cards, List<Card> cardsStraight)
        {
            if (cards.Count < 5)
            {
                return false;
            }

            for (int i = 0; i < cards.Count - 3; i++)
            {
                Card seriesStart = cards[i];

                cardsStraight.Clear();
                for (int j = 1; j < 5; j++)
                {
                    // Same search as CheckStraightFlush without the suit test; FirstOrDefault
                    // takes the first card of each number in sorted order when there are
                    // duplicates.
                    Card c =
                        cards.FirstOrDefault(
                            c1 => (c1.Number == NormalizedCard(seriesStart.Number - j)));

                    if (c == null)
                    {
                        break;
                    }

                    if (cardsStraight.Count == 0)
                    {
                        cardsStraight.Add(seriesStart);
                    }

                    cardsStraight.Add(c);
                }

                if (cardsStraight.Count >= 5)
                {
                    return true;
                }
            }

            cardsStraight.Clear();
            return false;
        }

        /// <summary>
        /// Maps 1 to 14, the highest number, so that card can also end a run that starts at 5;
        /// every other value passes through unchanged and values below 1 match no card.
        /// </summary>
        private static int NormalizedCard(int number)
        {
            if (number == 1)
            {
                return 14;
            }

            return number;
        }

        /// <summary>
        /// Counts cards per suit and, for the first suit reached with at least five, keeps its
        /// first five cards in sorted order, which are its five highest. With seven or fewer cards
        /// at most one suit can reach five. Returns false with flushCards untouched when no suit
        /// does.
        /// </summary>
        private static bool CheckFlush(IList<Card> cards, List<Card> flushCards)
        {
            Dictionary<CardSuit, int> counters = new Dictionary<CardSuit, int>();
            foreach (Card card in cards)
            {
                if (counters.ContainsKey(card.Suit))
                {
                    counters[card.Suit]++;
                }
                else
                {
                    counters.Add(card.Suit, 1);
                }
            }

            foreach (CardSuit type in counters.Keys)
            {
                if (counters[type] >= 5)
                {
                    flushCards.Clear();
                    foreach (Card card in cards)
                    {
                        if (card.Suit != type)
                        {
                            continue;
                        }

                        flushCards.Add(card);
                        if (flushCards.Count == 5)
                        {
                            break;
                        }
                    }

                    return true;
                }
            }

            return false;
        }
        #endregion

        #region IComparable implementation
        /// <summary>
        /// IComparable is implemented explicitly and forwards to the private CompareTo, so an
        /// ascending sort with it puts the strongest hand first.
        /// </summary>
        int IComparable<Hand>.CompareTo(Hand other)
        {
            return this.CompareTo(other);
        }
        #endregion

        /// <summary>
        /// Compare with other hand
        /// </summary>
        /// <param name="other">
        /// Other hand
        /// </param>
        /// <returns>
        /// True if this Hand is better than other hand
        /// </returns>
        public bool IsBetterThan(Hand other)
        {
            return this.CompareTo(other) < 0;
        }

        /// <summary>
        /// Compare with other hand
        /// </summary>
        /// <param name="other">
        /// Other hand
        /// </param>
        /// <returns>
        /// Negative if this Hand is better than other hand,
        /// positive if this Hand is worse than other hand
        /// </returns>
        private int CompareTo(Hand other)
        {
            // The same instance is equal at once, without touching BreakerUsed.
            if (this == other)
            {
                return 0;
            }

            if (this.Type != other.Type)
            {
                // A different Type decides alone, and the larger underlying value ranks first.
                // Example: this.Type 3 against other.Type 1 gives -2, so this hand is better.
                return other.Type - this.Type;
            }

            // Count total number of cards for both hands
            int nbCards = this.Best.Count + this.Breaker.Count;
            // Otherwise cards are compared position by position, Best first and then Breaker, and
            // the first differing Number decides; the number of positions comes from this hand's
            // lists.
            for (int i = 0; i < nbCards; i++)
            {
                Card c1;
                if (i < this.Best.Count)
                {
                    c1 = this.Best[i];
                }
                else
                {
                    c1 = this.Breaker[i - this.Best.Count];
                    // Reaching a kicker records in BreakerUsed how many kickers the comparison has
                    // looked at, for ToStringDebug, so comparing changes both hands. Example: two
                    // pairs of kings whose first kickers tie and whose second kickers differ both
                    // end with BreakerUsed 2.
                    this.BreakerUsed = (1 + (i - this.Best.Count));
                }

                Card c2;
                if (i < other.Best.Count)
                {
                    c2 = other.Best[i];
                }
                else
                {
                    c2 = other.Breaker[i - other.Best.Count];
                    other.BreakerUsed = (1 + (i - other.Best.Count));
                }

                if (c1.Number != c2.Number)
                {
                    // The higher number gives a negative result, meaning this hand wins. Suits
                    // never count, and equal numbers at every position give zero, a tie.
                    return c2.Number - c1.Number;
                }
            }

            return 0;
        }

        /// <summary>
        /// Compares this hand value with other hand and returns true if same hand has same value
        /// </summary>
        /// <param name="h2">
        /// Other hand
        /// </param>
        /// <returns>
        /// True if same hand has same value
        /// </returns>
        public bool SameValueAs(Hand h2)
        {
            // The simulation uses this to count a tie with the strongest hand as a win.
            return this.CompareTo(h2) == 0;
        }

        #region ChanceToWin
        /// <summary>
        /// Approximate player chances to win by running up to 1000 random simulations
        /// </summary>
        /// <param name="nbPlayers">
        /// Number of player active on this table
        /// </param>
        /// <returns>
        /// The chance to win in percent
        /// </returns>
        public double ChanceToWin(int nbPlayers, double maxTime = 1)
        {
            Random rnd = new Random();

            // Alone at the table always wins
            if (nbPlayers < 2)
            {
                // The result is a fraction, not a percentage: 1 here, otherwise winCount over
                // totalCount, between 0 and 1.
                return 1;
            }

            List<Card> remainingCards = new List<Card>();
            // Rebuilds the deck as numbers 2 to 14 in each suit, leaving out the cards this hand
            // already knows; Contains relies on Card equality to match the new Card objects.
            foreach (CardSuit suit in Enum.GetValues(typeof(CardSuit)))
            {
                for (int number = 2; number <= 14; number++)
                {
                    Card card = new Card(number, suit);
                    if (this.PlayerCards.Contains(card) || this.PublicCards.Contains(card))
                    {
                        continue;
                    }

                    remainingCards.Add(card);
                }
            }

            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            int totalCount = 0;
            int winCount = 0;

            // Try simulations
            while (true)
            {
                // At least one simulation always runs. The loop stops after 1000 runs or, checked
                // after each run, once maxTime seconds have passed. Example: at 5 ms per run and
                // maxTime 1, about 200 runs are made.
                if (this.WouldThisHandWin(nbPlayers, remainingCards, rnd))
                {
                    winCount++;
                }

                totalCount++;

                if (totalCount >= 1000)
                {
                    break;
                }

                if (sw.Elapsed.TotalSeconds > maxTime)
                    break;
            }

            return (double)winCount / totalCount;
        }
        #endregion

        #region Private ChanceToWin
        private bool WouldThisHandWin(int nbPlayers, IEnumerable<Card> cards, Random rnd)
        {
            // Stack of random cards to go on the table
            Stack<Card> randomCardList = new Stack<Card>();

            // Build hands for the number of players on the table at random
            List<Card> shuffledCards = new List<Card>(cards);
            // Each pick removes a random card from the copy and pushes it, giving a shuffled stack
            // that deals without repeats.
            while (shuffledCards.Count > 0)
            {
                int cardIndex = rnd.Next(shuffledCards.Count);
                randomCardList.Push(shuffledCards[cardIndex]);
                shuffledCards.RemoveAt(cardIndex);
            }

            // Complete remaining cards of the player and of the board if some unknonw
            int nbCards = VariantTypeUtil.NbCards(this.Variant);

            // 1. create hand of player
            var hand = new Hand(this.Variant);
            hand.PlayerCards = new List<Card>(this.PlayerCards);
            hand.PublicCards = new List<Card>(this.PublicCards);

            // Auto complete player public cards
            while (hand.PublicCards.Count < this.MaxNumberPublicCards)
            {
                // Table cards are dealt first, up to five or none for SevenStud, then own cards up
                // to the variant's count from VariantTypeUtil.NbCards.
                hand.PublicCards.Add(randomCardList.Pop());
            }
            
            // Auto complete hand cards
            while (hand.PlayerCards.Count < nbCards)
            {
                hand.PlayerCards.Add(randomCardList.Pop());
            }

            hand.Analyse();

            var hands = new List<Hand>();
            hands.Add(hand);

            // 2. create all hands of other player, as many as the deck holds (eight Seven Stud
            // players need more cards than it has)
            for (int i = 1; i < nbPlayers && randomCardList.Count >= nbCards; i++)
            {
                var other = new Hand(this.Variant);

                // Auto complete hand cards
                while (other.PlayerCards.Count < nbCards)
                {
                    other.PlayerCards.Add(randomCardList.Pop());
                }

                // Every opponent shares this hand's table list, so all hands are judged on the
                // same board.
                other.PublicCards = hand.PublicCards;
                other.Analyse();
                hands.Add(other);
            }

            Hand best = FindBestHand(hands);
            // The hand wins whenever it equals the strongest one, which includes being that hand
            // and ties.
            return hands[0].SameValueAs(best);
        }
        #endregion

        #region ToString
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Shows Type followed by the Best cards only; kickers are left out.
            sb.Append(this.Type.ToString() + " ");

            foreach (Card card in this.Best)
            {
                sb.Append(" " + card);
            }

            return sb.ToString();
        }

        public string ToStringDebug()
        {
            StringBuilder sb = new StringBuilder();

            foreach (Card card in this.PlayerCards)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" ");
                }

                sb.Append(card);
            }
            sb.Append(" - ");

            foreach (Card card in this.PublicCards)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" ");
                }

                sb.Append(card);
            }
            // Pads the cards column to 30 characters; a longer text is left as it is.
            sb.Insert(sb.Length, " ", Math.Max(0, 30 - sb.Length));

            sb.Append(" " + this.Type.ToString().PadRight(9) + " ");

            foreach (Card card in this.Best)
            {
                sb.Append(" " + card);
            }
            // Pads through the Best cards to column 70 so that the breaker list lines up; a longer
            // text is left as it is.
            sb.Insert(sb.Length, " ", Math.Max(0, 70 - sb.Length));

            // Add breakers
            if (this.BreakerUsed > 0)
            {
                sb.Append(" Breaker: ");

                for (int i = 0; i < this.BreakerUsed; i++)
                {
                    sb.Append(" " + this.Breaker[i]);
                }
            }

            return sb.ToString();
        }
        #endregion
    }
}
