// Database stand-in: PostgreSQL stands in for the host platform's SQL Server. This turns the SQL Server dialect of
// the given SQL into PostgreSQL's as each batch goes to the server; only the constructs that the given SQL uses.
// Functions and operators PostgreSQL can simply be given (ISNULL, GETDATE, CHARINDEX, + on text, ...) are in
// stubs/db/functions.sql. Parameters stay as @name; string literals are never rewritten, comments are dropped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cloud.Public
{
    public static class SqlDialect
    {
        static readonly Regex Tokens = new Regex(
            @"--[^\r\n]*|'(?:[^']|'')*'|""[^""]*""|\[(?:[^\]]|\]\])*\]|[#@]*[\p{L}_][\w@$#]*|\d+(?:\.\d+)?|\s+|[<>!=]+|.");

        // words that start a statement, and words after which they go on the statement before
        static readonly string[] Starts = { "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE" };
        static readonly string[] Continues = { "UNION", "ALL", "THEN" };

        public static string Translate(string sql)
        {
            var raw = Tokens.Matches(sql).Select(m => m.Value).ToList();
            var t = new List<string>();
            for (int i = 0; i < raw.Count; i++)
            {
                string s = raw[i];
                if (s.StartsWith("--")) s = " ";
                else if ((Is(s, "dbo") || Is(s, "[dbo]")) && i + 1 < raw.Count && raw[i + 1] == ".")
                {
                    // [dbo]. and database.dbo. prefixes: one database and one schema here
                    if (t.Count > 1 && t[t.Count - 1] == ".") t.RemoveRange(t.Count - 2, 2);
                    i++;
                    continue;
                }
                else if (s[0] == '[') s = "\"" + s.Substring(1, s.Length - 2).Replace("]]", "]").Replace("\"", "\"\"").ToLowerInvariant() + "\"";
                else if (s[0] == '#' && !s.StartsWith("##")) s = "pg_temp." + s.Substring(1).ToLowerInvariant();
                t.Add(s);
            }
            Split(t);
            for (int i = t.Count - 1; i >= 0; i--) Rewrite(t, i);
            return string.Concat(t);
        }

        static bool Is(string s, string word) => string.Equals(s, word, StringComparison.OrdinalIgnoreCase);

        // index of the next (dir 1) or previous (dir -1) token that is not blank
        static int Sig(List<string> t, int i, int dir)
        {
            while (i >= 0 && i < t.Count && string.IsNullOrWhiteSpace(t[i])) i += dir;
            return i;
        }

        static string Prev(List<string> t, int i) { int p = Sig(t, i - 1, -1); return p >= 0 ? t[p] : ""; }

        // SQL Server runs statements one after another with nothing between them; PostgreSQL needs ';'
        static void Split(List<string> t)
        {
            int depth = 0, first = -1;
            bool select = false;
            for (int i = 0; i < t.Count; i++)
            {
                string s = t[i];
                if (s == "(") depth++;
                else if (s == ")") depth--;
                if (depth != 0 || string.IsNullOrWhiteSpace(s)) continue;
                if (s == ";") { first = -1; continue; }
                bool insertSelect = Is(s, "SELECT") && first >= 0 && Is(t[first], "INSERT") && !select;
                if (first >= 0 && Starts.Any(k => Is(s, k)) && !Continues.Any(k => Is(Prev(t, i), k)) && !insertSelect)
                {
                    t.Insert(Sig(t, i - 1, -1) + 1, ";");
                    i++;
                    first = -1;
                }
                if (first < 0) { first = i; select = false; }
                if (Is(s, "SELECT") || Is(s, "VALUES")) select = true;
            }
        }

        static void Rewrite(List<string> t, int i)
        {
            string s = t[i];
            int n = Sig(t, i + 1, 1);
            string next = n < t.Count ? t[n] : "";
            if (Is(s, "IF") && Is(next, "OBJECT_ID"))
            {
                // IF OBJECT_ID('tempdb..#t')<>0 DROP TABLE #t  ->  DROP TABLE IF EXISTS pg_temp.t
                int d = n;
                while (d < t.Count && !Is(t[d], "DROP")) d++;
                if (d == t.Count) return;
                t.Insert(Sig(t, d + 1, 1) + 1, " IF EXISTS");
                t.RemoveRange(i, d - i);
            }
            else if (Is(s, "TOP") && Is(Prev(t, i), "SELECT"))
            {
                // SELECT TOP n ...  ->  SELECT ... LIMIT n, at the end of that SELECT's own scope
                int end = n + 1;
                for (int depth = 0; end < t.Count; end++)
                    if (t[end] == "(") depth++;
                    else if (t[end] == ")" && --depth < 0 || t[end] == ";" && depth == 0) break;
                t.Insert(end, " LIMIT " + next + " ");
                t.RemoveRange(i, n - i + 1);
            }
            else if ((Is(s, "DATEDIFF") || Is(s, "CONVERT")) && next == "(")
            {
                // DATEDIFF(HOUR, a, b) -> DATEDIFF('hour', a, b); CONVERT(type, x) -> CAST(x AS type); style 120 -> to_char
                var a = Args(t, n, out int end);
                var with = Is(s, "DATEDIFF")
                    ? new[] { s, "(", "'" + string.Concat(a[0]).Trim().ToLowerInvariant() + "'", "," }.Concat(a[1]).Append(",").Concat(a[2])
                    : a.Count == 3 && string.Concat(a[2]).Trim() == "120"
                        ? new[] { "to_char", "(" }.Concat(a[1]).Append(", 'YYYY-MM-DD HH24:MI:SS'")
                        : new[] { "CAST", "(" }.Concat(a[1]).Append(" AS ").Concat(a[0]);
                t.RemoveRange(i, end - i);
                t.InsertRange(i, with.ToList());
            }
            else if (Is(s, "SET") && Is(Prev(t, i), "UPDATE") && n + 1 < t.Count && t[n + 1] == ".")
            {
                // MERGE ... WHEN MATCHED THEN UPDATE SET alias.col = ...  ->  UPDATE SET col = ...
                t.RemoveRange(n, 2);
            }
            else if (Is(s, "LIKE"))
            {
                // SQL Server's default collation compares regardless of case
                t[i] = "ILIKE";
            }
            else if ((Is(s, "varchar") || Is(s, "nvarchar")) && InCreate(t, i))
            {
                // column type (n)varchar(n) -> text: an untyped parameter that is both compared with a column and
                // stored into one is then deduced as one type (varchar columns compare as text)
                t[i] = "text";
                if (next == "(") { Args(t, n, out int end); t.RemoveRange(i + 1, end - i); }
            }
        }

        static bool InCreate(List<string> t, int i)
        {
            for (; i >= 0 && t[i] != ";"; i--)
                if (Is(t[i], "CREATE")) return true;
            return false;
        }

        // the comma separated arguments of the call whose '(' is at open; end gets the index of its ')'
        static List<List<string>> Args(List<string> t, int open, out int end)
        {
            var args = new List<List<string>> { new List<string>() };
            int depth = 0;
            for (end = open + 1; end < t.Count; end++)
            {
                string s = t[end];
                if (s == "(") depth++;
                else if (s == ")" && depth-- == 0) break;
                if (s == "," && depth == 0) args.Add(new List<string>());
                else args[args.Count - 1].Add(s);
            }
            return args;
        }
    }
}
