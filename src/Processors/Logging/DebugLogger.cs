using System;
using System.Configuration;
using System.IO;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.Processors.Logging {
	/// <summary>
	/// Writes lines to a daily file (Debug_yyyyMMdd.log) in the log folder: appSettings LogFolder, or
	/// a Logs folder beside the running program. A failure to write is swallowed.
	/// </summary>
	public class DebugLogger : IDebugLogger {
		private static readonly object _lock = new object();

		public void Write(string message, bool timestamp = true) {
			WriteText(timestamp ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message : message);
		}

		public void Write(Exception ex, string message = null) {
			if (ex == null) {
				Write(message);
				return;
			}

			var text = string.IsNullOrEmpty(message) ? "" : message + Environment.NewLine;

			Write(text + ServiceLogHelper.BuildExceptionInfo(ex).TrimEnd());
		}

		private static void WriteText(string text) {
			try {
				var folder = ConfigurationManager.AppSettings["LogFolder"];

				if (string.IsNullOrEmpty(folder)) {
					folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
				}

				lock (_lock) {
					Directory.CreateDirectory(folder);
					File.AppendAllText(Path.Combine(folder, "Debug_" + DateTime.Today.ToString("yyyyMMdd") + ".log"), text + Environment.NewLine);
				}
			} catch (Exception) {
				// Nowhere left to report it.
			}
		}
	}
}
