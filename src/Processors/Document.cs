using System;
using System.IO;

namespace PaymentProcessing.Processors {
	/// <summary>
	/// A dispute document; File holds the document's content as base64 when it is made from a file.
	/// </summary>
	public class Document : IDocument {
		public string DocumentId { get; set; }

		public string ReferenceId { get; set; }

		public DateTime UploadDate { get; set; }

		public string Description { get; set; }

		public string File { get; set; }

		public string UserCode { get; set; }

		/// <summary>
		/// Reads the file; its name becomes the description until the caller gives another.
		/// </summary>
		public static Document MakeDocument(string filename) {
			return new Document {
				Description = Path.GetFileName(filename),
				File = Convert.ToBase64String(System.IO.File.ReadAllBytes(filename))
			};
		}
	}
}
