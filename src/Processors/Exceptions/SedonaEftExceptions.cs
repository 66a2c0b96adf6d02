using System;
using System.Configuration;
using System.Net.Mail;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.Processors.Exceptions {
	/// <summary>
	/// Reports errors by mail to the people who look after the EFT processing.
	/// </summary>
	public static class SedonaEftExceptions {
		/// <summary>
		/// Mails the error when appSettings name an SMTP host (SmtpHost, SmtpPort, ErrorEmailFrom,
		/// ErrorEmailTo); otherwise, or when the mail fails, writes it to the debug log. Never throws.
		/// </summary>
		/// <param name="writeDebugLog">Also write a mailed error to the debug log; callers that have
		/// just written it there pass false.</param>
		public static void TryEmailError(Exception ex, string message = null, bool writeDebugLog = true) {
			try {
				var settings = ConfigurationManager.AppSettings;
				var host = settings["SmtpHost"];

				if (string.IsNullOrEmpty(host)) {
					new DebugLogger().Write(ex, message);
					return;
				}

				var port = int.TryParse(settings["SmtpPort"], out var p) ? p : 25;
				var subject = "EFT error on " + Environment.MachineName + ": " + (ex?.Message ?? message);
				var body = (string.IsNullOrEmpty(message) ? "" : message + Environment.NewLine + Environment.NewLine)
					+ ServiceLogHelper.BuildExceptionInfo(ex);

				using (var client = new SmtpClient(host, port))
				using (var mail = new MailMessage(settings["ErrorEmailFrom"], settings["ErrorEmailTo"], subject.Replace('\r', ' ').Replace('\n', ' '), body)) {
					client.Send(mail);
				}

				if (writeDebugLog) {
					new DebugLogger().Write(ex, message);
				}
			} catch (Exception mailEx) {
				var logger = new DebugLogger();
				logger.Write(ex, message);
				logger.Write(mailEx, "The error could not be mailed.");
			}
		}
	}
}
