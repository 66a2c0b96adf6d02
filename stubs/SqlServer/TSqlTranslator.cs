// Stands in for SQL Server's T-SQL parser: rewrites the T-SQL constructs of the library's own statements for MariaDB.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace System.Data.SqlClient {
	/// <summary>
	/// Rule-based and only for the constructs the library's SQL uses: dbo. and [..] names, -- comments, TOP n, ISNULL,
	/// GETDATE(), DATEADD(dd, ..), CAST(.. AS varchar(n)), string + concatenation, "alias = expr" and "@var = expr" in
	/// a select list, DELETE without FROM, DELETE alias FROM, UPDATE alias SET .. FROM .. JOIN, the (UPDLOCK) hint.
	/// </summary>
	internal static class TSqlTranslator {
		static readonly HashSet<string> _clauseWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "ON", "ORDER", "GROUP", "UNION", "LIMIT" };

		sealed class Node {
			public string Text;
			public List<Node> Kids;

			public Node(string text) { Text = text; }
			public Node(List<Node> kids) { Kids = kids; }

			public bool Is(string word) => Kids == null && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
			public bool IsSpace => Kids == null && char.IsWhiteSpace(Text[0]);
			public bool IsName => Kids == null && (char.IsLetter(Text[0]) || Text[0] == '_' || Text[0] == '`');
			public bool IsVariable => Kids == null && Text[0] == '@';
		}

		/// <summary>The statement in MariaDB's dialect; the @names it uses are added to variables.</summary>
		public static string Translate(string sql, Func<string, bool> isStringParameter, ISet<string> variables) {
			int pos = 0;
			var nodes = Parse(sql, ref pos, false);
			Transform(nodes, isStringParameter, variables);
			var text = new StringBuilder();
			Render(nodes, text);
			return text.ToString();
		}

		static List<Node> Parse(string s, ref int pos, bool inGroup) {
			var list = new List<Node>();
			while (pos < s.Length) {
				char c = s[pos];
				int start = pos;
				if (c == '(') {
					pos++;
					list.Add(new Node(Parse(s, ref pos, true)));
					continue;
				}
				if (c == ')') {
					pos++;
					if (inGroup) {
						return list;
					}
				} else if (c == '-' && At(s, pos + 1) == '-') {
					// MariaDB wants a space after "--"; the comment is dropped.
					while (pos < s.Length && s[pos] != '\n') {
						pos++;
					}
					list.Add(new Node(" "));
					continue;
				} else if (char.IsWhiteSpace(c)) {
					while (pos < s.Length && char.IsWhiteSpace(s[pos])) {
						pos++;
					}
				} else if (c == '\'') {
					pos++;
					while (pos < s.Length && (s[pos] != '\'' || At(s, pos + 1) == '\'')) {
						pos += s[pos] == '\'' ? 2 : 1;
					}
					pos++;
				} else if (c == '[') {
					pos = s.IndexOf(']', pos) + 1;
					list.Add(new Node("`" + s.Substring(start + 1, pos - start - 2) + "`"));
					continue;
				} else if (c == '{') {
					// An ODBC literal such as {d'1899-12-30'}, which MariaDB reads as it is.
					pos = s.IndexOf('}', pos) + 1;
				} else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#') {
					while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || "_@#$".IndexOf(s[pos]) >= 0)) {
						pos++;
					}
				} else if ("<>!".IndexOf(c) >= 0 && (At(s, pos + 1) == '=' || At(s, pos + 1) == '>')) {
					pos += 2;
				} else {
					pos++;
				}
				list.Add(new Node(s.Substring(start, pos - start)));
			}
			return list;
		}

		static char At(string s, int i) => i < s.Length ? s[i] : '\0';

		static void Render(List<Node> nodes, StringBuilder text) {
			foreach (var n in nodes) {
				if (n.Kids == null) {
					text.Append(n.Text);
				} else {
					text.Append('(');
					Render(n.Kids, text);
					text.Append(')');
				}
			}
		}

		static int Next(List<Node> l, int i) {
			for (i++; i < l.Count; i++) {
				if (!l[i].IsSpace) {
					return i;
				}
			}
			return -1;
		}

		static int Prev(List<Node> l, int i) {
			for (i--; i >= 0; i--) {
				if (!l[i].IsSpace) {
					return i;
				}
			}
			return -1;
		}

		static int StatementEnd(List<Node> l, int i) {
			int end = l.FindIndex(i, n => n.Is(";"));
			return end < 0 ? l.Count : end;
		}

		/// <summary>The [start, end) ranges of l between the top-level commas.</summary>
		static List<Tuple<int, int>> Split(List<Node> l, int start, int end) {
			var items = new List<Tuple<int, int>>();
			for (int i = start; i <= end; i++) {
				if (i == end || l[i].Is(",")) {
					items.Add(Tuple.Create(start, i));
					start = i + 1;
				}
			}
			return items;
		}

		static List<Node> Trim(List<Node> l) {
			return l.SkipWhile(n => n.IsSpace).Reverse().SkipWhile(n => n.IsSpace).Reverse().ToList();
		}

		/// <summary>Translates one level (a statement or a parenthesised group); true when it is a SELECT TOP.</summary>
		static bool Transform(List<Node> l, Func<string, bool> isString, ISet<string> variables) {
			bool forUpdate = false;
			for (int i = 0; i < l.Count; i++) {
				var n = l[i];
				int next = Next(l, i);
				if (n.Kids != null) {
					if (n.Kids.Count(k => !k.IsSpace) == 1 && n.Kids.Single(k => !k.IsSpace).Is("UPDLOCK")) {
						l.RemoveAt(i--);
						forUpdate = true;
					}
				} else if ((n.Is("dbo") || n.Is("`dbo`")) && i + 1 < l.Count && l[i + 1].Is(".")) {
					l.RemoveRange(i--, 2);
				} else if (n.Is("ISNULL")) {
					n.Text = "IFNULL";
				} else if (n.Is("GETDATE")) {
					n.Text = "NOW";
				} else if (n.IsVariable && !n.Text.StartsWith("@@")) {
					variables.Add(n.Text);
				} else if (n.Is("DATEADD") && next >= 0 && l[next].Kids != null) {
					var k = l[next].Kids;
					var args = Split(k, 0, k.Count).Select(r => k.GetRange(r.Item1, r.Item2 - r.Item1)).ToList();
					var unit = string.Concat(Trim(args[0]).Select(a => a.Text)).ToLowerInvariant();
					// Only the day units dd, d and day are rewritten, as DATE_ADD(date, INTERVAL n
					// DAY); with any other unit DATEADD stays as written, whereas SQL Server takes
					// units such as month or year too.
					if (args.Count == 3 && (unit == "dd" || unit == "d" || unit == "day")) {
						n.Text = "DATE_ADD";
						l[next].Kids = args[2].Concat(new[] { new Node(", INTERVAL "), new Node(args[1]), new Node(" DAY") }).ToList();
					}
				} else if (n.Is("CAST") && next >= 0 && l[next].Kids != null) {
					var k = l[next].Kids;
					int type = Next(k, k.FindIndex(a => a.Is("AS")));
					// Only a varchar or nvarchar target becomes CHAR; any other CAST type is
					// passed on unchanged in its T-SQL spelling.
					if (type > 0 && (k[type].Is("varchar") || k[type].Is("nvarchar"))) {
						k[type].Text = "CHAR";
					}
				}
			}

			for (int i = 0; i < l.Count; i++) {
				if (l[i].Kids != null && Transform(l[i].Kids, isString, variables)) {
					int prev = Prev(l, i);
					if (prev >= 0 && l[prev].Is("IN")) {
						// MariaDB has no LIMIT in an IN subquery, but has it in a derived table there.
						l[i].Kids = new List<Node> { new Node("SELECT * FROM "), new Node(l[i].Kids), new Node(" AS _top") };
					}
				}
			}

			Concatenate(l, isString);

			bool top = false;
			for (int i = 0; i < l.Count; i++) {
				if (!l[i].Is("SELECT")) {
					continue;
				}
				int t = Next(l, i);
				if (t >= 0 && l[t].Is("DISTINCT")) {
					t = Next(l, t);
				}
				if (t >= 0 && l[t].Is("TOP")) {
					int count = Next(l, t);
					var limit = new[] { new Node(" LIMIT "), l[count] };
					l.RemoveRange(t, count - t + 1);
					l.InsertRange(StatementEnd(l, i), limit);
					top |= Prev(l, i) < 0;
				}
				AliasSelectList(l, i);
			}

			for (int i = 0; i < l.Count; i++) {
				int target = Next(l, i), after = target < 0 ? -1 : Next(l, target);
				if (!l[i].Is("DELETE") || after < 0 || l[target].Is("FROM")) {
					continue;
				}
				if (l[after].Is("WHERE")) {
					l.Insert(target, new Node("FROM "));
				} else if (l[after].Is("FROM")) {
					// DELETE alias FROM table alias: MariaDB reads the same table in a subquery only as a derived table.
					int table = Next(l, after);
					foreach (var g in l.Skip(table).Where(g => g.Kids != null)) {
						Derive(g.Kids, l[table].Text);
					}
				}
			}

			int update = Next(l, -1);
			if (update >= 0 && l[update].Is("UPDATE")) {
				// UPDATE alias SET .. FROM table alias JOIN .. WHERE → UPDATE table alias JOIN .. SET .. WHERE
				int alias = Next(l, update), set = Next(l, alias);
				int from = set < 0 ? -1 : l.FindIndex(set, n => n.Is("FROM"));
				if (l[set].Is("SET") && from > 0) {
					int where = l.FindIndex(from, n => n.Is("WHERE"));
					where = where < 0 ? l.Count : where;
					var moved = l.GetRange(from + 1, where - from - 1).Concat(l.GetRange(set, from - set)).ToList();
					l.RemoveRange(alias, where - alias);
					l.InsertRange(alias, moved);
				}
			}

			if (forUpdate) {
				l.Insert(StatementEnd(l, 0), new Node(" FOR UPDATE"));
			}
			return top;
		}

		/// <summary>In the select list after l[select]: "alias = expr" → "expr AS alias", "@var = expr" → "@var := expr".</summary>
		static void AliasSelectList(List<Node> l, int select) {
			int start = Next(l, select);
			if (start >= 0 && l[start].Is("DISTINCT")) {
				start++;
			}
			if (start < 0) {
				return;
			}
			int end = l.FindIndex(start, n => n.Is("FROM") || n.Is("INTO") || n.Is(";"));
			var items = Split(l, start, end < 0 ? l.Count : end);
			for (int k = items.Count - 1; k >= 0; k--) {
				int first = Next(l, items[k].Item1 - 1), eq = first < 0 ? -1 : Next(l, first);
				if (first < 0 || eq < 0 || eq >= items[k].Item2 || !l[eq].Is("=") || !(l[first].IsName || l[first].IsVariable)) {
					continue;
				}
				if (l[first].IsVariable) {
					l[eq].Text = ":=";
					continue;
				}
				var expr = Trim(l.GetRange(eq + 1, items[k].Item2 - eq - 1));
				expr.Add(new Node(" AS "));
				expr.Add(l[first]);
				int trailing = items[k].Item2 - Prev(l, items[k].Item2) - 1;
				l.RemoveRange(first, items[k].Item2 - first - trailing);
				l.InsertRange(first, expr);
			}
		}

		/// <summary>Strings joined with "+" → CONCAT(..), when one operand is plainly a string.</summary>
		static void Concatenate(List<Node> l, Func<string, bool> isString) {
			for (int i = 0; i < l.Count; i++) {
				int left = Prev(l, i);
				if (!l[i].Is("+") || left < 0) {
					continue;
				}
				int start = left;
				if (l[start].Kids != null && start > 0 && l[start - 1].IsName) {
					start--;
				}
				while (start >= 2 && l[start - 1].Is(".") && l[start - 2].IsName) {
					start -= 2;
				}
				var operands = new List<List<Node>> { l.GetRange(start, left - start + 1) };
				int end = left;
				for (int plus = i; plus >= 0 && l[plus].Is("+"); plus = Next(l, end)) {
					int first = Next(l, plus);
					end = first;
					while (end + 2 < l.Count && l[end].IsName && l[end + 1].Is(".") && l[end + 2].IsName) {
						end += 2;
					}
					if (l[end].IsName && end + 1 < l.Count && l[end + 1].Kids != null) {
						end++;
					}
					operands.Add(l.GetRange(first, end - first + 1));
				}
				if (!operands.Any(o => IsString(o, isString))) {
					i = end;
					continue;
				}
				var args = new List<Node>();
				foreach (var o in operands) {
					if (args.Count > 0) {
						args.Add(new Node(", "));
					}
					args.AddRange(o);
				}
				l.RemoveRange(start, end - start + 1);
				l.InsertRange(start, new[] { new Node("CONCAT"), new Node(args) });
				i = start + 1;
			}
		}

		static bool IsString(List<Node> operand, Func<string, bool> isString) {
			var f = operand[0];
			if (f.Kids != null) {
				return false;
			}
			if (f.Text[0] == '\'') {
				return true;
			}
			if (f.IsVariable) {
				return isString(f.Text);
			}
			if (operand.Count == 2 && operand[1].Kids != null) {
				var k = operand[1].Kids;
				if (f.Is("CAST")) {
					return k.Any(a => a.Is("CHAR"));
				}
				if (f.Is("IFNULL")) {
					var last = Split(k, 0, k.Count).Last();
					return IsString(Trim(k.GetRange(last.Item1, last.Item2 - last.Item1)), isString);
				}
			}
			return false;
		}

		/// <summary>FROM table / JOIN table → FROM (SELECT * FROM table) AS table, in l and its groups.</summary>
		static void Derive(List<Node> l, string table) {
			for (int i = 0; i < l.Count; i++) {
				if (l[i].Kids != null) {
					Derive(l[i].Kids, table);
					continue;
				}
				int t = Next(l, i);
				if (!(l[i].Is("FROM") || l[i].Is("JOIN")) || t < 0 || !l[t].Is(table)) {
					continue;
				}
				int alias = Next(l, t);
				bool aliased = alias >= 0 && l[alias].IsName && !_clauseWords.Contains(l[alias].Text);
				l[t] = new Node(new List<Node> { new Node("SELECT * FROM " + table) });
				if (!aliased) {
					l.Insert(t + 1, new Node(" AS " + table));
				}
			}
		}
	}
}
