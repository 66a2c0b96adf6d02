using System;

namespace PaymentProcessing.Processors {
	/// <summary>
	/// A document uploaded for a dispute; ReferenceId is the dispute's token.
	/// </summary>
	public interface IDocument {
		string DocumentId { get; }

		string ReferenceId { get; }

		DateTime UploadDate { get; }

		string Description { get; }

		string File { get; }

		string UserCode { get; }
	}
}
