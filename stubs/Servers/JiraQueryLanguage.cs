// Stand-in for Jira (see JiraService.cs): JQL as the stand-in evaluates it. Clauses `field op value` with =, !=, ~, !~, in,
// not in, is and is not (EMPTY), joined by AND, OR, NOT and parentheses, functions in place of values, and ORDER BY. The values
// of a field and of a function come from the service; names and keywords are matched without regard to case.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public sealed partial class JiraService
    {
        sealed class JqlQuery
        {
            static readonly Regex Tokens = new Regex(@"\G\s*(?:""((?:[^""\\]|\\.)*)""|'((?:[^'\\]|\\.)*)'|(!=|!~|[=~(),])|([^\s=!~(),""']+))\s*");
            static readonly Regex NumberTail = new Regex(@"^(.*?)(\d*)$");

            readonly List<(string Text, bool Quoted)> m_tokens = new List<(string, bool)>();
            readonly Func<string, Func<JObject, IEnumerable<string>>> m_field;
            readonly Func<string, List<string>, IEnumerable<string>> m_function;
            readonly Func<JObject, bool> m_where = issue => true;
            readonly List<(Func<JObject, IEnumerable<string>> Values, bool Descending)> m_order = new List<(Func<JObject, IEnumerable<string>>, bool)>();
            int m_next;

            public JqlQuery(string jql, Func<string, Func<JObject, IEnumerable<string>>> field, Func<string, List<string>, IEnumerable<string>> function)
            {
                m_field = field;
                m_function = function;
                jql = (jql ?? string.Empty).Trim();
                int at = 0;
                for (var match = Tokens.Match(jql); match.Success && match.Length > 0; match = match.NextMatch())
                {
                    at += match.Length;
                    m_tokens.Add(match.Groups[3].Success || match.Groups[4].Success
                        ? (match.Groups[3].Value + match.Groups[4].Value, false)
                        : (Regex.Unescape(match.Groups[1].Value + match.Groups[2].Value), true));
                }
                if (at < jql.Length)
                    throw Error(HttpStatusCode.BadRequest, $"Error in the JQL Query: the character '{jql[at]}' is reserved (character {at + 1}).");

                if (m_next < m_tokens.Count && !IsKeyword("order"))
                    m_where = Or();
                if (Keyword("order"))
                {
                    Expect("by");
                    do
                    {
                        var values = m_field(Take().Text);
                        bool descending = Keyword("desc");
                        if (!descending)
                            Keyword("asc");
                        m_order.Add((values, descending));
                    }
                    while (Symbol(","));
                }
                if (m_next < m_tokens.Count)
                    throw Syntax("'AND', 'OR' or 'ORDER BY'");
            }

            // The issues that match, in the order asked (keys and ids compare by their number).
            public List<JObject> Apply(IEnumerable<JObject> issues)
            {
                var found = issues.Where(m_where);
                if (m_order.Count > 0)
                    found = found.OrderBy(i => i, Comparer<JObject>.Create(Compare));
                return found.ToList();
            }

            int Compare(JObject a, JObject b)
            {
                foreach (var (values, descending) in m_order)
                {
                    Match x = NumberTail.Match(values(a).FirstOrDefault() ?? ""), y = NumberTail.Match(values(b).FirstOrDefault() ?? "");
                    int result = string.Compare(x.Groups[1].Value, y.Groups[1].Value, IgnoreCase);
                    if (result == 0)
                        result = decimal.Parse("0" + x.Groups[2].Value).CompareTo(decimal.Parse("0" + y.Groups[2].Value));
                    if (result != 0)
                        return descending ? -result : result;
                }
                return 0;
            }

            JiraException Syntax(string expected) =>
                Error(HttpStatusCode.BadRequest, $"Error in the JQL Query: Expecting {expected} but got "
                                                 + (m_next < m_tokens.Count ? $"'{m_tokens[m_next].Text}'." : "the end of the query."));

            bool IsKeyword(string word) =>
                m_next < m_tokens.Count && !m_tokens[m_next].Quoted && string.Equals(m_tokens[m_next].Text, word, IgnoreCase);

            bool Keyword(string word) => IsKeyword(word) && ++m_next > 0;

            bool Symbol(string symbol) => Keyword(symbol);

            bool Expect(string word) => Keyword(word) ? true : throw Syntax($"'{word}'");

            (string Text, bool Quoted) Take() => m_next < m_tokens.Count ? m_tokens[m_next++] : throw Syntax("more");

            Func<JObject, bool> Or()
            {
                var left = And();
                while (Keyword("or"))
                {
                    Func<JObject, bool> first = left, second = And();
                    left = issue => first(issue) || second(issue);
                }
                return left;
            }

            Func<JObject, bool> And()
            {
                var left = Not();
                while (Keyword("and"))
                {
                    Func<JObject, bool> first = left, second = Not();
                    left = issue => first(issue) && second(issue);
                }
                return left;
            }

            Func<JObject, bool> Not()
            {
                if (Keyword("not"))
                {
                    var inner = Not();
                    return issue => !inner(issue);
                }
                if (!Symbol("("))
                    return Clause();
                var group = Or();
                Expect(")");
                return group;
            }

            Func<JObject, bool> Clause()
            {
                var values = m_field(Take().Text);
                string op = Symbol("=") ? "=" : Symbol("!=") ? "!=" : Symbol("~") ? "~" : Symbol("!~") ? "!~"
                    : Keyword("in") ? "in" : Keyword("not") && Expect("in") ? "not in"
                    : Keyword("is") ? (Keyword("not") ? "!=" : "=") : throw Syntax("an operator");
                // After is or is not, any value is accepted and compared as = or != would compare
                // it, whereas Jira accepts only EMPTY or NULL there.
                var operand = op.EndsWith("in") ? List() : Operand();
                bool negated = op == "!=" || op == "!~" || op == "not in", contains = op.EndsWith("~");
                return issue =>
                {
                    var own = values(issue).ToList();
                    if (operand == null)
                        return own.Count == 0 != negated;
                    // For ~, a value matches when it contains the operand anywhere, ignoring case,
                    // whereas Jira's text search matches words.
                    bool hit = own.Any(v => operand.Any(o => contains ? v.IndexOf(o, IgnoreCase) >= 0 : string.Equals(v, o, IgnoreCase)));
                    return negated ? own.Count > 0 && !hit : hit;
                };
            }

            // A value, the values of a function, or null for EMPTY.
            List<string> Operand()
            {
                var token = Take();
                if (!token.Quoted && Symbol("("))
                {
                    var args = new List<string>();
                    if (!Symbol(")"))
                    {
                        do
                            args.Add(Take().Text);
                        while (Symbol(","));
                        Expect(")");
                    }
                    return m_function(token.Text, args).ToList();
                }
                if (!token.Quoted && (string.Equals(token.Text, "empty", IgnoreCase) || string.Equals(token.Text, "null", IgnoreCase)))
                    return null;
                return new List<string> { token.Text };
            }

            List<string> List()
            {
                if (!Symbol("("))
                    return Operand();
                var values = new List<string>();
                do
                    values.AddRange(Operand() ?? new List<string>());
                while (Symbol(","));
                Expect(")");
                return values;
            }
        }
    }
}
