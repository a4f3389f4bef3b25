/*
 * Interprets a small expression language: Tokenize turns the text into tokens, and Parser
 * evaluates by recursive descent as it reads, with no tree built. Names resolve first to variables
 * held in Vars, set by Declare or by assignments in Execute, and otherwise to the types in
 * StaticTypes. Members, calls and indexers are reached through reflection, and operators through
 * dynamic binding. Run wraps each pass so that any fault ends as null plus a message in
 * ErrorMessage, with a one-based position taken from the failing token or from the token the
 * parser last recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DOES
{
    /// <summary>
    /// The DOES interpreter: runs the mapping expressions over variables kept in an ObjectTable.
    /// Evaluate and Execute never throw; on a fault they return null and ErrorMessage says what
    /// went wrong and where.
    /// </summary>
    public class Does
    {
        /// <summary>
        /// The types whose static members an expression may name plainly (Math.Round, dto.DToS).
        /// </summary>
        public static readonly Type[] StaticTypes = { typeof(Math), typeof(String), typeof(DateTime), typeof(Convert), typeof(CaldeVio.dto) };

        /// <summary>
        /// Run clears this at the start of every Evaluate or Execute, so it describes only the
        /// latest call.
        /// </summary>
        public string ErrorMessage = "";

        ObjectTable Vars = new ObjectTable();

        public void Init()
        {
            Vars = new ObjectTable();
            ErrorMessage = "";
        }

        /// <summary>
        /// "*" drops every variable; another name drops that one, an unknown name is no fault.
        /// </summary>
        public void Release(string name)
        {
            // "*" clears the whole table and resets its length; any other name frees just its own
            // slot.
            if (name.Trim() == "*")
            {
                Vars.Erase();
                Vars.Length = 0;
                return;
            }
            int i = Vars.Find(name);
            if (i >= 0)
                Vars.Table[i] = null;
        }

        public void Declare(string name, object value)
        {
            Vars.Declare(name, value, false);
        }

        public object Evaluate(string expression)
        {
            return Run(expression, false);
        }

        /// <summary>
        /// Statements split on ';' outside "..." quotes, each "name = expression" or an
        /// expression; returns the value of the last one.
        /// </summary>
        public object Execute(string statements)
        {
            return Run(statements, true);
        }

        object Run(string text, bool statements)
        {
            ErrorMessage = "";
            Parser p = null;
            try
            {
                // Tokenizing inside the try lets a bad character or an unclosed text also come
                // back as an error message.
                p = new Parser(this, Tokenize(text ?? ""));
                object res = null;
                // An empty statement jumps straight to the loop test, so "a = 1;;b = 2" and a
                // trailing ';' are accepted, and empty text returns null with no error.
                do
                {
                    if (p.Peek(";") || p.Peek(null))
                        continue;
                    // An assignment is a name directly followed by '='. Because '==' is one token,
                    // "a == 1" stays a comparison. Evaluate never assigns, so "a = 1" there fails
                    // at the '='.
                    if (statements && p.Tok.Kind == 'i' && p.Toks[p.Pos + 1].Text == "=")
                    {
                        string name = p.Tok.Text;
                        p.Pos += 2;
                        res = p.Expression();
                        // The value is computed before it is stored, so "n = n + 1" reads the old
                        // n.
                        Declare(name, res);
                    }
                    else
                        res = p.Expression();
                    if (!p.Peek(";") && !p.Peek(null))
                        throw new DoesError("Unexpected '" + p.Tok.Text + "'", p.Tok.At);
                } while (statements && p.Next(";"));
                // Tokens can be left over here only in Evaluate, where "1; 2" stops at the ';'.
                if (!p.Peek(null))
                    throw new DoesError("Unexpected '" + p.Tok.Text + "'", p.Tok.At);
                return res;
            }
            catch (DoesError e)
            {
                ErrorMessage = e.Message + " at position " + (e.At + 1);
            }
            catch (Exception e)
            {
                // Faults inside invoked members arrive wrapped by reflection; unwrapping them
                // shows the member's own message.
                while (e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;
                // Runtime faults carry no position, so the last token the parser recorded stands
                // in. A fault before the parser exists, such as a number too large for decimal,
                // reports position 1.
                ErrorMessage = e.Message + " at position " + ((p == null ? 0 : p.Last.At) + 1);
            }
            return null;
        }

        class DoesError : Exception
        {
            public int At;
            public DoesError(string msg, int at) : base(msg) { At = at; }
        }

        /// <summary>
        /// Kind: 'n' number, 's' text, 'i' name, 'o' operator or punctuation, '\0' the end.
        /// </summary>
        class Token
        {
            public char Kind;
            public string Text;
            public object Value;
            public int At;
        }

        /// <summary>
        /// Two-character operators come first so that "&lt;=" isn't read as '&lt;' followed by '='.
        /// </summary>
        static readonly string[] Ops = { "&&", "||", "==", "!=", "<=", ">=", "+", "-", "*", "/", "%", "!", "<", ">", "(", ")", "[", "]", ",", ".", ";", "=" };

        static List<Token> Tokenize(string s)
        {
            List<Token> res = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                int st = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (char.IsDigit(c))
                {
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                    // A point makes a decimal only when a digit follows it, so "12.ToString()"
                    // stays int 12 followed by a member access.
                    bool dec = i + 1 < s.Length && s[i] == '.' && char.IsDigit(s[i + 1]);
                    if (dec)
                    {
                        i++;
                        while (i < s.Length && char.IsDigit(s[i])) i++;
                    }
                    string num = s.Substring(st, i - st);
                    object v;
                    // Whole numbers become int when they fit, then long, then decimal: "7" is an
                    // int, "3000000000" a long, and "3.5" the decimal 3.5m.
                    if (!dec && int.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out int iv)) v = iv;
                    else if (!dec && long.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out long lv)) v = lv;
                    else v = decimal.Parse(num, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                    res.Add(new Token { Kind = 'n', Text = num, Value = v, At = st });
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                    // true, false and null are read as names here and resolved in Primary.
                    res.Add(new Token { Kind = 'i', Text = s.Substring(st, i - st), At = st });
                }
                else if (c == '"')
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length)
                            throw new DoesError("Unclosed text", st);
                        if (s[i] == '"') { i++; break; }
                        // A backslash makes the next character literal, so \" puts a quote in the
                        // text; there are no escapes such as \n, which yields a plain n.
                        if (s[i] == '\\' && i + 1 < s.Length) i++;
                        sb.Append(s[i]);
                        i++;
                    }
                    // Text keeps the quotes as written, for messages, while Value holds the
                    // unescaped string.
                    res.Add(new Token { Kind = 's', Text = s.Substring(st, i - st), Value = sb.ToString(), At = st });
                }
                else
                {
                    string op = Ops.FirstOrDefault(o => string.CompareOrdinal(s, i, o, 0, o.Length) == 0);
                    if (op == null)
                        throw new DoesError("Unexpected character '" + c + "'", st);
                    i += op.Length;
                    res.Add(new Token { Kind = 'o', Text = op, At = st });
                }
            }
            // Two end tokens keep a look one token ahead of the current one in range.
            res.Add(new Token { Kind = '\0', Text = "end of text", At = s.Length });
            res.Add(new Token { Kind = '\0', Text = "end of text", At = s.Length });
            return res;
        }

        /// <summary>
        /// A plainly named type from StaticTypes, waiting for its member.
        /// </summary>
        class StaticRef
        {
            public Type Type;
        }

        class Parser
        {
            Does D;
            public List<Token> Toks;
            public int Pos;
            /// <summary>
            /// This is the token a later runtime fault is reported at; Next, Primary and the
            /// operator loops keep it current.
            /// </summary>
            public Token Last;

            public Parser(Does d, List<Token> toks)
            {
                D = d;
                Toks = toks;
                Last = toks[0];
            }

            public Token Tok { get { return Toks[Pos]; } }

            /// <summary>
            /// Whether the current token is that operator; null asks for the end of the text.
            /// </summary>
            public bool Peek(string op)
            {
                return op == null ? Tok.Kind == '\0' : (Tok.Kind == 'o' && Tok.Text == op);
            }

            public bool Next(string op)
            {
                if (!Peek(op)) return false;
                Last = Tok;
                Pos++;
                return true;
            }

            void Expect(string op)
            {
                if (!Next(op))
                    throw new DoesError("'" + op + "' expected but found '" + Tok.Text + "'", Tok.At);
            }

            /// <summary>
            /// Precedence from lowest to highest: ||, &amp;&amp;, the Levels table from equality to
            /// multiplication, unary operators, then postfix member access and indexing.
            /// </summary>
            public object Expression()
            {
                object l = And();
                while (Next("||"))
                {
                    // The right side is always evaluated, so "true || x.Foo()" still calls Foo;
                    // its type is checked only when the left side is false, because C#'s || skips
                    // Bool(r).
                    bool lv = Bool(l);
                    object r = And();
                    l = lv || Bool(r);
                }
                return l;
            }

            object And()
            {
                object l = Binary(0);
                while (Next("&&"))
                {
                    // The same holds here: the right side always runs, and "false && 5" gives
                    // false without a type error.
                    bool lv = Bool(l);
                    object r = Binary(0);
                    l = lv && Bool(r);
                }
                return l;
            }

            static readonly string[][] Levels = { new[] { "==", "!=" }, new[] { "<", "<=", ">", ">=" }, new[] { "+", "-" }, new[] { "*", "/", "%" } };

            object Binary(int level)
            {
                if (level == Levels.Length)
                    return Unary();
                object l = Binary(level + 1);
                string op;
                // Operators at one level fold from left to right: "10 - 3 - 2" is (10 - 3) - 2 =
                // 5.
                while ((op = Levels[level].FirstOrDefault(o => Peek(o))) != null)
                {
                    Next(op);
                    Token at = Last;
                    object r = Binary(level + 1);
                    // Last is put back on the operator so that a fault in Apply, such as an
                    // integer division by zero, points at the operator rather than at the right
                    // operand.
                    Last = at;
                    l = Apply(op, l, r);
                }
                return l;
            }

            bool Bool(object v)
            {
                if (!(v is bool))
                    throw new DoesError("Logical value expected", Last.At);
                return (bool)v;
            }

            static object Apply(string op, object l, object r)
            {
                // dynamic applies C#'s own operator rules at run time: "7 / 2" gives int 3, int +
                // long gives a long, and "a" + 1 gives "a1".
                dynamic a = l, b = r;
                switch (op)
                {
                    // With a null on either side, == and != compare references, so null == null is
                    // true and null == 0 is false.
                    case "==": return l == null || r == null ? l == r : (object)(a == b);
                    case "!=": return l == null || r == null ? l != r : (object)(a != b);
                    case "<": return a < b;
                    case "<=": return a <= b;
                    case ">": return a > b;
                    case ">=": return a >= b;
                    case "+": return a + b;
                    case "-": return a - b;
                    case "*": return a * b;
                    case "/": return a / b;
                    default: return a % b;
                }
            }

            object Unary()
            {
                // Unary minus recurses, so "--2" is 2; '!' needs a logical value.
                if (Next("-"))
                {
                    dynamic v = Unary();
                    return -v;
                }
                if (Next("!"))
                    return !Bool(Unary());
                return Postfix();
            }

            object Postfix()
            {
                object v = Primary();
                while (true)
                {
                    if (Next("."))
                    {
                        Token name = Tok;
                        if (name.Kind != 'i')
                            throw new DoesError("Member name expected", name.At);
                        Pos++;
                        Last = name;
                        // After a static type name the member is looked up as static on that type;
                        // otherwise it is looked up as an instance member of the value's runtime
                        // type.
                        Type t = v is StaticRef ? ((StaticRef)v).Type : (v == null ? null : v.GetType());
                        if (t == null)
                            throw new DoesError("Member " + name.Text + " of a null value", name.At);
                        object target = v is StaticRef ? null : v;
                        BindingFlags fl = BindingFlags.Public | (target == null ? BindingFlags.Static : BindingFlags.Instance);
                        if (Next("("))
                        {
                            object[] args = Args(")");
                            Last = name;
                            v = Invoke(t, name.Text, fl | BindingFlags.InvokeMethod, target, args);
                        }
                        else
                            v = Invoke(t, name.Text, fl | BindingFlags.GetProperty | BindingFlags.GetField, target, null);
                    }
                    else if (Next("["))
                    {
                        Token at = Last;
                        object[] args = Args("]");
                        Last = at;
                        if (v == null || v is StaticRef)
                            throw new DoesError("Value can't be indexed", at.At);
                        // Arrays are indexed with each argument converted to long. Any other value
                        // goes through its default indexer, which InvokeMember reaches with an
                        // empty name, so list[0] reads the first item.
                        if (v is Array)
                            v = ((Array)v).GetValue(args.Select(a => Convert.ToInt64(a)).ToArray());
                        else
                            v = Invoke(v.GetType(), "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, v, args);
                    }
                    else
                        break;
                }
                if (v is StaticRef)
                    throw new DoesError("Member of " + ((StaticRef)v).Type.Name + " expected", Tok.At);
                return v;
            }

            /// <summary>
            /// The invariant culture governs the argument conversions the binder makes, and a
            /// missing member becomes a message that names the member and its type.
            /// </summary>
            static object Invoke(Type t, string name, BindingFlags fl, object target, object[] args)
            {
                try
                {
                    return t.InvokeMember(name, fl, null, target, args, CultureInfo.InvariantCulture);
                }
                catch (MissingMemberException)
                {
                    throw new Exception("Unknown member " + (name == "" ? "[]" : name) + " of " + t.Name);
                }
            }

            object[] Args(string close)
            {
                List<object> args = new List<object>();
                // A closing bracket right away gives no arguments, as in
                // "DateTime.Now.ToString()".
                if (!Next(close))
                {
                    do args.Add(Expression()); while (Next(","));
                    Expect(close);
                }
                return args.ToArray();
            }

            object Primary()
            {
                Token t = Tok;
                Last = t;
                Pos++;
                switch (t.Kind)
                {
                    case 'n':
                    case 's':
                        return t.Value;
                    case 'i':
                        if (t.Text == "true") return true;
                        if (t.Text == "false") return false;
                        if (t.Text == "null") return null;
                        // A declared variable wins over a StaticTypes name. A type name counts
                        // only when '.' follows, and names match exactly, so "Math" alone is an
                        // unknown variable, and String works where string does not.
                        DOESRet r = D.Vars.Get(t.Text);
                        if (r.Ok) return r.Value;
                        Type st = StaticTypes.FirstOrDefault(s => s.Name == t.Text);
                        if (st != null && Peek("."))
                            return new StaticRef { Type = st };
                        throw new DoesError("Unknown variable " + t.Text, t.At);
                    default:
                        if (t.Text == "(")
                        {
                            object v = Expression();
                            Expect(")");
                            return v;
                        }
                        throw new DoesError("Unexpected '" + t.Text + "'", t.At);
                }
            }
        }
    }
}
