/*
 * Split breaks a script into three parts: an optional marker line, an optional leading docstring
 * and the remaining lines. Each public method reads one part, or replaces one and rebuilds the
 * text with Join. Join drops null parts and joins with Environment.NewLine, so line endings come
 * back as the platform's newline whatever the input used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kea
{
    /// <summary>
    /// A Rhino 7 GhPython component keeps its description and its DefinitionLibrary connection
    /// string inside the script text: an optional marker comment line at the top, then the
    /// description as the leading docstring.
    /// </summary>
    public static class PythonHeaderUtils
    {
        static string Marker => "# " + ScriptComponentUtilities.ConnectionStringSubstring;

        public static string InsertMarkdown(string code, string markdown)
        {
            if (string.IsNullOrEmpty(markdown)) return code;
            var header = Split(code);
            // The old docstring is replaced, and any existing marker line is kept.
            return Join(header.connection, "\"\"\"" + markdown + "\"\"\"", header.rest);
        }

        public static string InsertConnectionString(string code, string connectionString)
        {
            var header = Split(code);
            // An existing marker line is replaced rather than added to.
            return Join(Marker + " " + connectionString, header.docstring, header.rest);
        }

        public static string ReadInitialMarkdown(string code) => Split(code).docstring?.RemoveTripleQuotes();

        /// <summary>
        /// Null when the script has no marker line; otherwise the text after the marker, trimmed.
        /// </summary>
        public static string ReadConnectionString(string code) => Split(code).connection?.Substring(Marker.Length).Trim();

        public static string RemoveHeader(string code) => Join(null, null, Split(code).rest);

        static string Join(string connection, string docstring, IEnumerable<string> rest)
            => string.Join(Environment.NewLine, new[] { connection, docstring }.Where(l => l != null).Concat(rest));

        static (string connection, string docstring, List<string> rest) Split(string code)
        {
            var lines = (code ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            string connection = null, docstring = null;
            // Blank lines above the first text are dropped from rest whenever a marker or
            // docstring follows. Example: a blank line, Marker + " abc", then """Doc""" gives the
            // connection Marker + " abc", the docstring """Doc""" and the remaining lines.
            int i = lines.FindIndex(l => l.Trim().Length > 0);
            if (i < 0) return (null, null, lines);
            if (lines[i].StartsWith(Marker)) connection = lines[i++];

            // Blank lines between the marker and the docstring are skipped. If no docstring
            // follows, rest restarts at i and keeps them.
            int start = lines.FindIndex(i, l => l.Trim().Length > 0);
            var first = start < 0 ? "" : lines[start].TrimStart();
            var quote = first.StartsWith("\"\"\"") ? "\"\"\"" : first.StartsWith("'''") ? "'''" : null;
            if (quote != null)
            {
                // The docstring closes on its first line or on the first later line holding the quote.
                int end = first.IndexOf(quote, 3) >= 0 ? start : lines.FindIndex(start + 1, l => l.Contains(quote));
                // An unclosed docstring is not taken as one: docstring stays null and its lines
                // stay in rest.
                if (end >= 0)
                {
                    docstring = string.Join(Environment.NewLine, lines.Skip(start).Take(end - start + 1));
                    i = end + 1;
                }
            }
            return (connection, docstring, lines.Skip(i).ToList());
        }
    }
}
