using System;
using System.IO;

namespace PaymentProcessing.Processors {
	/// <summary>
	/// A dispute document; File is the document's file name (the cache's Filename), from which an
	/// upload reads the content.
	/// </summary>
	public class Document : IDocument {
		public string DocumentId { get; set; }

		public string ReferenceId { get; set; }

		public DateTime UploadDate { get; set; }

		public string Description { get; set; }

		public string File { get; set; }

		public string UserCode { get; set; }

		/// <summary>
		/// The file's name becomes the description until the caller gives another.
		/// </summary>
		public static Document MakeDocument(string filename) {
			return new Document {
				Description = Path.GetFileName(filename),
				File = filename
			};
		}
	}
}
