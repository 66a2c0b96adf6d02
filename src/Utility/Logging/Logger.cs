using PaymentProcessing.Processors.Logging;

namespace PaymentProcessing.Utility.Logging {
	/// <summary>
	/// The general log, for what cannot be written to the database logs: lines in the debug log file.
	/// </summary>
	public static class Logger {
		public static void Log(string message) {
			new DebugLogger().Write(message);
		}
	}
}
