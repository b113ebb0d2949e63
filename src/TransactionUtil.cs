/*
 * Turns the outcome of a finished cash-game hand or a finished tournament into one list of
 * TransactionLine entries, then hands that list to Transaction.Process in a single call. Alongside
 * the lines it records per-player statistics through AggregateData. HandResult debits each
 * player's bet from the in-play account, splits the rake through Transaction.SplitAmount, credits
 * winnings and updates the live session gain. TournamentEnd first fixes prizes and exit dates,
 * then writes the tournament row. It then builds lines for rebuys and add-ons, satellite entries,
 * prizes, house fees and leftover, and inserts one standings row per player. Finally it balances
 * the list against the house account.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace PokerGameServer
{
    public static class TransactionUtil
    {
        /// <summary>
        /// Transaction at the end of hand, separate transaction in many transaction lot of 10
        /// </summary>
        public static void HandResult(Table table)
        {
            // The table's currency is used for every line of the hand, and it is also the key into
            // each connection's GainThisSession.
            Currency currency = table.SummaryRing.Currency;
            var transactions = new List<TransactionLine>();
            // Remove bet
            foreach (Player player in table.PlayersPlaying)
            {
                // A player with no chips in the pot is skipped for this whole loop, including the
                // session gain and aggregate updates below; any winnings are still credited by the
                // second loop.
                if (player.MoneyBidTotal == 0)
                    continue;
                // An unknown member throws before Transaction.Process is reached, so none of the
                // hand's lines are processed.
                Member member = Member.Cache(player.Id);
                if (member == null)
                    throw new Exception("Cannot find member " + player);
                // The negative amount takes the total bet out of the member's MoneyInPlay account,
                // and Data ties the line to this hand number.
                var line = new TransactionLine
                {
                    Amount = -player.MoneyBidTotal,
                    Type = TransactionLineType.HandBet,
                    IdAccount = Account.GetIdAccount(member.Id, currency, AccountType.MoneyInPlay),
                    IdMember = member.Id,
                    IdTrust = member.IdTrust,
                    Data = table.HandNumber,
                };
                transactions.Add(line);
                // The connection is null when the player is not currently connected, and then the
                // session gain and the HTML5 rake statistic are not updated.
                MemberConnection connection = PokerEngine.Current.GetMember(player.Id);
                if (connection != null)
                {
                    long currentGain;
                    // The session gain is a net figure. For example, a previous gain of 500 with a
                    // bet of 200 and a win of 350 becomes 500 - 200 + 350 = 650.
                    if (connection.GainThisSession.TryGetValue(currency, out currentGain))
                        connection.GainThisSession[currency] = currentGain - player.MoneyBidTotal + player.MoneyWon;
                    else
                        connection.GainThisSession.TryAdd(currency, -player.MoneyBidTotal + player.MoneyWon);
                    // Rake is counted separately for HTML5 clients, but only when a connection
                    // exists and the rake is nonzero.
                    if (connection.IsHtml5Client && player.RakePaidThisHand != 0)
                        AggregateData.Add(player.Id, AggregateType.RakePaidHtml5, player.RakePaidThisHand, currency);
                }
                // MoneyBid and RakePaid are added even when the rake is zero.
                AggregateData.Add(player.Id, AggregateType.MoneyBid, player.MoneyBidTotal, currency);
                AggregateData.Add(player.Id, AggregateType.RakePaid, player.RakePaidThisHand, currency);
                // This is the net gain before rake. For example, a bet of 100 with a win of 0
                // records -100.
                AggregateData.Add(player.Id, AggregateType.GainNetBeforeRake, player.MoneyWon - player.MoneyBidTotal, currency);

                // SplitAmount appends its own lines to the same list, so the rake is settled in
                // the same Process call as the bets. The last argument flags an HTML5 client.
                if (player.RakePaidThisHand != 0)
                    Transaction.SplitAmount(player.Id, player.RakePaidThisHand, TransactionLineType.HandRakePaid, currency, table.HandNumber, transactions, connection != null && connection.IsHtml5Client);
            }
            // Add money to winners
            foreach (Player player in table.PlayersPlaying)
            {
                // The credits are built in a separate pass, so every bet line comes before any
                // winnings line in the list.
                if (player.MoneyWon == 0)
                    continue;
                Member member = Member.Cache(player.Id);
                if (member == null)
                    throw new Exception("Cannot find member " + player);
                // The positive amount goes back into the same MoneyInPlay account the bet was
                // taken from.
                var line = new TransactionLine
                {
                    Amount = player.MoneyWon,
                    Type = TransactionLineType.HandWon,
                    IdAccount = Account.GetIdAccount(member.Id, currency, AccountType.MoneyInPlay),
                    IdMember = member.Id,
                    IdTrust = member.IdTrust,
                    Data = table.HandNumber,
                };
                transactions.Add(line);
            }
            // The whole hand is submitted at once, with HandBet as the type and the hand number as
            // the reference.
            Transaction.Process(transactions, currency, TransactionLineType.HandBet, table.HandNumber);
        }

        /// <summary>
        /// Called at the end of a tournament, transaction for award, entry fee, etc...
        /// </summary>
        internal static void TournamentEnd(Tournament tour)
        {
            // This count is stored as NbPlayers, feeds the points formula and divides the
            // leftover. With no registered players the leftover is zero, so that division is never
            // reached.
            int nbRegistered = tour.RegisteredPlayers.Count;
            long houseFee = tour.Summary.HouseFee;
            long entryFeePlusHouseFee = tour.Summary.EntryFeeWithHouseFee;

            // Prepare
            foreach (Player p in tour.RegisteredPlayers.Values)
            {
                // EndingPrize must be set here, before the sum below and before the prize and
                // standings loops read it.
                p.EndingPrize = tour.Summary.Payout(p.EndingPosition);
                // Players still in at the end have no exit time, so they get the current UTC time
                // for the standings insert.
                if (p.DateOut == DateTime.MinValue)
                    p.DateOut = DateTime.UtcNow;
            }
            long totalPrizes = tour.RegisteredPlayers.Values.Sum(p => p.EndingPrize);
            // Entry fees exclude the house fee. For example, 9 players with one counted entry each
            // and an EntryFee of 1000 give 9000.
            long totalEntryFees = tour.RegisteredPlayers.Values.Sum(p => p.NbEntryCostPaid(tour.Summary, true)) * tour.Summary.EntryFee;

            // Save tournament
            using (var connection = Sql.GetConnection())
            {
                // This runs on its own connection and completes before any transaction is built,
                // so the row is updated even if a later step throws.
                var cmd =
                    new SqlCommand(
                        @"update tournaments set 
        DateEnd = GETUTCDATE(),
        [type] = @pType, Variant = @pVariant, NbPlayers = @pNbPlayers, 
        NbEntryFees = @pNbEntryFees, NbRebuy = @pNbRebuy, NbAddon = @pNbAddOn,
        idMemberWinner = @pIdMemberWinner,
        Name = @pName, Freeroll = @pFreeroll
        where id = @pid", connection);
                cmd.Parameters.Add("@pType", SqlDbType.Int).Value = (int)tour.Summary.Type;
                cmd.Parameters.Add("@pVariant", SqlDbType.Int).Value = (int)tour.Summary.Variant;
                cmd.Parameters.Add("@pNbPlayers", SqlDbType.Int).Value = nbRegistered;
                // Freerolls and InitialBuyFree tournaments record zero paid entries; otherwise
                // only players who did not enter with a token are counted.
                cmd.Parameters.Add("@pNbEntryFees", SqlDbType.Int).Value = tour.Summary.Freeroll || tour.Summary.InitialBuyFree ? 0 : tour.RegisteredPlayers.Values.Count(p => p.EntryWithTokenId == 0);
                cmd.Parameters.Add("@pNbRebuy", SqlDbType.Int).Value = tour.Summary.NbRebuyUsed;
                cmd.Parameters.Add("@pNbAddOn", SqlDbType.Int).Value = tour.Summary.NbAddonUsed;
                Player firstWinner = tour.RegisteredPlayers.Values.FirstOrDefault(p => p.EndingPosition == 1);
                // When no player finished first, the winner column is stored as 0.
                cmd.Parameters.Add("@pIdMemberWinner", SqlDbType.Int).Value = firstWinner == null ? 0 : firstWinner.Id;

                cmd.Parameters.Add("@pName", SqlDbType.NVarChar).Value = tour.Summary.Name;
                cmd.Parameters.Add("@pFreeroll", SqlDbType.Bit).Value = tour.Summary.Freeroll;
                cmd.Parameters.Add("@pId", SqlDbType.Int).Value = tour.Id;
                cmd.ExecuteNonQuery();
            }

            // Transaction
            Currency currency = tour.Summary.Currency;
            // Every monetary effect of the tournament is collected here and submitted once at the
            // end.
            var transactions = new List<TransactionLine>();
            // Also in a freeroll: its rebuys and add-ons were paid (NbEntryCostPaid leaves out the free entry)
            {
                // Cost for rebuy, addon
                {
                    foreach (Player p in tour.RegisteredPlayers.Values)
                    {
                        // The false argument gives the count charged at RebuyFeeWithHouseFee. For
                        // example, 2 with a fee of 550 produces a line of -1100.
                        int nbCost = p.NbEntryCostPaid(tour.Summary, false);
                        Member member = Member.Cache(p.Id);
                        if (nbCost > 0)
                        {
                            var line = new TransactionLine
                            {
                                Amount = -nbCost * tour.Summary.RebuyFeeWithHouseFee,
                                Type = TransactionLineType.TournamentBuyFee,
                                IdAccount = Account.GetIdAccount(member.Id, currency, AccountType.MoneyInPlay),
                                IdMember = member.Id,
                                IdTrust = member.IdTrust,
                                Data = tour.Id
                            };
                            // The statistic records only the house-fee portion, nbCost * houseFee,
                            // not the full charge.
                            AggregateData.Add(p.Id, AggregateType.TournamentSpendRebuyAddon, nbCost * houseFee, currency);
                            transactions.Add(line);
                        }
                        // Prize for satellite
                        if (p.EntryWithTokenId != 0)
                        {
                            // A House-provided token is charged to the member's Satellite account
                            // in one line; any other provider's entry is split by SplitAmount with
                            // a negative amount.
                            Gift gift = GiftEx.Select(p.EntryWithTokenId);
                            if (gift.Provider == GiftProviderType.House)
                            {
                                var lineRegistration = new TransactionLine
                                {
                                    Amount = -entryFeePlusHouseFee,
                                    Type = TransactionLineType.TournamentBuyFee,
                                    IdAccount = Account.GetIdAccount(member.Id, currency, AccountType.Satellite),
                                    IdMember = member.Id,
                                    IdTrust = member.IdTrust,
                                    Data = tour.Id,
                                };
                                AggregateData.Add(p.Id, AggregateType.TournamentSatelliteHouse, houseFee, currency);
                                transactions.Add(lineRegistration);
                            }
                            else
                                Transaction.SplitAmount(member.Id, -entryFeePlusHouseFee, TransactionLineType.TournamentBuyFee, currency, tour.Id, transactions);
                        }
                    }
                }
            }
            // Prize
            foreach (Player player in tour.RegisteredPlayers.Values)
            {
                // Only positive prizes produce a line; players out of the money get none.
                if (player.EndingPrize > 0)
                {
                    Member member = Member.Cache(player.Id);
                    var line = new TransactionLine
                    {
                        Amount = player.EndingPrize,
                        Type = TransactionLineType.TournamentPrize,
                    };
                    AccountType accountType = AccountType.MoneyReal;
                    // A prize exactly equal to SatelliteAmount is treated as a satellite seat: it
                    // is credited to the Satellite account and a House-provided SatelliteWin gift
                    // is created for the player.
                    if (player.EndingPrize == tour.Summary.SatelliteAmount)
                    {
                        accountType = AccountType.Satellite;
                        GiftEx.Create(
                            new Gift
                            {
                                AmountTotal = tour.Summary.SatelliteAmount,
                                Type = GiftType.SatelliteWin,
                                Data = tour.Id,
                                Currency = tour.Summary.Currency,
                                IdMember = player.Id,
                                Provider = GiftProviderType.House,
                            });
                    }
                    // The account fields are filled only after the account type has been chosen
                    // above.
                    line.IdAccount = Account.GetIdAccount(member.Id, currency, accountType);
                    line.IdMember = member.Id;
                    line.IdTrust = member.IdTrust;
                    line.Data = tour.Id;
                    transactions.Add(line);
                }
            }
            // Points for leader board, save standings
            foreach (Player player in tour.RegisteredPlayers.Values)
            {
                // Save standing
                using (SqlConnection connection = Sql.GetConnection())
                {
                    // Each player's standing is inserted through its own connection and command.
                    SqlCommand cmd = new SqlCommand(@"insert into TournamentMember 
(idTournament, idMember, AmountOut, Points, Rank, EntryWithTokenId, NbRebuy, NbAddon, DateOut) values
(@pIdTournament, @pIdMember, @pAmountOut, @pPoints, @pPosition, @pEntryWithTokenId, @pNbRebuy, @pNbAddon, @pDateOut)", connection);
                    cmd.Parameters.Add("@pIdTournament", SqlDbType.Int).Value = tour.Id;
                    cmd.Parameters.Add("@pIdMember", SqlDbType.Int).Value = player.Id;
                    cmd.Parameters.Add("@pAmountOut", SqlDbType.Int).Value = player.EndingPrize;
                    cmd.Parameters.Add("@pEntryWithTokenId", SqlDbType.Int).Value = player.EntryWithTokenId;
                    cmd.Parameters.Add("@pNbRebuy", SqlDbType.Int).Value = player.NbRebuy;
                    cmd.Parameters.Add("@pNbAddOn", SqlDbType.Int).Value = player.NbAddOn;
                    cmd.Parameters.Add("@pDateOut", SqlDbType.DateTime).Value = player.DateOut;

                    // For example, 9 registered players with an EntryFee of 1 (Log 1 = 0) give
                    // position 1 10 * 3 / 1 * 1.25 = 37.5 points and position 9 12.5 points. An
                    // EntryFee of 0 is raised to 1 by Math.Max.
                    double points = 10.0 * (Math.Sqrt(nbRegistered) / Math.Sqrt(player.EndingPosition)) * (1 + Math.Log(Math.Max(1, tour.Summary.EntryFee)) + 0.25);
                    if (points < 0)
                        points = 0;
                    // The score is narrowed to float for the Float column.
                    cmd.Parameters.Add("@pPoints", SqlDbType.Float).Value = (float)points;
                    cmd.Parameters.Add("@pPosition", SqlDbType.Int).Value = player.EndingPosition;
                    cmd.ExecuteNonQuery();
                }
                // Every registered player counts one tournament game.
                AggregateData.Add(player.Id, AggregateType.TournamentGame, 1, currency);
                // Buy fees
                if (player.EntryWithTokenId == 0)
                {
                    // The initial fee statistic is recorded only for paid entries without a token;
                    // token entries are counted as satellite entries instead.
                    if (tour.Summary.Freeroll == false && tour.Summary.InitialBuyFree == false) // Freeroll, BuyFree game
                        AggregateData.Add(player.Id, AggregateType.TournamentSpendInitialFeePlusHouseFee, entryFeePlusHouseFee, currency);
                }
                else
                    AggregateData.Add(player.Id, AggregateType.TournamentSatelliteCount, 1, currency);
                // Gain
                int nbInitialEntryCost = player.NbEntryCostPaid(tour.Summary, true);
                // -(totalPrize - totalEntryFee) I know, with freeroll when house pay, I just say there is no gain, every one played for that.
                AggregateData.Add(player.Id, AggregateType.TournamentBalance, player.EndingPrize - nbInitialEntryCost * entryFeePlusHouseFee, currency);
                // Rebuy
                if (player.NbRebuy > 0)
                {
                    // Rebuy spend is valued at entryFeePlusHouseFee per rebuy here, not at
                    // RebuyFeeWithHouseFee.
                    AggregateData.Add(player.Id, AggregateType.TournamentSpendRebuys, player.NbRebuy, currency);
                    AggregateData.Add(player.Id, AggregateType.TournamentSpendRebuysFeePlusHouseFee, player.NbRebuy * entryFeePlusHouseFee, currency);
                }
                // Addon
                if (player.NbAddOn > 0)
                {
                    // Add-on spend is likewise valued at entryFeePlusHouseFee per add-on.
                    AggregateData.Add(player.Id, AggregateType.TournamentSpendAddon, player.NbAddOn, currency);
                    AggregateData.Add(player.Id, AggregateType.TournamentSpendAddonFeePlusHouseFee, player.NbAddOn * entryFeePlusHouseFee, currency);
                }

                // The house fee for each initial entry is appended as a positive split amount.
                Transaction.SplitAmount(player.Id, nbInitialEntryCost * tour.Summary.HouseFee, TransactionLineType.TournamentHouseFee, currency, tour.Id, transactions);
            }

            // Remaining
            long leftOver = totalEntryFees - totalPrizes;
            if (leftOver != 0)
            {
                // Integer division drops the remainder, which ends up in the balance line. For
                // example, a leftover of 1000 over 3 players gives -333 each, and 1 remains. In a
                // freeroll the leftover is negative, so the lines become positive subsidies.
                long leftOverPerPlayer = leftOver / nbRegistered;
                foreach (Player player in tour.RegisteredPlayers.Values)
                {
                    Transaction.SplitAmount(player.Id, -leftOverPerPlayer, tour.Summary.Freeroll ? TransactionLineType.TournamentSubsidy : TransactionLineType.TournamentProfit, currency, tour.Id, transactions);
                    AggregateData.Add(player.Id, tour.Summary.Freeroll ? AggregateType.TournamentSpendSubsidy : AggregateType.TournamentSpendProfit, leftOverPerPlayer, currency);
                }
            }

            // House fee, not in split, it's the house, all fees collected go to the house trust account
            long balanceInCents = transactions.Sum(t => t.Amount);
            // Any nonzero sum is offset on the house MoneyReal account, so the submitted list
            // always totals zero.
            if (balanceInCents != 0)
            {
                var line = new TransactionLine
                {
                    Amount = -balanceInCents,
                    Type = TransactionLineType.HouseFeeSlipKept,
                    IdAccount = Account.GetIdAccount(Settings.HouseId, currency, AccountType.MoneyReal),
                    IdTrust = Settings.HouseTrustId,
                    Data = tour.Id,
                };
                transactions.Add(line);
            }

            // All tournament lines are processed together, with TournamentPrize as the type and
            // the tournament id as the reference.
            Transaction.Process(transactions, currency, TransactionLineType.TournamentPrize, tour.Id);
        }
    }
}
