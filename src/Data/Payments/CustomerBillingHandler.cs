/*
 * Reads customer billing addresses and per-provider customer and payment tokens from SQL Server.
 * GetPrimaryBilling builds an IBillingAddress from the customer's primary bill row and turns the
 * stored country id into a lowercase two-letter code through GetCountryCode. The token methods
 * look up or store rows keyed by customer number and provider scope. GetUnlinkedCustomer finds a
 * customer with stored cards or bank accounts but no customer token for a provider, and
 * SetCustomerToken records such a token through a stored procedure. Each method opens and closes
 * its own connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using PaymentProcessing.Extensions;
using PaymentProcessing.Processors;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Data.Customers;
using PaymentProcessing.Processors.Logging;

namespace PaymentProcessing.Data.Payments
{
    public class CustomerBillingHandler
    {
        private readonly string _connectionString;
        private readonly string _QualelixUser;

        public CustomerBillingHandler(string connectionString, string qualelixUser = null)
        {
            _connectionString = connectionString;
            _QualelixUser = qualelixUser;
        }

        /// <summary>
        /// Returns null when the customer has no row marked Is_Primary = 'Y'. SingleRow means that
        /// if several such rows exist, only the first one read is used.
        /// </summary>
        public IBillingAddress GetPrimaryBilling(string customerNumber)
        {
            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("SELECT cb.First_Name, cb.Last_Name, cb.Business_Name, cb.E_Mail, cb.Phone_1, cb.Address_1, cb.Address_2,\n" +
               "Locality = cb.GE1_Description, Region = cb.GE2_Short, Postal_Code = cb.GE3_Description, cb.Country_Id\n" +
               "FROM dbo.AR_Customer_Bill cb\n" +
               "INNER JOIN dbo.AR_Customer cu ON cb.Customer_Id = cu.Customer_Id\n" +
               "WHERE (cu.Customer_Number = @Customer_Number) AND (cb.Is_Primary = 'Y')", cn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@Customer_Number", customerNumber);

                cn.Open();
                using (var dr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (dr.Read())
                    {
                        // Columns are read by name through the ReadString and Get extensions, so
                        // the query aliases Locality, Region and Postal_Code must match these
                        // names.
                        return new BillingAddress()
                        {
                            CustomerNumber = customerNumber,
                            FirstName = dr.ReadString("First_Name"),
                            LastName = dr.ReadString("Last_Name"),
                            StreetLine1 = dr.ReadString("Address_1"),
                            StreetLine2 = dr.ReadString("Address_2"),
                            Locality = dr.ReadString("Locality"),
                            Region = dr.ReadString("Region"),
                            PostalCode = dr.ReadString("Postal_Code"),
                            Email = dr.ReadString("E_Mail"),
                            Phone = dr.ReadString("Phone_1"),
                            CompanyName = dr.ReadString("Business_Name"),
                            CountryCode = GetCountryCode(dr.Get<int>("Country_Id"))
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns one customer number that has a card or bank account but no AR_ACH_Customer token
        /// for the given provider, or null when there is none. UNION merges the two sources and
        /// drops duplicates. With no ORDER BY, the database decides which qualifying customer comes
        /// first.
        /// </summary>
        internal string GetUnlinkedCustomer(string merchantId, string provider)
        {
           
            // The provider must be set because it scopes the token join.
            if (provider.IsNullOrEmpty()) throw new ArgumentNullException("provider");

            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(
                "SELECT  cu.Customer_Number FROM dbo.AR_Customer cu\n" +
                "INNER JOIN dbo.AR_Customer_CC cc ON cu.Customer_Id = cc.Customer_Id\n" +
                "LEFT OUTER JOIN dbo.AR_ACH_Customer a ON cu.Customer_Id = a.Customer_Id AND a.Provider_Scope = @Provider_Scope\n" +
                "WHERE a.Customer_Token IS NULL\n" +
                "UNION SELECT cu.Customer_Number FROM dbo.AR_Customer cu\n" +
                "INNER JOIN dbo.AR_Customer_Bank cb ON cu.Customer_Id = cb.Customer_Id\n" +
                "LEFT OUTER JOIN dbo.AR_ACH_Customer a ON cu.Customer_Id = a.Customer_Id AND a.Provider_Scope = @Provider_Scope\n" +
                "WHERE a.Customer_Token IS NULL;", cn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@Provider_Scope", provider);

                cn.Open();

                return (string)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Lists the customer's card tokens and bank-account tokens together. UNION ALL keeps
        /// duplicates, so a token stored twice appears twice.
        /// </summary>
        internal IList<string> GetPaymentTokens(string customerNumber, string provider)
        {
            // An empty string is rejected in the same way as null, with ArgumentNullException.
            if (customerNumber.IsNullOrEmpty()) throw new ArgumentNullException("customerNumber");
            if (provider.IsNullOrEmpty()) throw new ArgumentNullException("provider");

            IList<string> list = new List<string>();
            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("SELECT cc.ACH_Direct_Token\n" +
                "FROM dbo.AR_Customer cu INNER JOIN dbo.AR_Customer_CC cc ON cu.Customer_Id = cc.Customer_Id\n" +
                "WHERE cu.Customer_Number = @Customer_Number\n" +
                "UNION ALL SELECT cb.ACH_Direct_Token\n" +
                "FROM dbo.AR_Customer cu INNER JOIN dbo.AR_Customer_Bank cb ON cu.Customer_Id = cb.Customer_Id\n" +
                "WHERE cu.Customer_Number = @Customer_Number", cn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@customer_number", customerNumber);

                cn.Open();
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        list.Add(dr.GetString(0));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the customer token stored for this customer and provider, or null when no row
        /// exists. The cast works because ExecuteScalar returns null for an empty result.
        /// </summary>
        public string GetCustomerToken(string customerNumber, string provider)
        {
            if (customerNumber.IsNullOrEmpty()) throw new ArgumentNullException("customerNumber");
            if (provider.IsNullOrEmpty()) throw new ArgumentNullException("provider");

            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(
                "SELECT ct.Customer_Token\n" +
                "FROM [dbo].[AR_ACH_Customer] ct\n" +
                "INNER JOIN [dbo].[AR_Customer] cu ON ct.Customer_Id = cu.Customer_Id\n" +
                "WHERE cu.Customer_Number = @Customer_Number AND ct.Provider_Scope = @Provider_Scope", cn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@customer_number", customerNumber);
                cmd.Parameters.AddWithValue("@Provider_Scope", provider);

                cn.Open();
                return (string)cmd.ExecuteScalar();
            }
        }

        public void SetCustomerToken(string customerNumber, string provider, string token)
        {
            // Does nothing for a null or empty token, so this method never sends an empty token to
            // the procedure.
            if (token.IsNullOrEmpty()) return;
            using (var cn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("[dbo].[Customer_Token_SET]", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.AddWithValue("@Customer_Number", customerNumber);
                cmd.Parameters.AddWithValue("@Provider_Scope", provider);
                cmd.Parameters.AddWithValue("@Customer_Token", token);
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps stored country ids to lowercase two-letter codes for the billing address. Ids 3 and
        /// 4 both give "ca", and 7 and 16 both give "gb". Any id not listed, including 0 and 1,
        /// returns null.
        /// </summary>
        public static string GetCountryCode(int countryId)
        {
            switch (countryId)
            {
                    case 2: return "us";
                    case 3: return "ca"; //"Canada"
                    case 4: return "ca"; //"Canada - Territories"
                    case 5: return "nz"; //"New Zealand"
                    case 6: return "au"; //"Australia"
                    case 7: return "gb"; //"United Kingdom"
                    case 8: return "cn"; //"China"
                    case 9: return "hk"; //"Hong Kong"
                    case 10: return "be"; //"Belguim"
                    case 11: return "fr"; //"France"
                    case 12: return "mx"; //"Mexico"
                    case 13: return "it"; //"Italy"
                    case 14: return "es"; //"Spain"
                    case 15: return "jp"; //"Japan"
                    case 16: return "gb";
                    case 17: return "kr"; //"Korea (South)"
                    case 18: return "br"; //"Brazil"
                    case 19: return "jm"; //"Jamaica"
                    case 20: return "ie"; //"Ireland"
            }
            return null;
        }
    }
}
