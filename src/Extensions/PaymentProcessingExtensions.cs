/*
 * Status checks switch on ProcessorType and compare response codes and types case-insensitively,
 * with each processor using its own codes. A processor that a check does not cover either returns
 * false or throws, depending on the method. Mapping methods copy fields one to one and replace
 * nulls with empty strings, fixed dates or defaults, while the code converters accept only their
 * listed letters or names. A few general helpers sit alongside: year widening, merging
 * ProcessResult problems and building a connection string from a DatabaseInfo. All methods are
 * static and keep no state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using PaymentProcessing.AutoProcesses;
using PaymentProcessing.Forte.Contracts;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Deposits;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Utility;

namespace PaymentProcessing.Extensions
{
    /// <summary>
    /// Extension helpers that turn Forte and IntegraPay results, status strings and single-letter
    /// codes into the app's own types; most throw QualelixEftException for a processor they do not
    /// handle.
    /// </summary>
    public static class PaymentProcessingExtensions
    {
        /// <summary>
        /// Uses the current culture's calendar, so the century chosen for a two-digit value follows
        /// that calendar's TwoDigitYearMax. A value of 100 or more, such as "2031", comes back
        /// unchanged. Null or empty input gives an empty string, and text that is not a number
        /// throws from Convert.ToInt16.
        /// </summary>
        public static string ToFourDigitYear(this string twoDigitYear)
        {
            if (twoDigitYear.IsNullOrEmpty())
            {
                return "";
            }
            return CultureInfo.CurrentCulture.Calendar.ToFourDigitYear(Convert.ToInt16(twoDigitYear))
                              .ToString();
        }

        public static bool IsNullOrEmpty(this string current) { return string.IsNullOrEmpty(current); }

        /// <summary>
        /// For method "cc", a result counts as settled when it has a settle_type and no
        /// settle_response_code. For any other method, the settle_response_code must start with "s"
        /// and a settle_type must be present. Every type other than ProcessorType.Forte gives
        /// false.
        /// </summary>
        public static bool IsSettled(this SearchSettledTransactionResult result, ProcessorType type = ProcessorType.Forte)
        {
            switch (type)
            {
                case ProcessorType.Forte:
                    return result.method.Equals("cc", StringComparison.CurrentCultureIgnoreCase)
                        ? result.settle_response_code == null && result.settle_type != null
                        : result.settle_response_code.StartsWith("s", StringComparison.CurrentCultureIgnoreCase) &&
                          result.settle_type != null;
                case ProcessorType.IntegraPay:
                    return false;
                default: return false;
            }
        }

        /// <summary>
        /// Only ProcessorType.Forte is handled, so the parameter's default value and every other
        /// type throw. A table without a TransactionStatusName column gives false instead of
        /// throwing.
        /// </summary>
        public static bool IsSettled(this DataRow row, ProcessorType type = ProcessorType.IntegraPay)
        {
            switch (type)
            {
                case ProcessorType.Forte:
                    return row.Table.Columns.Contains("TransactionStatusName") &&
                           row["TransactionStatusName"].ToString().Equals("settled", StringComparison.CurrentCultureIgnoreCase);
                default:
                    throw new QualelixEftException("Usage: You need to implement a switch for this.");
            }
        }

        /// <summary>
        /// Compares TransStatus with the enum name Settled ignoring case, so "SETTLED" and
        /// "settled" both match.
        /// </summary>
        public static bool IsSettled(this AchTransaction transaction, ProcessorType type)
        {
            return transaction.TransStatus.ToUpper() == TransactionStatus.Settled.ToString().ToUpper();
        }

        /// <summary>
        /// Y/N fields become true only for "Y", so null or any other value is false. Missing
        /// strings become empty, missing dates become PaymentProcessingConstants.NullDate, and
        /// BatchOrLive defaults to "L". TypeUAIM goes through ToDetailType, which throws on null or
        /// an unknown letter, so a transaction without a valid type code cannot be mapped.
        /// </summary>
        public static Transaction ToTransaction(this AchTransaction transaction,
                                                IPaymentInfo paymentInfo = null,
                                                TransactionResponse response = null)
        {
            return new Transaction
                                 {
                                     Amount = transaction.InvoiceAmount,
                                     AuditUser = transaction.UserCode ?? "",
                                     AuthorizationCode = transaction.AuthorizationCode ?? "",
                                     AvsResponse = "",
                                     BatchCode = transaction.BatchCode ?? "",
                                     BatchOrLive = transaction.BatchOrLive ?? "L",
                                     BillingAddrInfo = new BillingAddress(),
                                     Category = transaction.CategoryCode ?? "",
                                     CheckNumber = transaction.CheckNumber ?? "",
                                     CustomerNumber = transaction.CustomerNumber ?? "",
                                     Description = transaction.Description,
                                     HoldDate = transaction.HoldDate ?? PaymentProcessingConstants.NullDate,
                                     Id = transaction.AchId,
                                     Inactive = transaction.Inactive== "Y",
                                     InvoiceNumber = transaction.InvoiceNumber?.ToIntOrZero() ?? 0,
                                     IsCredit = transaction.IsCredit == "Y",
                                     IsSale = transaction.IsSale,
                                     JobNumber = transaction.JobNumber ?? "",
                                     MerchantId = transaction.MerchantId,
                                     MiscellaneousAccount = transaction.MiscAccountCode,
                                     PaymentInfo = paymentInfo,
                                     Posted = transaction.Posted == "Y",
                                     ReadyToPost = transaction.ReadyToPost == "Y",
                                     Response = response,
                                     SubmittedDate = transaction.SubmittedDate ?? PaymentProcessingConstants.NullDate,
                                     Submitted = transaction.Submitted == "Y",
                                     TransactionReference = transaction.TransactionReference,
                                     TraceNumber = transaction.TransactionReference,
                                     TypeUIAM = transaction.TypeUAIM.ToDetailType(),
                                     UserCode = transaction.UserCode,
                                     VoidReason = transaction.VoidReason,
                                     Voided = transaction.Voided == "Y"
                                 };
        }

        /// <summary>
        /// The search result's Reference becomes TransactionId and its TransactionId becomes
        /// ReferenceId. StatusCode feeds ResponseCode, which the settled, rejected and
        /// late-rejection checks below read.
        /// </summary>
        internal static IList<TransactionResult> ToTransactionResults(this IList<IntegraPayTransactionSearchResult> results)
        {
            return results.Select(x => new TransactionResult{ Amount = x.Amount, TransactionId = x.Reference,
                                  ReferenceId = x.TransactionId, ResponseCode = x.StatusCode, SubStatusCode = x.SubStatusCode ?? "", 
                                  ResultDate = x.Time, Message = x.StatusDescription}).ToList();
        }

        /// <summary>
        /// For bank payments under ProcessorType.Forte, the ResponseType decides: "deposit", or
        /// "withdrawal" when isRefund is true. Other methods need a ResponseCode starting with "s"
        /// and a non-null ResponseType. ProcessorType.IntegraPay needs ResponseCode to be exactly
        /// "s", so "ls" or "rf" do not count as settled.
        /// </summary>
        public static bool IsSettled(this TransactionResult result, ProcessorType type, bool isRefund = false)
        {
            switch (type)
            {
                case ProcessorType.Forte:
                    return result.Method == PaymentType.Bank ? result.ResponseType.Equals(isRefund ? "withdrawal" : "deposit", 
                               StringComparison.CurrentCultureIgnoreCase) 
                               : result.ResponseCode.StartsWith("s", StringComparison.CurrentCultureIgnoreCase) && result.ResponseType != null;
                case ProcessorType.IntegraPay:
                    return result.ResponseCode.Equals("s", StringComparison.CurrentCultureIgnoreCase);
                default:
                    throw new QualelixEftException("Unknown Processor");
            }
        }

        /// <summary>
        /// A chargeback needs both ResponseCode C00 and ResponseType withdrawal. For IntegraPay
        /// this throws InvalidOperationException rather than QualelixEftException, so a handler
        /// catching only the latter will not catch it.
        /// </summary>
        public static bool IsChargeback(this TransactionResult result, ProcessorType type)
        {
            switch (type)
            {
                case ProcessorType.Forte:
                    return result.ResponseCode.Equals("C00", StringComparison.CurrentCultureIgnoreCase) && result.ResponseType.Equals("withdrawal", StringComparison.CurrentCultureIgnoreCase);
                case ProcessorType.IntegraPay:
                    throw new InvalidOperationException("Not valid for IntegraPay");
                default:
                    throw new QualelixEftException("Unknown Processor");
            }
        }

        /// <summary>
        /// The two processors carry the rejection in different fields: ResponseType "reject" for
        /// one, ResponseCode "r" for the other.
        /// </summary>
        public static bool IsRejected(this TransactionResult result, ProcessorType type)
        {
            switch (type)
            {
                case ProcessorType.Forte:
                    return result.ResponseType.Equals("reject", StringComparison.CurrentCultureIgnoreCase);
                case ProcessorType.IntegraPay:
                    return result.ResponseCode.Equals("r", StringComparison.CurrentCultureIgnoreCase);
                default:
                    throw new QualelixEftException("Unknown Processor");
            }
        }

        /// <summary>
        /// For bank payments, fromRefund true expects "withdrawal"; fromRefund false with isRefund
        /// true expects "deposit"; both false expect "withdrawal". For other methods, the
        /// ResponseCode prefix is "s" when fromRefund is true and "r" otherwise, and isRefund plays
        /// no part. IntegraPay uses the exact code "rf".
        /// </summary>
        public static bool IsSettledRefund(this TransactionResult result, ProcessorType type, bool fromRefund = true, bool isRefund = true)
        {
            switch (type)
            {
                case ProcessorType.Forte:
                    return result.Method == PaymentType.Bank ? result.ResponseType.Equals(fromRefund ? "withdrawal" : isRefund ? "deposit" : "withdrawal", StringComparison.CurrentCultureIgnoreCase)
                               : result.ResponseCode.StartsWith(fromRefund ? "s" : "r", StringComparison.CurrentCultureIgnoreCase) && result.ResponseType != null;
                case ProcessorType.IntegraPay:
                    return result.ResponseCode.Equals("rf", StringComparison.CurrentCultureIgnoreCase);
                default:
                    throw new QualelixEftException("Unknown Processor");
            }
        }

        /// <summary>
        /// Only IntegraPay has late rejections here. The exact match on "l" keeps out "ls", which
        /// IsLateRejectionSettled handles.
        /// </summary>
        public static bool IsLateRejection(this TransactionResult result, ProcessorType type)
        {
            switch (type)
            {
                case ProcessorType.Forte:
                    throw new QualelixEftException("This method does not apply to Forte.");
                case ProcessorType.IntegraPay:
                    return result.ResponseCode.Equals("l", StringComparison.CurrentCultureIgnoreCase);
                default:
                    throw new QualelixEftException("Unknown Processor");
            }
        }

        public static bool IsLateRejectionSettled(this TransactionResult result, ProcessorType type)
        {
            switch (type)
            {
                case ProcessorType.Forte:
                    throw new QualelixEftException("This method does not apply to Forte.");
                case ProcessorType.IntegraPay:
                    return result.ResponseCode.Equals("ls", StringComparison.CurrentCultureIgnoreCase);
                default:
                    throw new QualelixEftException("Unknown Processor");
            }
        }

        /// <summary>
        /// Both sides are upper-cased with the invariant culture, so the comparison ignores case
        /// and does not depend on the current culture.
        /// </summary>
        public static bool IsEqual(this string statusString, TransactionStatus status)
        {
            return statusString.ToUpper(CultureInfo.InvariantCulture) ==
                   status.ToString().ToUpper(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Matching ignores case. An unrecognised string gives TransactionStatus.None instead of
        /// throwing, while null throws on ToUpper. Names must match exactly apart from case:
        /// "PreviouslyFunded" matches but "Previously Funded" does not.
        /// </summary>
        public static TransactionStatus ToTransactionStatus(this string status)
        {
            switch (status.ToUpper())
            {
                case "ORPHANED": return TransactionStatus.Orphaned;
                case "READY": return TransactionStatus.Ready;
                case "APPROVED": return TransactionStatus.Approved;
                case "SETTLED": return TransactionStatus.Settled;
                case "REFUNDED": return TransactionStatus.Refunded;
                case "VOIDED": return TransactionStatus.Voided;
                case "REJECTED": return TransactionStatus.Rejected;
                case "PREVIOUSLYFUNDED": return TransactionStatus.PreviouslyFunded;
                default: return TransactionStatus.None;
            }
        }


        public static DetailType ToDetailType(this string s)
        {
            if (s == null)
            {
                throw new QualelixEftException("Usage: Passed a null string to extension method.");
            }
            switch (s.ToUpper())
            {
                case "U":
                    return DetailType.UnappliedCash;
                case "A":
                    return DetailType.AdvancedDeposit;
                case "I":
                    return DetailType.Invoice;
                case "M":
                    return DetailType.Miscellaneous;
                default: throw new QualelixEftException("Usage: Passed an unknown type code to extension method.");
            }
        }

        /// <summary>
        /// Returns the upper-case letter for the four known values and null for any other
        /// DetailType value, so a round trip through ToDetailType yields upper case.
        /// </summary>
        public static string ToDetailChar(this DetailType t)
        {
            switch (t)
            {
                case DetailType.UnappliedCash:
                    return "U";
                case DetailType.AdvancedDeposit:
                    return "A";
                case DetailType.Invoice:
                    return "I";
                case DetailType.Miscellaneous:
                    return "M";
                default: return null;
            }
        }

        /// <summary>
        /// Same contract as ToDetailType, with the letters C, E, V and O: case-insensitive and
        /// throwing on null or any other code.
        /// </summary>
        public static PayeeType ToPayeeType(this string s)
        {
            if (s == null)
            {
                throw new QualelixEftException("Usage: Passed a null string to extension method.");
            }
            switch (s.ToUpper())
            {
                case "C":
                    return PayeeType.Customer;
                case "E":
                    return PayeeType.Employee;
                case "V":
                    return PayeeType.Vendor;
                case "O":
                    return PayeeType.Other;
                default: throw new QualelixEftException("Usage: Passed an unknown type code to extension method.");
            }
        }

        /// <summary>
        /// Case-insensitive match on the two processor names; anything else throws
        /// QualelixEftException.
        /// </summary>
        public static ProcessorType ToProcessorType(this string s)
        {
            switch (s.ToUpper())
            {
                case "FORTE": 
                    return ProcessorType.Forte;
                case "INTEGRAPAY": 
                    return ProcessorType.IntegraPay;
                default: throw new QualelixEftException("Usage: Unknown Processor");
            }
        }

        /// <summary>
        /// Copies every problem from source into target and can only clear Completed, never set it,
        /// so once any merged source was incomplete the target stays incomplete. A null on either
        /// side makes the call a no-op.
        /// </summary>
        public static void CompositeProcessProblems(this ProcessResult target, ProcessResult source)
        {
            if (target == null || source == null)
            {
                return;
            }
            foreach (var problem in source.Problems)
            {
                target.AddProblem(problem, false);
            }
            if (!source.Completed)
            {
                target.Completed = false;
            }
        }

        /// <summary>
        /// Concatenates the server and database names as given, with fixed login values and
        /// application name, for SQL Server authentication.
        /// </summary>
        public static string ToConnectionString(this DatabaseInfo info)
        {
            return "server=" + info.ServerName +
                   "; database=" + info.DatabaseName + "; uid=<db-user>; pwd=<db-password>; Application Name=Contoso Payment Processing";
        }

        /// <summary>
        /// For ProcessorType.Forte the first four characters are cut off, so "abcd1234" becomes
        /// "1234", and a string shorter than four characters throws from Substring. Other types
        /// return the string unchanged.
        /// </summary>
        public static string TrimProcessorTransactionReference(this string t, ProcessorType type)
        {
            switch (type)
            {
                case ProcessorType.Forte:
                    return t.Substring(4);
                case ProcessorType.IntegraPay:
                    return t;
                default: 
                    return t;
            }
        }

        /// <summary>
        /// Only IntegraPay values are translated, ignoring case: "cleared" to A and "rejected" to
        /// R. Any other string, and every Forte call, gives an empty string.
        /// </summary>
        public static string ToTransactionResponseType(this string responseString, ProcessorType type)
        {
            switch (type)
            {
                case ProcessorType.Forte:
                    return "";
                case ProcessorType.IntegraPay:
                    switch (responseString.ToLower())
                    {
                        case "cleared":
                            return "A";
                        case "rejected":
                            return "R";
                    }
                    break;
            }
            return "";
        }
    }
}
