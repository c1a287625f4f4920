// Stand-in for the Word interop assembly (Microsoft.Office.Interop.Word): Find and Replacement.
// Word's search syntax is translated to a .NET regex: in wildcard mode ? * @ < > [!...] {n,m} ( ) and \1..\9;
// in both modes the caret codes ^p ^13 ^t ^l ^m ^? ^# ^$ ^w ^^ (and ^& in the replacement).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Searches a range by turning the Word search text into a .NET regular expression and keeping
    /// the matches that lie in the searched span. It then either moves the range to the first match
    /// or replaces matches from the last one backwards, so earlier offsets stay valid. Replacement
    /// carries the replacement text and formatting.
    /// </summary>
    public class Replacement
    {
        internal WordFont F = new WordFont(); internal int Hl = -1;
        public string Text { get; set; } = "";
        /// <summary>
        /// Assigning a font object here is ignored, unlike Word, where Replacement.Font can be set;
        /// set the properties of the returned font instead.
        /// </summary>
        public WordFont Font { get => F; set { } }
        public int Highlight { get => Hl < 0 ? 0 : Hl; set => Hl = value; }
        public void ClearFormatting() { F = new WordFont(); Hl = -1; }
        internal bool HasFormat => Hl >= 0 || F.Own.Name != null || F.Own.Size > 0 || F.Own.Bold != int.MinValue || F.Own.Italic != int.MinValue || F.Own.Color != int.MinValue || F.Own.Underline != int.MinValue;
    }

    public class FindClass : Find
    {
        readonly RangeClass r; internal FindClass(RangeClass r) { this.r = r; }
        public string Text { get; set; } = "";
        public Replacement Replacement { get; } = new Replacement();
        public WordFont Font { get; set; } = new WordFont();
        public bool Forward { get; set; } = true;
        public WdFindWrap Wrap { get; set; } = WdFindWrap.wdFindStop;
        public bool Format { get; set; }
        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool MatchWildcards { get; set; }
        public bool Found { get; private set; }
        public void ClearFormatting() { Font = new WordFont(); Format = false; }

        /// <summary>
        /// MatchSoundsLike, MatchAllWordForms and the four script-specific flags are ignored, and
        /// Format and Font never narrow the matches. Replacement formatting is applied even when
        /// Format is false, whereas Word uses formatting only with Format set.
        /// </summary>
        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards, ref object MatchSoundsLike,
            ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format, ref object ReplaceWith, ref object Replace,
            ref object MatchKashida, ref object MatchDiacritics, ref object MatchAlefHamza, ref object MatchControl)
        {
            if (Opt.Has(FindText)) Text = Convert.ToString(FindText);
            if (Opt.Has(MatchCase)) this.MatchCase = Convert.ToBoolean(MatchCase);
            if (Opt.Has(MatchWholeWord)) this.MatchWholeWord = Convert.ToBoolean(MatchWholeWord);
            if (Opt.Has(MatchWildcards)) this.MatchWildcards = Convert.ToBoolean(MatchWildcards);
            if (Opt.Has(Forward)) this.Forward = Convert.ToBoolean(Forward);
            if (Opt.Has(Wrap)) this.Wrap = Opt.Get(Wrap, WdFindWrap.wdFindStop);
            if (Opt.Has(Format)) this.Format = Convert.ToBoolean(Format);
            if (Opt.Has(ReplaceWith)) Replacement.Text = Convert.ToString(ReplaceWith);
            var mode = Opt.Get(Replace, WdReplace.wdReplaceNone);
            var rx = new Regex(Pattern(Text, this.MatchWildcards, this.MatchWholeWord), (this.MatchCase || this.MatchWildcards ? 0 : RegexOptions.IgnoreCase) | RegexOptions.Singleline);
            var st = r.St; string all = st.Text(0, st.Chars.Count);
            bool sel = r is SelectionClass, whole = r.s == r.e || (sel && this.Wrap == WdFindWrap.wdFindContinue);
            int a = r.s, b = r.e;
            if (r.s == r.e || sel) { a = this.Forward ? r.e : 0; b = this.Forward ? all.Length : r.s; }
            if (!sel && r.s == r.e) { a = 0; b = all.Length; }
            var ms = rx.Matches(all).Cast<Match>().Where(m => m.Length > 0 && m.Index >= a && m.Index + m.Length <= b).ToList();
            if (ms.Count == 0 && this.Wrap == WdFindWrap.wdFindContinue) { ms = rx.Matches(all).Cast<Match>().Where(m => m.Length > 0).ToList(); }
            if (!this.Forward) ms.Reverse();
            if (mode == WdReplace.wdReplaceOne && ms.Count > 1) ms = ms.Take(1).ToList();
            Found = ms.Count > 0;
            if (!Found) return false;
            if (mode == WdReplace.wdReplaceNone)
            {
                var m = ms[0]; r.SetRange(m.Index, m.Index + m.Length);
                if (sel) st.Doc.App.RaiseSel((SelectionClass)r);
                return true;
            }
            int last = 0;
            foreach (var m in ms.OrderByDescending(x => x.Index))
            {
                string rep = Expand(Replacement.Text, m, this.MatchWildcards);
                var span = new RangeClass(st, m.Index, m.Index + m.Length);
                span.Replace(rep);
                if (Replacement.HasFormat)
                {
                    var own = Replacement.F.Own; var cache = new Dictionary<RunFmt, RunFmt>();
                    foreach (var c in span.Chars()) { if (c.Mark) continue; if (!cache.TryGetValue(c.F, out var n)) { n = c.F.Copy(); Replacement.F.Apply(n); if (Replacement.Hl >= 0) n.Highlight = Replacement.Hl; cache[c.F] = n; } c.F = n; }
                    st.Changed();
                }
                last = span.e;
            }
            if (mode == WdReplace.wdReplaceOne && !sel) r.SetRange(ms[0].Index, last);
            return true;
        }

        static string Caret(string p, ref int i, bool repl)
        {
            char c = i + 1 < p.Length ? p[i + 1] : '^'; i++;
            if (char.IsDigit(c)) { int j = i; while (j < p.Length && char.IsDigit(p[j])) j++; int code = int.Parse(p.Substring(i, j - i)); i = j - 1; return repl ? ((char)code).ToString() : Regex.Escape(((char)code).ToString()); }
            switch (c)
            {
                case 'p': return repl ? "\r" : "\\r";
                case 't': return repl ? "\t" : "\\t";
                case 'l': return repl ? "\v" : "\\v";
                case 'm': return repl ? "\f" : "\\f";
                case '&': return repl ? "\0" : "\\^&";
                case '?': return ".";
                case '#': return "[0-9]";
                case '$': return "[A-Za-z]";
                case 'w': return "[ \\t\\u3000]+";
                default: return repl ? c.ToString() : Regex.Escape(c.ToString());
            }
        }
        internal static string Pattern(string p, bool wild, bool wholeWord)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                if (c == '^') { sb.Append(Caret(p, ref i, false)); continue; }
                if (!wild) { sb.Append(Regex.Escape(c.ToString())); continue; }
                switch (c)
                {
                    case '\\': if (i + 1 < p.Length) sb.Append(Regex.Escape(p[++i].ToString())); break;
                    case '?': sb.Append('.'); break;
                    case '*': sb.Append(".*?"); break;
                    case '@': sb.Append('+'); break;
                    case '<': sb.Append(@"\b(?=\w)"); break;
                    case '>': sb.Append(@"\b(?<=\w)"); break;
                    case '(': case ')': case '|': sb.Append(c); break;
                    case '{': { int j = p.IndexOf('}', i); if (j < 0) j = p.Length - 1; sb.Append(p.Substring(i, j - i + 1).Replace(';', ',')); i = j; break; }
                    case '[':
                        {
                            int j = p.IndexOf(']', i + 1); if (j < 0) { sb.Append("\\["); break; }
                            string body = p.Substring(i + 1, j - i - 1); bool neg = body.StartsWith("!"); if (neg) body = body.Substring(1);
                            var b = new StringBuilder();
                            for (int k = 0; k < body.Length; k++) { char x = body[k]; if (x == '^' && k + 1 < body.Length) { int kk = k; string s = Caret(body, ref kk, false); b.Append(s.StartsWith("[") ? s.Trim('[', ']', '+') : s); k = kk; } else b.Append(x == '\\' || x == ']' || x == '[' || (x == '^' && k == 0) ? "\\" + x : x.ToString()); }
                            sb.Append('[').Append(neg ? "^" : "").Append(b).Append(']'); i = j; break;
                        }
                    default: sb.Append(Regex.Escape(c.ToString())); break;
                }
            }
            return wholeWord ? @"(?<![\w])" + sb + @"(?![\w])" : sb.ToString();
        }
        static string Expand(string rep, Match m, bool wild)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < rep.Length; i++)
            {
                char c = rep[i];
                if (c == '^') { string s = Caret(rep, ref i, true); sb.Append(s == "\0" ? m.Value : s); }
                else if (wild && c == '\\' && i + 1 < rep.Length) { char d = rep[++i]; sb.Append(char.IsDigit(d) ? m.Groups[d - '0'].Value : d.ToString()); }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
