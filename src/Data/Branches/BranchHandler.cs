/*
 * Looks up branches in two ways: through stored procedures on the injected connection factory, or
 * through fixed SQL on a raw SqlConnection built from the factory's connection string. The list
 * methods catch and mail exceptions, then return null. The single-branch lookups have no catch, so
 * their errors reach the caller, and they return null when no row matches. The internal static
 * overloads take a connection string directly and can be called within the assembly without a
 * handler instance. The public wrappers pass them the factory's string.
 */
using ComBase.Data;
using ComBase.QualelixOffice;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models;
using PaymentProcessing.Processors.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace PaymentProcessing.Data.Branches
{
    public class BranchHandler
    {        
        private readonly IQualelixConnectionFactory _db;

        
        public BranchHandler(IQualelixConnectionFactory db)
        {
            // A null factory is stored as-is, not rejected. It surfaces as an exception on the
            // first call that reads _db, and that exception is mailed by the list methods but
            // thrown to the caller by the single-branch wrappers.
            try { _db = db; }
            catch (Exception ex) { QualelixEftExceptions.TryEmailError(ex); }
        }

        /// <summary>
        /// Gets a list of the branch(es)s in the system
        /// </summary>
        /// <param name="includeInactive">Include inactive branches</param>
        public IList<LookupItem> GetBranches(bool includeInactive = false)
        {
            try
            {
                using (IQuery qry = _db.CreateQuery("SEFT_Branch_List", CommandType.StoredProcedure))
                {
                    qry.AddParameter("IncludeInactive", includeInactive.AsNorY(), DbType.String, ParameterDirection.Input);
                    using (IDataReader reader = qry.ExecuteReader())
                    {
                        // Rows are added in reader order, then an <ANY> entry with Id 0 is
                        // inserted at index 0. A successful call therefore returns at least one
                        // item: three branches give a four-item list with <ANY> first.
                        List<LookupItem> result = new List<LookupItem>();
                        while (reader.Read())
                        {
                            // A null BranchId falls back to 1, not 0.
                            LookupItem item = new LookupItem
                            {
                                Id = reader.ReadInt("BranchId") ?? 1,
                                Code = reader.ReadString("BranchCode", string.Empty),
                                Description = reader.ReadString("BranchDescription", string.Empty),
                            };
                            result.Add(item);
                        }
                        //INSERT "ANY" OPTION TO LIST
                        result.Insert(0, new LookupItem() { Id = 0, Code = "<ANY>", Description = "<ANY>", Inactive = false });
                        return result;
                    }
                }
            }
            catch (Exception Ex) { QualelixEftExceptions.TryEmailError(Ex); }

            // Returned only after a caught exception, so callers get null rather than a list
            // holding just <ANY>.
            return null;
        }

        /// <summary>
        /// Gets the branch based on the merchant Id
        /// </summary>
        /// <param name="merchantId">The Merchant Id of the client</param>
        public IList<LookupItem> GetBranchInfoByMerchantId(string merchantId)
        {
            // Uses the same row mapping as GetBranches but adds no <ANY> entry, so a merchant with
            // no match gives an empty list, while an error gives null.
            try
            {
                using (IQuery qry = _db.CreateQuery("SEFT_GetBranchInfoByMerchantID", CommandType.StoredProcedure))
                {
                    qry.AddParameter("@merchantID", merchantId, DbType.String, ParameterDirection.Input);
                    using (IDataReader reader = qry.ExecuteReader())
                    {
                        List<LookupItem> result = new List<LookupItem>();
                        while (reader.Read())
                        {
                            LookupItem item = new LookupItem
                            {
                                Id = reader.ReadInt("BranchId") ?? 1,
                                Code = reader.ReadString("BranchCode", string.Empty),
                                Description = reader.ReadString("BranchDescription", string.Empty),
                            };
                            result.Add(item);
                        }
                        return result;
                    }
                }
            }
            catch (Exception Ex) { QualelixEftExceptions.TryEmailError(Ex); }

            return null;
        }

        /// <summary>
        /// Gets the branch based on the customer number
        /// </summary>
        /// <param name="customerNumber">The customer number</param>
        public LookupItem GetCustomerBranch(string customerNumber)
        {
            // The factory supplies only the connection string here; the lookup opens its own
            // SqlConnection instead of using a factory query.
            return GetCustomerBranch(_db.ConnectionString, customerNumber);
        }

        public LookupItem GetDefaultBranch()
        {
            return GetDefaultBranch(_db.ConnectionString);
        }

        
        #region ---------------- EXTENSION METHODS -----------------

        /// <summary>
        /// Gets the default branch
        /// </summary>
        /// <param name="connectionString">the connection string</param>
        internal static LookupItem GetDefaultBranch(string connectionString)
        {
            // Joins the branch table to the setup-defaults row with id 1 and returns that row's
            // branch. Returns null if that row is absent or has no matching branch.
            using (SqlConnection sqlConn = new SqlConnection(connectionString))
            using (SqlCommand sqlComm = new SqlCommand("SELECT br.Branch_Id, br.Branch_Code, br.[Description]\nFROM dbo.AR_Branch br INNER JOIN dbo.AR_Setup_Defaults sd ON sd.Branch_Id = br.Branch_Id\nWHERE sd.Setup_Defaults_Id = 1;", sqlConn))
            {
                sqlComm.CommandType  = CommandType.Text;
                // A timeout of zero lets the command wait with no time limit.
                sqlComm.CommandTimeout = 00;

                sqlConn.Open();
                // SingleRow requests at most one row, and only that row is read. GetString throws
                // if Branch_Code or Description is null.
                using (IDataReader reader = sqlComm.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                        return new LookupItem(reader.GetInt32(0), reader.GetString(1), reader.GetString(2));
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the branch based on the customer number
        /// </summary>
        /// <param name="connectionString">the connection string</param>
        /// <param name="customerNumber">The customer number</param>
        internal static LookupItem GetCustomerBranch(string connectionString, string customerNumber)
        {
            // A null, empty or whitespace customer number skips the database and returns null,
            // which is the same result as an unknown customer.
            if (!string.IsNullOrWhiteSpace(customerNumber))
            {
                using (SqlConnection sqlConn = new SqlConnection(connectionString))
                using (SqlCommand sqlComm = new SqlCommand("SELECT br.Branch_Id, br.Branch_Code, br.[Description]\nFROM dbo.AR_Branch br INNER JOIN dbo.AR_Customer cu ON cu.Branch_Id = br.Branch_Id\nWHERE cu.Customer_Number = @Customer_Number", sqlConn))
                {
                    sqlComm.CommandType = CommandType.Text;
                    sqlComm.CommandTimeout = 00;
                    // The customer number is bound as a parameter rather than placed in the SQL
                    // text, and AddWithValue infers its type from the string.
                    sqlComm.Parameters.AddWithValue("@Customer_Number", customerNumber);

                    sqlConn.Open();
                    using (IDataReader reader = sqlComm.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        // If several rows match, only the first row the server returns is used.
                        if (reader.Read())
                            return new LookupItem(reader.GetInt32(0), reader.GetString(1), reader.GetString(2));
                    }
                }
            }
            return null;
        }
        #endregion
    }
}
