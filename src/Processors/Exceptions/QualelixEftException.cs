using System;

namespace PaymentProcessing.Processors.Exceptions {
	/// <summary>
	/// An error of the EFT processing, thrown to the EFT service's side.
	/// </summary>
	public class QualelixEftException : Exception {
		public QualelixEftException(string message) : base(message) {
		}
	}
}
