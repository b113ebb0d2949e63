/*
 * Snapshots a running tournament, with its summary, players and template id, as protobuf bytes in
 * the RecoveryTournaments table keyed by Summary.Id, and reads every snapshot back.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using ProtoBuf;
using ProtoBuf.Meta;

namespace PokerGameServer
{
    /// <summary>
    /// The DataMember Order values act as protobuf-net field numbers, so changing them would make
    /// stored snapshots decode into the wrong members.
    /// </summary>
    [DataContract]
    public class TournamentState //this class is stored in database in recovery table
    {
        [DataMember(Order = 1)]
        public TournamentSummary Summary { get; set; }

        [DataMember(Order = 2)]
        public List<PlayerState> Players { get; set; }

        [DataMember(Order = 3)]
        public int IdTemplate { get; set; }

        /// <summary>
        /// Summary must be set, since its Id is the row key.
        /// </summary>
        public void Delete()
        {
            Delete(Summary.Id);
        }

        public static void Delete(int id)
        {
            Sql.ExectSQL("delete from RecoveryTournaments where id = " + id);
        }

        /// <summary>
        /// Returns one state per row with no filtering; a row whose bytes do not decode makes
        /// Deserialize throw and ends the whole load.
        /// </summary>
        public static List<TournamentState> FindAll()
        {
            var res = new List<TournamentState>();
            using (var conn = Sql.GetConnection())
            {
                var cmd = new SqlCommand("select data from RecoveryTournaments", conn);
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        MemoryStream ms = new MemoryStream((byte[])dr[0]);
                        res.Add(Serializer.Deserialize<TournamentState>(ms));
                    }
                }
            }
            return res;
        }

        public void SaveToDatabase()
        {
            using (var conn = Sql.GetConnection())
            {
                // Updates first and inserts only when no row changed, so saving the same
                // tournament again replaces its snapshot instead of adding a row.
                var cmd = new SqlCommand(@"update RecoveryTournaments set data = @pData where id = @pId; 
        if @@rowcount = 0
          insert into RecoveryTournaments (id, data) values (@pId, @pData)", conn);
                cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Summary.Id;
                var mem = new MemoryStream();
                Serializer.Serialize(mem, this);
                cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = mem.ToArray();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
