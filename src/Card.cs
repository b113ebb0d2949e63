/*
 * Represents a playing card as a rank number and a suit, parsed from or printed as two-character
 * text such as "Th" and carried in data contracts. Ranks run 2 to 14, with 10 to 14 written T, J,
 * Q, K, A. A failed parse leaves Number or Suit at -1, which IsValid reports. Equality, both as an
 * override and through the explicit comparer, looks only at suit and rank, never at IsHidden or
 * OriginalInput.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PokerGameServer
{
    [Serializable]
    [DataContract]
    public class Card : IEqualityComparer<Card>
    {
        /// <summary>
        /// With EmitDefaultValue off, a zero Number is left out of serialized output, and ToString
        /// shows a zero rank as a hidden card.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public int Number;

        [DataMember(Order = 2)]
        public CardSuit Suit;

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public bool IsHidden;

        public Card()
        {
        }

        public Card(int nb, CardSuit suit)
        {
            Number = nb;
            Suit = suit;
        }

        /// <summary>
        /// Null input, or text that is not two characters after trimming, sets Number to -1 and
        /// leaves Suit unset; otherwise each character is parsed on its own, so " ah " becomes the
        /// ace of hearts.
        /// </summary>
        public Card(string shortNotation)
        {
            OriginalInput = shortNotation;
            if (shortNotation == null)
            {
                Number = -1;
                return;
            }

            shortNotation = shortNotation.Trim();
            if (shortNotation.Length != 2)
            {
                Number = -1;
                return;
            }

            Number = StringToNumber(shortNotation[0]);
            Suit = StringToSuit(shortNotation[1]);
        }

        public string OriginalInput;

        /// <summary>
        /// Splits on spaces and drops empty entries, so "Ah  Kd" gives two cards; bad tokens still
        /// become cards and must be checked with IsValid.
        /// </summary>
        public static List<Card> ParseCards(string shortNotation)
        {
            return shortNotation.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(strCard => new Card(strCard)).ToList();
        }

        public bool IsValid
        {
            get { return (Number != -1) && (Suit != (CardSuit)(-1)); }
        }

        public int DealerValue
        {
            get
            {
                // Rank times ten plus a suit weight orders cards first by rank, then spades 4,
                // hearts 3, diamonds 2, clubs 1: the king of spades gives 134, above the king of
                // hearts at 133.
                int nb = (Number * 10);
                switch (Suit)
                {
                    case CardSuit.Heart:
                        nb += 3;
                        break;
                    case CardSuit.Diamond:
                        nb += 2;
                        break;
                    case CardSuit.Club:
                        nb += 1;
                        break;
                    case CardSuit.Spade:
                        nb += 4;
                        break;
                }
                return nb;
            }
        }

        bool IEqualityComparer<Card>.Equals(Card x, Card y)
        {
            return (x.Suit == y.Suit) && (x.Number == y.Number);
        }

        int IEqualityComparer<Card>.GetHashCode(Card obj)
        {
            // Hashes the display text, so two cards equal by suit and rank always get the same
            // hash.
            return obj.ToString().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            Card c = obj as Card;
            if (c == null) return false;
            return (Suit == c.Suit) && (Number == c.Number);
        }

        public override int GetHashCode()
        {
            // Suit value times 100 plus rank gives each suit and rank pair its own hash while
            // ranks stay below 100.
            return (int)Suit * 100 + Number;
        }

        public string ToStringStandard()
        {
            return string.Format("{0}{1}", NumberToString(), SuitToText());
        }

        public string NumberToString()
        {
            string txt = Number.ToString();
            switch (Number)
            {
                case 10:
                    txt = "T";
                    break;
                case 11:
                    txt = "J";
                    break;
                case 12:
                    txt = "Q";
                    break;
                case 13:
                    txt = "K";
                    break;
                case 14:
                    txt = "A";
                    break;
            }
            return txt;
        }

        public static int StringToNumber(char letter)
        {
            if (Char.IsDigit(letter))
            {
                int value = Int32.Parse(letter.ToString());
                // Only 2 to 9 are taken as digits, so '0' and '1' return -1; ten and ace are
                // reached only through the letters below.
                if (value <= 1 || value > 9)
                    return -1;
                return value;
            }

            // Letters are matched in upper case, so 'k' and 'K' both give 13.
            switch (Char.ToUpper(letter))
            {
                case 'T':
                    return 10;
                case 'J':
                    return 11;
                case 'Q':
                    return 12;
                case 'K':
                    return 13;
                case 'A':
                    return 14;
                default:
                    return -1;
            }
        }

        public string SuitToText()
        {
            switch (Suit)
            {
                case CardSuit.Heart:
                    return "h";
                case CardSuit.Diamond:
                    return "d";
                case CardSuit.Club:
                    return "c";
                case CardSuit.Spade:
                    return "s";
                default:
                    return "?";
            }
        }

        public static CardSuit StringToSuit(char suit)
        {
            switch (Char.ToLowerInvariant(suit))
            {
                case 'h':
                    return CardSuit.Heart;
                case 'd':
                    return CardSuit.Diamond;
                case 'c':
                    return CardSuit.Club;
                case 's':
                    return CardSuit.Spade;
                default:
                    return (CardSuit)(-1);
            }
        }

        /// <summary>
        /// Gives suit symbols for display, while SuitToText gives the letters that StringToSuit
        /// reads back.
        /// </summary>
        public string SuitToString()
        {
            switch (Suit)
            {
                case CardSuit.Heart:
                    return "♥";
                case CardSuit.Diamond:
                    return "♦";
                case CardSuit.Club:
                    return "♣";
                case CardSuit.Spade:
                    return "♠";
                default:
                    return null;
            }
        }

        public override string ToString()
        {
            // No parse produces rank zero, so it prints as a hidden card; an unknown suit adds
            // nothing because SuitToString returns null.
            if (Number == 0)
                return "[Hidden]";
            return NumberToString() + SuitToString();
        }

        /// <summary>
        /// Unlike calling Equals directly, two nulls count as the same and a single null as
        /// different.
        /// </summary>
        public static bool SameValue(Card x, Card y)
        {
            if (x == null && y == null)
                return true;
            if (x == null || y == null)
                return false;
            return x.Equals(y);
        }
    }
}
