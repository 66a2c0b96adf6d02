/*
 * Writes error records to the database through the dbo.ErrorLog_ADD stored procedure. The instance
 * overloads hold the connection string given at construction and pass it to the internal static
 * Add, which does the actual write. The exception overload first pulls a SQL error number and
 * procedure name out of a SqlException, taken from either the exception itself or its direct inner
 * exception.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace PaymentProcessing.Data
{
    public class ErrorLog
    {
        /// <summary>
        /// Set once in the constructor and used by every instance call; a null value throws at
        /// construction rather than on the first write.
        /// </summary>
        private readonly string _ConnectionString;

        public ErrorLog(string connectionString)
        {
            _ConnectionString = connectionString ?? throw new ArgumentNullException("connectionString");
        }

        public void Add(string description,
                        string objectName,
                        string methodName,
                        string storedProcedure = null,
                        int sqlErrorNumber = 0,
                        int hResultNumber = 0)
        {
            Add(_ConnectionString, description, objectName, methodName, storedProcedure, sqlErrorNumber, hResultNumber);
        }

        /// <summary>
        /// The exception must not be null, since its HResult is read before anything else. Only one
        /// level of nesting is searched: a SqlException wrapped two levels deep leaves the SQL
        /// number at 0 and the procedure name empty, while the message and HResult always come from
        /// the outer exception.
        /// </summary>
        public void Add(string objectName,
                        string methodName,
                        Exception exception)
        {
            int sqlErrorCode = 0;
            int hResult = exception.HResult;
            string procedureName = string.Empty;

            if (exception is SqlException sqlException)
            {
                sqlErrorCode = sqlException.Number;
                procedureName = sqlException.Procedure ?? string.Empty;
            }

            else if (exception.InnerException is SqlException innerException)
            {
                sqlErrorCode = innerException.Number;
                procedureName = innerException.Procedure ?? string.Empty;
            }

            Add(_ConnectionString,
                exception.Message,
                objectName,
                methodName,
                procedureName,
                sqlErrorCode,
                hResult);
        }

        /// <summary>
        /// Each call opens and disposes its own connection and uses no SqlTransaction, so the
        /// record is written apart from any transaction a caller holds on another connection. Null
        /// strings are sent as empty strings, and CommandTimeout 0 lets the procedure run with no
        /// time limit.
        /// </summary>
        internal static void Add(string connectionString,
                                string description,
                                 string objectName,
                                 string methodName,
                                 string storedProcedure = null,
                                 int sqlErrorNumber = 0,
                                 int hResultNumber = 0)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command =
                    new SqlCommand("dbo.ErrorLog_ADD", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandTimeout = 0;
                    command.Parameters.AddWithValue("@Description", description ?? string.Empty);
                    command.Parameters.AddWithValue("@ObjectName", objectName ?? string.Empty);
                    command.Parameters.AddWithValue("@MethodName", methodName ?? string.Empty);
                    command.Parameters.AddWithValue("@storedproc", storedProcedure ?? string.Empty);
                    command.Parameters.AddWithValue("@sql_error_num", sqlErrorNumber);
                    command.Parameters.AddWithValue("@hresult_error", hResultNumber);
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
