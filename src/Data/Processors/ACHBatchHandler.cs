/*
 * Reads and writes ACH batch rows keyed by batch code, through stored procedures and one text
 * delete, on a connection and optional transaction that the caller supplies. Each method routes
 * its command through CheckTranAndConn, which enlists the transaction and opens a closed
 * connection, and for writes also executes the command. Refresh executes a reader itself and
 * copies one row into the item. Refresh, Update and Delete do nothing when the batch code is
 * blank.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Processors;

namespace PaymentProcessing.Data.Processors
{
    public class ACHBatchHandler
    {
        /// <summary>
        /// Fills item by column ordinal, 1 to 15, from the first row for its batch code. With no
        /// row or a blank code, item is left untouched, so DepositBatchId keeps its prior value.
        /// Callers rely on this to detect a missing batch.
        /// </summary>
        public void Refresh(ACHBatch item, SqlConnection connection, SqlTransaction transaction=null)
        {
            if (!String.IsNullOrWhiteSpace(item.BatchCode))
            {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Batch_Get", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;

                    cmd.Parameters.AddWithValue("@batchcode", item.BatchCode);

                    // Must run before ExecuteReader, because SqlClient rejects a command on a
                    // connection that has a pending local transaction unless the command is
                    // enlisted in it.
                    CheckTranAndConn(cmd, connection, transaction);

                    using (IDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        if (reader.Read())
                        {                            
                            item.SubmittedDate  = reader.GetDateTime(1);
                            item.SubmittedBy    = reader.GetString(2);
                            item.Returned       = reader.GetYN(3) ? "Y" : "N";
                            item.PostedDate     = reader.GetDateTime(4);
                            item.PostedBy       = reader.GetString(5);
                            item.DepositBatchId = reader.GetInt32(6);
                            item.ArchiveFileName = reader.GetString(7);
                            item.TypeCAB        = reader.GetString(8);
                            item.Closed         = reader.GetYN(9) ? "Y" : "N";
                            item.BranchCode     = reader.GetString(10);
                            item.HoldDate       = reader.GetDateTime(11);
                            item.MerchantId     = reader.GetString(12);
                            item.FundingId      = reader.GetString(13);
                            item.FundingStatus  = reader.GetString(14);
                            item.FundingDate    = reader.GetDateTime(15);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a batch row from all sixteen fields on item, with no blank-code check. The true
        /// flag makes CheckTranAndConn execute the insert.
        /// </summary>
        public void Add(ACHBatch item, SqlConnection connection, SqlTransaction transaction=null)
        {
            using (SqlCommand cmd = new SqlCommand("dbo.ACH_Batch_ADD", connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@batchcode",      item.BatchCode);
                cmd.Parameters.AddWithValue("@submit_date",    item.SubmittedDate);
                cmd.Parameters.AddWithValue("@submitted_by",   item.SubmittedBy);
                cmd.Parameters.AddWithValue("@returned",       item.Returned);
                cmd.Parameters.AddWithValue("@post_date",      item.PostedDate);
                cmd.Parameters.AddWithValue("@posted_by",      item.PostedBy);
                cmd.Parameters.AddWithValue("@deposit_batch_id", item.DepositBatchId);
                cmd.Parameters.AddWithValue("@archive_file",   item.ArchiveFileName);
                cmd.Parameters.AddWithValue("@type_cab",       item.TypeCAB);
                cmd.Parameters.AddWithValue("@closed",         item.Closed);
                cmd.Parameters.AddWithValue("@branch",         item.BranchCode);
                cmd.Parameters.AddWithValue("@holdback",       item.HoldDate);
                cmd.Parameters.AddWithValue("@merchantid",     item.MerchantId);
                cmd.Parameters.AddWithValue("@fundingid",      item.FundingId);
                cmd.Parameters.AddWithValue("@fundingstatus",  item.FundingStatus);
                cmd.Parameters.AddWithValue("@fundingdate",    item.FundingDate);
                
                CheckTranAndConn(cmd, connection, transaction, true);
            }
        }

        /// <summary>
        /// Updates the row for the batch code with the same fields as Add, except branch, hold date
        /// and merchant id, which this command does not send.
        /// </summary>
        public void Update(ACHBatch item, SqlConnection connection, SqlTransaction transaction=null)
        {
            if (!String.IsNullOrWhiteSpace(item.BatchCode))
            {
                using (SqlCommand cmd = new SqlCommand("dbo.ACH_Batch_Upd", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;

                    cmd.Parameters.AddWithValue("@batchcode",   item.BatchCode);
                    cmd.Parameters.AddWithValue("@submit_date", item.SubmittedDate);
                    cmd.Parameters.AddWithValue("@submitted_by", item.SubmittedBy);
                    cmd.Parameters.AddWithValue("@returned",    item.Returned);
                    cmd.Parameters.AddWithValue("@post_date",   item.PostedDate);
                    cmd.Parameters.AddWithValue("@posted_by",   item.PostedBy);
                    cmd.Parameters.AddWithValue("@deposit_batch_id", item.DepositBatchId);
                    cmd.Parameters.AddWithValue("@archive_file", item.ArchiveFileName);
                    cmd.Parameters.AddWithValue("@type_cab",    item.TypeCAB);
                    cmd.Parameters.AddWithValue("@closed",      item.Closed);
                    cmd.Parameters.AddWithValue("@fundingid",   item.FundingId);
                    cmd.Parameters.AddWithValue("@fundingstatus", item.FundingStatus);
                    cmd.Parameters.AddWithValue("@fundingdate", item.FundingDate);

                    CheckTranAndConn(cmd, connection, transaction, true);       
                }
            }
        }

        public void Delete(ACHBatch item, SqlConnection connection, SqlTransaction transaction = null)
        {
            if (!String.IsNullOrWhiteSpace(item.BatchCode))
            {
                // Removes the batch row with a text command rather than a stored procedure.
                using (SqlCommand cmd = new SqlCommand("DELETE dbo.AR_ACH_Batch WHERE Batch_Code = @Batch_Code", connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;

                    cmd.Parameters.AddWithValue("@Batch_Code", item.BatchCode);

                    CheckTranAndConn(cmd, connection, transaction, true);   
                }
            }
        }

        /// <summary>
        /// Enlists cmd in transaction when one is given, and opens the connection only if it is
        /// closed, leaving any other state alone. It executes a non-query only when execute is
        /// true, and it never closes the connection, so the connection stays open for the caller.
        /// </summary>
        private void CheckTranAndConn(SqlCommand cmd, SqlConnection connection, SqlTransaction transaction, bool execute=false)
        {
            if (transaction != null)
                cmd.Transaction = transaction;
            if (connection.State == ConnectionState.Closed)
                connection.Open();
            if (execute)
                cmd.ExecuteNonQuery();
        }
    }
}
