/*
 * AchTransactionFilters carries the search, paging and sort settings for querying ACH
 * transactions, plus running totals. Clone copies every property into a new instance, and ToString
 * renders them as one line of text, printing null strings as "null".
 */
using System;

namespace PaymentProcessing.Models.Processors
{
    public class AchTransactionFilters
    {
        public string TransactionStatus { get; set; }
        public bool IncludeInactive { get; set; }
        public int BranchId { get; set; }
        public string BranchCode { get; set; }
        public DateTime HoldDate { get; set; }
        public string CreditCard { get; set; }
        public string MerchantId { get; set; }
        public bool ApplyPaging { get; set; }
        public int PageNum { get; set; }
        public int PageRows { get; set; }
        /// <summary>
        /// Read and written like the other properties and kept by Clone.
        /// </summary>
        public int TotalRows { get; set; }
        public decimal TotalAmount { get; set; }

        public bool IsOrderByDateField { get; set; }

        /// <summary>
        /// Both clauses start empty, not null, so string concatenation on them does not meet a
        /// null.
        /// </summary>
        public string OrderByClause { get; set; } = "";
        public string WhereClause { get; set; } = "";

        /// <summary>
        /// Copies each of the fifteen properties. All of them are value types or immutable strings,
        /// so later changes to the copy leave the source untouched.
        /// </summary>
        public AchTransactionFilters Clone()
        {
            return new AchTransactionFilters() {
                ApplyPaging = ApplyPaging,
                BranchCode = BranchCode,
                BranchId = BranchId,
                CreditCard = CreditCard,
                HoldDate = HoldDate,
                IncludeInactive = IncludeInactive,
                IsOrderByDateField = IsOrderByDateField,
                MerchantId = MerchantId,
                OrderByClause = OrderByClause,
                PageNum = PageNum,
                PageRows = PageRows,
                TransactionStatus = TransactionStatus,
                WhereClause = WhereClause,
                TotalRows = TotalRows,
                TotalAmount = TotalAmount
            };
        }

        /// <summary>
        /// IsOrderByDateField is left out of this text. The Where and Order By values get no "null"
        /// substitution, so a null clause prints as nothing.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Status: " + (TransactionStatus??"null"));
            sb.Append(", BranchId: " + BranchId);
            sb.Append(", BranchCode: " + (BranchCode ?? "null"));
            // HoldDate is formatted with the current culture's default DateTime format.
            sb.Append(", HoldDate: " + HoldDate);
            sb.Append(", CreditCard: " + (CreditCard ?? "null"));
            sb.Append(", MerchantId: " + (MerchantId ?? "null"));
            sb.Append(", ApplyPaging: " + ApplyPaging);
            sb.Append(", PageNum: " + PageNum);
            sb.Append(", PageRows: " + PageRows);
            sb.Append(", TotalRows: " + TotalRows);
            sb.Append(", TotalAmount: " + TotalAmount);
            sb.Append(", IncludeInactive: " + IncludeInactive);
            sb.Append(", Where: " + WhereClause);
            sb.Append(", Order By: " + OrderByClause);
            return sb.ToString();
        }
    }
}
