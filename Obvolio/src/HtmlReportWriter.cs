/*
 * Builds an HTML report as a tree of sections, tracked by a stack whose bottom is an untitled
 * root. StartSection pushes a child of the current section and EndSection pops it. Write adds text
 * to whichever section is on top. ToHtml renders the whole tree recursively, so it should run
 * after every StartSection has been matched by an EndSection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Obvolio
{
    /// <summary>
    /// Builds the HTML verification report: nested titled sections (each with a CSS class) holding
    /// text. SetError marks the current section and every section around it as an error. A
    /// section ended with keepIfEmpty false is left out when nothing was written to it (so
    /// objects without problems don't clutter the report).
    /// </summary>
    public class HtmlReportWriter
    {
        public HtmlReportWriter()
        {
            // The root stays at the bottom of the stack, so Current always has a section and
            // EndSection can refuse to pop it.
            _stack.Push(_root);
        }

        class Section
        {
            public string Title;
            public string CssClass;
            public bool Error;
            public Section Parent;
            /// <summary>
            /// Text runs are stored here as StringBuilders, kept in write order alongside child
            /// sections.
            /// </summary>
            public List<object> Content = new List<object>();     // string or Section

            public bool IsEmpty => Content.Count == 0;
        }

        Section _root = new Section();
        Stack<Section> _stack = new Stack<Section>();

        Section Current => _stack.Peek();

        public void StartSection(string title, string cssClass)
        {
            var section = new Section() { Title = title, CssClass = cssClass, Parent = Current };
            Current.Content.Add(section);
            _stack.Push(section);
        }

        public void EndSection(bool keepIfEmpty)
        {
            // A count of one means only the root remains.
            if (_stack.Count <= 1)
                throw new InvalidOperationException("EndSection without StartSection");

            var section = _stack.Pop();
            // A section with an error is kept even when empty, so the red path to it still shows
            // in the report.
            if (!keepIfEmpty && section.IsEmpty && !section.Error)
                section.Parent.Content.Remove(section);
        }

        public void SetError()
        {
            // Walks the Parent chain up to the root, whose Parent is null, so the root is marked
            // too.
            for (var s = Current; s != null; s = s.Parent)
                s.Error = true;
        }

        /// <summary>
        /// Writes text to the current section; with no arguments the text is taken literally
        /// </summary>
        public void Write(string fmt, params object[] args)
        {
            // With no arguments, braces are not treated as format items: Write("{x}") writes "{x}"
            // literally.
            var text = args == null || args.Length == 0 ? fmt : string.Format(fmt, args);
            if (string.IsNullOrEmpty(text))
                return;

            var content = Current.Content;
            // Consecutive writes merge into one StringBuilder and so render as a single pre block.
            // A section started between them makes the next write begin a new block.
            if (content.Count > 0 && content[content.Count - 1] is StringBuilder sb)
                sb.Append(text);
            else
                content.Add(new StringBuilder(text));
        }

        public string ToHtml()
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n");
            sb.Append("<title>Verification Report</title>\n");
            sb.Append("<style>\n");
            sb.Append("body { font-family: sans-serif; font-size: 10pt; }\n");
            sb.Append(".section { margin: 4px 0 4px 16px; }\n");
            sb.Append(".section > .title { font-weight: bold; }\n");
            sb.Append(".section.error > .title { color: #c00; }\n");
            sb.Append(".setlist > .title { font-size: 16pt; }\n");
            sb.Append(".songsAndRacks > .title { font-size: 13pt; }\n");
            sb.Append(".songOrRack > .title { font-size: 11pt; }\n");
            sb.Append("pre { margin: 2px 0 2px 16px; white-space: pre-wrap; }\n");
            sb.Append("</style>\n</head>\n<body>\n");
            WriteContent(sb, _root);
            sb.Append("</body>\n</html>\n");
            return sb.ToString();
        }

        void WriteContent(StringBuilder sb, Section section)
        {
            foreach (var c in section.Content)
            {
                if (c is Section s)
                {
                    // The root section itself is never rendered; only its content is.
                    sb.AppendFormat("<div class=\"section {0}{1}\">\n", Encode(s.CssClass), s.Error ? " error" : "");
                    sb.AppendFormat("<div class=\"title\">{0}</div>\n", Encode(s.Title));
                    WriteContent(sb, s);
                    sb.Append("</div>\n");
                }
                else
                {
                    // Trailing newlines are trimmed so a pre block doesn't end with blank lines:
                    // "a\n\n" renders as "a".
                    sb.AppendFormat("<pre>{0}</pre>\n", Encode(c.ToString().TrimEnd('\n')));
                }
            }
        }

        static string Encode(string str)
        {
            // A null title or CSS class renders as empty text.
            return WebUtility.HtmlEncode(str ?? "");
        }
    }
}
