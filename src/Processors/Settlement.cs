/*
 * Carries one settlement row as settable properties with no logic of its own; System is imported
 * for the DateTime field.
 */
using System;

namespace PaymentProcessing.Processors {
	/// <summary>
	/// A settlement row of AR_ACH_Settlement, as SettlementHandler lists it.
	/// </summary>
	public class Settlement {
		public int AchSettlementId { get; set; }
		public int AchId { get; set; }
		public string MerchantId { get; set; }
		public string TraceNumber { get; set; }
		public string ReferenceId { get; set; }
		public string OrderNumber { get; set; }
		public string CustomerToken { get; set; }
		public string PayMethodToken { get; set; }
		public bool Posted { get; set; }
		/// <summary>
		/// Not nullable, unlike TransactionResult.SettlementDate, so an unset date here holds
		/// DateTime's default value.
		/// </summary>
		public DateTime SettlementDate { get; set; }
		public decimal SettlementAmount { get; set; }
		public string SettlementResponse { get; set; }
		public string SettlementId { get; set; }
		public string SettleBatchId { get; set; }
	}
}
