using System;

namespace PaymentProcessing.Processors.Exceptions {
	/// <summary>
	/// An error of the EFT processing, thrown to the accounting program's side.
	/// </summary>
	public class SedonaEftException : Exception {
		public SedonaEftException(string message) : base(message) {
		}

		public SedonaEftException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
