namespace PaymentProcessing.Processors {
	/// <summary>
	/// Status of a chargeback dispute. The numbers are stored as Status_Code; All is only a filter.
	/// </summary>
	public enum DisputeStatus {
		All = 0,
		DocumentsNeeded = 1,
		Reviewing = 2,
		Pending = 3,
		Won = 4,
		Lost = 5,
		Recalled = 6,
		Expired = 7,
		Deleted = 8
	}
}
