/*
 * Talks to a payments REST API through one HttpClient per instance. It logs in with the merchant's
 * login and secure key, fetches new transaction status changes for that login, and posts
 * acknowledgements of them. Login sets the authorization header that later calls reuse, and
 * GetTransactionStatusChanges logs in before each fetch. Calls block on .Result, and errors are
 * swallowed, so callers see an empty list or nothing at all instead of an exception. The small
 * classes below are the JSON shapes that are sent and received.
 */
using Newtonsoft.Json;
using PaymentProcessing.Extensions;
using PaymentProcessing.Processors;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace PaymentProcessing.AutoProcesses {
	class IntegraPayRestApi {
		private readonly PaymentProcessor _processor;
		private readonly HttpClient _client;

		/// <summary>
		/// Either the sandbox prefix or empty, filled into {0} of both URL formats, so test and
		/// live calls differ only in host.
		/// </summary>
		private readonly string _prefix;

		/// <summary>
		/// Read once when the class is first used; a missing setting falls back to the built-in
		/// format.
		/// </summary>
		internal static readonly string LoginUrl = System.Configuration.ConfigurationManager.AppSettings["IntegraPayLoginUrl"] ?? "https://{0}auth.paymentsapi.io/login";
		static readonly string StatusChangeCallFormat = System.Configuration.ConfigurationManager.AppSettings["IntegraPayStatusChangeUrl"] ?? "https://{0}rest.paymentsapi.io/businesses/{1}/transactions/new";
		internal const string SandboxPrefix = "sandbox.";

		public IntegraPayRestApi(PaymentProcessor processor) {
			_processor = processor;
			_client = new HttpClient();
			_prefix = processor.UseTestServer ? SandboxPrefix : "";
		}

		/// <summary>
		/// The header's scheme and value come from the token type and access token fields. On a
		/// non-success status or any exception the header is left as it was, so later calls go out
		/// with the previous token or none.
		/// </summary>
		public void Login() {
			try {
				var loginCredentials = new IntegraPayLoginCredentials() {
					Username = _processor.ProcessorInfo.Login,
					Password = _processor.ProcessorInfo.SecureKey
				};

				var uri = String.Format(LoginUrl, _prefix);
				var response = _client.PostAsJsonAsync(uri, loginCredentials).Result;

				if (response.IsSuccessStatusCode) {
					var responseContent = response.Content.ReadAsStringAsync().Result;
					var token = JsonConvert.DeserializeObject<IntegraPayLoginResponse>(responseContent);

					_client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(token.Token_Type, token.Access_Token);
				}
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Returns an empty list when the fetch throws or the status is not a success. Login
		/// failures do not stop the fetch; they only leave the header unchanged.
		/// </summary>
		public List<IntegraPayTransactionSearchResult> GetTransactionStatusChanges() {
			var result = new List<IntegraPayTransactionSearchResult>();

			try {
				Login();
				var uri = String.Format(StatusChangeCallFormat, _prefix, _processor.ProcessorInfo.Login);
				var response = _client.GetAsync(uri).Result;

				if (response.IsSuccessStatusCode) {
					var responseContent = response.Content.ReadAsStringAsync().Result;
					result = JsonConvert.DeserializeObject<List<IntegraPayTransactionSearchResult>>(responseContent);
				}
			} catch (Exception) {
			}

			return result;
		}

		/// <summary>
		/// Posts to the same URL the status changes are read from, and the response is not
		/// examined.
		/// </summary>
		public void AcknowledgeTransactionStatusChange(IntegraPayTransactionStatusUpdateAcknowledgement acknowledgement) {
			var uri = String.Format(StatusChangeCallFormat, _prefix, _processor.ProcessorInfo.Login);

			try {
				// Blocks on the post with .Result, so it completes before the run goes on; any
				// exception is swallowed below.
				var response = _client.PostAsJsonAsync(uri, acknowledgement).Result;
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Returns without sending when either the transaction id or the status code is null or
		/// empty; otherwise it wraps both, with the given user name, in the audit block.
		/// </summary>
		public void AcknowledgeTransactionStatusChange(string integraPayTransactionId, string statusCode, string userCode = "Acme Auto Process") {
			if (integraPayTransactionId.IsNullOrEmpty() || statusCode.IsNullOrEmpty()) {
				return;
			}

			AcknowledgeTransactionStatusChange(new IntegraPayTransactionStatusUpdateAcknowledgement() {
				TransactionId = integraPayTransactionId,
				StatusCode = statusCode,
				IntegraPayAudit = new IntegraPayAudit() {
					Username = userCode
				}
			});
		}
	}

	/// <summary>
	/// Serialized as the login body, so the property names are the JSON field names sent.
	/// </summary>
	class IntegraPayLoginCredentials {
		public string Username { get; set; }
		public string Password { get; set; }
	}

	/// <summary>
	/// Filled from the login response. Only the token type and access token are read here, to build
	/// the authorization header.
	/// </summary>
	class IntegraPayLoginResponse {
		public string Access_Token { get; set; }
		public string Expires_In { get; set; }
		public string Token_Type { get; set; }
	}

	/// <summary>
	/// Serialized as the acknowledgement body; the string overload above leaves UserIp null.
	/// </summary>
	class IntegraPayTransactionStatusUpdateAcknowledgement {
		public string TransactionId { get; set; }
		public string StatusCode { get; set; }
		public IntegraPayAudit IntegraPayAudit { get; set; }
	}

	class IntegraPayAudit {
		public string Username { get; set; }
		public string UserIp { get; set; }
	}

	class IntegraPayBusiness {
		public string BusinessId { get; set; }
		public string BusinessName { get; set; }
	}

	class IntegraPayPayer {
		public string PayerId { get; set; }
		public string UniqueReference { get; set; }
		public string GroupReference { get; set; }
		public string FamilyOrBusinessName { get; set; }
		public string GivenName { get; set; }
		public string Address { get; set; }
		public string Email { get; set; }
		public string Phone { get; set; }
		public string Mobile { get; set; }
	}

	class IntegraPayCard {
		public string CardNumber { get; set; }
		public string CardHolderName { get; set; }
		public string CardExpires { get; set; }
		public string CardType { get; set; }
	}
}
