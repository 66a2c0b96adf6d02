// Stand-in for the Forte REST API v3 and the IntegraPay payments API: one in-memory gateway on 127.0.0.1 that answers from what it is sent and moves no money.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Gateways {
	/*
	 * Run: mono Gateways.exe [port]  (port 8089 when none is given). Forte's routes are under /forte
	 * (base URL http://127.0.0.1:<port>/forte), IntegraPay's under /integrapay.
	 *
	 * Rules:
	 * - Every credential is accepted: any Basic login for Forte, and IntegraPay's /login hands out a
	 *   bearer token for any user name and password.
	 * - Tokenizing (or paying inline with) a card needs a card number of 12 to 19 digits; a bank
	 *   account needs an account number and a routing number (IntegraPay: account branch).
	 *   Anything else is refused with 400 (Forte response_type E, code F01).
	 * - An amount whose cents are .13 is declined: Forte response_type D, code U02; IntegraPay status
	 *   F "Rejected".
	 * - An amount whose cents are .14 is approved and then rejected instead of settled: Forte's only
	 *   settlement of it has settle_type reject, code R01; IntegraPay's only status change is R
	 *   "Rejected".
	 * - Every other amount is approved (Forte response_type A, code A01; IntegraPay status S "Cleared")
	 *   and settled at once: Forte adds a settlement dated at approval, settle_type deposit for a sale
	 *   or withdrawal for a credit, code S01; IntegraPay keeps the status change S in
	 *   transactions/new until it is acknowledged. A Forte "authorize" is approved but not settled.
	 * - Forte fundings: one per location and settle date (funding_id fnd_<location>_<yyyyMMdd>,
	 *   effective that date), holding that date's deposit and withdrawal settlements.
	 * - A void (Forte PUT transactions/{id} with action void, IntegraPay POST transactions/{id}/void,
	 *   or the void event) marks the transaction voided (IntegraPay status V "Voided"); settlements of
	 *   voided transactions drop out of the settlement and funding searches.
	 *
	 * Events that happen at a gateway outside this program: POST /_events with one JSON object.
	 * - {"type":"void","transaction_id":"..."}: voided in the gateway's portal (a Forte transaction_id,
	 *   or an IntegraPay TransactionId or Reference).
	 * - {"type":"dispute","transaction_id":"...","amount":12.50}: a chargeback (amount defaults to the
	 *   transaction's). Forte opens a dispute (status documents_needed, due in 10 days) and adds a
	 *   withdrawal settlement with code R05; IntegraPay adds the status change L "Late Rejection".
	 * - {"type":"dispute_status","dispute_id":"...","status":"won"}: a Forte dispute changes status
	 *   (documents_needed, reviewing, pending, won, lost, recalled, expired, deleted); "won" adds a
	 *   deposit settlement with code S01.
	 * - {"type":"card_update","paymethod_token":"...","expire_month":"12","expire_year":"2030"}: the
	 *   card updater gives a stored Forte card a new expiry (last_4_account_number may change too).
	 * The answer is the changed object, or 404 for an unknown id.
	 */
	static class Program {
		static readonly object Gate = new object();
		static readonly Forte ForteGateway = new Forte();
		static readonly IntegraPay IntegraPayGateway = new IntegraPay();

		static void Main(string[] args) {
			var port = args.Length > 0 ? int.Parse(args[0]) : 8089;
			var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			Console.WriteLine($"Gateway stand-in on http://127.0.0.1:{port}/ (Forte /forte, IntegraPay /integrapay, events POST /_events)");

			while (true) {
				Handle(listener.GetContext());
			}
		}

		static void Handle(HttpListenerContext context) {
			var request = context.Request;
			Reply reply;

			try {
				string body;
				using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) {
					body = reader.ReadToEnd();
				}

				var input = body.Trim().Length > 0 ? JToken.Parse(body) as JObject : null;
				var path = request.Url.AbsolutePath.TrimEnd('/');
				var method = request.HttpMethod;

				lock (Gate) {
					if (path == "/_events" && method == "POST") {
						reply = Event(input ?? new JObject());
					} else if (path.StartsWith("/forte/")) {
						reply = ForteGateway.Handle(method, path.Substring(7).Split('/'), request.QueryString, input);
					} else if (path.StartsWith("/integrapay/")) {
						reply = IntegraPayGateway.Handle(method, path.Substring(12).Split('/'), request.QueryString, input);
					} else {
						reply = Reply.NotFound("no route " + path);
					}
				}
			} catch (Exception ex) {
				reply = new Reply(400, new JObject { ["error"] = ex.Message });
			}

			Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} -> {reply.Status}");

			var bytes = Encoding.UTF8.GetBytes(reply.Body.ToString());
			context.Response.StatusCode = reply.Status;
			context.Response.ContentType = "application/json";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		static Reply Event(JObject e) {
			var type = (string)e["type"];
			var id = (string)e["transaction_id"];

			switch (type) {
				case "void":
					return ForteGateway.Void(id) ?? IntegraPayGateway.Void(id) ?? Reply.NotFound("transaction " + id);
				case "dispute":
					return ForteGateway.Dispute(id, (decimal?)e["amount"]) ?? IntegraPayGateway.Dispute(id) ?? Reply.NotFound("transaction " + id);
				case "dispute_status":
					return ForteGateway.DisputeStatus((string)e["dispute_id"], (string)e["status"]);
				case "card_update":
					return ForteGateway.CardUpdate(e);
				default:
					return new Reply(400, new JObject { ["error"] = "unknown event type " + type });
			}
		}

		public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

		/// <summary>The cents of an amount, e.g. 13 for 25.13; they pick the rules above.</summary>
		public static int Cents(decimal amount) => (int)(Math.Abs(amount) * 100 % 100);

		public static string Last4(string number) => number.Length > 4 ? number.Substring(number.Length - 4) : number;

		public static bool IsCardNumber(string number) => number != null && number.Length >= 12 && number.Length <= 19 && number.All(char.IsDigit);

		/// <summary>
		/// Whether a stamp lies between two bounds; a bound without a time of day stands for that
		/// whole day, so a date-only "end" takes in the end date.
		/// </summary>
		public static bool Within(string stamp, string start, string end) {
			var value = DateTime.Parse(stamp, CultureInfo.InvariantCulture);
			if (start != null && value < DateTime.Parse(start, CultureInfo.InvariantCulture)) return false;
			if (end != null) {
				var last = DateTime.Parse(end, CultureInfo.InvariantCulture);
				if (end.Contains("T") || end.Contains(":")) return value <= last;
				return value < last.Date.AddDays(1);
			}
			return true;
		}
	}

	class Reply {
		public int Status { get; }
		public JToken Body { get; }

		public Reply(int status, JToken body) {
			Status = status;
			Body = body;
		}

		public static Reply Ok(JToken body) => new Reply(200, body);

		public static Reply NotFound(string what) => new Reply(404, new JObject { ["error"] = what + " not found" });
	}

	/// <summary>
	/// Forte-shaped routes: organizations/{org}/locations/{loc}/{paymethods|customers|transactions|
	/// settlements|fundings|disputes|documents}[/{id}[/settlements]]; lists take Forte's
	/// filter=name eq 'value' and name eq 'value' and answer {"number_results", "results"}.
	/// </summary>
	class Forte {
		readonly Dictionary<string, JObject> _paymethods = new Dictionary<string, JObject>();
		readonly Dictionary<string, JObject> _customers = new Dictionary<string, JObject>();
		readonly Dictionary<string, JObject> _transactions = new Dictionary<string, JObject>();
		readonly Dictionary<string, JObject> _disputes = new Dictionary<string, JObject>();
		readonly Dictionary<string, JObject> _documents = new Dictionary<string, JObject>();
		readonly List<JObject> _settlements = new List<JObject>();
		int _authorizations = 100000;
		int _cases = 1000;

		public Reply Handle(string method, string[] s, NameValueCollection query, JObject body) {
			if (s.Length < 5 || s[0] != "organizations" || s[2] != "locations") {
				return Reply.NotFound("route");
			}

			var org = s[1];
			var loc = s[3];
			var id = s.Length > 5 ? s[5] : null;
			var filter = Filter(query["filter"]);
			var route = method + " " + s[4] + (id == null ? "" : "/id") + (s.Length > 6 ? "/" + s[6] : "");

			switch (route) {
				case "POST paymethods": return CreatePaymethod(org, loc, body);
				case "PUT paymethods/id": return LinkPaymethod(id, body);
				case "DELETE paymethods/id": return _paymethods.Remove(id) ? Reply.Ok(Response("A01", "Delete Successful.")) : Reply.NotFound("paymethod " + id);
				case "GET paymethods": return List(_paymethods.Values.Where(p => (string)p["location_id"] == loc && p["updated_date"] != null
						&& Program.Within((string)p["updated_date"], Get(filter, "start_updated_date"), Get(filter, "end_updated_date"))));
				case "POST customers": return CreateCustomer(org, loc, body);
				case "GET customers": return List(_customers.Values.Where(c => (string)c["location_id"] == loc && (string)c["customer_id"] == Get(filter, "customer_id")));
				case "POST transactions": return CreateTransaction(org, loc, body);
				case "GET transactions/id": return _transactions.TryGetValue(id, out var found) ? Reply.Ok(found) : Reply.NotFound("transaction " + id);
				case "GET transactions": return List(_transactions.Values.Where(t => (string)t["location_id"] == loc && (string)t["status"] == Get(filter, "status")
						&& Program.Within((string)t["updated_date"], Get(filter, "start_updated_date"), Get(filter, "end_updated_date"))));
				case "PUT transactions/id": return (string)body?["action"] == "void" ? (Void(id) ?? Reply.NotFound("transaction " + id)) : Error(400, "F01", "ACTION MUST BE VOID");
				case "GET settlements": return List(Settlements(loc).Where(t => Get(filter, "transaction_id") != null
						? (string)t["transaction_id"] == Get(filter, "transaction_id")
						: Program.Within((string)t["settle_date"], Get(filter, "start_settle_date"), Get(filter, "end_settle_date"))));
				case "GET fundings": return List(Fundings(org, loc).Where(f => Program.Within((string)f["effective_date"], Date(Get(filter, "start_effective_date")), Get(filter, "end_effective_date"))));
				case "GET fundings/id/settlements": return List(Settlements(loc).Where(t => FundingId(t) == id));
				case "GET disputes": return List(_disputes.Values.Where(d => (string)d["location_id"] == loc && (Get(filter, "transaction_id") != null
						? (string)d["transaction_id"] == Get(filter, "transaction_id")
						: Program.Within((string)d["updated_date"], Get(filter, "start_updated_date"), Get(filter, "end_updated_date")))));
				case "GET disputes/id": return _disputes.TryGetValue(id, out var dispute) ? Reply.Ok(dispute) : Reply.NotFound("dispute " + id);
				case "POST documents": return CreateDocument(org, loc, body);
				case "GET documents": return List(_documents.Values.Where(d => (string)d["location_id"] == loc
						&& Program.Within((string)d["received_date"], Get(filter, "start_received_date"), Get(filter, "end_received_date"))));
				default: return Reply.NotFound("route " + route);
			}
		}

		Reply CreatePaymethod(string org, string loc, JObject body) {
			var token = "mth_" + Guid.NewGuid().ToString("N");
			var paymethod = new JObject {
				["paymethod_token"] = token,
				["organization_id"] = org,
				["location_id"] = loc,
				["customer_token"] = body["customer_token"],
				["label"] = body["label"],
				["created_date"] = Program.Now()
			};

			var account = Account(body);
			if (account == null) {
				return Error(400, "F01", "MANDATORY FIELD MISSING: CARD OR ECHECK ACCOUNT");
			}
			paymethod[body["card"] != null ? "card" : "echeck"] = account;

			_paymethods[token] = paymethod;
			paymethod["response"] = Response("A01", "Create Successful.");
			return new Reply(201, paymethod);
		}

		/// <summary>
		/// Keeps a card or bank account without its full number; null when the number or routing
		/// number is missing or malformed. An inline account of a transaction is shaped the same way.
		/// </summary>
		static JObject Account(JObject body) {
			if (body["card"] is JObject card) {
				var number = (string)card["account_number"];
				if (!Program.IsCardNumber(number)) return null;
				return new JObject {
					["card_type"] = card["card_type"],
					["name_on_card"] = card["name_on_card"],
					["last_4_account_number"] = Program.Last4(number),
					["masked_account_number"] = "****" + Program.Last4(number),
					["expire_month"] = card["expire_month"],
					["expire_year"] = card["expire_year"]
				};
			}

			if (body["echeck"] is JObject echeck) {
				var number = (string)echeck["account_number"];
				if (string.IsNullOrEmpty(number) || string.IsNullOrEmpty((string)echeck["routing_number"])) return null;
				return new JObject {
					["account_holder"] = echeck["account_holder"],
					["last_4_account_number"] = Program.Last4(number),
					["masked_account_number"] = "****" + Program.Last4(number),
					["routing_number"] = echeck["routing_number"],
					["account_type"] = echeck["account_type"]
				};
			}

			return null;
		}

		Reply LinkPaymethod(string token, JObject body) {
			if (!_paymethods.TryGetValue(token, out var paymethod)) return Reply.NotFound("paymethod " + token);

			var customer = (string)body?["customer_token"];
			if (customer == null || !_customers.ContainsKey(customer)) return Reply.NotFound("customer " + customer);

			paymethod["customer_token"] = customer;
			paymethod["response"] = Response("A01", "Update Successful.");
			return Reply.Ok(paymethod);
		}

		Reply CreateCustomer(string org, string loc, JObject body) {
			var token = "cst_" + Guid.NewGuid().ToString("N");
			var customer = new JObject {
				["customer_token"] = token,
				["organization_id"] = org,
				["location_id"] = loc,
				["customer_id"] = body["customer_id"],
				["first_name"] = body["first_name"],
				["last_name"] = body["last_name"],
				["company_name"] = body["company_name"],
				["addresses"] = body["addresses"] ?? new JArray(),
				["created_date"] = Program.Now()
			};

			_customers[token] = customer;
			customer["response"] = Response("A01", "Create Successful.");
			return new Reply(201, customer);
		}

		Reply CreateTransaction(string org, string loc, JObject body) {
			var amount = (decimal?)body["authorization_amount"];
			var action = (string)body["action"] ?? "sale";
			var token = (string)body["paymethod_token"];
			JObject account;
			string method;

			if (amount == null) return Error(400, "F01", "MANDATORY FIELD MISSING: AUTHORIZATION_AMOUNT");

			if (token != null) {
				if (!_paymethods.TryGetValue(token, out var paymethod)) return Error(400, "F01", "INVALID PAYMETHOD_TOKEN");
				method = paymethod["card"] != null ? "cc" : "echeck";
				account = (JObject)(paymethod["card"] ?? paymethod["echeck"]);
			} else {
				account = Account(body);
				if (account == null) return Error(400, "F01", "MANDATORY FIELD MISSING: PAYMETHOD_TOKEN, CARD OR ECHECK");
				method = body["card"] != null ? "cc" : "echeck";
			}

			var cents = Program.Cents(amount.Value);
			var approved = cents != 13;
			var id = "trn_" + Guid.NewGuid();
			var authorization = approved ? (++_authorizations).ToString() : null;
			var now = Program.Now();

			var transaction = new JObject {
				["transaction_id"] = id,
				["organization_id"] = org,
				["location_id"] = loc,
				["action"] = action,
				["authorization_amount"] = amount,
				["authorization_code"] = authorization,
				["reference_id"] = body["reference_id"],
				["order_number"] = body["order_number"],
				["customer_token"] = body["customer_token"],
				["paymethod_token"] = token,
				["entered_by"] = body["entered_by"],
				["received_date"] = now,
				["updated_date"] = now,
				["status"] = !approved ? "declined" : action == "authorize" ? "authorized" : cents == 14 ? "rejected" : "settled",
				[method == "cc" ? "card" : "echeck"] = account,
				["response"] = approved ? Response("A01", "APPROVED", "A", authorization) : Response("U02", "DECLINED", "D")
			};
			_transactions[id] = transaction;

			if (approved && action != "authorize") {
				var credit = action == "credit" || action == "disburse";
				Settle(transaction, method, cents == 14 ? "reject" : credit ? "withdrawal" : "deposit", cents == 14 ? "R01" : "S01", credit || cents == 14 ? -amount.Value : amount.Value);
			}

			return new Reply(201, transaction);
		}

		void Settle(JObject transaction, string method, string type, string code, decimal amount) {
			_settlements.Add(new JObject {
				["settle_id"] = "stl_" + Guid.NewGuid(),
				["organization_id"] = transaction["organization_id"],
				["location_id"] = transaction["location_id"],
				["transaction_id"] = transaction["transaction_id"],
				["customer_token"] = transaction["customer_token"],
				["paymethod_token"] = transaction["paymethod_token"],
				["method"] = method,
				["settle_date"] = Program.Now(),
				["settle_type"] = type,
				["settle_response_code"] = code,
				["settle_amount"] = amount
			});
		}

		/// <summary>Settlements of a location whose transaction is not voided.</summary>
		IEnumerable<JObject> Settlements(string loc) {
			return _settlements.Where(t => (string)t["location_id"] == loc && (string)_transactions[(string)t["transaction_id"]]["status"] != "voided")
				.Select(t => { var copy = (JObject)t.DeepClone(); copy["funding_id"] = FundingId(t); return copy; });
		}

		static string FundingId(JObject settlement) {
			if ((string)settlement["settle_type"] == "reject") return null;
			return "fnd_" + (string)settlement["location_id"] + "_" + DateTime.Parse((string)settlement["settle_date"], CultureInfo.InvariantCulture).ToString("yyyyMMdd");
		}

		IEnumerable<JObject> Fundings(string org, string loc) {
			return Settlements(loc).Where(t => (string)t["funding_id"] != null).GroupBy(t => (string)t["funding_id"]).Select(g => new JObject {
				["funding_id"] = g.Key,
				["organization_id"] = org,
				["location_id"] = loc,
				["status"] = "completed",
				["effective_date"] = ((string)g.First()["settle_date"]).Substring(0, 10),
				["origination_date"] = ((string)g.First()["settle_date"]).Substring(0, 10),
				["net_amount"] = g.Sum(t => (decimal)t["settle_amount"]),
				["entry_description"] = "FUNDING"
			});
		}

		public Reply Void(string id) {
			if (id == null || !_transactions.TryGetValue(id, out var transaction)) return null;

			var status = (string)transaction["status"];
			if (status == "declined" || status == "voided") return Error(400, "U20", "TRANSACTION CANNOT BE VOIDED");

			transaction["status"] = "voided";
			transaction["updated_date"] = Program.Now();
			return Reply.Ok(new JObject {
				["transaction_id"] = id,
				["location_id"] = transaction["location_id"],
				["action"] = "void",
				["authorization_code"] = transaction["authorization_code"],
				["response"] = Response("A01", "APPROVED", "A", (string)transaction["authorization_code"])
			});
		}

		public Reply Dispute(string id, decimal? amount) {
			if (id == null || !_transactions.TryGetValue(id, out var transaction)) return null;

			var now = Program.Now();
			var disputeAmount = amount ?? (decimal)transaction["authorization_amount"];
			var dispute = new JObject {
				["dispute_id"] = "dsp_" + Guid.NewGuid().ToString("N"),
				["case_number"] = "CB" + ++_cases,
				["organization_id"] = transaction["organization_id"],
				["location_id"] = transaction["location_id"],
				["transaction_id"] = id,
				["status"] = "documents_needed",
				["dispute_amount"] = disputeAmount,
				["received_date"] = now,
				["updated_date"] = now,
				["due_date"] = DateTime.UtcNow.Date.AddDays(10).ToString("yyyy-MM-dd")
			};
			_disputes[(string)dispute["dispute_id"]] = dispute;
			Settle(transaction, transaction["card"] != null ? "cc" : "echeck", "withdrawal", "R05", -disputeAmount);
			return Reply.Ok(dispute);
		}

		public Reply DisputeStatus(string id, string status) {
			if (id == null || !_disputes.TryGetValue(id, out var dispute)) return Reply.NotFound("dispute " + id);

			dispute["status"] = status;
			dispute["updated_date"] = Program.Now();
			if (status == "won") {
				var transaction = _transactions[(string)dispute["transaction_id"]];
				Settle(transaction, transaction["card"] != null ? "cc" : "echeck", "deposit", "S01", (decimal)dispute["dispute_amount"]);
			}
			return Reply.Ok(dispute);
		}

		public Reply CardUpdate(JObject e) {
			var token = (string)e["paymethod_token"];
			if (token == null || !_paymethods.TryGetValue(token, out var paymethod) || !(paymethod["card"] is JObject card)) return Reply.NotFound("card paymethod " + token);

			card["expire_month"] = e["expire_month"] ?? card["expire_month"];
			card["expire_year"] = e["expire_year"] ?? card["expire_year"];
			card["last_4_account_number"] = e["last_4_account_number"] ?? card["last_4_account_number"];
			paymethod["updated_date"] = Program.Now();
			return Reply.Ok(paymethod);
		}

		Reply CreateDocument(string org, string loc, JObject body) {
			if (body?["resource_id"] == null || !_disputes.ContainsKey((string)body["resource_id"])) return Error(400, "F01", "INVALID RESOURCE_ID");

			var document = new JObject {
				["document_id"] = "doc_" + Guid.NewGuid().ToString("N"),
				["organization_id"] = org,
				["location_id"] = loc,
				["resource"] = body["resource"] ?? "disputes",
				["resource_id"] = body["resource_id"],
				["description"] = body["description"],
				["file_name"] = body["file_name"],
				["entered_by"] = body["entered_by"],
				["size"] = Convert.FromBase64String((string)body["content"] ?? "").Length,
				["received_date"] = Program.Now()
			};
			_documents[(string)document["document_id"]] = document;
			return new Reply(201, document);
		}

		static Reply List(IEnumerable<JObject> items) {
			var results = new JArray(items);
			return Reply.Ok(new JObject { ["number_results"] = results.Count, ["results"] = results });
		}

		static JObject Response(string code, string description, string type = "A", string authorization = null) {
			return new JObject {
				["environment"] = "sandbox",
				["response_type"] = type,
				["response_code"] = code,
				["response_desc"] = description,
				["authorization_code"] = authorization
			};
		}

		static Reply Error(int status, string code, string description) {
			return new Reply(status, new JObject { ["response"] = Response(code, description, "E") });
		}

		/// <summary>Parses Forte's filter "a eq 'x' and b eq 'y'" into names and values.</summary>
		static Dictionary<string, string> Filter(string filter) {
			var result = new Dictionary<string, string>();
			if (string.IsNullOrEmpty(filter)) return result;

			foreach (var part in filter.Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries)) {
				var pieces = part.Split(new[] { " eq " }, 2, StringSplitOptions.None);
				if (pieces.Length == 2) result[pieces[0].Trim()] = pieces[1].Trim().Trim('\'');
			}
			return result;
		}

		static string Get(Dictionary<string, string> filter, string name) => filter.TryGetValue(name, out var value) ? value : null;

		static string Date(string stamp) => stamp == null ? null : DateTime.Parse(stamp, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
	}

	/// <summary>
	/// IntegraPay-shaped routes: login, businesses/{business}/services/tokens/{cards|banks},
	/// businesses/{business}/transactions (token-payments, {id}/void, ?reference= or ?status=&amp;from=&amp;to=)
	/// and businesses/{business}/transactions/new (pending status changes; POST acknowledges one).
	/// Transactions have the shape of the library's IntegraPayTransactionSearchResult.
	/// </summary>
	class IntegraPay {
		readonly Dictionary<string, JObject> _tokens = new Dictionary<string, JObject>();
		readonly List<JObject> _transactions = new List<JObject>();
		readonly List<JObject> _changes = new List<JObject>();
		int _next = 5000000;

		public Reply Handle(string method, string[] s, NameValueCollection query, JObject body) {
			if (method == "POST" && s.Length == 1 && s[0] == "login") {
				return Reply.Ok(new JObject { ["access_token"] = "standin-" + Guid.NewGuid().ToString("N"), ["expires_in"] = "3600", ["token_type"] = "Bearer" });
			}
			if (s.Length < 3 || s[0] != "businesses") {
				return Reply.NotFound("route");
			}

			var business = s[1];
			var route = method + " " + (s.Length == 5 && s[2] == "transactions" ? "transactions/id/" + s[4] : string.Join("/", s.Skip(2)));

			switch (route) {
				case "POST services/tokens/cards": return Tokenize(business, body, true);
				case "POST services/tokens/banks": return Tokenize(business, body, false);
				case "POST transactions/token-payments": return Pay(business, body);
				case "POST transactions/id/void": return Void(s[3]) ?? Reply.NotFound("transaction " + s[3]);
				case "GET transactions": return Reply.Ok(new JArray(_transactions.Where(t => (string)t["IntegraPayBusiness"]["BusinessId"] == business && (query["reference"] != null
						? (string)t["Reference"] == query["reference"]
						: (Is(t, "StatusCode", query["status"]) || Is(t, "StatusDescription", query["status"])) && Program.Within((string)t["Time"], query["from"], query["to"])))));
				case "GET transactions/new": return Reply.Ok(new JArray(_changes.Where(t => (string)t["IntegraPayBusiness"]["BusinessId"] == business)));
				case "POST transactions/new":
					var removed = _changes.RemoveAll(t => (string)t["TransactionId"] == (string)body?["TransactionId"] && (string)t["StatusCode"] == (string)body?["StatusCode"]);
					return Reply.Ok(new JObject { ["Acknowledged"] = removed });
				default: return Reply.NotFound("route " + route);
			}
		}

		static bool Is(JObject t, string name, string value) => string.Equals((string)t[name], value, StringComparison.OrdinalIgnoreCase);

		Reply Tokenize(string business, JObject body, bool card) {
			var number = (string)(card ? body?["CardNumber"] : body?["AccountNumber"]);
			if (card ? !Program.IsCardNumber(number) : string.IsNullOrEmpty(number) || string.IsNullOrEmpty((string)body["AccountBranch"])) {
				return new Reply(400, new JObject { ["Message"] = card ? "Invalid card number" : "Account number and branch are required" });
			}

			var token = "tok_" + Guid.NewGuid().ToString("N");
			var account = (JObject)body.DeepClone();
			account[card ? "CardNumber" : "AccountNumber"] = "****" + Program.Last4(number);
			_tokens[token] = new JObject { ["Business"] = business, ["Card"] = card, ["Account"] = account };
			return Reply.Ok(new JObject { ["Token"] = token });
		}

		Reply Pay(string business, JObject body) {
			var amount = (decimal?)body?["Amount"];
			var token = (string)body?["Token"];
			if (amount == null || token == null || !_tokens.TryGetValue(token, out var stored)) {
				return new Reply(400, new JObject { ["Message"] = "Amount and a known Token are required" });
			}

			var cents = Program.Cents(amount.Value);
			var card = (bool)stored["Card"];
			var refund = (string)body["Type"] == "REFUND";
			var transaction = new JObject {
				["IntegraPayBusiness"] = new JObject { ["BusinessId"] = business, ["BusinessName"] = business },
				["Time"] = Program.Now(),
				["TransactionId"] = "T" + ++_next,
				["Reference"] = body["Reference"],
				["Description"] = body["Description"],
				["Amount"] = cents == 13 ? 0m : amount.Value,
				["AmountRequested"] = amount,
				["AmountRefunded"] = refund && cents != 13 ? amount.Value : 0m,
				["Currency"] = body["Currency"] ?? "USD",
				["Type"] = refund ? "R" : "P",
				["TypeDescription"] = refund ? "Refund" : "Payment",
				["PaymentMethod"] = card ? "CreditCard" : "BankAccount",
				[card ? "IntegraPayCard" : "IntegraPayBankAccount"] = stored["Account"]
			};
			_transactions.Add(transaction);

			if (cents == 13) {
				SetStatus(transaction, "F", "Rejected", false);
				return Reply.Ok(transaction);
			}

			// A .14 payment is answered as cleared; its only status change is the rejection.
			SetStatus(transaction, "S", "Cleared", cents != 14);
			var answer = transaction.DeepClone();
			if (cents == 14) SetStatus(transaction, "R", "Rejected", true);
			return Reply.Ok(answer);
		}

		/// <summary>Sets a transaction's status; a change the settlement run must see waits in transactions/new.</summary>
		void SetStatus(JObject transaction, string code, string description, bool pending) {
			transaction["StatusCode"] = code;
			transaction["SubStatusCode"] = "";
			transaction["StatusDescription"] = description;
			transaction["Time"] = Program.Now();
			if (pending) _changes.Add((JObject)transaction.DeepClone());
		}

		JObject Find(string id) => id == null ? null : _transactions.LastOrDefault(t => (string)t["TransactionId"] == id || (string)t["Reference"] == id);

		public Reply Void(string id) {
			var transaction = Find(id);
			if (transaction == null) return null;
			if ((string)transaction["StatusCode"] == "F" || (string)transaction["StatusCode"] == "V") {
				return new Reply(400, new JObject { ["Message"] = "Transaction cannot be voided" });
			}

			SetStatus(transaction, "V", "Voided", false);
			_changes.RemoveAll(t => (string)t["TransactionId"] == (string)transaction["TransactionId"]);
			return Reply.Ok(transaction);
		}

		public Reply Dispute(string id) {
			var transaction = Find(id);
			if (transaction == null) return null;

			SetStatus(transaction, "L", "Late Rejection", true);
			return Reply.Ok(transaction);
		}
	}
}
