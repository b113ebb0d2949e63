/*
 * Stores groups of player ids that must not sit at the same table, kept in the collusion table
 * with the ids in one comma-separated column. Save and Delete write to the database and then clear
 * a static list cache. FindCached refills that cache from Find on the next read. CanPlayerSitWith
 * reads the cache to decide whether a newcomer may join the players already seated, widening both
 * sides with the ids GetParents returns for each cached member. FilterOnlyFromMinBlind supplies
 * the blind threshold from settings.
 */
namespace PokerGameServer
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    public class Collusion
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Member ids in the group. Save stores them joined with commas, e.g. {3, 8} becomes "3,8",
        /// and Find splits that text back with int.Parse.
        /// </summary>
        public HashSet<int> Players = new HashSet<int>();

        public void Save()
        {
            // A group with no players is not kept, so Save removes the row instead. If the group
            // was never stored, nothing happens, since Delete returns on Id 0.
            if (this.Players == null || this.Players.Count == 0)
            {
                this.Delete();
                return;
            }

            // A new group first gets a row with a null name so that the identity value becomes
            // this.Id. The update below then writes the real name and players on a second
            // connection.
            if (this.Id == 0)
            {
                using (var conn = Sql.GetConnection())
                {
                    var comm = new SqlCommand("insert into collusion (name) values (null); select @@identity", conn);
                    this.Id = Sql.DbNullToInt(comm.ExecuteScalar());
                }
            }
            
            using (var conn = Sql.GetConnection())
            {
                var comm = new SqlCommand("update collusion set name = @pName, idPlayers = @pIdPlayers where id = @pId", conn);
                comm.Parameters.Add("@pId", SqlDbType.Int).Value = this.Id;
                comm.Parameters.Add("@pName", SqlDbType.NVarChar).Value = Sql.ToDbNull(this.Name);
                comm.Parameters.Add("@pIdPlayers", SqlDbType.VarChar).Value = string.Join(",", this.Players);
                comm.ExecuteNonQuery();
            }

            // Clearing the cache makes the next FindCached reload from the database, so seating
            // checks see the change.
            CacheRemove();
        }

        public void Delete()
        {
            // An unsaved group has no row to remove.
            if (this.Id == 0)
                return;

            using (var conn = Sql.GetConnection())
            {
                var comm = new SqlCommand("delete from collusion where id = @pId", conn);
                comm.Parameters.Add("@pId", SqlDbType.Int).Value = this.Id;
                comm.ExecuteNonQuery();
            }

            CacheRemove();
        }

        public static List<Collusion> Find()
        {
            var res = new List<Collusion>();
            using (var conn = Sql.GetConnection())
            {
                var comm = new SqlCommand("select * from collusion (nolock)", conn);
                var dr = comm.ExecuteReader();
                while (dr.Read())
                {
                    var collusion = new Collusion();
                    collusion.Name = Sql.DbNullToString(dr["Name"]);
                    collusion.Id = Sql.DbNullToInt(dr["Id"]);

                    var idPlayers = Sql.DbNullToString(dr["IdPlayers"]);
                    // Rows whose IdPlayers is empty or whitespace are left out of the result
                    // entirely, so such a group never affects seating checks.
                    if (!string.IsNullOrWhiteSpace(idPlayers))
                    {
                        collusion.Players = new HashSet<int>(idPlayers.Split(",".ToArray()).Select(int.Parse));
                        res.Add(collusion);
                    }

                }
            }
            return res;
        }

        /// <summary>
        /// Shared by all callers, and null means not loaded. It is replaced as a whole or set to
        /// null, never edited in place.
        /// </summary>
        private static List<Collusion> _cache;

        public static List<Collusion> FindCached()
        {
            // The field is read once into a local, so the method returns the list it saw or built
            // even if CacheRemove sets the field to null meanwhile.
            var cache = _cache;
            if (cache == null)
                _cache = cache = Collusion.Find();
            return cache;
        }

        public static void CacheRemove()
        {
            _cache = null;
        }

        /// <summary>
        /// Check if a member is allowed to sit with the other players based on his collusions checks (groups containing this player)
        /// </summary>
        /// <param name="idPlayer"></param>
        /// <param name="playersAlreadyPresent"></param>
        /// <returns></returns>
        public static bool CanPlayerSitWith(int idPlayer, IEnumerable<int> playersAlreadyPresent)
        {
            // With nobody seated there is nothing to collide with.
            if (!playersAlreadyPresent.Any())
                return true;

            // The seated side holds the seated ids plus, for each one Member.Cache finds, the ids
            // its GetParents returns.
            var playerAlreadyPresentWithTheirParents = new HashSet<int>(playersAlreadyPresent);
            foreach (var pl in playersAlreadyPresent)
            {
                var m = Member.Cache(pl);
                if (m != null)
                    playerAlreadyPresentWithTheirParents.UnionWith(m.GetParents());
            }

            // The newcomer side holds the newcomer's id plus its parents' ids.
            var listOfPlayertoTest = new HashSet<int>();
            listOfPlayertoTest.Add(idPlayer);
            var mInfo = Member.Cache(idPlayer);
            if (mInfo != null)
                listOfPlayertoTest.UnionWith(mInfo.GetParents());
            listOfPlayertoTest.Add(idPlayer);

            // A group blocks the seat when it holds at least one id from each side. Example: with
            // group {5, 9}, newcomer 5 and seated [9], the intersections are {5} and {9}, so the
            // result is false; with seated [12] and no parents, the second intersection is empty
            // and the loop moves on. An id found on both sides, such as a parent shared by the
            // newcomer and a seated player, meets both tests by itself.
            foreach (var collusion in FindCached())
            {
                var newcomersInGroup = collusion.Players.Intersect(listOfPlayertoTest);
                var seatedInGroup = collusion.Players.Intersect(playerAlreadyPresentWithTheirParents);
                if (newcomersInGroup.Any() && seatedInGroup.Any())
                {
                    return false;
                }
            }
            return true;
        }

        public static long FilterOnlyFromMinBlind()
        {
            // The setting is parsed as a whole number with 0 as the fallback, and the check below
            // then replaces 0 or any negative result.
            long minimumBlindForCollusionCheck = Util.StrToInt64(Settings.CollusionGroupMinBlind, 0);
            // Default value is 0.01 local currency
            if (minimumBlindForCollusionCheck <= 0)
            {
                minimumBlindForCollusionCheck = Formatting.ParseNumber(0.01, Currency.Main);
            }
            return minimumBlindForCollusionCheck;
        }
        
    }
}
