/*
 * Stores broadcast messages in a SQL table, with the message text in a title column and the whole
 * object as a protobuf blob in a data column. The DataMember orders act as protobuf field numbers,
 * so changing them stops rows already saved from reading back correctly. Save inserts or updates,
 * Load and Find rebuild objects from the blob only, and Delete removes a row by Id. Each call
 * opens its own connection through Sql.GetConnection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Web;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

namespace PokerGameServer
{
	[DataContract]
	public class BroadcastMessage
	{
		private const string TableName = "BroadcastMessages";

        private const int DefaultVisibleTime = 10;
		public const int ScheduledEveryDay = -1;
		public const int ScheduledRunOnce = -2;

		[DataMember(Order = 1)]
		public int Id { get; set; }

		[DataMember(Order = 3)]
		public string Message { get; set; }

		[DataMember(Order = 4)]
		public int TimeVisible { get; set; }

		[DataMember(Order = 5)]
		public int Day { get; set; }

		[DataMember(Order = 6)]
		public DateTime Date { get; set; }

		[DataMember(Order = 8)]
		public bool IsInstant { get; set; }

		[DataMember(Order = 9)]
		public int IdTournamentTemplate { get; set; }

		[DataMember(Order = 10)]
		public int NbRecipients { get; set; }

		[DataMember(Order = 11)]
		public bool Active { get; set; }
		[DataMember(Order = 12)]
		public int Priority { get; set; }

		public BroadcastMessage()
		{			
			TimeVisible = DefaultVisibleTime; 
		}

		public void Save()
		{			
			// An Id of 0 marks an unsaved message: a row holding only the title is inserted first,
			// and @@identity returns its new key.
			if (Id == 0)
			{
                using (SqlConnection con = Sql.GetConnection())
                {
                    SqlCommand command = new SqlCommand(String.Format("insert into {0} (title) values (@pTitle); select @@identity", TableName), con);
                    // A null Message is stored as an empty title, here and in the update.
                    command.Parameters.Add("@pTitle", SqlDbType.NVarChar).Value = Message ?? String.Empty;
                    Id = Sql.DbNullToInt(command.ExecuteScalar());
                }
			}

            // The update runs after the insert so that Serialized() writes the newly assigned Id
            // into the blob; a freshly saved message therefore loads back with its own key.
            using (SqlConnection con = Sql.GetConnection())
            {
                SqlCommand command = new SqlCommand(String.Format("update {0} set title = @pTitle, data = @pData where id = @pId", TableName), con);
                command.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
                command.Parameters.Add("@pTitle", SqlDbType.NVarChar).Value = Message ?? String.Empty;
                command.Parameters.Add("@pData", SqlDbType.VarBinary).Value = Serialized();
                command.ExecuteNonQuery();
            }
		}

        public static BroadcastMessage Load(int id)
        {
            using (SqlConnection con = Sql.GetConnection())
            {
                SqlCommand command = new SqlCommand(String.Format("select data from {0} where id = @pId", TableName), con);
                command.Parameters.Add("@pId", SqlDbType.Int).Value = id;
                // If no row matches or the data column is NULL, the as-cast yields null, so Load
                // returns null.
                return Deserialized(command.ExecuteScalar() as byte[]);
            }
        }
        public static List<BroadcastMessage> Find()
        {
            using (SqlConnection con = Sql.GetConnection())
            {
                SqlCommand command = new SqlCommand(String.Format("select data from {0}", TableName), con);
                SqlDataReader dr = command.ExecuteReader();
                var result = new List<BroadcastMessage>();
                while (dr.Read())
                {
                    // A row whose data is NULL adds a null entry to the list.
                    result.Add(Deserialized(dr[0] as byte[]));
                }

                return result;
            }
        }

        private byte[] Serialized()
        {
            var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, this);
            return ms.ToArray();
        }

        private static BroadcastMessage Deserialized(byte[] bytes)
        {
            if (bytes == null) return null;
            return ProtoBuf.Serializer.Deserialize<BroadcastMessage>(new MemoryStream(bytes));
        }

        public void Delete()
        {
            using (SqlConnection con = Sql.GetConnection())
            {
                SqlCommand command = new SqlCommand(String.Format("delete from {0} where id = @pId", TableName), con);
                // On a message never saved, Id is 0, so only a row with id 0 would be removed.
                command.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
                command.ExecuteNonQuery();
            }
        }
	}
}
