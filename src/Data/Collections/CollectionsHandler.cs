/*
 * Writes one collection event through a stored procedure and returns the id the procedure assigns.
 * Add either opens its own connection from the constructor's string, or runs on a connection and
 * optional transaction supplied by the caller, so the insert can join a larger unit of work. With
 * the parameterless constructor the stored string is null, and Add then needs a connection passed
 * in.
 */
using PaymentProcessing.Models.Collections;
using PaymentProcessing.Processors.Exceptions;
using System;
using System.Data;
using System.Data.SqlClient;

namespace PaymentProcessing.Data.Collections
{
    public class CollectionsHandler
    {
        private string _ConnectionString;

        public CollectionsHandler()
        {
        }

        public CollectionsHandler(string connectionString)
        {
            _ConnectionString = connectionString;
        }
        /// <summary>
        /// A caller-supplied connection stays owned by the caller: it must already be open, because
        /// it is never opened, closed or disposed here.
        /// </summary>
        public int Add(CollectionEvent item, SqlConnection conn = null, SqlTransaction transaction = null)
        {
            // A connection created here is disposed on leaving, also when ExecuteNonQuery throws.
            SqlConnection connection = (conn == null) ? new SqlConnection(_ConnectionString) : conn;
            // A using over null is allowed in C#, so when conn is given this using does nothing
            // and leaves the connection alone.
            using ((conn == null) ? connection : null)
            using (SqlCommand cmd = new SqlCommand("dbo.Collection_Event_ADD", connection))
            {
                // The transaction must belong to the connection in use, or ADO.NET throws when the
                // command executes.
                if (transaction != null)
                    cmd.Transaction = transaction;

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 00;
                cmd.Parameters.AddWithValue("@customer_number", item.CustomerNumber);
                cmd.Parameters.AddWithValue("@collection_status_code", item.CollectionStatusCode);
                cmd.Parameters.AddWithValue("@collection_activity_code", item.CollectionActivityCode);
                cmd.Parameters.AddWithValue("@collection_activity_id", item.CollectionActivityId);
                cmd.Parameters.AddWithValue("@posting_date", item.PostingDate);
                cmd.Parameters.AddWithValue("@usercode", item.UserCode);                
                cmd.Parameters.AddWithValue("@description", item.Description);                
                cmd.Parameters.AddWithValue("@balance", item.Balance);                
                cmd.Parameters.AddWithValue("@payment", item.Payment);
                var eventIdParameter = new SqlParameter("@collection_event_id", SqlDbType.Int);
                eventIdParameter.Direction = ParameterDirection.Output;
                cmd.Parameters.Add(eventIdParameter);
                if(conn == null)
                    connection.Open();

                cmd.ExecuteNonQuery();

                if (conn == null)
                    connection.Close();

                // A DBNull output gives an empty string from ToString, so if the procedure sets no
                // id the method returns 0 instead of throwing.
                if (eventIdParameter.Value != null && !string.IsNullOrEmpty(eventIdParameter.Value.ToString()))
                    return Convert.ToInt32(eventIdParameter.Value);

                return 0;
            }
        }
    }
}
