/*
 * Immutable from–thru pair; the Forte filters send only each date's day.
 */
using System;

namespace PaymentProcessing.Processors {
	public class DateRange {
		public DateRange(DateTime from, DateTime thru) {
			From = from;
			Thru = thru;
		}

		public DateTime From { get; }

		public DateTime Thru { get; }
	}
}
