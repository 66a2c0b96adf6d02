namespace PaymentProcessing.Processors {
	/// <summary>
	/// A merchant's account at its processor: the ids and credentials a processor signs in with.
	/// </summary>
	public class ProcessorInfo {
		public string MerchantId { get; set; }

		public string MerchantName { get; set; }

		public string OrganizationId { get; set; }

		public string Login { get; set; }

		public string SecureKey { get; set; }

		public string Options { get; set; }

		public virtual string Branch { get; set; }
	}
}
