/*
 * Turns text containing $(...) into a Tokens list: literal runs, plus variables whose inner text
 * is parsed into an Expression tree by the nested Expression parser. Resolving walks that list and
 * evaluates each Expression against the given scope, or the global scope by default, then joins
 * the results. Monitors live in the shared _monitors list under a lock; they are fired through
 * _globalScope.Notify when the global scope raises VariableChanged for a name they hold, or when a
 * listened IValue changes. Tokens must come from TokenizeString before any other call, and
 * StopMonitoring matches them by object identity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Obvolio
{
    /// <summary>
    /// Expands $(...) variables in strings. Inside the parentheses is a variable name ("Song",
    /// "####"), or a name followed by members and calls read from its value
    /// (".osk.cc(7, 1)": arguments are numbers, quoted strings, true/false or other names).
    /// A variable that can't be resolved stays in the text as written.
    ///
    /// A string is tokenized once (TokenizeString) and can then be resolved often
    /// (ResolveTokenizedString) and monitored (StartMonitoring): the callback runs whenever a
    /// variable the string uses is reported changed, or an IValue it shows changes.
    /// </summary>
    public class VariableResolver
    {
        /// <summary>
        /// The constructor subscribes OnVariableChanged to the global scope's change event; this
        /// subscription is the only path by which reported variable changes reach monitors, and a
        /// null globalScope throws here.
        /// </summary>
        public VariableResolver(GlobalScope globalScope)
        {
            _globalScope = globalScope;
            _globalScope.VariableChanged += OnVariableChanged;
        }

        /// <summary>
        /// Splits a string into literal text and variables. The result is passed back to the
        /// other methods of this class.
        /// </summary>
        public object TokenizeString(string str)
        {
            var tokens = new Tokens();
            // A null string gives an empty token list, which resolves to "" (Resolve returns null
            // before it gets here).
            if (str == null)
                return tokens;

            var literal = new StringBuilder();
            int pos = 0;
            while (pos < str.Length)
            {
                int start = str.IndexOf("$(", pos, StringComparison.Ordinal);
                if (start < 0)
                    break;

                // An unclosed "$(" stops the scan, and the rest is appended as literal text below:
                // "a $(x" gives the single literal "a $(x".
                int end = FindClosingParen(str, start + 2);
                if (end < 0)
                    break;

                literal.Append(str, pos, start - pos);
                // Only non-empty literals become tokens, so "$(a)$(b)" gives two variable tokens
                // and no empty literal between them.
                if (literal.Length > 0)
                {
                    tokens.Add(new Token() { Text = literal.ToString() });
                    literal.Clear();
                }

                // The whole "$(...)" is kept as Text so an unresolved variable can be written back
                // unchanged. The inner text drops two leading and one trailing char: "$(Song)" has
                // length 7, so Substring(2, 4) is "Song".
                var text = str.Substring(start, end + 1 - start);
                tokens.Add(new Token() { Text = text, Expression = Expression.Parse(text.Substring(2, text.Length - 3)) });
                pos = end + 1;
            }

            literal.Append(str, pos, str.Length - pos);
            if (literal.Length > 0)
                tokens.Add(new Token() { Text = literal.ToString() });

            return tokens;
        }

        /// <summary>
        /// Whether tokens from TokenizeString hold any variable
        /// </summary>
        public static bool DoesContainVariables(object tokens)
        {
            var t = tokens as Tokens;
            // A null tokens object, or any object that didn't come from TokenizeString, gives
            // false.
            return t != null && t.Any(x => x.Expression != null);
        }

        /// <summary>
        /// Resolves tokens from TokenizeString. A null scope means the global scope.
        /// </summary>
        public string ResolveTokenizedString(object tokens, IScope scope = null)
        {
            var t = tokens as Tokens;
            // Anything that isn't a Tokens list gives null; an empty list gives "".
            if (t == null)
                return null;

            if (scope == null)
                scope = _globalScope;

            var sb = new StringBuilder();
            foreach (var token in t)
            {
                if (token.Expression == null)
                {
                    sb.Append(token.Text);
                    continue;
                }

                object value;
                // A failed evaluation, including one that threw, writes the variable as written,
                // so "$(Missing)" stays in the output literally.
                if (TryEvaluate(token.Expression, scope, out value))
                    sb.Append(FormatValue(value));
                else
                    sb.Append(token.Text);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tokenizes and resolves a string in one go. Null gives null.
        /// </summary>
        public string Resolve(string str, IScope scope = null)
        {
            if (str == null)
                return null;
            return ResolveTokenizedString(TokenizeString(str), scope);
        }

        /// <summary>
        /// Calls back when a variable used in the tokens changes (batched by
        /// GlobalScope.StartUpdates/EndUpdates). The callback isn't made for the current value.
        /// </summary>
        public void StartMonitoring(object tokens, Action callback)
        {
            var t = tokens as Tokens;
            if (t == null || callback == null)
                return;

            var monitor = new Monitor(this, t, callback);
            foreach (var token in t.Where(x => x.Expression != null))
            {
                // Only each expression's root name is recorded. Names used in segments or
                // arguments aren't added, so a change reported for them alone doesn't fire this
                // monitor.
                monitor.Names.Add(token.Expression.Name);

                // Values that tell of their own changes (e.g. onscreen keyboard controllers)
                object value;
                // This evaluation always uses the global scope, whatever scope the caller later
                // resolves with, and the IValue found now is the instance listened to until Stop.
                if (TryEvaluate(token.Expression, _globalScope, out value) && value is IValue v)
                {
                    v.AddListener(monitor);
                    monitor.Values.Add(v);
                }
            }

            lock (_monitors)
            {
                _monitors.Add(monitor);
            }
        }

        /// <summary>
        /// Stops the monitors of these tokens: those with this callback, or all if it is null
        /// </summary>
        public void StopMonitoring(object tokens, Action callback = null)
        {
            List<Monitor> stopped;
            lock (_monitors)
            {
                // Tokens compare by reference, so the same object returned by TokenizeString must
                // be passed. Callbacks compare with delegate equality, meaning same target and
                // method.
                stopped = _monitors.Where(x => x.Tokens == tokens && (callback == null || x.Callback == callback)).ToList();
                _monitors.RemoveAll(x => stopped.Contains(x));
            }

            // Stop runs after the lock is released, so RemoveListener calls never run while
            // _monitors is held.
            foreach (var m in stopped)
            {
                m.Stop();
            }
        }

        void OnVariableChanged(string name)
        {
            List<Monitor> affected;
            lock (_monitors)
            {
                // The snapshot is taken under the lock and callbacks run outside it. Names is
                // case-insensitive, so a change to "song" reaches a monitor of "$(Song)".
                affected = _monitors.Where(x => x.Names.Contains(name)).ToList();
            }

            foreach (var m in affected)
            {
                // Fire is handed to the global scope's Notify rather than called here. A monitor
                // stopped before Notify runs it does nothing, because Fire checks _stopped.
                _globalScope.Notify(m.Fire);
            }
        }

        bool TryEvaluate(Expression expr, IScope scope, out object value)
        {
            try
            {
                // Exceptions from variable getters, invocations or member lookup count as "not
                // resolved" rather than escaping to the caller.
                return expr.TryEvaluate(scope, out value);
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        static string FormatValue(object value)
        {
            // An IValue is shown by its Value. Invariant culture makes 1.5 print as "1.5" in every
            // locale, and a null value prints as "".
            if (value is IValue v)
                value = v.Value;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        // Index of the ")" that closes the "$(" whose contents start at pos, skipping nested
        // parentheses and quoted strings; -1 if there is none.
        static int FindClosingParen(string str, int pos)
        {
            // depth counts nested "(" so that for "$(f(1))" the first ")" only takes depth back to
            // 0 and the second one, at depth 0, is returned.
            int depth = 0;
            char quote = '\0';
            for (int i = pos; i < str.Length; i++)
            {
                char ch = str[i];
                // Inside quotes everything up to the same quote char is skipped, so in "$(f(')'))"
                // the quoted ")" doesn't close the variable.
                if (quote != '\0')
                {
                    if (ch == quote)
                        quote = '\0';
                    continue;
                }

                switch (ch)
                {
                    case '"':
                    case '\'':
                        quote = ch;
                        break;

                    case '(':
                        depth++;
                        break;

                    case ')':
                        if (depth == 0)
                            return i;
                        depth--;
                        break;
                }
            }
            return -1;
        }

        GlobalScope _globalScope;
        List<Monitor> _monitors = new List<Monitor>();

        class Tokens : List<Token>
        {
        }

        class Token
        {
            public string Text;             // literal text, or the variable as written
            public Expression Expression;   // null for literal text
        }

        class Monitor : IValueListener
        {
            public Monitor(VariableResolver owner, Tokens tokens, Action callback)
            {
                _owner = owner;
                Tokens = tokens;
                Callback = callback;
            }

            public readonly Tokens Tokens;
            public readonly Action Callback;
            /// <summary>
            /// Root names of the monitored expressions, matched ignoring case against names
            /// reported changed.
            /// </summary>
            public readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// The IValues this monitor listens to, kept so Stop can remove the listener from each
            /// one.
            /// </summary>
            public readonly List<IValue> Values = new List<IValue>();
            VariableResolver _owner;
            bool _stopped;

            public void Fire()
            {
                if (!_stopped)
                    Callback();
            }

            public void Stop()
            {
                _stopped = true;
                foreach (var v in Values)
                {
                    v.RemoveListener(this);
                }
                Values.Clear();
            }

            /// <summary>
            /// Changes reported by an IValue take the same Notify path as variable changes.
            /// </summary>
            void IValueListener.OnValueChanged(IValue value)
            {
                _owner._globalScope.Notify(Fire);
            }
        }

        /// <summary>
        /// A name, then members and calls: ".osk.cc(7, 1)" is the name ".osk", then "cc" called
        /// with 7 and 1. Text that doesn't parse as that is taken whole as a name ("Song Title").
        /// </summary>
        class Expression
        {
            public string Name;
            public List<Segment> Segments = new List<Segment>();

            public class Segment
            {
                public string Name;
                public List<object> Args;   // null when not a call; items are literals or Expressions
            }

            public static Expression Parse(string text)
            {
                // When the text isn't a full chain, it is kept whole as one name. For "Song
                // Title", ParseChain reads "Song" and stops at 4, which isn't the length 10, so
                // Name is "Song Title".
                var trimmed = text.Trim();
                int pos = 0;
                var expr = ParseChain(trimmed, ref pos);
                if (expr == null || pos != trimmed.Length)
                    return new Expression() { Name = trimmed };
                return expr;
            }

            static bool IsNameChar(char ch)
            {
                // '#' counts as a name char, so "####" and "#3" parse as names.
                return char.IsLetterOrDigit(ch) || ch == '_' || ch == '#';
            }

            static void SkipSpace(string s, ref int pos)
            {
                while (pos < s.Length && char.IsWhiteSpace(s[pos]))
                    pos++;
            }

            static string ParseName(string s, ref int pos, bool allowLeadingDot)
            {
                int start = pos;
                // A leading dot is allowed only at the root, and it stays in the Name (".osk").
                // Segments can't take one, so "a..b" fails and is taken whole as a name.
                if (allowLeadingDot && pos < s.Length && s[pos] == '.')
                    pos++;
                int nameStart = pos;
                while (pos < s.Length && IsNameChar(s[pos]))
                    pos++;
                // With no name chars the position is restored, and null tells the caller nothing
                // was read.
                if (pos == nameStart)
                {
                    pos = start;
                    return null;
                }
                return s.Substring(start, pos - start);
            }

            static Expression ParseChain(string s, ref int pos)
            {
                var name = ParseName(s, ref pos, true);
                if (name == null)
                    return null;

                var expr = new Expression() { Name = name };
                if (!ParseCallArgs(s, ref pos, out expr.RootArgs))
                    return null;

                // No whitespace is skipped before '.', so "a .b" stops after "a" and then falls
                // back to a whole-text name in Parse.
                while (pos < s.Length && s[pos] == '.')
                {
                    pos++;
                    var segment = new Segment() { Name = ParseName(s, ref pos, false) };
                    if (segment.Name == null || !ParseCallArgs(s, ref pos, out segment.Args))
                        return null;
                    expr.Segments.Add(segment);
                }
                return expr;
            }

            // Optional "(args)" after a name; args stays null when there is none
            static bool ParseCallArgs(string s, ref int pos, out List<object> args)
            {
                args = null;
                // The saved position is restored when no '(' follows, so whitespace before some
                // other char isn't consumed.
                int save = pos;
                SkipSpace(s, ref pos);
                if (pos >= s.Length || s[pos] != '(')
                {
                    pos = save;
                    return true;
                }
                pos++;
                args = ParseArgs(s, ref pos);
                // A null list means malformed arguments, and the failure passes up through
                // ParseChain.
                return args != null;
            }

            public List<object> RootArgs;   // null when the name isn't called

            static List<object> ParseArgs(string s, ref int pos)
            {
                var args = new List<object>();
                SkipSpace(s, ref pos);
                // "()" gives an empty list, not null, so the name is invoked with no arguments
                // (TryInvoke) rather than read (TryGetValue).
                if (pos < s.Length && s[pos] == ')')
                {
                    pos++;
                    return args;
                }

                while (true)
                {
                    SkipSpace(s, ref pos);
                    object arg;
                    if (!ParseArg(s, ref pos, out arg))
                        return null;
                    args.Add(arg);
                    SkipSpace(s, ref pos);
                    if (pos >= s.Length)
                        return null;
                    if (s[pos] == ',')
                    {
                        pos++;
                        continue;
                    }
                    if (s[pos] == ')')
                    {
                        pos++;
                        return args;
                    }
                    // Any char other than ',' or ')' after an argument makes the whole list fail.
                    return null;
                }
            }

            static bool ParseArg(string s, ref int pos, out object arg)
            {
                arg = null;
                if (pos >= s.Length)
                    return false;

                char ch = s[pos];

                // Quoted string
                if (ch == '"' || ch == '\'')
                {
                    // A quoted string runs to the next matching quote char with no escapes, so
                    // 'it''s' ends after "it".
                    int end = s.IndexOf(ch, pos + 1);
                    if (end < 0)
                        return false;
                    arg = s.Substring(pos + 1, end - pos - 1);
                    pos = end + 1;
                    return true;
                }

                // Number
                if (char.IsDigit(ch) || ch == '-' || ch == '+')
                {
                    // A sign, then digits and dots. "7" gives int 7, "1.5" gives double 1.5, and
                    // "99999999999" overflows int and becomes a double. "1.2.3" or a lone "-" fail
                    // both parses.
                    int start = pos;
                    pos++;
                    while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.'))
                        pos++;
                    var text = s.Substring(start, pos - start);
                    int i;
                    double d;
                    if (int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i))
                        arg = i;
                    else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        arg = d;
                    else
                        return false;
                    return true;
                }

                // true/false, or another variable
                var expr = ParseChain(s, ref pos);
                if (expr == null)
                    return false;
                // Only a bare, lower-case true or false becomes a bool. "True", "true()" and
                // "true.x" stay expressions looked up by name.
                if (expr.Segments.Count == 0 && expr.RootArgs == null && (expr.Name == "true" || expr.Name == "false"))
                    arg = expr.Name == "true";
                else
                    arg = expr;
                return true;
            }

            public bool TryEvaluate(IScope scope, out object value)
            {
                object[] args;
                // Root arguments are evaluated first. A null array means the name is read as a
                // value; otherwise it is invoked with the evaluated arguments.
                if (!TryEvaluateArgs(RootArgs, scope, out args))
                {
                    value = null;
                    return false;
                }

                bool found = args == null ? scope.TryGetValue(Name, out value) : scope.TryInvoke(Name, args, out value);
                if (!found)
                    return false;

                foreach (var segment in Segments)
                {
                    // Segment arguments are evaluated in the original scope, not against the value
                    // being walked.
                    if (!TryEvaluateArgs(segment.Args, scope, out args))
                        return false;

                    var target = value;
                    // A value that is itself a scope is asked by name, and any other object goes
                    // to ReflectionScope. The result of each segment becomes the target of the
                    // next.
                    if (target is IScope s)
                        found = args == null ? s.TryGetValue(segment.Name, out value) : s.TryInvoke(segment.Name, args, out value);
                    else
                        found = ReflectionScope.TryGetMember(target, segment.Name, args, out value);
                    if (!found)
                        return false;
                }
                return true;
            }

            static bool TryEvaluateArgs(List<object> args, IScope scope, out object[] values)
            {
                values = null;
                if (args == null)
                    return true;

                values = new object[args.Count];
                for (int i = 0; i < args.Count; i++)
                {
                    if (args[i] is Expression e)
                    {
                        object v;
                        if (!e.TryEvaluate(scope, out v))
                            return false;
                        // An IValue produced by a nested expression is passed as its current
                        // Value, matching how FormatValue shows values.
                        values[i] = v is IValue iv ? iv.Value : v;
                    }
                    else
                        values[i] = args[i];
                }
                return true;
            }
        }
    }
}
