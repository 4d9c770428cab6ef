// Stand-in for the NVelocity template language (the subset the portal's views use): the nodes, expressions and member lookup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Castle.MonoRail.Framework.Views.NVelocity
{
    internal abstract class Node
    {
        public abstract void Render(RenderState state, TextWriter writer);

        public static void RenderAll(List<Node> nodes, RenderState state, TextWriter writer)
        {
            foreach (var node in nodes) node.Render(state, writer);
        }
    }

    internal class TextNode : Node
    {
        private readonly string _text;
        public TextNode(string text) { _text = text; }
        public override void Render(RenderState state, TextWriter writer) { writer.Write(_text); }
    }

    /// <summary>$x writes the value; a null value writes the reference as written, or nothing for $!x.</summary>
    internal class ReferenceNode : Node
    {
        private readonly ReferenceExpr _reference;
        private readonly bool _quiet;
        private readonly string _literal;

        public ReferenceNode(ReferenceExpr reference, bool quiet, string literal)
        {
            _reference = reference;
            _quiet = quiet;
            _literal = literal;
        }

        public override void Render(RenderState state, TextWriter writer)
        {
            var value = _reference.Eval(state);
            writer.Write(value == null ? (_quiet ? "" : _literal) : Convert.ToString(value, CultureInfo.CurrentCulture));
        }
    }

    internal class IfNode : Node
    {
        public readonly List<Tuple<Expr, List<Node>>> Branches = new List<Tuple<Expr, List<Node>>>();
        public List<Node> Else;

        public override void Render(RenderState state, TextWriter writer)
        {
            foreach (var branch in Branches)
                if (Expr.Truthy(branch.Item1.Eval(state))) { RenderAll(branch.Item2, state, writer); return; }
            if (Else != null) RenderAll(Else, state, writer);
        }
    }

    /// <summary>Sets $var, $velocityCount (from 1) and $velocityHasNext for each item; their earlier values come back after the loop.</summary>
    internal class ForeachNode : Node
    {
        private readonly string _variable;
        private readonly Expr _list;
        private readonly List<Node> _body;

        public ForeachNode(string variable, Expr list, List<Node> body)
        {
            _variable = variable;
            _list = list;
            _body = body;
        }

        public override void Render(RenderState state, TextWriter writer)
        {
            var value = _list.Eval(state);
            if (value == null) return;
            // A value that cannot be enumerated is looped over once, as a single item, in this
            // stub; Velocity renders no iterations for a value it cannot iterate.
            var items = value is IEnumerable && !(value is string) ? (IEnumerable)value : new[] { value };
            var vars = state.Vars;
            var saved = new[] { _variable, "velocityCount", "velocityHasNext" }.Select(k => Tuple.Create(k, vars.Contains(k), vars[k])).ToList();
            try
            {
                var enumerator = items.GetEnumerator();
                var count = 0;
                var hasNext = enumerator.MoveNext();
                while (hasNext)
                {
                    var item = enumerator.Current;
                    hasNext = enumerator.MoveNext();
                    vars[_variable] = item;
                    vars["velocityCount"] = ++count;
                    vars["velocityHasNext"] = hasNext;
                    RenderAll(_body, state, writer);
                }
            }
            finally
            {
                foreach (var s in saved)
                    if (s.Item2) vars[s.Item1] = s.Item3;
                    else vars.Remove(s.Item1);
            }
        }
    }

    internal class SetNode : Node
    {
        private readonly string _variable;
        private readonly Expr _value;

        public SetNode(string variable, Expr value)
        {
            _variable = variable;
            _value = value;
        }

        /// <summary>
        /// This stub stores the result even when it is null; Velocity's #set leaves the variable
        /// unchanged when the right-hand side is null.
        /// </summary>
        public override void Render(RenderState state, TextWriter writer) { state.Vars[_variable] = _value.Eval(state); }
    }

    /// <summary>#parse("path"): another view (from the views root) rendered with the same variables.</summary>
    internal class ParseNode : Node
    {
        private readonly Expr _path;
        public ParseNode(Expr path) { _path = path; }

        public override void Render(RenderState state, TextWriter writer)
        {
            state.Engine.RenderInto(Controller.ViewPath("", Convert.ToString(_path.Eval(state))).TrimStart('/'), state, writer);
        }
    }

    /// <summary>#component(Name params) and #blockcomponent(Name params) body #section ... #end ... #end.</summary>
    internal class ComponentNode : Node
    {
        public string Name;
        public List<Tuple<string, Expr>> Parameters;
        public List<Node> Body;
        public Dictionary<string, List<Node>> Sections;

        public override void Render(RenderState state, TextWriter writer)
        {
            var type = VelocityEngine.FindComponent(Name);
            if (type == null) throw new MonoRailException("View component '" + Name + "' not found");
            var parameters = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            foreach (var p in Parameters) parameters[p.Item1] = p.Item2.Eval(state);
            var component = (ViewComponent)Activator.CreateInstance(type);
            var context = new ComponentContext(state, writer, this, parameters, ViewComponent.NameOf(type));
            component.Run(state.EngineContext, context);
            if (context.ViewToRender != null) state.Engine.RenderInto(context.ViewPath(context.ViewToRender), state, writer);
        }
    }

    // ---------------------------------------------------------------- expressions

    internal abstract class Expr
    {
        public abstract object Eval(RenderState state);

        /// <summary>null and false are false, everything else true.</summary>
        public static bool Truthy(object value) { return value != null && !(value is bool && !(bool)value); }
    }

    internal class LiteralExpr : Expr
    {
        private readonly object _value;
        public LiteralExpr(object value) { _value = value; }
        public override object Eval(RenderState state) { return _value; }
    }

    internal class InterpolatedExpr : Expr
    {
        private readonly List<Node> _parts;
        public InterpolatedExpr(List<Node> parts) { _parts = parts; }

        public override object Eval(RenderState state)
        {
            var writer = new StringWriter();
            Node.RenderAll(_parts, state, writer);
            return writer.ToString();
        }
    }

    internal class ListExpr : Expr
    {
        public readonly List<Expr> Items = new List<Expr>();
        public override object Eval(RenderState state) { return new ArrayList(Items.Select(i => i.Eval(state)).ToList()); }
    }

    internal class RangeExpr : Expr
    {
        private readonly Expr _from, _to;

        public RangeExpr(Expr from, Expr to)
        {
            _from = from;
            _to = to;
        }

        public override object Eval(RenderState state)
        {
            int from = Convert.ToInt32(_from.Eval(state)), to = Convert.ToInt32(_to.Eval(state));
            var list = new ArrayList();
            for (var i = from; from <= to ? i <= to : i >= to; i += from <= to ? 1 : -1) list.Add(i);
            return list;
        }
    }

    internal class MapExpr : Expr
    {
        public readonly List<Tuple<string, Expr>> Entries = new List<Tuple<string, Expr>>();

        public override object Eval(RenderState state)
        {
            var map = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            foreach (var e in Entries) map[e.Item1] = e.Item2.Eval(state);
            return map;
        }
    }

    internal class NotExpr : Expr
    {
        private readonly Expr _operand;
        public NotExpr(Expr operand) { _operand = operand; }
        public override object Eval(RenderState state) { return !Truthy(_operand.Eval(state)); }
    }

    internal class BinaryExpr : Expr
    {
        private readonly string _op;
        private readonly Expr _left, _right;

        public BinaryExpr(string op, Expr left, Expr right)
        {
            _op = op;
            _left = left;
            _right = right;
        }

        public override object Eval(RenderState state)
        {
            var a = _left.Eval(state);
            if (_op == "&&") return Truthy(a) && Truthy(_right.Eval(state));
            if (_op == "||") return Truthy(a) || Truthy(_right.Eval(state));
            var b = _right.Eval(state);
            switch (_op)
            {
                case "==": return AreEqual(a, b);
                case "!=": return !AreEqual(a, b);
                case "<": return Compare(a, b) < 0;
                case ">": return Compare(a, b) > 0;
                case "<=": return Compare(a, b) <= 0;
                case ">=": return Compare(a, b) >= 0;
            }
            return Arithmetic(a, b);
        }

        private static bool IsNumber(object o)
        {
            return o is int || o is long || o is short || o is byte || o is sbyte || o is uint || o is ulong || o is ushort || o is double || o is float || o is decimal;
        }

        private static bool IsIntegral(object o) { return IsNumber(o) && !(o is double || o is float || o is decimal); }

        /// <summary>Numbers by value, same types by Equals, anything else (enum against string, ...) by its text.</summary>
        public static bool AreEqual(object a, object b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (IsNumber(a) && IsNumber(b)) return Convert.ToDouble(a) == Convert.ToDouble(b);
            if (a.GetType() == b.GetType()) return a.Equals(b);
            return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture));
        }

        private static int Compare(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (IsNumber(a) && IsNumber(b)) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            if (a.GetType() == b.GetType() && a is IComparable) return ((IComparable)a).CompareTo(b);
            return string.CompareOrdinal(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture));
        }

        /// <summary>+ - * / % on numbers (integers stay integers); + with a string joins text.</summary>
        private object Arithmetic(object a, object b)
        {
            if (_op == "+" && (a is string || b is string)) return Convert.ToString(a) + Convert.ToString(b);
            if (!IsNumber(a) || !IsNumber(b)) return null;
            if (IsIntegral(a) && IsIntegral(b))
            {
                long x = Convert.ToInt64(a), y = Convert.ToInt64(b), r;
                switch (_op)
                {
                    case "+": r = x + y; break;
                    case "-": r = x - y; break;
                    case "*": r = x * y; break;
                    case "/": if (y == 0) return null; r = x / y; break;
                    default: if (y == 0) return null; r = x % y; break;
                }
                return r >= int.MinValue && r <= int.MaxValue ? (object)(int)r : r;
            }
            double p = Convert.ToDouble(a), q = Convert.ToDouble(b);
            switch (_op)
            {
                case "+": return p + q;
                case "-": return p - q;
                case "*": return p * q;
                case "/": return p / q;
                default: return p % q;
            }
        }
    }

    internal class Step
    {
        public string Name;
        public List<Expr> Arguments;   // null: a property
    }

    /// <summary>$root.Step.Step(args): null as soon as a part is null or not found.</summary>
    internal class ReferenceExpr : Expr
    {
        public string Root;
        public readonly List<Step> Steps = new List<Step>();

        public override object Eval(RenderState state)
        {
            var value = state.Vars[Root];
            foreach (var step in Steps)
            {
                if (value == null) return null;
                value = step.Arguments == null
                    ? Members.Get(value, step.Name)
                    : Members.Call(value, step.Name, step.Arguments.Select(a => a.Eval(state)).ToArray());
            }
            return value;
        }
    }

    /// <summary>How $a.B and $a.M(x) reach .NET members (names case-insensitive).</summary>
    internal static class Members
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>A dictionary's key, a property, a field, a string indexer, or a Get(string) method.</summary>
        public static object Get(object target, string name)
        {
            var dictionary = target as IDictionary;
            if (dictionary != null && dictionary.Contains(name)) return dictionary[name];
            var type = target.GetType();
            var property = Pick(type.GetProperties(Flags).Where(p => p.GetIndexParameters().Length == 0), p => p.Name, name);
            if (property != null) return property.GetValue(target, null);
            var field = Pick(type.GetFields(Flags), f => f.Name, name);
            if (field != null) return field.GetValue(target);
            if (dictionary != null) return null;
            var getter = type.GetMethods(Flags).FirstOrDefault(m => (m.Name == "get_Item" || m.Name == "Get") && m.GetParameters().Length == 1
                                                                   && m.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(string)));
            return getter != null ? getter.Invoke(target, new object[] { name }) : null;
        }

        /// <summary>The first method of that name and argument count whose parameters take the arguments; $map.get("k") reads a key.</summary>
        public static object Call(object target, string name, object[] args)
        {
            var candidates = target.GetType().GetMethods(Flags)
                .Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length && !m.IsGenericMethodDefinition)
                .OrderBy(m => m.Name == name ? 0 : 1);
            foreach (var method in candidates)
            {
                var parameters = method.GetParameters();
                var converted = new object[args.Length];
                var ok = true;
                for (var i = 0; i < args.Length && ok; i++) ok = ValueConverter.TryConvert(args[i], parameters[i].ParameterType, out converted[i]);
                if (!ok) continue;
                try { return method.Invoke(method.IsStatic ? null : target, converted); }
                catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            }
            if (string.Equals(name, "get", StringComparison.OrdinalIgnoreCase) && args.Length == 1 && args[0] != null)
                return Get(target, Convert.ToString(args[0], CultureInfo.InvariantCulture));
            return null;
        }

        private static T Pick<T>(IEnumerable<T> members, Func<T, string> nameOf, string name) where T : class
        {
            T loose = null;
            foreach (var member in members)
            {
                if (nameOf(member) == name) return member;
                if (loose == null && string.Equals(nameOf(member), name, StringComparison.OrdinalIgnoreCase)) loose = member;
            }
            return loose;
        }
    }
}
