/*
 * Passes every argument unchanged to SedonaEftExceptions.TryEmailError, so the error is mailed or
 * written to the debug log the same way.
 */
using System;

namespace PaymentProcessing.Processors.Exceptions {
	public static class QualelixEftExceptions {
		/// <summary>
		/// The same as SedonaEftExceptions.TryEmailError.
		/// </summary>
		public static void TryEmailError(Exception ex, string message = null, bool writeDebugLog = true) {
			SedonaEftExceptions.TryEmailError(ex, message, writeDebugLog);
		}
	}
}
