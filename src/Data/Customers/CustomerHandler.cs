/*
 * Reads customer details, invoices and billing addresses, and updates a customer's print-cycle
 * flag, each through its own stored procedure on the injected connection factory. The constructor
 * rejects a null factory up front. Every public method catches exceptions and mails them. On error
 * the readers return null, except GetInvoicesForTransaction, which returns whatever rows it had
 * gathered, and the update simply returns. Rows are mapped by private static readers, by inline
 * code, or by InvoicePayment.ReadCustomerInvoices for a customer's invoices.
 */
using ComBase.Data;
using ComBase.QualelixOffice;
using Newtonsoft.Json;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Customers;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace PaymentProcessing.Data.Customers
{
    public class CustomerHandler
    {

        private readonly IQualelixConnectionFactory _db;


        public CustomerHandler(IQualelixConnectionFactory db)
        {
            // Because of this check, a missing factory fails at construction with an exception to
            // the caller, instead of inside a method whose catch would only mail it.
            if (db == null)
                throw new QualelixEftException("Usage: Passed connection factory was null");

            _db = db;
        }

        /// <summary>
        /// Gets Customer's info
        /// </summary>
        /// <param name="customerNumber">Customer's number</param>
        public Customer GetCustomerInfo(string customerNumber)
        {
            try
            {
                // Returns null both when the customer has no row and when an error was caught;
                // callers cannot tell the two apart from the result.
                using (IQuery qry = _db.CreateQuery("SEFT_Get_CustomerInfo", CommandType.StoredProcedure))
                {
                    qry.AddParameter("@CustNumber", customerNumber, DbType.String);
                    using (IDataReader reader = qry.ExecuteReader())
                        return ReadCustomerInfo(reader);
                }
            }
            catch (Exception Ex) { QualelixEftExceptions.TryEmailError(Ex); }

            return null;
        }


        /// <summary>
        /// Gets Customer's invoices
        /// </summary>
        /// <param name="customerNumber">Customer's number</param>
        public IList<InvoicePayment> GetCustomerInvoices(string customerNumber)
        {
            try
            {
                using (IQuery qry = _db.CreateQuery("SEFT_Get_Customer_Invoices", CommandType.StoredProcedure))
                {
                    qry.AddParameter("CustNumber", customerNumber, DbType.String);

                    // Column mapping for these rows is done by
                    // InvoicePayment.ReadCustomerInvoices, not in this handler.
                    using (IDataReader reader = qry.ExecuteReader())
                        return InvoicePayment.ReadCustomerInvoices(reader);
                }
            }
            catch (Exception Ex) { QualelixEftExceptions.TryEmailError(Ex); }

            return null;
        }

        /// <summary>
        /// Returns the invoices tied to one ACH transaction id. The list is created before the try,
        /// so a failure after some rows returns those rows, and a failure before the first row
        /// returns an empty list, never null.
        /// </summary>
        public IList<InvoicePayment> GetInvoicesForTransaction(int achId)
        {
            List<InvoicePayment> result = new List<InvoicePayment>();
            try
            {
                using (IQuery qry = _db.CreateQuery("SEFT_Get_InvoicesForTransaction", CommandType.StoredProcedure))
                {
                    qry.AddParameter("achId", achId, DbType.Int32, ParameterDirection.Input);

                    using (IDataReader reader = qry.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The brace block after the constructor is a plain statement block,
                            // not an object initializer; it only sets the properties in sequence.
                            InvoicePayment item = new InvoicePayment();
                            {
                                item.Id = reader.ReadInt("Invoice_Id") ?? 0;
                                item.InvoiceNumber = reader.ReadInt("Invoice_Number") ?? 0;
                                // Null ids and numbers become 0, and a null date becomes
                                // DateTime.MinValue.
                                item.InvoiceDate = reader.ReadDate("Invoice_Date") ?? DateTime.MinValue;
                                // Math.Round on a decimal with two places uses banker's rounding:
                                // 10.125 becomes 10.12 and 10.135 becomes 10.14.
                                item.NetDue = Math.Round(reader.ReadDecimal("Net_Due") ?? 0.00m, 2);
                                item.InvoiceDescription = reader.ReadString("Description", string.Empty);
                                item.InvoiceAmount = Math.Round(reader.ReadDecimal("Amount") ?? 0.00m, 2);
                            }
                            result.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex) { QualelixEftExceptions.TryEmailError(ex); }

            return result;
        }


        /// <summary>
        /// Gets Customer's Billing Addresses
        /// </summary>
        /// <param name="customerNumber">Customer's number</param>
        public IList<BillingAddress> GetBillingAddresses(string customerNumber)
        {
            try
            {
                using (IQuery qry = _db.CreateQuery("SEFT_CustBillingAddr", CommandType.StoredProcedure))
                {
                    qry.AddParameter("@CustNum ", customerNumber, DbType.String);
                    using (IDataReader reader = qry.ExecuteReader())
                        return ReadBillingAddresses(reader);
                }
            }
            catch (Exception Ex) { QualelixEftExceptions.TryEmailError(Ex); }

            return null;
        }

        /// <summary>
        /// Sends the flag as "Y" or "N". Errors are mailed and swallowed, so the method returns
        /// normally whether or not the update ran.
        /// </summary>
        public void UpdateCustomerPrintCycleInvoice(string customerNumber, bool printCycleInvoice)
        {
            try
            {
                using (IQuery qry = _db.CreateQuery("SEFT_Customer_UpdatePrintCycleInvoice", CommandType.StoredProcedure))
                {
                    qry.AddParameter("@CustNumber", customerNumber, DbType.String);
                    qry.AddParameter("@Print_Cycle_Invoices", printCycleInvoice ? "Y" : "N", DbType.String);
                    qry.ExecuteVoid();
                }
            }
            catch (Exception ex) { QualelixEftExceptions.TryEmailError(ex); }
        }

        /// <summary>
        /// Maps only the first row and ignores any others; an empty result gives null. IsCommercial
        /// is true only for a Commercial value of exactly "Y", while PrintCycleInvoices keeps the
        /// raw string.
        /// </summary>
        private static Customer ReadCustomerInfo(IDataReader reader)
        {
            if (!reader.Read()) return null;

            return new Customer
            {
                BusinessName = reader.ReadString("Business_Name", string.Empty),
                Address1 = reader.ReadString("Address_1", string.Empty),
                Address2 = reader.ReadString("Address_2", string.Empty),
                Ge1Description = reader.ReadString("GE1_Description", string.Empty),
                Ge2Short = reader.ReadString("GE2_Short", string.Empty),
                Ge3Description = reader.ReadString("GE3_Description", string.Empty),
                CountryId = reader.ReadInt("Country_Id") ?? 0,
                Phone1 = reader.ReadString("Phone_1", string.Empty),
                PrintCycleInvoices = reader.ReadString("Print_Cycle_Invoices", string.Empty),
                IsCommercial = reader.ReadString("Commercial", string.Empty) == "Y", 
            };
        }

        /// <summary>
        /// Each row becomes one address, with a null Customer_Bill_Id mapped to 0; no rows give an
        /// empty list, not null.
        /// </summary>
        private static IList<BillingAddress> ReadBillingAddresses(IDataReader reader)
        {
            IList<BillingAddress> addresses = new List<BillingAddress>();
            while (reader.Read())
            {
                BillingAddress address = new BillingAddress
                {
                    BillingAddressId = reader.ReadInt("Customer_Bill_Id") ?? 0,
                    BusinessName = reader.ReadString("Business_Name", string.Empty),
                    Address1 = reader.ReadString("Address_1", string.Empty),
                    Address2 = reader.ReadString("Address_2", string.Empty),
                    Ge1Description = reader.ReadString("GE1_Description", string.Empty),
                    Ge2Short = reader.ReadString("GE2_Short", string.Empty),
                    Ge3Description = reader.ReadString("GE3_Description", string.Empty)
                };
                addresses.Add(address);
            }
            return addresses;
        }
    }
}
