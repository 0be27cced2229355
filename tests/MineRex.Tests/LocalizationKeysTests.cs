using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MineRex.Core;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// Every text the build's code asks Loc for, over the src/ of each numbered folder MineRex.sln
    /// builds: a literal key (Loc.T("key", args...), string.Format(Loc.T("key"), args...), either
    /// side of a ternary) is in the language's table with one {n} for each argument it is given,
    /// and a key built from a literal prefix ("delivery.route." + n, $"delivery.route.{n}") has a
    /// key under that prefix.
    /// </summary>
    public class LocalizationKeysTests
    {
        static readonly Regex Key = new(@"^[a-z][a-z0-9_]*(\.[a-z0-9_-]+)+\.?$");

        [Theory]
        [InlineData("ru")]
        [InlineData("en")]
        public void EveryKeyTheCodePassesHasItsTextWithAPlaceholderForEachArgument(string language)
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "MineRex.sln"))) root = Path.GetDirectoryName(root);
            LocTable table = LocTable.Parse(File.ReadAllText(Path.Combine(root, "StreamingAssets", "Localization", language + Loc.FileExtension)), null);
            var wrong = new SortedSet<string>();
            foreach (Match folder in Regex.Matches(File.ReadAllText(Path.Combine(root, "MineRex.sln")), @"""(\d{3}_\w+)\\[\w.]+\.csproj"""))
            foreach (string file in Directory.EnumerateFiles(Path.Combine(root, folder.Groups[1].Value, "src"), "*.cs", SearchOption.AllDirectories))
            foreach ((string key, bool prefix, int arguments, bool alone) in Uses(File.ReadAllText(file)))
            {
                string where = Path.GetRelativePath(root, file);
                if (prefix ? !table.Keys.Any(k => k.StartsWith(key, StringComparison.Ordinal)) : !table.TryGet(key, out _))
                    wrong.Add($"{key}{(prefix ? "…" : "")} missing ({where})");
                // With no arguments the text is a pattern its caller formats; keys sharing one call's
                // arguments (either side of a ternary) may each use some of them.
                else if (!prefix && arguments > 0 && table.TryGet(key, out string text)
                    && Regex.Matches(text, @"\{(\d+)[^}]*\}").Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToArray() is int[] used
                    && (used.Any(n => n >= arguments) || alone && used.Length != arguments))
                    wrong.Add($"{key} = {text}: given {arguments} argument(s) ({where})");
            }
            Assert.True(wrong.Count == 0, string.Join("\n", wrong));
        }

        /// <summary>The keys of each Loc.T call in the code, with how many format arguments go with
        /// them and whether the key is the call's only one.</summary>
        static IEnumerable<(string key, bool prefix, int arguments, bool alone)> Uses(string code)
        {
            for (int i = 0; i < code.Length; i++)
            {
                if (code[i] == '"' || code[i] == '\'') i = Skip(code, i);
                else if (string.CompareOrdinal(code, i, "//", 0, 2) == 0) i = code.IndexOf('\n', i) is int end and >= 0 ? end : code.Length;
                else if (string.CompareOrdinal(code, i, "/*", 0, 2) == 0) i = code.IndexOf("*/", i + 2, StringComparison.Ordinal) is int end and >= 0 ? end + 1 : code.Length;
                else if (string.CompareOrdinal(code, i, "Loc.T(", 0, 6) == 0 && (i == 0 || !char.IsLetterOrDigit(code[i - 1])))
                {
                    List<string> call = Arguments(code, i + 5);
                    int arguments = call.Count - 1;
                    // string.Format(Loc.T("key"), a, b): the arguments are the Format's.
                    int format = code.LastIndexOf("string.Format(", i, StringComparison.Ordinal);
                    if (format >= 0 && code[(format + 14)..i].Trim().Length == 0) arguments = Arguments(code, format + 13).Count - 1;
                    string first = call[0];
                    bool alone = first.StartsWith('"') && Skip(first, 0) == first.Length - 1;
                    for (int s = 0; s < first.Length; s++)
                    {
                        if (first[s] != '"') continue;
                        int close = Skip(first, s);
                        string literal = first[(s + 1)..close];
                        bool interpolated = s > 0 && first[s - 1] == '$';
                        if (interpolated) literal = literal.Split('{')[0];
                        if (Key.IsMatch(literal))
                            yield return (literal, interpolated || literal.EndsWith('.') || first[(close + 1)..].TrimStart().StartsWith('+'), arguments, alone);
                        s = close;
                    }
                }
            }
        }

        /// <summary>A call's arguments, split at its top-level commas; <paramref name="open"/> is its "(".</summary>
        static List<string> Arguments(string code, int open)
        {
            var arguments = new List<string>();
            int depth = 0, start = open + 1;
            for (int i = open; i < code.Length; i++)
            {
                char c = code[i];
                if (c == '"' || c == '\'') i = Skip(code, i);
                else if (c == '(' || c == '[' || c == '{') depth++;
                else if ((c == ')' || c == ']' || c == '}') && --depth == 0) { arguments.Add(code[start..i].Trim()); break; }
                else if (c == ',' && depth == 1) { arguments.Add(code[start..i].Trim()); start = i + 1; }
            }
            return arguments;
        }

        /// <summary>The index of the quote closing the string or char literal opened at <paramref name="i"/>.</summary>
        static int Skip(string code, int i)
        {
            char quote = code[i];
            string prefix = code[Math.Max(0, i - 2)..i];
            bool verbatim = quote == '"' && prefix.Contains('@'), interpolated = quote == '"' && prefix.Contains('$');
            int holes = 0;
            for (int j = i + 1; j < code.Length; j++)
            {
                char c = code[j];
                if (holes > 0)
                {
                    if (c == '"' || c == '\'') j = Skip(code, j);
                    else if (c == '{') holes++;
                    else if (c == '}') holes--;
                }
                else if (c == '\\' && !verbatim) j++;
                else if (interpolated && c == '{') { if (code[j + 1] == '{') j++; else holes++; }
                else if (c == quote && verbatim && j + 1 < code.Length && code[j + 1] == quote) j++;
                else if (c == quote) return j;
            }
            return code.Length;
        }
    }
}
