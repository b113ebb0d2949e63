namespace PokerGameServer
{
    using System;
    using System.Data.SqlClient;
    using System.Linq;

    /// <summary>
    /// Deposit and Withdrawal redirect to each other when the amount is negative, so a signed
    /// amount goes the right way.
    /// </summary>
    public static class TransferExternal
    {
        public static long Deposit(Member member, long amount, Currency currency, string gatewayId, string gatewayName, int data = 0, AccountType accType = AccountType.Regular)
        {
            if (accType == AccountType.Points) gatewayName = string.Format("[points] {0}", gatewayName); // so transaction are better identified
            // Zero falls through to Withdrawal, which returns 0 without booking anything.
            if (amount <= 0) 
                return TransferExternal.Withdrawal(member, -amount, currency, gatewayId, gatewayName, accType);

            // hadDeposit must be read before this deposit is booked, or the new deposit would
            // count and the first-deposit bonus would never apply.
            var hadDeposit = Sql.DbNullToInt(Sql.ExecuteScalar("select top 1 id from deposits (nolock) where idMember = {1} and currency = {0}", (int)currency, member.Id)) != 0;
            var idTransaction = Transaction.Deposit(member.Id, amount, currency, gatewayId, gatewayName, accType);

            if (!Settings.IsBitcoin) // no free bonus with bitcoin. used to use a special gateway, but now direct deposits have a null gateway...
            {
                Skin skinInfo = Skin.Cache(member.IdSkin);
                // first deposit bonus
                if (accType == AccountType.Regular && amount > skinInfo.FirstDepositBonusMin && !hadDeposit)
                {
                    // bonus is limited to max amount
                    Gift gift = new Gift
                    {
                        AmountTotal = Math.Min(skinInfo.FirstDepositBonusMax, (long)(skinInfo.FirstDepositBonusPercentage * amount)), // has to be withdrawable (bonus used to be non withdrawable, but then there is too much transactions)
                        Currency = currency,
                        Data = data,
                        IdMember = member.Id,
                        Type = GiftType.FirstDeposit,
                    };

                    GiftEx.Create(gift);
                }
            }

            return idTransaction;
        }
        public static long Withdrawal(Member member, long amount, Currency currency, string gatewayId, string gatewayName, AccountType accType)
        {
            // Zero returns here first; otherwise a zero amount would bounce back and forth between
            // Deposit and Withdrawal forever.
            if (amount == 0) return 0;
            if (amount <= 0) 
                return TransferExternal.Deposit(member, -amount, currency, gatewayId, gatewayName, 0, accType);
            

            return Transaction.Withdraw(member.Id, amount, currency, gatewayId, gatewayName, accType);
        }
    }
}
