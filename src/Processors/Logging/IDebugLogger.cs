using System;

namespace PaymentProcessing.Processors.Logging {
	public interface IDebugLogger {
		/// <summary>
		/// Writes a line; with timestamp false the message is written as given, without date and time.
		/// </summary>
		void Write(string message, bool timestamp = true);

		void Write(Exception ex, string message = null);
	}
}
