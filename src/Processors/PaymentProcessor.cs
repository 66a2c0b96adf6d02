using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PaymentProcessing.Models.Processors;

namespace PaymentProcessing.Processors {
	/// <summary>
	/// A merchant's payment gateway, spoken to over HTTP and JSON. MerchantHandler.CreateProcessor
	/// makes the one the merchant's Provider_API names. Members behind a Supports* or
	/// CanDeleteCreditCards flag that is false throw NotSupportedException; callers check the flag.
	/// </summary>
	public abstract class PaymentProcessor : IPaymentProcessor, IDisposable {
		protected static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

		protected readonly HttpClient Client = new HttpClient();

		protected PaymentProcessor(ProcessorInfo info) {
			ProcessorInfo = info;
		}

		public ProcessorInfo ProcessorInfo { get; set; }

		public abstract string ProcessorName { get; }

		/// <summary>
		/// The merchant's Test_Service flag: calls go to the gateway's sandbox.
		/// </summary>
		public bool UseTestServer => ProcessorInfo is MerchantInfo merchant && merchant.TestService;

		public virtual bool SupportsCustomer => false;

		public virtual bool SupportsDisputeReview => false;

		public virtual bool SupportsDisputeUpload => false;

		public virtual bool SupportsCardUpdateService => false;

		public virtual bool CanDeleteCreditCards => false;

		/// <summary>
		/// The Provider_Scope under which customer tokens of this gateway account are kept.
		/// </summary>
		public abstract string CustomerTokenScope { get; }

		/// <summary>
		/// Whether the merchant has the ids and credentials its gateway needs.
		/// </summary>
		public bool ValidateProcessorInfo() {
			return ProcessorInfo is MerchantInfo merchant && merchant.ValidateCredentials(merchant.GetProcessorType());
		}

		/// <summary>
		/// Stores the card or bank account at the gateway and keeps the token on the payment info.
		/// </summary>
		public abstract TokenizeResult TokenizeAccount(IPaymentInfo info);

		/// <summary>
		/// Paymethod_Token of the result is the new customer token.
		/// </summary>
		public virtual TokenizeResult CreateCustomer(string customerNumber, IBillingAddress billTo) => throw NotSupported();

		public virtual TokenizeResult FindOrCreateCustomer(string customerNumber, IBillingAddress billTo) => throw NotSupported();

		public virtual void LinkCustomerAccount(string customerToken, string paymethodToken) => throw NotSupported();

		public virtual void DeletePaymentInfo(IPaymentInfo info) => throw NotSupported();

		/// <summary>
		/// Sends the transaction; a failure to reach the gateway comes back as a result with its
		/// Exception and no response type.
		/// </summary>
		public TransactionResult ProcessTransaction(IProcessorTransaction transaction) {
			try {
				return SubmitAsync(transaction).GetAwaiter().GetResult();
			} catch (Exception ex) {
				return new TransactionResult { Message = ex.Message, Exception = ex };
			}
		}

		/// <summary>
		/// Charges (or credits) the account the transaction carries at once, as ProcessTransaction does.
		/// </summary>
		public TransactionResult CaptureTransaction(IProcessorTransaction transaction) => ProcessTransaction(transaction);

		/// <summary>
		/// Sends a transaction; throws when the gateway cannot be reached.
		/// </summary>
		internal abstract Task<TransactionResult> SubmitAsync(IProcessorTransaction transaction);

		public abstract TransactionResult VoidTransaction(string reference1, string reference2);

		/// <summary>
		/// ReferenceId "0" in the result means the gateway has no such transaction, "-1" that the
		/// search failed.
		/// </summary>
		public abstract TransactionResult SearchTransactionsById(string id, string traceNumber = null);

		/// <summary>
		/// Null when the search fails.
		/// </summary>
		public abstract IList<TransactionResult> SearchTransactionsByStatus(string status, DateTime start, DateTime end);

		/// <summary>
		/// Settlement records settled in the window; null when the search fails.
		/// </summary>
		public abstract IList<TransactionResult> GetSettledTransactions(DateTime start, DateTime end);

		/// <summary>
		/// Settlement records of one transaction; null when the search fails.
		/// </summary>
		public abstract IList<TransactionResult> GetSettledTransactions(string traceNumber);

		public abstract IList<FundingResult> GetFundings(DateTime start, DateTime end);

		public abstract IList<TransactionResult> GetFundingSettlements(string fundingId);

		public abstract IList<IDispute> GetDisputesByTransaction(string transactionId);

		/// <summary>
		/// Null when the gateway has no such dispute.
		/// </summary>
		public abstract IDisputeDtail GetDisputeDtail(string disputeToken);

		public virtual IList<IDispute> GetDisputes(FilterEvent filter, DateRange range) => throw NotSupported();

		public virtual IList<IDocument> GetDocuments(DateRange range) => throw NotSupported();

		/// <summary>
		/// Sets the document's DocumentId to the gateway's; throws when the upload fails.
		/// </summary>
		public virtual void UploadDocument(Document document) => throw NotSupported();

		public virtual IList<UpdatedCardInfo> GetUpdatedCards(DateTime from, DateTime thru) => throw NotSupported();

		/// <summary>
		/// A processor for submitting transactions concurrently; it has its own connection, so it
		/// outlives this one's disposal.
		/// </summary>
		public abstract AsynchronousProcessor GetAsynchronousProcessor();

		public void Dispose() {
			Client.Dispose();
		}

		/// <summary>
		/// Signs a request in with the merchant's credentials.
		/// </summary>
		protected abstract Task AuthorizeAsync(HttpRequestMessage request);

		protected async Task<(HttpStatusCode Status, JToken Json)> SendAsync(HttpMethod method, string url, object body = null) {
			using (var request = new HttpRequestMessage(method, url)) {
				if (body != null) {
					request.Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
				}

				await AuthorizeAsync(request).ConfigureAwait(false);

				using (var response = await Client.SendAsync(request).ConfigureAwait(false)) {
					var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					// Dates stay the strings the gateway sent.
					var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
					return (response.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JToken.ReadFrom(reader));
				}
			}
		}

		protected (HttpStatusCode Status, JToken Json) Send(HttpMethod method, string url, object body = null) {
			return SendAsync(method, url, body).GetAwaiter().GetResult();
		}

		/// <summary>
		/// A time as the gateways' searches take it.
		/// </summary>
		protected static string Stamp(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

		protected static bool IsOk(HttpStatusCode status) => (int)status >= 200 && (int)status < 300;

		/// <summary>
		/// An appSettings value of the hosting program, or the real gateway's value when it has none.
		/// </summary>
		protected static string Setting(string key, string realValue) => ConfigurationManager.AppSettings[key] ?? realValue;

		/// <summary>
		/// The account number that a stored PaymentInfo keeps encrypted; null when it keeps only a token.
		/// </summary>
		protected static string AccountNumber(IPaymentInfo info) {
			return info is Models.Payments.PaymentInfo stored && stored.IsAccountNumberEncrypted ? stored.Decrypt() : null;
		}

		protected static void KeepToken(IPaymentInfo info, string token) {
			if (info is Models.Payments.PaymentInfo stored) {
				stored.Token = token;
			}
		}

		private NotSupportedException NotSupported([CallerMemberName] string member = null) {
			return new NotSupportedException(ProcessorName + " does not support " + member + ".");
		}
	}
}
