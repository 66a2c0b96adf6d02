using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PaymentProcessing.AutoProcesses;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors.Logging;

namespace PaymentProcessing.Processors.IntegraPay {
	/// <summary>
	/// IntegraPay's payments API: calls go to businesses/{login}/... under appSettings
	/// IntegraPayRestUrl, with the bearer token that the login of IntegraPayRestApi.LoginUrl gives
	/// for the merchant's login and secure key; "sandbox." fills the URLs' {0} for a test-service
	/// merchant. Settlement runs through IntegraPayRestApi's status changes. IntegraPay keeps no
	/// customers, disputes, documents or card updates here, and no card is deleted at it.
	/// </summary>
	public class IntegraPayProcessor : PaymentProcessor {
		private AuthenticationHeaderValue _token;

		public IntegraPayProcessor(ProcessorInfo info) : base(info) {
		}

		public override string ProcessorName => "IntegraPay";

		public override string CustomerTokenScope => "IntegraPay:" + ProcessorInfo.Login;

		public override TokenizeResult TokenizeAccount(IPaymentInfo info) {
			try {
				var bank = info as BankPaymentInfo;
				var reply = info.IsCreditCard
					? Send(HttpMethod.Post, Url("services/tokens/cards"), new IntegraPayCard {
						CardNumber = AccountNumber(info),
						CardHolderName = info.AccountName,
						CardExpires = info.ExpirationMonth + "/" + info.ExpirationYear.ToFourDigitYear(),
						CardType = info.CardType
					})
					: Send(HttpMethod.Post, Url("services/tokens/banks"), new IntegraPayBankAccount {
						AccountBranch = bank?.RoutingNumber,
						AccountNumber = AccountNumber(info),
						AccountName = info.AccountName,
						AccountType = bank?.SavingsOrChecking
					});
				var token = (string)reply.Json?["Token"];

				if (IsOk(reply.Status)) {
					KeepToken(info, token);
				}

				return new TokenizeResult { IsSuccess = IsOk(reply.Status), Message = IsOk(reply.Status) ? null : Description(reply), Paymethod_Token = token };
			} catch (Exception ex) {
				return new TokenizeResult { Message = ex.Message };
			}
		}

		/// <summary>
		/// Pays with the account's token; an account without one is tokenized first.
		/// </summary>
		internal override async Task<TransactionResult> SubmitAsync(IProcessorTransaction transaction) {
			var info = transaction.PaymentInfo;

			if (string.IsNullOrEmpty(info.Token)) {
				var tokenized = TokenizeAccount(info);
				if (!tokenized.IsSuccess) {
					return new TransactionResult { ResponseType = "E", Message = tokenized.Message };
				}
			}

			var reply = await SendAsync(HttpMethod.Post, Url("transactions/token-payments"), new {
				Reference = Reference(transaction),
				Amount = transaction.AuthorizationAmount,
				Token = info.Token,
				Type = transaction.Action == TransactionAction.CREDIT ? "REFUND" : "PAYMENT",
				Audit = new IntegraPayAudit { Username = transaction.AuditUser }
			}).ConfigureAwait(false);

			if (!IsOk(reply.Status)) {
				return new TransactionResult { ResponseType = "E", Message = Description(reply) };
			}

			return Payment(reply.Json.ToObject<IntegraPayTransactionSearchResult>());
		}

		/// <summary>
		/// Voids the payment made under reference2.
		/// </summary>
		public override TransactionResult VoidTransaction(string reference1, string reference2) {
			try {
				var reply = Send(HttpMethod.Post, Url("transactions/" + reference2 + "/void"));
				return new TransactionResult {
					IsSuccess = IsOk(reply.Status),
					TransactionId = reference2,
					Message = IsOk(reply.Status) ? (string)reply.Json["StatusDescription"] : Description(reply)
				};
			} catch (Exception ex) {
				return new TransactionResult { Message = ex.Message, Exception = ex };
			}
		}

		/// <summary>
		/// Looks the payment up by our reference (the stored Trans_Reference), or by the trace
		/// number when no id is given; the last payment made under it answers.
		/// </summary>
		public override TransactionResult SearchTransactionsById(string id, string traceNumber = null) {
			var key = string.IsNullOrEmpty(id) ? traceNumber : id;

			if (string.IsNullOrEmpty(key)) {
				return new TransactionResult { ReferenceId = "0", Message = "No IntegraPay reference to search for." };
			}

			var found = Search("reference=" + Uri.EscapeDataString(key));

			if (found == null) {
				return new TransactionResult { ReferenceId = "-1", Message = "IntegraPay search for " + key + " failed." };
			}

			return found.Count == 0 ? new TransactionResult { ReferenceId = "0", Message = "IntegraPay has no payment " + key + "." } : Payment(found.Last());
		}

