/*
 * Converts between stored integer amounts and text for each Currency. Amounts are longs in a
 * per-currency smallest unit set by Multiplier, so parsing multiplies and formatting divides.
 * DisplayDecimal and the FormatingMode flags decide how the divided value is printed, and
 * FormatNumberWithUnit adds the currency sign or suffix. It also rounds game amounts and looks up
 * localized currency names and payout positions through PokerGame.Dic.
 */
namespace PokerGameServer
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;

    public static class Formatting
    {
        #region Public Methods and Operators

        public static string FormatPercentage(decimal percent)
        {
            return FormatPercentage((double)percent);
        }

        public static string FormatPercentage(double percent)
        {
            // Turns a fraction into percent text using the current culture, e.g. 0.25 gives "25";
            // ParsePercentage below reverses this.
            return (percent * 100).ToString();
        }

        public static double ParsePercentage(string input)
        {
            return Utility.StrToDouble(input) / 100;
        }



        public static long ParseNumber(string strAmount, Currency currency)
        {
            return ParseNumber(Utility.StrToDouble(strAmount), currency);
        }

        public static long ParseNumber(double amount, Currency currency)
        {
            // The cast truncates toward zero: 1.23456 USD times 10000 is 12345.6, which is stored
            // as 12345.
            return (long)(amount * Multiplier(currency));
        }

        /// <summary>
        /// Number of decimals shown in normal formatting; Bitcoin's 5 matches its 100000
        /// multiplier.
        /// </summary>
        public static int DisplayDecimal(Currency currency)
        {
            switch (currency)
            {
                case Currency.IndianRupee:
                case Currency.TDS:
                case Currency.Chip:
                case Currency.Tournament:
                case Currency.Points:
                    return 0;

                case Currency.Bitcoin:

                    return 5;

                default:
                    return 2;
            }
        }

        /// <summary>
        /// Units per whole currency: 100 for rupee and TDS, 100000 for Bitcoin, 1 for tournament
        /// chips and points, and 10000 for every other currency, Chip and USD included.
        /// </summary>
        public static long Multiplier(Currency currency)
        {
            switch (currency)
            {
                case Currency.IndianRupee:
                case Currency.TDS:
                    return 100;
                case Currency.Bitcoin:
                    return 100000;
                case Currency.Tournament:
                case Currency.Points:
                    return 1;
            }

            return 10000;
        }

        /// <summary>
        /// Returns the step that game amounts are rounded to, not a count of decimals; unlisted
        /// currencies get 100.
        /// </summary>
        public static int GameRoundingNbDecimal(Currency currency)
        {
            switch (currency)
            {
                case Currency.IndianRupee:
                case Currency.TDS:
                case Currency.Chip:
                    return 100;
                case Currency.Tournament:
                case Currency.Bitcoin:
                    return 1;
                case Currency.Points:
                    return 1;
            }

            return 100;
        }

        /// <summary>
        /// Truncates toward zero to a multiple of the step, so in USD 123456 becomes 123400 and
        /// -150 becomes -100. Tournament games and a step of 1 leave the value unchanged.
        /// </summary>
        public static long GameRounding(Currency currency, bool isTournament, long value)
        {
            if (isTournament)
            {
                return value;
            }

            int rounding = GameRoundingNbDecimal(currency);
            if (rounding == 1)
            {
                return value;
            }
            return (value / rounding) * rounding;
        }

        /// <summary>
        /// When the dictionary exists it wins, with keys like CurrencyUSD; the fallback names cover
        /// six currencies and the rest print the enum name.
        /// </summary>
        public static string FormatCurrency(Currency currency)
        {
            if (PokerGame.Dic.Exist)
                return PokerGame.Dic.Get("Currency" + currency);
            switch (currency)
            {
                case Currency.PlayMoney:
                    return "Play Money";
                case Currency.USD:
                    return "United State Dollars";
                case Currency.IndianRupee:
                    return "Indian Rupees";
                case Currency.TDS:
                    return "TDS";
                case Currency.Bitcoin:
                    return "milibitcoin";
                case Currency.Chip:
                    return "Chip";
            }

            return currency.ToString();
        }

        /// <summary>
        /// Throws for any currency without a code here, such as Points, Tournament or PlayMoney.
        /// </summary>
        public static string CurrencyIsoCode(Currency currency)
        {
            switch (currency)
            {
                case Currency.USD:
                    return "USD";
                case Currency.IndianRupee:
                    return "INR";
                case Currency.TDS:
                    return "TDS";
                case Currency.Euro:
                    return "EUR";
                case Currency.Bitcoin:
                    return "mBTC";
                case Currency.Chip:
                    return "CHIP";
            }

            throw new Exception(string.Format("Currency {0} not supported", currency));
        }

        public static string FormatNumber(long amount, Currency currency, bool smart = false)
        {
            // Without smart, only large values are rounded; SmartMode also hides the decimals of
            // whole amounts.
            return FormatNumber(amount, currency, smart ? SmartMode : FormatingMode.RoundBigNumber);
        }

        /// <summary>
        /// Returns null for zero unless DisplayZero is set. USD examples: 12345678 is 1234.5678,
        /// which rounds to "1,235"; 12500 gives "1.25"; 5 is 0.0005, shown with four decimals as
        /// "0.0005" because two decimals would show 0.
        /// </summary>
        public static string FormatNumber(long amountRaw, Currency currency, FormatingMode mode)
        {
            var ci = CultureInfo.InvariantCulture;
            if (amountRaw == 0 && !mode.HasFlag(FormatingMode.DisplayZero))
            {
                return null;
            }

            double amount = amountRaw / (double)Multiplier(currency);

            // Values of 1000 units or more lose their fraction and are then printed without
            // decimals.
            if (mode.HasFlag(FormatingMode.RoundBigNumber) && Math.Abs(amount) >= 1000)
            {
                amount = Math.Round(amount);
                mode |= FormatingMode.SkipDecimalIfZero;
            }

            if (mode.HasFlag(FormatingMode.SkipDecimalIfZero) && amount == Math.Round(amount))
            {
                return amount.ToString("n0", ci);
            }

            // Values under 0.1 that two decimals would change get more digits, unless
            // DoNotDisplayFraction is set.
            if (!mode.HasFlag(FormatingMode.DoNotDisplayFraction) && Math.Abs(amount) < 0.1 && amount != 0 && amount != System.Math.Round(amount, 2))
            {
                if (currency == Currency.Bitcoin)
                {
                    return RemoveEnding0(amount.ToString("n5", ci));
                }
                return amount.ToString("n4", ci);
            }

            int decimalLength = DisplayDecimal(currency);
            string str = amount.ToString("n" + decimalLength, ci);

            if (mode.HasFlag(FormatingMode.Pad))
            {
                // Adds one space for each decimal missing up to four: two spaces for 2 decimals,
                // none for Bitcoin's 5.
                str += new string(' ', Math.Max(0, 4 - decimalLength));
            }

            if (currency == Currency.Bitcoin)
            {
                // Bitcoin drops trailing zeros, so 1.50000 becomes 1.5 and 2.00000 becomes 2. Its
                // strings on this path always contain a decimal point, so zeros before the point
                // are not trimmed.
                str = RemoveEnding0(str);
            }
            return str;
        }

        private static string RemoveEnding0(string input)
        {
            return input.TrimEnd(new char[] { '0' }).TrimEnd(new char[] { '.' });
        }

        /// <summary>
        /// A negative amount recurses on its absolute value behind a minus, so -12500 USD gives
        /// "-$1.25". Euro, rupee, TDS and the default case use a prefix sign; Points and Bitcoin
        /// add a suffix; Chip, Tournament and PlayMoney show the number alone.
        /// </summary>
        public static string FormatNumberWithUnit(long amount, Currency currency, FormatingMode mode = FormatingMode.RoundBigNumber)
        {
            if (amount == 0 && !mode.HasFlag(FormatingMode.DisplayZero))
            {
                return null;
            }

            if (amount < 0)
            {
                return "-" + FormatNumberWithUnit(-amount, currency, mode);
            }

            switch (currency)
            {
                case Currency.Euro:
                    return "€" + Formatting.FormatNumber(amount, currency, mode);
                case Currency.IndianRupee:
                case Currency.TDS:
                    return "Rs" + Formatting.FormatNumber(amount, currency, mode);
                case Currency.Chip:
                    return "" + Formatting.FormatNumber(amount, currency, mode);
                case Currency.Tournament:
                    return "" + Formatting.FormatNumber(amount, currency, mode);
                case Currency.Points:
                    return "" + Formatting.FormatNumber(amount, currency, mode) + " pts";
                case Currency.PlayMoney:
                    return "" + Formatting.FormatNumber(amount, currency, mode);
                case Currency.Bitcoin:
                    return "" + Formatting.FormatNumber(amount, currency, mode) + " mBTC";
                default:
                    return "$" + Formatting.FormatNumber(amount, currency, mode);
            }
        }

        /// <summary>
        /// Positions 1 to 10 use localized keys; any other position, such as 11 or 0, becomes "#11"
        /// or "#0".
        /// </summary>
        public static string Order(int iPosition)
        {
            string str;
            switch (iPosition)
            {
                case 1:
                    str = PokerGame.Dic.Get("PayoutFirst");
                    break;

                case 2:
                    str = PokerGame.Dic.Get("PayoutSecond");
                    break;

                case 3:
                    str = PokerGame.Dic.Get("PayoutThird");
                    break;

                case 4:
                    str = PokerGame.Dic.Get("PayoutFourth");
                    break;

                case 5:
                    str = PokerGame.Dic.Get("PayoutFifth");
                    break;

                case 6:
                    str = PokerGame.Dic.Get("PayoutSixth");
                    break;

                case 7:
                    str = PokerGame.Dic.Get("PayoutSeventh");
                    break;

                case 8:
                    str = PokerGame.Dic.Get("PayoutEight");
                    break;

                case 9:
                    str = PokerGame.Dic.Get("PayoutNinth");
                    break;

                case 10:
                    str = PokerGame.Dic.Get("PayoutTenth");
                    break;

                default:
                    str = "#" + iPosition;
                    break;
            }
            return str;
        }
        #endregion

        /// <summary>
        /// Fixed English labels for five account types; any other value prints its enum name.
        /// </summary>
        public static string FormatAccount(AccountType accountType)
        {
            switch (accountType)
            {
                case AccountType.CashAvailable: return "Available";
                case AccountType.CashOnTable: return "On Table";
                case AccountType.CashOnHold: return "On Hold";
                case AccountType.CashIncome: return "Income";
                case AccountType.PointsToUnlock: return "Points";
            }
            return accountType.ToString();
        }

        /// <summary>
        /// Decimal division keeps the exact value, e.g. 12500 USD gives 1.25.
        /// </summary>
        public static decimal FormatNumberAjax(long amount, Currency currency)
        {
            return (decimal)amount / Formatting.Multiplier(currency);
        }

        /// <summary>
        /// The flags FormatNumber uses when smart is true.
        /// </summary>
        public static FormatingMode SmartMode = FormatingMode.SkipDecimalIfZero | FormatingMode.RoundBigNumber;
    }
}
