/*
 * Base for database postings that share one lazily opened SqlConnection and at most one
 * SqlTransaction. Derived classes set ConnectionString, the posting properties and the logger,
 * then drive the steps. BeginTransaction comes before anything that must hold the lock, Start gets
 * a PostingId from dbo.Posting_Start, Finish closes it, and CommitTransaction or
 * RollbackTransaction ends the unit of work. Checks such as LockTest, IsAccountingPeriodOpen and
 * the two balance confirmations report through ErrorCode and ErrorDescription, which PostError
 * writes back under the current PostingId. Dispose drops any open transaction and closes the
 * connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using PaymentProcessing.Processors.Logging;

namespace PaymentProcessing.Data
{
    public abstract class PostingBase : IDisposable
    {
        private SqlConnection _connection;
        private SqlTransaction _sqlTransaction;
        /// <summary>
        /// Assigned only by derived classes and may be null, so every use here goes through the
        /// null-conditional operator.
        /// </summary>
        protected DebugLogger _logger;
        protected SEFTLogger SEFTLogger;

        /// <summary>
        /// Set by Dispose(true); it guards Dispose so that a second call does nothing.
        /// </summary>
        protected bool Disposed { get; private set; }

        public DateTime PostingDate { get; set; }

        public string UserCode { get; set; }

        public string RegisterType { get; protected set; }

        public string Reference { get; protected set; }

        public string Description { get; protected set; }

        /// <summary>
        /// Written by Start from the procedure's output and reset to 0 by Finish; PostError sends
        /// whatever value it holds at the time.
        /// </summary>
        public int PostingId { get; private set; }

        /// <summary>
        /// Filled by the check methods and the balance procedures; callers read it after a check to
        /// learn why it failed.
        /// </summary>
        public string ErrorCode { get; protected set; }

        public string ErrorDescription { get; protected set; }

        public string ConnectionString { get; set; }

        protected SqlTransaction Transaction
        {
            get { return _sqlTransaction; }
        }

        /// <summary>
        /// Created and opened on first access from ConnectionString, which must be set by then.
        /// Later changes to ConnectionString do not affect a connection already made until Dispose
        /// clears it.
        /// </summary>
        protected SqlConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    _connection = new SqlConnection(ConnectionString);
                    _connection.Open();
                }
                return _connection;
            }
        }

        /// <summary>
        /// Does nothing when a transaction is already open, so calls do not nest and one commit or
        /// rollback ends all of them. A connection found Closed is reopened first, because
        /// SqlConnection.BeginTransaction needs an open connection.
        /// </summary>
        protected void BeginTransaction()
        {
            if (_sqlTransaction == null)
            {
                SqlConnection connection = Connection;
                if (connection == null)
                {
                    _logger?.Write("PostingBase: The database connection was null on BeginTransaction.");
                    return;
                }
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }
                _sqlTransaction = Connection.BeginTransaction();
            }
        }

        /// <summary>
        /// Needs a transaction from BeginTransaction. Clearing the field in both paths lets a later
        /// BeginTransaction start a new one.
        /// </summary>
        protected void CommitTransaction()
        {
            try
            {
                // A commit error is logged and rethrown, and the failed transaction is dropped;
                // rollback errors are only logged.
                _sqlTransaction.Commit();
                _sqlTransaction.Dispose();
                _sqlTransaction = null;
            }
            catch (Exception ex)
            {
                _logger?.Write(ex);
                _sqlTransaction.Dispose();
                _sqlTransaction = null;
                throw;
            }
        }

        /// <summary>
        /// Failures are logged and swallowed, so the caller never sees an exception from here.
        /// </summary>
        protected void RollbackTransaction()
        {
            try
            {
                _sqlTransaction.Rollback();
                _sqlTransaction.Dispose();
                _sqlTransaction = null;
            }
            catch (Exception ex)
            {
                _logger?.Write(ex);
            }
        }

        protected bool Start()
        {
            using (SqlCommand command = new SqlCommand("dbo.Posting_Start", Connection, Transaction))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 0;
                command.Parameters.AddWithValue("@description", Description);
                command.Parameters.AddWithValue("@usercode", UserCode);
                command.Parameters.AddWithValue("@reference", Reference);
                command.Parameters.AddWithValue("@reg_type", RegisterType);
                command.Parameters.Add("@posting_id", SqlDbType.Int).Direction = ParameterDirection.Output;
                command.ExecuteNonQuery();
                // The output value comes back as DBNull when the procedure sets nothing, which
                // gives 0.
                PostingId = command.Parameters["@posting_id"].Value as int? ?? 0;
            }
            return true;
        }

        /// <summary>
        /// The UPDLOCK read of lock row 1 serialises postings. It runs in the open transaction, so
        /// the lock is held until that transaction ends.
        /// </summary>
        protected bool LockTest()
        {
            SqlCommand selectCommand = new SqlCommand(
                "SELECT Posting_Lock_Id FROM dbo.GL_Posting_Lock (UPDLOCK) WHERE Posting_Lock_Id = 1",
                Connection, Transaction) { CommandType = CommandType.Text, CommandTimeout = 300 };

            try
            {
                // A missing lock row makes ExecuteScalar return null, and the int cast then throws
                // a NullReferenceException. That lands in the general catch and gives ErrorCode
                // 17. A wait longer than the 300-second CommandTimeout surfaces as a SqlException
                // whose Number goes into ErrorCode.
                int id = (int)selectCommand.ExecuteScalar();
                return true;
            }
            catch (SqlException ex)
            {
                ErrorDescription = ex.Message;
                ErrorCode = ex.Number.ToString();
            }
            catch (Exception ex)
            {
                ErrorCode = "17";
                ErrorDescription = ex.Message;
            }
            finally
            {
                selectCommand.Dispose();
            }
            return false;
        }

        protected bool IsAccountingPeriodOpen()
        {
            return IsAccountingPeriodOpen(PostingDate);
        }

        /// <summary>
        /// The time of day is dropped before the comparison, so only the calendar date decides the
        /// period, and only the first returned row is read. Status O or R counts as open; a NULL
        /// status is read as C, and any other value counts as closed. If no period covers the date,
        /// the result is false and ErrorCode is left untouched. A query failure also returns false,
        /// but sets ErrorCode and ErrorDescription.
        /// </summary>
        protected bool IsAccountingPeriodOpen(DateTime date)
        {
            bool openPeriod;
            string status;

            SqlCommand command = new SqlCommand(
                "SELECT Status from dbo.GL_Accounting_Period WHERE Start_Date <= @PostingDate and End_Date >= @PostingDate",
                Connection) { CommandType = CommandType.Text, CommandTimeout = 300 };

            try
            {
                command.Parameters.AddWithValue("@PostingDate", date.Date);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        status = reader.IsDBNull(0) ? "C" : reader.GetString(0);
                        openPeriod = status == "O" || status == "R";
                    }
                    else
                    {
                        openPeriod = false;
                    }
                }
            }
            catch (SqlException ex)
            {
                ErrorDescription = ex.Message;
                ErrorCode = ex.Number.ToString();
                return false;
            }
            catch (Exception ex)
            {
                ErrorCode = "17";
                ErrorDescription = ex.Message;
                return false;
            }
            finally
            {
                command.Dispose();
            }
            return openPeriod;
        }

        /// <summary>
        /// Resets PostingId to 0 only after the procedure succeeds; if it throws, PostingId keeps
        /// its value for a following PostError.
        /// </summary>
        protected void Finish()
        {
            using (SqlCommand command = new SqlCommand("dbo.Posting_End", Connection, Transaction))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 0;
                command.Parameters.AddWithValue("@Posting_Id", PostingId);
                command.ExecuteNonQuery();
            }
            PostingId = 0;
        }

        /// <summary>
        /// Stores the code and text first, since the parameterless overload sends whatever the
        /// properties hold.
        /// </summary>
        protected void PostError(string code, string description)
        {
            this.ErrorCode = code;
            this.ErrorDescription = description;
            this.PostError();
        }

        protected void PostError()
        {
            // It runs in the open transaction, if any, since the connection takes no command
            // outside it; a rollback also removes the error record.
            using (SqlCommand command = new SqlCommand("dbo.Posting_Error", Connection, Transaction))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 0;
                command.Parameters.AddWithValue("@posting_id", this.PostingId);
                command.Parameters.AddWithValue("@errorcode", this.ErrorCode);
                command.Parameters.AddWithValue("@description", this.ErrorDescription);
                command.ExecuteNonQuery();
            }
        }

        protected void RegisterPostConfirm(int registerNumber)
        {
            using (SqlCommand command = new SqlCommand("dbo.Register_Balance_Check", this.Connection, this.Transaction)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 0
            })
            {
                command.Parameters.AddWithValue("@register_number", registerNumber);
                command.Parameters.Add("@errorcode", SqlDbType.Int).Direction = ParameterDirection.Output;
                command.Parameters.Add("@errordescription", SqlDbType.NVarChar, 255).Direction = ParameterDirection.Output;
                command.ExecuteNonQuery();
                // Output values are read after execution; a null error description from the
                // procedure arrives as DBNull and is read as null.
                this.ErrorCode = command.Parameters["@errorcode"].Value.ToString();
                this.ErrorDescription = command.Parameters["@errordescription"].Value as string;
            }
        }

        /// <summary>
        /// Follows the same output pattern as RegisterPostConfirm, keyed by the deposit check id.
        /// After the call the properties hold this procedure's result, overwriting any earlier
        /// check's values.
        /// </summary>
        protected void ConfirmDepositCheckRegister(int depositCheckId)
        {
            using (SqlCommand command = new SqlCommand("dbo.Deposit_Check_Register_Balance", this.Connection, this.Transaction)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 0
            })
            {
                command.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                command.Parameters.Add("@errorcode", SqlDbType.Int).Direction = ParameterDirection.Output;
                command.Parameters.Add("@errordescription", SqlDbType.NVarChar, 255).Direction = ParameterDirection.Output;
                command.ExecuteNonQuery();
                this.ErrorCode = command.Parameters["@errorcode"].Value.ToString();
                this.ErrorDescription = command.Parameters["@errordescription"].Value as string;
            }
        }

        #region Dispose
        /// <summary>
        /// The Disposed flag makes repeated calls harmless.
        /// </summary>
        public void Dispose()
        {
            if (!Disposed)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Disposing an uncommitted SqlTransaction rolls it back, so disposing mid-posting undoes
        /// its work. With disposing false nothing is released and Disposed stays false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_sqlTransaction != null)
                {
                    _sqlTransaction.Dispose();
                    _sqlTransaction = null;
                }
                if (_connection != null)
                {
                    _connection.Close();
                    _connection = null;
                }
                Disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// Protected, so only derived classes construct it; the connection string and posting
        /// properties are set through properties afterwards.
        /// </summary>
        protected PostingBase()
        {
            
        }
    }
}
