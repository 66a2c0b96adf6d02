/*
 * Turns the processor calls into REST requests and turns the JSON replies into TransactionResult,
 * TokenizeResult, dispute, document, funding and updated-card records. Url builds each address,
 * AuthorizeAsync sets the headers, and the base class's Send or SendAsync returns a status and
 * JSON pair. Reads of lists go through List, which logs a failure and returns null instead of
 * throwing; disputes, documents and updated cards turn that null into a SedonaEftException. Ensure
 * makes single writes and dispute detail throw on a non-OK status, while tokenizing, voiding and
 * transaction lookups put the failure into the result instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Processors.Logging;

namespace PaymentProcessing.Processors.Forte {
	/// <summary>
	/// Forte's REST API v3. Every call goes to organizations/{org}/locations/{loc}/... under
	/// appSettings ForteApiUrl (ForteSandboxUrl for a test-service merchant), with the merchant's
	/// API login and secure key as basic authentication. Lists are filtered with Forte's
	/// "name eq 'value' and ..." filters.
	/// </summary>
	public class ForteProcessor : PaymentProcessor {
		public ForteProcessor(ProcessorInfo info) : base(info) {
		}

		public override string ProcessorName => "Forte";

		public override bool SupportsCustomer => true;

		public override bool SupportsDisputeReview => true;

		public override bool SupportsDisputeUpload => true;

		/// <summary>
		/// Forte's account updater serves the merchants that subscribe to it (Card_Update_Service).
		/// </summary>
		public override bool SupportsCardUpdateService => ProcessorInfo is MerchantInfo merchant && merchant.CardUpdateService;

		public override bool CanDeleteCreditCards => true;

		/// <summary>
		/// Forte keeps customers per location.
		/// </summary>
		public override string CustomerTokenScope => "Forte:" + ProcessorInfo.MerchantId;

		public override TokenizeResult TokenizeAccount(IPaymentInfo info) {
			var result = Tokenize("paymethods", Account(info), "paymethod_token");

			// Only a token the gateway accepted is handed to KeepToken. A failed result still goes
			// back to the caller, with the gateway's description as its Message.
			if (result.IsSuccess) {
				KeepToken(info, result.Paymethod_Token);
			}

			return result;
		}

		public override TokenizeResult CreateCustomer(string customerNumber, IBillingAddress billTo) {
			// With a plain IBillingAddress only the names are sent. The company name and the
			// address block need the concrete BillingAddress, and for any other type addresses is
			// null.
			var address = billTo as BillingAddress;
			var body = new {
				customer_id = customerNumber,
				first_name = billTo?.FirstName,
				last_name = billTo?.LastName,
				company_name = address?.CompanyName,
				addresses = address == null ? null : new[] {
					new {
						address_type = "default_billing",
						first_name = address.FirstName,
						last_name = address.LastName,
						company_name = address.CompanyName,
						email = address.Email,
						phone = address.Phone,
						physical_address = new {
							street_line1 = address.StreetLine1,
							street_line2 = address.StreetLine2,
							locality = address.Locality,
							region = address.Region,
							postal_code = address.PostalCode,
							country = address.CountryCode
						}
					}
				}
			};

			// On success the new customer_token comes back in Paymethod_Token, the same field that
			// a paymethod token uses.
			return Tokenize("customers", body, "customer_token");
		}

		public override TokenizeResult FindOrCreateCustomer(string customerNumber, IBillingAddress billTo) {
			// List maps each matching customer to its customer_token. It returns null, not an
			// empty list, when the search itself failed.
			var tokens = List("customers" + Filter($"customer_id eq '{customerNumber}'"), c => (string)c["customer_token"]);

			// A failed search is reported and does not go on to CreateCustomer, so no customer is
			// created while it is unknown whether one exists.
			if (tokens == null) {
				return new TokenizeResult { Message = "Forte customer search failed for " + customerNumber + "." };
			}

			// When several customers share the number, the first result wins; an empty result
			// creates the customer. For example, results [A, B] return A, and [] calls
			// CreateCustomer.
			return tokens.Count > 0 ? new TokenizeResult { IsSuccess = true, Paymethod_Token = tokens[0] } : CreateCustomer(customerNumber, billTo);
		}

		public override void LinkCustomerAccount(string customerToken, string paymethodToken) {
			// Putting the customer_token on the paymethod attaches the paymethod to that customer.
			// A non-OK status throws from Ensure.
			Ensure(Send(HttpMethod.Put, Url("paymethods/" + paymethodToken), new { customer_token = customerToken }), "link of " + paymethodToken);
		}

		public override void DeletePaymentInfo(IPaymentInfo info) {
			// Only the stored token is used to find the paymethod. A non-OK status throws a
			// SedonaEftException through Ensure.
			Ensure(Send(HttpMethod.Delete, Url("paymethods/" + info.Token)), "deletion of " + info.Token);
		}

		internal override async Task<TransactionResult> SubmitAsync(IProcessorTransaction transaction) {
			var info = transaction.PaymentInfo;
			// A single serializer with JsonSettings is used for both the base body and the merged
			// account object, so both parts are serialized under the same settings.
			var serializer = JsonSerializer.Create(JsonSettings);
			var body = JObject.FromObject(new {
				action = transaction.Action,
				authorization_amount = transaction.AuthorizationAmount,
				sales_tax_amount = transaction.TaxAmount,
				reference_id = Reference(transaction),
				entered_by = transaction.AuditUser
			}, serializer);

			// A stored account goes by its token, any other with its number.
			if (!string.IsNullOrEmpty(info.Token)) {
				body["paymethod_token"] = info.Token;
			} else {
				// Merge places the card or echeck property from Account at the top level of the
				// body, next to action and the amounts.
				body.Merge(JObject.FromObject(Account(info), serializer));
			}

			// There is no catch here, so a failed send propagates to the awaiting caller.
			// ConfigureAwait(false) lets the rest of the method run without the caller's context,
			// which suits the many concurrent submissions made through AsynchronousProcessor.
			var reply = await SendAsync(HttpMethod.Post, Url("transactions"), body).ConfigureAwait(false);
			return Result(reply.Json);
		}

		/// <summary>
		/// Voids the transaction reference2 (the gateway's transaction id) paid with paymethod
		/// reference1.
		/// </summary>
		public override TransactionResult VoidTransaction(string reference1, string reference2) {
			// Any exception, a failed send included, becomes an unsuccessful result that carries
			// the exception, so callers of a void never need to catch.
			try {
				return Result(Send(HttpMethod.Put, Url("transactions/" + reference2), new { action = "void", paymethod_token = reference1 }).Json);
			} catch (Exception ex) {
				return new TransactionResult { Message = ex.Message, Exception = ex };
			}
		}

		/// <summary>
		/// Looks the gateway's transaction id up, or the trace number when no id is given.
		/// </summary>
		public override TransactionResult SearchTransactionsById(string id, string traceNumber = null) {
			// The id takes precedence over the trace number. For example, id "" with trace number
			// "T1" looks up T1.
			var key = string.IsNullOrEmpty(id) ? traceNumber : id;

			// ReferenceId "0" means nothing was found and "-1" means the lookup failed, so callers
			// can tell a missing transaction from an error.
			if (string.IsNullOrEmpty(key)) {
				return new TransactionResult { ReferenceId = "0", Message = "No Forte transaction id to search for." };
			}

			try {
				var reply = Send(HttpMethod.Get, Url("transactions/" + key));

				if (reply.Status == HttpStatusCode.NotFound) {
					return new TransactionResult { ReferenceId = "0", Message = "Forte has no transaction " + key + "." };
				}

				// A status that is neither OK nor 404 gives ReferenceId "-1". The message is the
				// gateway's description or the HTTP status text.
				return IsOk(reply.Status) ? Result(reply.Json) : new TransactionResult { ReferenceId = "-1", Message = Description(reply) };
			} catch (Exception ex) {
				return new TransactionResult { ReferenceId = "-1", Message = ex.Message, Exception = ex };
			}
		}

		/// <summary>
		/// Transactions now in the status (e.g. "voided") that changed in the window.
		/// </summary>
		public override IList<TransactionResult> SearchTransactionsByStatus(string status, DateTime start, DateTime end) {
			// The window applies to the updated date, and Stamp formats both bounds. A failed list
			// returns null.
			return List("transactions" + Filter($"status eq '{status}' and start_updated_date eq '{Stamp(start)}' and end_updated_date eq '{Stamp(end)}'"), Result);
		}

		public override IList<TransactionResult> GetSettledTransactions(DateTime start, DateTime end) {
			// These are settlement records, not transactions: SettlementResult puts the outcome in
			// ResponseType and ResponseCode.
			return List("settlements" + Filter($"start_settle_date eq '{Stamp(start)}' and end_settle_date eq '{Stamp(end)}'"), SettlementResult);
		}

		public override IList<TransactionResult> GetSettledTransactions(string traceNumber) {
			// The result is a list because the filter on one transaction id can match more than
			// one settlement record.
			return List("settlements" + Filter($"transaction_id eq '{traceNumber}'"), SettlementResult);
		}

		public override IList<FundingResult> GetFundings(DateTime start, DateTime end) {
			// The dates are sent as days only. MerchantId comes from this processor, not from the
			// reply, so each funding is tagged with the merchant whose location was queried.
			return List("fundings" + Filter($"start_effective_date eq '{Day(start)}' and end_effective_date eq '{Day(end)}'"), f => new FundingResult {
				FundingId = (string)f["funding_id"],
				MerchantId = ProcessorInfo.MerchantId,
				Status = (string)f["status"],
				EffectiveDate = (string)f["effective_date"],
				ResultObjectJson = f.ToString(Formatting.None)
			});
		}

		public override IList<TransactionResult> GetFundingSettlements(string fundingId) {
			// The funding id goes straight into the path, and there is no Filter, so this request
			// carries no page_size.
			return List("fundings/" + fundingId + "/settlements", SettlementResult);
		}

		public override IList<IDispute> GetDisputesByTransaction(string transactionId) {
			// When the search fails this returns null, whereas GetDisputes throws for the same
			// failure.
			return List("disputes" + Filter($"transaction_id eq '{transactionId}'"), d => (IDispute)Dispute(d));
		}

		public override IList<IDispute> GetDisputes(FilterEvent filter, DateRange range) {
			// The lower-cased FilterEvent name chooses the filter fields: Updated gives
			// start_updated_date and end_updated_date.
			var name = filter.ToString().ToLower();
			var disputes = List("disputes" + Filter($"start_{name}_date eq '{Day(range.From)}' and end_{name}_date eq '{Day(range.Thru)}'"), d => (IDispute)Dispute(d));
			return disputes ?? throw new SedonaEftException("Forte dispute search failed.");
		}

		public override IDisputeDtail GetDisputeDtail(string disputeToken) {
			var reply = Send(HttpMethod.Get, Url("disputes/" + disputeToken));

			// A 404 means there is no such dispute and returns null. Any other non-OK status
			// throws through Ensure.
			if (reply.Status == HttpStatusCode.NotFound) {
				return null;
			}

			Ensure(reply, "dispute " + disputeToken);
			return Dispute(reply.Json);
		}

		public override IList<IDocument> GetDocuments(DateRange range) {
			// received_date is cast directly to DateTime. A result without it throws inside List,
			// which then returns null, so this method throws its SedonaEftException.
			var documents = List("documents" + Filter($"start_received_date eq '{Day(range.From)}' and end_received_date eq '{Day(range.Thru)}'"), d => (IDocument)new Document {
				DocumentId = (string)d["document_id"],
				ReferenceId = (string)d["resource_id"],
				UploadDate = (DateTime)d["received_date"],
				Description = (string)d["description"],
				File = (string)d["file_name"],
				UserCode = (string)d["entered_by"]
			});
			return documents ?? throw new SedonaEftException("Forte document search failed.");
		}

		/// <summary>
		/// Uploads the document (the content of its File, as base64) to the dispute of its ReferenceId.
		/// </summary>
		public override void UploadDocument(Document document) {
			// The whole file is read from disk and sent as base64. file_name carries only the
			// file's name, never its directory.
			var reply = Send(HttpMethod.Post, Url("documents"), new {
				resource = "disputes",
				resource_id = document.ReferenceId,
				description = document.Description,
				file_name = System.IO.Path.GetFileName(document.File),
				entered_by = document.UserCode,
				content = Convert.ToBase64String(System.IO.File.ReadAllBytes(document.File))
			});

			Ensure(reply, "document upload");
			// The new document id is written back onto the caller's Document only after Ensure has
			// confirmed the upload.
			document.DocumentId = (string)reply.Json["document_id"];
		}

		/// <summary>
		/// Stored cards that the account updater changed from one date through the other.
		/// </summary>
		public override IList<UpdatedCardInfo> GetUpdatedCards(DateTime from, DateTime thru) {
			// The raw JTokens are kept (p => p) so the card object can be checked before anything
			// is mapped.
			var paymethods = List("paymethods" + Filter($"start_updated_date eq '{Day(from)}' and end_updated_date eq '{Day(thru)}'"), p => p)
				?? throw new SedonaEftException("Forte paymethod search failed.");

			// A paymethod without a card object, such as an echeck, is dropped. For example, three
			// updated paymethods of which one is an echeck give two cards.
			return paymethods.Where(p => p["card"] is JObject).Select(p => new UpdatedCardInfo {
				Token = (string)p["paymethod_token"],
				ExpirationMonth = (string)p["card"]["expire_month"],
				ExpirationYear = (string)p["card"]["expire_year"],
				LastFourDigits = (string)p["card"]["last_4_account_number"]
			}).ToList();
		}

		public override AsynchronousProcessor GetAsynchronousProcessor() {
			// The async wrapper gets a new processor over the same ProcessorInfo and shares no
			// instance with this one.
			return new AsynchronousProcessor(new ForteProcessor(ProcessorInfo));
		}

		protected override Task AuthorizeAsync(HttpRequestMessage request) {
			// The login and secure key are joined with a colon, encoded as UTF-8 and then as
			// base64, which is standard HTTP basic authentication.
			var login = Encoding.UTF8.GetBytes(ProcessorInfo.Login + ":" + ProcessorInfo.SecureKey);
			request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(login));
			// The organization header uses the same org_-prefixed id that Url puts in the path.
			request.Headers.Add("X-Forte-Auth-Organization-Id", Id("org_", ProcessorInfo.OrganizationId));
			return Task.CompletedTask;
		}

		private string Url(string resource) {
			// A merchant flagged for testing goes to the sandbox root. Setting is given a default
			// for each root, and TrimEnd prevents a double slash when the configured root ends in
			// one.
			var root = UseTestServer ? Setting("ForteSandboxUrl", "https://sandbox.forte.net/api/v3") : Setting("ForteApiUrl", "https://api.forte.net/v3");
			return $"{root.TrimEnd('/')}/organizations/{Id("org_", ProcessorInfo.OrganizationId)}/locations/{Id("loc_", ProcessorInfo.MerchantId)}/{resource}";
		}

		/// <summary>
		/// Forte ids carry a type prefix (org_, loc_) that the merchant setup may leave out.
		/// </summary>
		private static string Id(string prefix, string id) => id.StartsWith(prefix) ? id : prefix + id;

		/// <summary>
		/// The whole filter is escaped as one query value. page_size=1000 asks for up to 1000
		/// results, and no later pages are requested.
		/// </summary>
		private static string Filter(string filter) => "?filter=" + Uri.EscapeDataString(filter) + "&page_size=1000";

		/// <summary>
		/// The invariant culture keeps the digits and the dash separators fixed whatever the
		/// machine's culture is.
		/// </summary>
		private static string Day(DateTime time) => time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

		/// <summary>
		/// Our reference of the transaction: the submission's own, else our id. Id 0 is a transaction
		/// not stored yet (a capture), which goes without one.
		/// </summary>
		private static string Reference(IProcessorTransaction transaction) {
			// For example, an empty TransactionReference with ReferenceId "42" sends "42", while
			// ReferenceId "0" sends a null reference_id.
			if (!string.IsNullOrEmpty(transaction.TransactionReference)) {
				return transaction.TransactionReference;
			}

			return transaction.ReferenceId == "0" ? null : transaction.ReferenceId;
		}

		/// <summary>
		/// A card or bank account as Forte's card / echeck object.
		/// </summary>
		private static object Account(IPaymentInfo info) {
			// The same account number from AccountNumber goes into either the card object or the
			// echeck object.
			var number = AccountNumber(info);

			if (info.IsCreditCard) {
				// Card type AMER is sent as amex and any other type is lower-cased. The year goes
				// through ToFourDigitYear, and an empty security code is sent as null.
				return new {
					card = new {
						card_type = info.CardType == "AMER" ? "amex" : info.CardType?.ToLower(),
						name_on_card = info.AccountName,
						account_number = number,
						expire_month = info.ExpirationMonth,
						expire_year = info.ExpirationYear.ToFourDigitYear(),
						card_verification_value = info.SecurityCode.IsNullOrEmpty() ? null : info.SecurityCode
					}
				};
			}

			// Without a BankPaymentInfo the routing number is null and the type is checking; only
			// Savings is sent as savings.
			var bank = info as BankPaymentInfo;
			return new {
				echeck = new {
					account_holder = info.AccountName,
					account_number = number,
					routing_number = bank?.RoutingNumber,
					account_type = bank?.AccountType == BankAccountType.Savings ? "savings" : "checking"
				}
			};
		}

		private TokenizeResult Tokenize(string resource, object body, string tokenName) {
			try {
				var reply = Send(HttpMethod.Post, Url(resource), body);
				// Any non-OK status counts as a failure, even if a token came back. Message holds
				// the gateway's description or the HTTP status text.
				return new TokenizeResult {
					IsSuccess = IsOk(reply.Status),
					Message = Description(reply),
					Paymethod_Token = (string)reply.Json?[tokenName]
				};
			} catch (Exception ex) {
				// A send that throws becomes a failed result with no token, so callers check
				// IsSuccess instead of catching.
				return new TokenizeResult { Message = ex.Message };
			}
		}

		/// <summary>
		/// The items of a list, or null (written to the debug log) when the list cannot be read.
		/// </summary>
		private IList<T> List<T>(string resource, Func<JToken, T> map) {
			try {
				var reply = Send(HttpMethod.Get, Url(resource));

				if (IsOk(reply.Status)) {
					// Only the results array is read. An OK reply without it throws here, is
					// logged, and gives null.
					return reply.Json["results"].Select(map).ToList();
				}

				new DebugLogger().Write("Forte " + resource + ": " + Description(reply));
			} catch (Exception ex) {
				new DebugLogger().Write(ex, "Forte " + resource);
			}

			// This is reached after either a non-OK status or an exception has been written to the
			// debug log.
			return null;
		}

		/// <summary>
		/// The exception message names the action and includes the gateway's description, for
		/// example "Forte dispute X failed: ...".
		/// </summary>
		private static void Ensure((HttpStatusCode Status, JToken Json) reply, string what) {
			if (!IsOk(reply.Status)) {
				throw new SedonaEftException("Forte " + what + " failed: " + Description(reply));
			}
		}

		private static string Description((HttpStatusCode Status, JToken Json) reply) {
			// response.response_desc is used when the JSON has it. Otherwise, a 500 with no body,
			// for example, gives "HTTP 500 InternalServerError".
			return (string)reply.Json?.SelectToken("response.response_desc") ?? "HTTP " + (int)reply.Status + " " + reply.Status;
		}

		/// <summary>
		/// A transaction, or the error Forte answered instead of one.
		/// </summary>
		private static TransactionResult Result(JToken json) {
			// A null json, meaning a reply with no body, gives a result with null fields,
			// ReferenceId "", Amount 0, Method CreditCard and ImmediateSettlement false.
			var response = json?["response"];
			var type = (string)response?["response_type"];

			return new TransactionResult {
				IsSuccess = type == "A",
				TransactionId = (string)json?["transaction_id"],
				// Empty for a transaction sent without a reference: found all the same.
				ReferenceId = (string)json?["reference_id"] ?? "",
				ResponseType = type,
				ResponseCode = (string)response?["response_code"],
				Message = (string)response?["response_desc"],
				AuthCode = (string)response?["authorization_code"],
				Amount = (decimal?)json?["authorization_amount"] ?? 0m,
				Method = json?["echeck"] != null ? PaymentType.Bank : PaymentType.CreditCard,
				// A card payment that Forte answers with status "settled" was settled as it was approved.
				ImmediateSettlement = json?["card"] != null && (string)json?["status"] == "settled",
				ResultDate = (string)json?["received_date"],
				ResultObjectJson = json?.ToString(Formatting.None)
			};
		}

		/// <summary>
		/// A settlement record: its settle_type is the response type (deposit, withdrawal, reject) and
		/// its settle_response_code the response code.
		/// </summary>
		private static TransactionResult SettlementResult(JToken settlement) {
			// Method is Bank only when method is "echeck"; any other value, including a missing
			// one, counts as a card.
			return new TransactionResult {
				TransactionId = (string)settlement["transaction_id"],
				ResultId = (string)settlement["settle_id"],
				ResultDate = (string)settlement["settle_date"],
				ResponseType = (string)settlement["settle_type"],
				ResponseCode = (string)settlement["settle_response_code"],
				Amount = (decimal?)settlement["settle_amount"] ?? 0m,
				Method = (string)settlement["method"] == "echeck" ? PaymentType.Bank : PaymentType.CreditCard,
				ResultObjectJson = settlement.ToString(Formatting.None)
			};
		}

		/// <summary>
		/// A dispute; a status Forte names otherwise than DisputeStatus reads as All ("Unknown").
		/// </summary>
		private ForteDispute Dispute(JToken dispute) {
			// Underscores are removed and case is ignored, so "documents_needed" parses as
			// DocumentsNeeded. An unknown or missing status leaves status at its default, All.
			Enum.TryParse(((string)dispute["status"])?.Replace("_", ""), true, out DisputeStatus status);

			// updated_date and due_date are cast directly, so a dispute without either one throws;
			// inside List this turns the whole list into null.
			return new ForteDispute {
				MerchantId = ProcessorInfo.MerchantId,
				TraceNumber = (string)dispute["transaction_id"],
				DisputeToken = (string)dispute["dispute_id"],
				DisputeNumber = (string)dispute["case_number"],
				Status = status,
				Amount = (decimal?)dispute["dispute_amount"] ?? 0m,
				LastUpdated = (DateTime)dispute["updated_date"],
				DueDate = (DateTime)dispute["due_date"]
			};
		}
	}
}
