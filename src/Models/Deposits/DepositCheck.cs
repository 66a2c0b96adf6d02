/*
 * One check received into a deposit batch, linked to it by DepositBatchId, naming its payee both
 * as free text and as a PayeeType, with separate customer, vendor, employee and other code fields.
 * TypeCEVO reduces PayeeType to a single letter, and ToString lists every field except TypeCEVO on
 * one line.
 */
using System;

namespace PaymentProcessing.Models.Deposits
{
    public class DepositCheck
    {
        public int Id { get; set; }
        public DateTime TransactionDate { get; set; }
        public string CheckNumber { get; set; }
        public DateTime CheckDate { get; set; }
        public decimal Amount { get; set; }
        public string Memo { get; set; }

        /// <summary>
        /// Text rather than a bool, so whatever flag value is stored passes through ToString as is.
        /// </summary>
        public string HasImage { get; set; }

        public string BranchCode { get; set; }
        public string PaymentMethod { get; set; }
        public string Payee { get; set; }
        public PayeeType PayeeType { get; set; }
        public int DepositBatchId { get; set; }
        public string CustomerNumber { get; set; }
        public string VendorCode { get; set; }
        public string EmployeeCode { get; set; }
        public string Other { get; set; }

        public char TypeCEVO
        {
            get
            {
                // Customer, Employee and Vendor map to C, E and V; every other PayeeType,
                // including an undefined numeric value, falls through to O.
                switch (PayeeType)
                {
                    case PayeeType.Customer:
                        return 'C';
                    case PayeeType.Employee:
                        return 'E';
                    case PayeeType.Vendor:
                        return 'V';
                }

                return 'O';
            }
        }

        public override string ToString()
        {
            // Both dates print in the sortable 24-hour pattern and Amount in current-culture
            // currency.
            return
                $"{nameof(Id)}: {Id}, " +
                $"{nameof(TransactionDate)}: {TransactionDate:yyyy-MM-dd HH:mm:ss}, " +
                $"{nameof(CheckNumber)}: {CheckNumber}, " +
                $"{nameof(CheckDate)}: {CheckDate:yyyy-MM-dd HH:mm:ss}, " +
                $"{nameof(Amount)}: {Amount:C}, " +
                $"{nameof(Memo)}: {Memo}, " +
                $"{nameof(HasImage)}: {HasImage}, " +
                $"{nameof(BranchCode)}: {BranchCode}, " +
                $"{nameof(PaymentMethod)}: {PaymentMethod}, " +
                $"{nameof(Payee)}: {Payee}, " +
                $"{nameof(PayeeType)}: {PayeeType}, " +
                $"{nameof(DepositBatchId)}: {DepositBatchId}, " +
                $"{nameof(CustomerNumber)}: {CustomerNumber}, " +
                $"{nameof(VendorCode)}: {VendorCode}, " +
                $"{nameof(EmployeeCode)}: {EmployeeCode}, " +
                $"{nameof(Other)}: {Other}";
        }
    }

}
