// Stand-in for the NVelocity template language (the subset the portal's views use): the parser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Castle.MonoRail.Framework.Views.NVelocity
{
    /// <summary>
    /// Text with $ref, $!ref, ${ref}, $a.B.C($x, "s"), ## and #* *# comments, #if/#elseif/#else/#end, #foreach, #set,
    /// #parse, #component and #blockcomponent (whose "#name" lines open sections). A line holding only a
    /// directive (not #component) leaves no blank line.
    /// </summary>
    internal class Parser
    {
        private static readonly HashSet<string> Directives = new HashSet<string> { "if", "elseif", "else", "end", "foreach", "set", "parse", "component", "blockcomponent" };
        private static readonly Regex SingleReference = new Regex(@"^\$!?(\{[A-Za-z_][\w.]*\}|[A-Za-z_][\w.]*)$");

        private readonly string _s;
        private readonly string _source;
        private int _p;
        private Expr _elseIfCondition;

        public Parser(string text, string source)
        {
            _s = text;
            _source = source;
        }

        public List<Node> ParseTemplate()
        {
            string terminator;
            var nodes = ParseNodes(false, out terminator, null);
            if (terminator != null) throw Fail("#" + terminator + " without a block");
            return nodes;
        }

        private Exception Fail(string message)
        {
            var line = 1;
            for (var i = 0; i < _p && i < _s.Length; i++) if (_s[i] == '\n') line++;
            return new MonoRailException(message + " (" + _source + ", line " + line + ")");
        }

        private char At(int i) { return i < _s.Length ? _s[i] : '\0'; }
        private static bool IsIdentStart(char c) { return char.IsLetter(c) || c == '_'; }
        private static bool IsIdent(char c) { return char.IsLetterOrDigit(c) || c == '_'; }

        private string Ident()
        {
            var start = _p;
            while (_p < _s.Length && IsIdent(_s[_p])) _p++;
            return _s.Substring(start, _p - start);
        }

        /// <summary>Nodes up to #end/#else/#elseif (returned in terminator) or the end of the text.</summary>
        private List<Node> ParseNodes(bool sectionsAllowed, out string terminator, Dictionary<string, List<Node>> sections)
        {
            var nodes = new List<Node>();
            var text = new StringBuilder();
            terminator = null;
            while (_p < _s.Length)
            {
                var c = _s[_p];
                // Here a backslash before $ or # is always dropped and the next character kept as
                // text, whatever follows it. In Velocity, by contrast, \$name keeps its backslash
                // in the output when $name is not defined, so this stub differs for references
                // that are not defined.
                if (c == '\\' && (At(_p + 1) == '$' || At(_p + 1) == '#'))
                {
                    text.Append(At(_p + 1));
                    _p += 2;
                }
                else if (c == '$')
                {
                    var reference = TryReference();
                    if (reference == null) { text.Append(c); _p++; continue; }
                    Flush(text, nodes);
                    nodes.Add(new ReferenceNode(reference.Item1, reference.Item2, reference.Item3));
                }
                else if (c == '#' && At(_p + 1) == '#')
                {
                    while (_p < _s.Length && _s[_p] != '\n') _p++;
                    _p++;
                }
                else if (c == '#' && At(_p + 1) == '*')
                {
                    var end = _s.IndexOf("*#", _p + 2, StringComparison.Ordinal);
                    _p = end < 0 ? _s.Length : end + 2;
                }
                else if (c == '#' && (IsIdentStart(At(_p + 1)) || (At(_p + 1) == '{' && IsIdentStart(At(_p + 2)))))
                {
                    var hash = _p;
                    var braced = At(_p + 1) == '{';
                    _p += braced ? 2 : 1;
                    var name = Ident();
                    if (braced) { if (At(_p) != '}') { _p = hash + 1; text.Append('#'); continue; } _p++; }
                    var lineStart = OnlySpaceBefore(hash);
                    if (name == "end" || name == "else" || name == "elseif")
                    {
                        if (name == "elseif") _elseIfCondition = Condition();
                        Begin(lineStart, text, nodes);
                        terminator = name;
                        return nodes;
                    }
                    if (Directives.Contains(name)) nodes.Add(Directive(name, lineStart, text, nodes));
                    else if (sectionsAllowed && lineStart)
                    {
                        Begin(true, text, nodes);
                        string end;
                        var body = ParseNodes(false, out end, null);
                        if (end != "end") throw Fail("Section #" + name + " needs #end");
                        sections[name] = body;
                    }
                    else
                    {
                        _p = hash + 1;
                        text.Append('#');
                    }
                }
                else
                {
                    text.Append(c);
                    _p++;
                }
            }
            Flush(text, nodes);
            return nodes;
        }

        private static void Flush(StringBuilder text, List<Node> nodes)
        {
            if (text.Length > 0) nodes.Add(new TextNode(text.ToString()));
            text.Clear();
        }

        private bool OnlySpaceBefore(int i)
        {
            for (i--; i >= 0 && _s[i] != '\n'; i--)
                if (_s[i] != ' ' && _s[i] != '\t' && _s[i] != '\r') return false;
            return true;
        }

        /// <summary>Ends the text before a directive whose arguments were just read.</summary>
        private void Begin(bool lineStart, StringBuilder text, List<Node> nodes)
        {
            Gobble(lineStart, text);
            Flush(text, nodes);
        }

        /// <summary>When the directive stands alone on its line, drops that line's indent and line break.</summary>
        private void Gobble(bool lineStart, StringBuilder text)
        {
            if (!lineStart) return;
            var i = _p;
            while (i < _s.Length && (_s[i] == ' ' || _s[i] == '\t' || _s[i] == '\r')) i++;
            if (i < _s.Length && _s[i] != '\n') return;
            _p = Math.Min(i + 1, _s.Length);
            var keep = text.Length;
            while (keep > 0 && (text[keep - 1] == ' ' || text[keep - 1] == '\t')) keep--;
            text.Length = keep;
        }

        private Node Directive(string name, bool lineStart, StringBuilder text, List<Node> nodes)
        {
            string end;
            switch (name)
            {
                case "if":
                {
                    var node = new IfNode();
                    var condition = Condition();
                    Begin(lineStart, text, nodes);
                    while (true)
                    {
                        var body = ParseNodes(false, out end, null);
                        node.Branches.Add(Tuple.Create(condition, body));
                        if (end == "elseif") { condition = _elseIfCondition; continue; }
                        if (end == "else")
                        {
                            node.Else = ParseNodes(false, out end, null);
                            if (end != "end") throw Fail("#else needs #end");
                        }
                        if (end != "end") throw Fail("#if needs #end");
                        return node;
                    }
                }
                case "foreach":
                {
                    Open();
                    if (At(_p) != '$') throw Fail("#foreach needs ($var in list)");
                    _p++;
                    var variable = Ident();
                    SkipSpace();
                    if (Ident() != "in") throw Fail("#foreach needs 'in'");
                    var list = Expression();
                    Close();
                    Begin(lineStart, text, nodes);
                    var body = ParseNodes(false, out end, null);
                    if (end != "end") throw Fail("#foreach needs #end");
                    return new ForeachNode(variable, list, body);
                }
                case "set":
                {
                    Open();
                    if (At(_p) != '$') throw Fail("#set needs ($var = value)");
                    _p++;
                    if (At(_p) == '{') _p++;
                    var variable = Ident();
                    if (At(_p) == '}') _p++;
                    SkipSpace();
                    if (At(_p) != '=') throw Fail("#set needs '='");
                    _p++;
                    var value = Expression();
                    Close();
                    Begin(lineStart, text, nodes);
                    return new SetNode(variable, value);
                }
                case "parse":
                {
                    var path = Condition();
                    Begin(lineStart, text, nodes);
                    return new ParseNode(path);
                }
                default:
                {
                    Open();
                    var component = new ComponentNode { Name = ComponentName() };
                    component.Parameters = ComponentParameters();
                    if (name == "blockcomponent")
                    {
                        Begin(lineStart, text, nodes);
                        component.Sections = new Dictionary<string, List<Node>>(StringComparer.OrdinalIgnoreCase);
                        component.Body = ParseNodes(true, out end, component.Sections);
                        if (end != "end") throw Fail("#blockcomponent needs #end");
                    }
                    else
                    {
                        Flush(text, nodes);
                        component.Sections = new Dictionary<string, List<Node>>();
                    }
                    return component;
                }
            }
        }

        private void SkipSpace()
        {
            while (_p < _s.Length && char.IsWhiteSpace(_s[_p])) _p++;
        }

        private void Open()
        {
            SkipSpace();
            if (At(_p) != '(') throw Fail("'(' expected");
            _p++;
            SkipSpace();
        }

        private void Close()
        {
            SkipSpace();
            if (At(_p) != ')') throw Fail("')' expected");
            _p++;
        }

        private Expr Condition()
        {
            Open();
            var e = Expression();
            Close();
            return e;
        }

        private string ComponentName()
        {
            var start = _p;
            while (_p < _s.Length && (IsIdent(_s[_p]) || _s[_p] == '.')) _p++;
            if (_p == start) throw Fail("Component name expected");
            return _s.Substring(start, _p - start);
        }

        /// <summary>[with] "name=value" ... | %{name=expr, ...} | "%{name=expr}" up to ')'.</summary>
        private List<Tuple<string, Expr>> ComponentParameters()
        {
            var list = new List<Tuple<string, Expr>>();
            SkipSpace();
            if (_s.Length >= _p + 4 && _s.Substring(_p, 4) == "with" && !IsIdent(At(_p + 4))) _p += 4;
            while (true)
            {
                SkipSpace();
                if (At(_p) == ',') { _p++; continue; }
                if (At(_p) == ')') { _p++; return list; }
                if (At(_p) == '%' || At(_p) == '{') { list.AddRange(((MapExpr)Primary()).Entries); continue; }
                if (At(_p) != '"' && At(_p) != '\'') throw Fail("Component parameter expected");
                var quote = _s[_p];
                var content = QuotedContent();
                if (content.TrimStart().StartsWith("%{"))
                {
                    list.AddRange(new Parser(content.Trim(), _source).Map().Entries);
                    continue;
                }
                var eq = content.IndexOf('=');
                if (eq < 0) throw Fail("Component parameter \"name=value\" expected");
                var key = content.Substring(0, eq).Trim();
                var raw = content.Substring(eq + 1);
                Expr value;
                if (quote == '\'') value = new LiteralExpr(raw);
                else if (SingleReference.IsMatch(raw.Trim())) value = new Parser(raw.Trim(), _source).Expression();
                else value = StringExpr(raw);
                list.Add(Tuple.Create(key, value));
            }
        }

        // ------------------------------------------------------------ references and expressions

        /// <summary>$name / $!name / ${name} with .Prop and .Method(args) steps; null (and _p unchanged) if not a reference.</summary>
        private Tuple<ReferenceExpr, bool, string> TryReference()
        {
            var start = _p++;
            var quiet = At(_p) == '!';
            if (quiet) _p++;
            var formal = At(_p) == '{';
            if (formal) _p++;
            if (!IsIdentStart(At(_p))) { _p = start; return null; }
            var reference = new ReferenceExpr { Root = Ident() };
            while (At(_p) == '.' && IsIdentStart(At(_p + 1)))
            {
                _p++;
                var step = new Step { Name = Ident() };
                if (At(_p) == '(')
                {
                    var before = _p;
                    try { step.Arguments = Arguments(); }
                    catch (MonoRailException) { _p = before; }
                }
                reference.Steps.Add(step);
            }
            if (formal)
            {
                if (At(_p) != '}') { _p = start; return null; }
                _p++;
            }
            return Tuple.Create(reference, quiet, _s.Substring(start, _p - start));
        }

        private List<Expr> Arguments()
        {
            _p++;
            var args = new List<Expr>();
            SkipSpace();
            if (At(_p) == ')') { _p++; return args; }
            while (true)
            {
                args.Add(Expression());
                SkipSpace();
                if (At(_p) == ',') { _p++; continue; }
                if (At(_p) == ')') { _p++; return args; }
                throw Fail("',' or ')' expected in arguments");
            }
        }

        public Expr Expression() { return Or(); }

        private bool Operator(string op)
        {
            SkipSpace();
            if (string.CompareOrdinal(_s, _p, op, 0, op.Length) != 0) return false;
            if (char.IsLetter(op[0]) && IsIdent(At(_p + op.Length))) return false;
            if ((op == "<" || op == ">" || op == "!" || op == "=") && At(_p + 1) == '=') return false;
            _p += op.Length;
            return true;
        }

        private Expr Or()
        {
            var left = And();
            while (Operator("||") || Operator("or")) left = new BinaryExpr("||", left, And());
            return left;
        }

        private Expr And()
        {
            var left = Comparison();
            while (Operator("&&") || Operator("and")) left = new BinaryExpr("&&", left, Comparison());
            return left;
        }

        private static readonly string[][] ComparisonOperators =
        {
            new[] { "==", "==" }, new[] { "!=", "!=" }, new[] { "<=", "<=" }, new[] { ">=", ">=" }, new[] { "<", "<" }, new[] { ">", ">" },
            new[] { "eq", "==" }, new[] { "ne", "!=" }, new[] { "le", "<=" }, new[] { "ge", ">=" }, new[] { "lt", "<" }, new[] { "gt", ">" }
        };

        private Expr Comparison()
        {
            var left = Additive();
            foreach (var op in ComparisonOperators)
                if (Operator(op[0])) return new BinaryExpr(op[1], left, Additive());
            return left;
        }

        private Expr Additive()
        {
            var left = Multiplicative();
            while (true)
            {
                if (Operator("+")) left = new BinaryExpr("+", left, Multiplicative());
                else if (Operator("-")) left = new BinaryExpr("-", left, Multiplicative());
                else return left;
            }
        }

        private Expr Multiplicative()
        {
            var left = Unary();
            while (true)
            {
                if (Operator("*")) left = new BinaryExpr("*", left, Unary());
                else if (Operator("/")) left = new BinaryExpr("/", left, Unary());
                else if (Operator("%") ) left = new BinaryExpr("%", left, Unary());
                else return left;
            }
        }

        private Expr Unary()
        {
            if (Operator("!") || Operator("not")) return new NotExpr(Unary());
            if (Operator("-")) return new BinaryExpr("-", new LiteralExpr(0), Unary());
            return Primary();
        }

        private Expr Primary()
        {
            SkipSpace();
            var c = At(_p);
            if (c == '(')
            {
                _p++;
                var inner = Expression();
                Close();
                return inner;
            }
            if (c == '$')
            {
                var reference = TryReference();
                if (reference == null) throw Fail("Reference expected");
                return reference.Item1;
            }
            if (c == '"') return StringExpr(QuotedContent());
            if (c == '\'') return new LiteralExpr(QuotedContent());
            if (char.IsDigit(c))
            {
                var start = _p;
                while (char.IsDigit(At(_p))) _p++;
                if (At(_p) == '.' && char.IsDigit(At(_p + 1)))
                {
                    _p++;
                    while (char.IsDigit(At(_p))) _p++;
                    return new LiteralExpr(double.Parse(_s.Substring(start, _p - start), CultureInfo.InvariantCulture));
                }
                return new LiteralExpr(int.Parse(_s.Substring(start, _p - start), CultureInfo.InvariantCulture));
            }
            if (c == '[')
            {
                _p++;
                var list = new ListExpr();
                SkipSpace();
                if (At(_p) == ']') { _p++; return list; }
                list.Items.Add(Expression());
                SkipSpace();
                if (At(_p) == '.' && At(_p + 1) == '.')
                {
                    _p += 2;
                    var range = new RangeExpr(list.Items[0], Expression());
                    SkipSpace();
                    if (At(_p) != ']') throw Fail("']' expected");
                    _p++;
                    return range;
                }
                while (Operator(",")) list.Items.Add(Expression());
                SkipSpace();
                if (At(_p) != ']') throw Fail("']' expected");
                _p++;
                return list;
            }
            if (c == '%' || c == '{') return Map();
            if (IsIdentStart(c))
            {
                var word = Ident();
                if (word == "true") return new LiteralExpr(true);
                if (word == "false") return new LiteralExpr(false);
                if (word == "null") return new LiteralExpr(null);
                throw Fail("Unexpected '" + word + "'");
            }
            throw Fail("Expression expected");
        }

        /// <summary>%{ key = expr, 'key': expr } (also without the %).</summary>
        private MapExpr Map()
        {
            SkipSpace();
            if (At(_p) == '%') _p++;
            if (At(_p) != '{') throw Fail("'{' expected");
            _p++;
            var map = new MapExpr();
            while (true)
            {
                SkipSpace();
                if (At(_p) == '}') { _p++; return map; }
                if (At(_p) == ',') { _p++; continue; }
                string key;
                if (At(_p) == '"' || At(_p) == '\'') key = QuotedContent();
                else if (IsIdentStart(At(_p))) key = Ident();
                else throw Fail("Map key expected");
                SkipSpace();
                if (At(_p) != '=' && At(_p) != ':') throw Fail("'=' expected after map key");
                _p++;
                map.Entries.Add(Tuple.Create(key, Expression()));
            }
        }

        /// <summary>The text between quotes; \" (or \') stands for the quote.</summary>
        private string QuotedContent()
        {
            var quote = _s[_p++];
            var sb = new StringBuilder();
            while (true)
            {
                if (_p >= _s.Length) throw Fail("Unclosed string");
                var c = _s[_p++];
                if (c == '\\' && At(_p) == quote) { sb.Append(quote); _p++; }
                else if (c == quote) return sb.ToString();
                else sb.Append(c);
            }
        }

        private Expr StringExpr(string content)
        {
            if (content.IndexOf('$') < 0 && content.IndexOf('#') < 0) return new LiteralExpr(content);
            return new InterpolatedExpr(new Parser(content, _source).ParseTemplate());
        }
    }
}