		/// <summary>
		/// Payments whose status (code or description, e.g. "voided") was set in the window.
		/// </summary>
		public override IList<TransactionResult> SearchTransactionsByStatus(string status, DateTime start, DateTime end) {
			return Search($"status={Uri.EscapeDataString(status)}&from={Stamp(start)}&to={Stamp(end)}")?.ToTransactionResults();
		}

		public override IList<TransactionResult> GetSettledTransactions(DateTime start, DateTime end) {
			return SearchTransactionsByStatus("S", start, end);
		}

		public override IList<TransactionResult> GetSettledTransactions(string traceNumber) {
			return Search("reference=" + Uri.EscapeDataString(traceNumber))?.Where(t => t.StatusCode == "S").ToList().ToTransactionResults();
		}

		/// <summary>
		/// IntegraPay reports no fundings, so there are none to list.
		/// </summary>
		public override IList<FundingResult> GetFundings(DateTime start, DateTime end) {
			return new List<FundingResult>();
		}

		public override IList<TransactionResult> GetFundingSettlements(string fundingId) {
			return new List<TransactionResult>();
		}

		/// <summary>
		/// IntegraPay reports no disputes; a chargeback comes as a late rejection status change.
		/// </summary>
		public override IList<IDispute> GetDisputesByTransaction(string transactionId) {
			return new List<IDispute>();
		}

		public override IDisputeDtail GetDisputeDtail(string disputeToken) {
			return null;
		}

		public override AsynchronousProcessor GetAsynchronousProcessor() {
			return new AsynchronousProcessor(new IntegraPayProcessor(ProcessorInfo));
		}

		/// <summary>
		/// Logs in once per processor and signs every request with the bearer token.
		/// </summary>
		protected override async Task AuthorizeAsync(HttpRequestMessage request) {
			if (_token == null) {
				var credentials = new IntegraPayLoginCredentials { Username = ProcessorInfo.Login, Password = ProcessorInfo.SecureKey };
				var content = new StringContent(JsonConvert.SerializeObject(credentials), Encoding.UTF8, "application/json");

				using (var response = await Client.PostAsync(string.Format(IntegraPayRestApi.LoginUrl, Prefix), content).ConfigureAwait(false)) {
					response.EnsureSuccessStatusCode();
					var login = JsonConvert.DeserializeObject<IntegraPayLoginResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
					_token = new AuthenticationHeaderValue(login.Token_Type, login.Access_Token);
				}
			}

			request.Headers.Authorization = _token;
		}

		private string Prefix => UseTestServer ? IntegraPayRestApi.SandboxPrefix : "";

		private string Url(string resource) {
			var root = string.Format(Setting("IntegraPayRestUrl", "https://{0}rest.paymentsapi.io"), Prefix);
			return root.TrimEnd('/') + "/businesses/" + ProcessorInfo.Login + "/" + resource;
		}

		/// <summary>
		/// The reference a payment goes under and comes back as TransactionId (the stored
		/// Trans_Reference): the submission's own, else our id; a transaction not stored yet (id 0,
		/// a capture) gets a new one.
		/// </summary>
		private static string Reference(IProcessorTransaction transaction) {
			if (!string.IsNullOrEmpty(transaction.TransactionReference)) {
				return transaction.TransactionReference;
			}

			return string.IsNullOrEmpty(transaction.ReferenceId) || transaction.ReferenceId == "0" ? Guid.NewGuid().ToString("N") : transaction.ReferenceId;
		}

		/// <summary>
		/// Payments of a transactions search, or null (written to the debug log) when it fails.
		/// </summary>
		private List<IntegraPayTransactionSearchResult> Search(string query) {
			try {
				var reply = Send(HttpMethod.Get, Url("transactions?" + query));

				if (IsOk(reply.Status)) {
					return reply.Json.ToObject<List<IntegraPayTransactionSearchResult>>();
				}

				new DebugLogger().Write("IntegraPay transactions?" + query + ": " + Description(reply));
			} catch (Exception ex) {
				new DebugLogger().Write(ex, "IntegraPay transactions?" + query);
			}

			return null;
		}

		private static string Description((HttpStatusCode Status, JToken Json) reply) {
			return (string)reply.Json?["Message"] ?? "HTTP " + (int)reply.Status + " " + reply.Status;
		}

		/// <summary>
		/// A payment as IntegraPay answers it. A "Cleared" status is an approval: type A, with A01,
		/// the code the callers take for approved; "Rejected" is a decline: type R, with the status
		/// code.
		/// </summary>
		private static TransactionResult Payment(IntegraPayTransactionSearchResult payment) {
			var result = new List<IntegraPayTransactionSearchResult> { payment }.ToTransactionResults()[0];

			result.ResponseType = payment.StatusDescription.ToTransactionResponseType(ProcessorType.IntegraPay);
			result.IsSuccess = result.ResponseType == "A";
			result.AuthCode = "";

			if (result.IsSuccess) {
				result.ResponseCode = "A01";
			}

			return result;
		}
	}
}
