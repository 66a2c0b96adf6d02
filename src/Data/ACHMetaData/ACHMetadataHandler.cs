/*
 * Reads ACH lookup data and maintains the bank list through stored procedures run on the injected
 * connection factory. Each public method creates its own query and reader, maps rows to model
 * objects by column name and returns them; the factory is the only shared state. The public read
 * methods catch every exception and hand it to the error-mailing helper, then return a list or
 * null, so callers must handle both. Adding a bank has no catch and lets failures propagate.
 */
using ComBase.Data;
using ComBase.QualelixOffice;
using PaymentProcessing.Models.ACHMetaData;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace PaymentProcessing.Data.ACHMetaData
{
    /// <summary>
    /// Holds only the factory; every call creates and disposes its own query, so nothing carries
    /// over from one call to the next.
    /// </summary>
    public class ACHMetadataHandler
    {
        private readonly IQualelixConnectionFactory _db;

        public ACHMetadataHandler(IQualelixConnectionFactory db)
        {
            _db = db;
        }

        /// <summary>
        /// Gets a list of ACH response codes
        /// </summary>
        /// <param name="type">the processor type (Forte or IntegraPay)</param>
        public IList<ResponseCode> GetResponseCodes(ProcessorType type)
        {
            // Created before the try, so a failure part-way through reading returns the rows
            // already added, and a failure before the first row returns an empty list, never null.
            List<ResponseCode> responses = new List<ResponseCode>();
            try
            {
                //DETERMINE WHICH SP TO CALL BASED ON PORCESSOR TYPE
                string sp = "";
                // Only the two handled processor types map to a stored procedure. Any other value
                // throws, but the throw is caught below, so the caller gets an empty list after
                // the error is mailed rather than an exception.
                switch (type)
                {
                    case ProcessorType.Forte:
                        sp = "SEFT_Get_ACH_ResponseCodes";
                        break;
                    case ProcessorType.IntegraPay:
                        sp = "SEFT_Get_ACH_IntegraPay_ResponseCodes";
                        break;
                    default:
                        throw new QualelixEftException($"Usage: Unknown Processor Type {type}");
                }

                using (IQuery qry = _db.CreateQuery(sp, CommandType.StoredProcedure))
                {
                    #region Captures Return Derived Table
                    using (IDataReader reader = qry.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ResponseCode response = new ResponseCode
                            {
                                Code = reader.ReadString("Code", string.Empty),
                                Name = reader.ReadString("Name", string.Empty),
                                Description = reader.ReadString("Description", string.Empty)
                            };
                            responses.Add(response);
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex) { QualelixEftExceptions.TryEmailError(ex); }

            return responses;
        }

        /// <summary>
        /// Reads every bank from the procedure, then filters in memory: unless includeNonCustBanks
        /// is true, only rows whose Customer_Bank is exactly "Y" are kept. Example: rows flagged Y,
        /// N and y give one bank by default and three with the flag set. Returns null if anything
        /// throws.
        /// </summary>
        public IList<Bank> GetBankList(bool includeNonCustBanks = false)
        {
            try
            {
                using (var qry = _db.CreateQuery("Bank_Get", CommandType.StoredProcedure))
                {
                    using (IDataReader reader = qry.ExecuteReader())
                    {
                        var result = new List<Bank>();
                        while (reader.Read())
                        {
                            // A null Bank_Id becomes 0, and the routing number is trimmed through
                            // ?. so that padding is dropped, e.g. "123456789  " becomes
                            // "123456789".
                            var item = new Bank
                            {
                                BankId = reader.ReadInt("Bank_Id") ?? 0,
                                Code = reader.ReadString("Code", string.Empty),
                                Description = reader.ReadString("Description", string.Empty),
                                RoutingNumber = reader.ReadString("Routing_Number", string.Empty)?.Trim(),
                                CustomerBank = reader.ReadString("Customer_Bank", string.Empty)
                            };
                            result.Add(item);
                        }
                        return includeNonCustBanks ? result : result.Where(x => x.CustomerBank == "Y").ToList();
                    }
                }
            }
            catch (Exception Ex) { QualelixEftExceptions.TryEmailError(Ex); }

            // Reached only after a caught exception, because the success path returns from inside
            // the using blocks.
            return null;
        }


        /// <summary>
        /// Adds a new bank to the database.
        /// </summary>
        /// <param name="newBank">Information about the new bank</param>
        /// <returns>The generated Bank_Id</returns>
        public int AddBankToList(Bank newBank)
        {
            // Unlike the read methods, this has no catch, so database and conversion errors reach
            // the caller.
            using (var qry = _db.CreateQuery("Bank_Add", CommandType.StoredProcedure))
            {
                qry.AddParameter("bank_code", newBank.Code, DbType.String);
                qry.AddParameter("description", newBank.Description, DbType.String);
                qry.AddParameter("routing_number", newBank.RoutingNumber, DbType.String);
                // The account code, next check, check form and base currency are fixed values, not
                // taken from newBank.
                qry.AddParameter("account_code", "1", DbType.String);
                qry.AddParameter("next_check", 0, DbType.Int32);
                qry.AddParameter("customerbank", newBank.CustomerBank, DbType.String);
                qry.AddParameter("check_form", "1", DbType.String);
                qry.AddParameter("base_currency", "1", DbType.String);
                // Declared as output so that the procedure's value for the new row's id can be
                // read back after execution.
                qry.AddParameter("bank_id", 0, DbType.Int32, ParameterDirection.Output);

                qry.ExecuteVoid();

                // The cast relies on the query's parameter collection holding SqlParameter
                // objects, and Convert.ToInt32 throws if the procedure leaves the output as
                // DBNull.
                return Convert.ToInt32(((SqlParameter)qry.Parameters["bank_id"]).Value);
            }
        }

        /// <summary>
        /// Gets Payment Methods list
        /// </summary>
        /// <param name="includeInactive">Include inactive Payment Methods</param>
        public IList<PaymentMethod> GetPaymentMethods(bool includeInactive = false)
        {
            // Returns null after a caught error, but an empty list when the procedure yields no
            // rows.
            try
            {
                using (IQuery qry = _db.CreateQuery("SEFT_Get_PaytmentMethods", CommandType.StoredProcedure))
                {
                    // The flag is converted by AsNorY and passed to the procedure, so any
                    // filtering of inactive methods happens in the database, not here.
                    qry.AddParameter("IncludeInactive", includeInactive.AsNorY(), DbType.String, ParameterDirection.Input);
                    // The reader is disposed only when the return leaves the using block, after
                    // ReadPaymentMethods has consumed every row.
                    using (IDataReader reader = qry.ExecuteReader())
                        return ReadPaymentMethods(reader);
                }
            }
            catch (Exception Ex) { QualelixEftExceptions.TryEmailError(Ex); }

            return null;
        }

        #region Private Methods

        private static IList<ResponseCode> ReadACHResponseCodes(IDataReader reader)
        {
            List<ResponseCode> result = new List<ResponseCode>();
            while (reader.Read())
            {
                ResponseCode item = new ResponseCode
                {
                    Code = reader.ReadString("Code", string.Empty),
                    Name = reader.ReadString("Name", string.Empty),
                    Description = reader.ReadString("Description", string.Empty)
                };
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Reads until the reader is exhausted; a null Payment_Method_Id becomes 0, and missing
        /// text columns fall back to the empty-string default passed in.
        /// </summary>
        private static IList<PaymentMethod> ReadPaymentMethods(IDataReader reader)
        {
            IList<PaymentMethod> result = new List<PaymentMethod>();
            while (reader.Read())
            {
                PaymentMethod item = new PaymentMethod
                {
                    PaymentMethodId = reader.ReadInt("Payment_Method_Id") ?? 0,
                    PaymentMethodCode = reader.ReadString("Payment_Method_Code", string.Empty),
                    Description = reader.ReadString("Description", string.Empty)
                };
                result.Add(item);
            }
            return result;
        }
        #endregion
    }
}
