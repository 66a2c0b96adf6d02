/*
 * Records one audit entry for a data edit by running an edit-log stored procedure on a new
 * connection opened from the given string. Callers supply the table, key and edit type. The
 * optional column name and old and new values are sent as empty strings when left out. A null user
 * code falls back to DefaultUser, a static setting shared by every call.
 */
using PaymentProcessing.Processors.Exceptions;
using System.Data.SqlClient;

namespace PaymentProcessing.Data.Customers
{
    internal class EditLog
    {
        /// <summary>
        /// This user code is used to track who made a data edit on a system
        /// </summary>
        public static string DefaultUser { get; set; } = "QualelixEFT";

        /// <summary>
        /// Has no catch, so connection and procedure errors reach the caller.
        /// </summary>
        internal static void Add(string connectionString, string userCode, string tableName, EditType editType, string keyField, string keyData, string description, string userComments, 
            string editColumn = null, string oldColumnData = null, string newColumnData = null)
        {
            using (SqlConnection sqlConn = new SqlConnection(connectionString))
            using (SqlCommand sqlCommand = new SqlCommand("dbo.Edit_Log_Add", sqlConn))
            {
                sqlCommand.CommandType = System.Data.CommandType.StoredProcedure;
                sqlCommand.CommandTimeout = 00;
                sqlCommand.Parameters.AddWithValue("@usercode", userCode ?? DefaultUser);
                sqlCommand.Parameters.AddWithValue("@tablename", tableName);
                // The edit type is sent as its enum member name.
                sqlCommand.Parameters.AddWithValue("@edit_type_aud", editType.ToString());
                sqlCommand.Parameters.AddWithValue("@keyfield", keyField);
                sqlCommand.Parameters.AddWithValue("@keydata", keyData);
                // userComments is sent as @systemcomm and description as @comments; both become
                // empty strings when null.
                sqlCommand.Parameters.AddWithValue("@systemcomm", userComments ?? string.Empty);
                sqlCommand.Parameters.AddWithValue("@comments", description ?? string.Empty);
                sqlCommand.Parameters.AddWithValue("@edit_column", editColumn ?? string.Empty);
                sqlCommand.Parameters.AddWithValue("@old_data", (oldColumnData ?? string.Empty));
                sqlCommand.Parameters.AddWithValue("@new_data", (newColumnData ?? string.Empty));

                sqlConn.Open();
                sqlCommand.ExecuteNonQuery();
            }
        }
    }
}
