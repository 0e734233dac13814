// Stand-in for the MTParser COM library (MTPARSERCOMLib), which is not served: a small working expression parser with only the members the program calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MTPARSERCOMLib
{
    /// <summary>
    /// Compiles an expression (doubles, operators, functions, constants, variables, macros) to a node tree
    /// and evaluates it. Names are case-insensitive. Errors are System.Exception with "message%%column".
    /// </summary>
    public class MTParser
    {
        // All keys are lower case.
        internal readonly Dictionary<string, List<IMTFunction>> m_funcs = new Dictionary<string, List<IMTFunction>>();
        internal readonly List<IMTFunction> m_funcList = new List<IMTFunction>();   // catalogue order
        internal readonly Dictionary<string, double> m_consts = new Dictionary<string, double>();
        internal readonly Dictionary<string, List<Macro>> m_macros = new Dictionary<string, List<Macro>>();
        internal readonly List<Macro> m_macroList = new List<Macro>();
        internal readonly Dictionary<string, IMTDouble> m_vars = new Dictionary<string, IMTDouble>();

        private Node m_expr;

        private int[] m_arrayXY;
        private int m_arrayWidth, m_arrayHeight;

        private static readonly object s_sliderLock = new object();
        private static double[] s_sliders = new double[64];

        public MTParser()
        {
            foreach (BuiltinFunc f in BuiltinFunc.All) defineFunc(f);
            defineConst("pi", Math.PI);
            defineConst("e", Math.E);
        }

        internal static string Key(string name)
        {
            return (name ?? "").Trim().ToLowerInvariant();
        }

        // ---- Definitions ----

        public void defineFunc(IMTFunction f)
        {
            if (f == null) throw new ArgumentNullException("f");
            string key = Key(f.getSymbol());
            if (key.Length == 0) throw new Exception("A function must have a symbol%%0");
            int nb = f.getNbArgs();
            List<IMTFunction> list;
            if (!m_funcs.TryGetValue(key, out list)) m_funcs[key] = list = new List<IMTFunction>();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].getNbArgs() == nb)
                {
                    int pos = m_funcList.IndexOf(list[i]);
                    if (pos >= 0) m_funcList[pos] = f; else m_funcList.Add(f);
                    list[i] = f;
                    return;
                }
            }
            list.Add(f);
            m_funcList.Add(f);
        }

        public void defineConst(string name, double value)
        {
            string key = Key(name);
            if (key.Length == 0) throw new Exception("A constant must have a name%%0");
            m_consts[key] = value;
        }

        public void defineMacro(string prototype, string body, string description)
        {
            string proto = (prototype ?? "").Trim();
            int open = proto.IndexOf('(');
            string name = open < 0 ? proto : proto.Substring(0, open).Trim();
            List<string> pars = new List<string>();
            if (open >= 0)
            {
                int close = proto.LastIndexOf(')');
                if (close < open) throw new Exception("Invalid macro prototype '" + proto + "'%%" + proto.Length);
                string inner = proto.Substring(open + 1, close - open - 1).Trim();
                if (inner.Length > 0)
                {
                    foreach (string p in inner.Split(','))
                    {
                        string k = Key(p);
                        if (k.Length == 0) throw new Exception("Invalid macro prototype '" + proto + "'%%" + open);
                        pars.Add(k);
                    }
                }
            }
            if (name.Length == 0) throw new Exception("Invalid macro prototype '" + proto + "'%%0");

            Macro m = new Macro(name, pars.ToArray(), body ?? "", proto, description ?? "");
            string key = Key(name);
            List<Macro> list;
            if (!m_macros.TryGetValue(key, out list)) m_macros[key] = list = new List<Macro>();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Params.Length == m.Params.Length)
                {
                    m_macroList[m_macroList.IndexOf(list[i])] = m;
                    list[i] = m;
                    return;
                }
            }
            list.Add(m);
            m_macroList.Add(m);
        }

        public void defineVar(IMTDouble variable)
        {
            if (variable == null) throw new ArgumentNullException("variable");
            string key = Key(variable.getName());
            if (key.Length == 0) throw new Exception("A variable must have a name%%0");
            m_vars[key] = variable;
        }

        public void undefineVar(string name) { m_vars.Remove(Key(name)); }

        public void undefineAllVars() { m_vars.Clear(); }


        /// <summary>Takes the template's functions (same objects), constants and macros; not its variables nor its expression.</summary>
        public void copyShallow(MTParser template)
        {
            if (template == null) throw new ArgumentNullException("template");
            if (template == this) return;
            m_funcs.Clear();
            foreach (KeyValuePair<string, List<IMTFunction>> kv in template.m_funcs) m_funcs[kv.Key] = new List<IMTFunction>(kv.Value);
            m_funcList.Clear();
            m_funcList.AddRange(template.m_funcList);
            m_consts.Clear();
            foreach (KeyValuePair<string, double> kv in template.m_consts) m_consts[kv.Key] = kv.Value;
            m_macros.Clear();
            foreach (KeyValuePair<string, List<Macro>> kv in template.m_macros) m_macros[kv.Key] = new List<Macro>(kv.Value);
            m_macroList.Clear();
            m_macroList.AddRange(template.m_macroList);
        }

        // ---- Catalogue ----

        public int getNbDefinedFuncs() { return m_funcList.Count + m_macroList.Count; }

        public sMTFunction getFunc(int index)
        {
            sMTFunction r = new sMTFunction();
            if (index >= 0 && index < m_funcList.Count)
            {
                IMTFunction f = m_funcList[index];
                r.symbol = f.getSymbol();
                r.helpString = f.getHelpString();
                r.description = f.getDescription();
            }
            else if (index >= m_funcList.Count && index < getNbDefinedFuncs())
            {
                Macro m = m_macroList[index - m_funcList.Count];
                r.symbol = m.Name;
                r.helpString = m.Prototype;
                r.description = m.Description;
            }
            else throw new ArgumentOutOfRangeException("index");
            return r;
        }

        internal IMTFunction FindFunc(string key, int nbArgs)
        {
            List<IMTFunction> list;
            if (!m_funcs.TryGetValue(key, out list)) return null;
            foreach (IMTFunction f in list) if (f.getNbArgs() == nbArgs) return f;
            return null;
        }

        internal Macro FindMacro(string key, int nbArgs)
        {
            List<Macro> list;
            if (!m_macros.TryGetValue(key, out list)) return null;
            foreach (Macro m in list) if (m.Params.Length == nbArgs) return m;
            return null;
        }

        // ---- Compile / evaluate ----

        public void compile(string expression)
        {
            m_expr = null;
            List<string> used = new List<string>();
            m_expr = new Compiler(this, expression ?? "", null, -1, 0, used, new HashSet<string>()).CompileAll();
        }

        /// <summary>Evaluates the last compiled expression (0 if none compiled successfully).</summary>
        public double evaluate()
        {
            Node n = m_expr;
            return n == null ? 0.0 : n.Eval();
        }


        // ---- Array (shader) mode ----

        public void createArray(int[] xyPairs, int width, int height)
        {
            if (xyPairs == null) throw new ArgumentNullException("xyPairs");
            m_arrayXY = (int[])xyPairs.Clone();
            m_arrayWidth = width;
            m_arrayHeight = height;
        }

        public void compileArray()
        {
            if (m_arrayXY == null) throw new Exception("MTPARSINGEXCEP_NeedToRecreateArray: createArray must be called first%%0");
        }

        public void evaluateArray(double[] results)
        {
            if (m_arrayXY == null) throw new Exception("MTPARSINGEXCEP_NeedToRecreateArray: createArray must be called first%%0");
            if (results == null) throw new ArgumentNullException("results");
            IMTDouble vx, vy, vpx, vpy;
            m_vars.TryGetValue("x", out vx);
            m_vars.TryGetValue("y", out vy);
            m_vars.TryGetValue("px", out vpx);
            m_vars.TryGetValue("py", out vpy);
            double sx = m_arrayWidth > 1 ? 100.0 / (m_arrayWidth - 1) : 0.0;
            double sy = m_arrayHeight > 1 ? 100.0 / (m_arrayHeight - 1) : 0.0;
            int n = Math.Min(m_arrayXY.Length / 2, results.Length);
            Node expr = m_expr;
            for (int i = 0; i < n; i++)
            {
                double x = m_arrayXY[2 * i], y = m_arrayXY[2 * i + 1];
                if (vx != null) vx.setValue(x);
                if (vy != null) vy.setValue(y);
                if (vpx != null) vpx.setValue(x * sx);
                if (vpy != null) vpy.setValue(y * sy);
                results[i] = expr == null ? 0.0 : expr.Eval();
            }
        }

        public void deleteArray() { m_arrayXY = null; }

        // ---- Sliders (shared by all parsers) ----

        public void setSliderValue(int index, double value)
        {
            if (index < 0) throw new ArgumentOutOfRangeException("index");
            lock (s_sliderLock)
            {
                if (index >= s_sliders.Length) Array.Resize(ref s_sliders, Math.Max(index + 1, s_sliders.Length * 2));
                s_sliders[index] = value;
            }
        }

        internal static double GetSliderValue(int index)
        {
            lock (s_sliderLock) { return index >= 0 && index < s_sliders.Length ? s_sliders[index] : 0.0; }
        }
    }

    internal sealed class Macro
    {
        public readonly string Name, Body, Prototype, Description;
        public readonly string[] Params;   // lower case
        public Macro(string name, string[] pars, string body, string prototype, string description)
        {
            Name = name; Params = pars; Body = body; Prototype = prototype; Description = description;
        }
    }

    internal enum Tok { Num, Ident, Op, End }

    internal struct Token
    {
        public Tok Kind;
        public string Text;
        public double Num;
        public int Pos;
    }

    /// <summary>Recursive-descent compiler from text to a Node tree. One instance per expression or macro body.</summary>
    internal sealed class Compiler
    {
        private const int MaxMacroDepth = 32;
        private static readonly string[] TwoCharOps = { "==", "!=", "<=", ">=", "&&", "||" };
        private const string OneCharOps = "+-*/%^!<>&|(),";

        // Binary precedence levels, lowest first.
        private static readonly string[][] LevelOps =
        {
            new[] { "|", "||" }, new[] { "&", "&&" }, new[] { "==", "!=" },
            new[] { "<", ">", "<=", ">=" }, new[] { "+", "-" }, new[] { "*", "/", "%" },
        };

        private readonly MTParser m_p;
        private readonly string m_text;
        private readonly List<Token> m_tokens;
        private int m_i;
        private readonly Dictionary<string, Node> m_scope;   // macro parameters, or null
        private readonly int m_colOverride;                  // column of the macro call, or -1
        private readonly int m_depth;
        private readonly List<string> m_used;
        private readonly HashSet<string> m_usedSet;

        public Compiler(MTParser p, string text, Dictionary<string, Node> scope, int colOverride, int depth,
                        List<string> used, HashSet<string> usedSet)
        {
            m_p = p; m_text = text; m_scope = scope; m_colOverride = colOverride; m_depth = depth;
            m_used = used; m_usedSet = usedSet;
            m_tokens = Lex();
        }

        private Exception Err(string message, int col)
        {
            return new Exception(message + "%%" + (m_colOverride >= 0 ? m_colOverride : col));
        }

        private Exception Unexpected(Token t)
        {
            if (t.Kind == Tok.End) return Err("Unexpected end of expression", t.Pos);
            if (t.Kind == Tok.Op) return Err("Unexpected character '" + t.Text + "'", t.Pos);
            return Err("Unexpected '" + t.Text + "'", t.Pos);
        }

        private static bool IsIdentStart(char c) { return char.IsLetter(c) || c == '_'; }
        private static bool IsIdentPart(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '.'; }

        private List<Token> Lex()
        {
            List<Token> list = new List<Token>();
            string s = m_text;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                int start = i;
                if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                    if (i < s.Length && s[i] == '.') { i++; while (i < s.Length && char.IsDigit(s[i])) i++; }
                    if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
                    {
                        int j = i + 1;
                        if (j < s.Length && (s[j] == '+' || s[j] == '-')) j++;
                        if (j < s.Length && char.IsDigit(s[j]))
                        {
                            while (j < s.Length && char.IsDigit(s[j])) j++;
                            i = j;
                        }
                    }
                    string text = s.Substring(start, i - start);
                    double v;
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        throw Err("Invalid number '" + text + "'", start);
                    list.Add(new Token { Kind = Tok.Num, Text = text, Num = v, Pos = start });
                    continue;
                }
                if (IsIdentStart(c))
                {
                    while (i < s.Length && IsIdentPart(s[i])) i++;
                    list.Add(new Token { Kind = Tok.Ident, Text = s.Substring(start, i - start), Pos = start });
                    continue;
                }
                if (i + 1 < s.Length && Array.IndexOf(TwoCharOps, s.Substring(i, 2)) >= 0)
                {
                    list.Add(new Token { Kind = Tok.Op, Text = s.Substring(i, 2), Pos = start });
                    i += 2;
                    continue;
                }
                if (OneCharOps.IndexOf(c) >= 0)
                {
                    list.Add(new Token { Kind = Tok.Op, Text = c.ToString(), Pos = start });
                    i++;
                    continue;
                }
                throw Err("Unexpected character '" + c + "'", start);
            }
            list.Add(new Token { Kind = Tok.End, Text = "", Pos = s.Length });
            return list;
        }

        private Token Peek { get { return m_tokens[m_i]; } }

        private bool IsOp(string op) { Token t = m_tokens[m_i]; return t.Kind == Tok.Op && t.Text == op; }

        private void Expect(string op)
        {
            if (!IsOp(op)) throw Unexpected(Peek);
            m_i++;
        }

        public Node CompileAll()
        {
            if (m_tokens.Count == 1) throw Err("Empty expression", 0);
            Node n = ParseBinary(0);
            if (Peek.Kind != Tok.End) throw Unexpected(Peek);
            return n;
        }

        private static Op ToOp(string s)
        {
            switch (s)
            {
                case "|": case "||": return Op.Or;
                case "&": case "&&": return Op.And;
                case "==": return Op.Eq;
                case "!=": return Op.Ne;
                case "<": return Op.Lt;
                case ">": return Op.Gt;
                case "<=": return Op.Le;
                case ">=": return Op.Ge;
                case "+": return Op.Add;
                case "-": return Op.Sub;
                case "*": return Op.Mul;
                case "/": return Op.Div;
                default: return Op.Mod;
            }
        }

        private static Node Fold(Node n, params Node[] operands)
        {
            foreach (Node o in operands) if (!(o is ConstNode)) return n;
            return new ConstNode(n.Eval());
        }

        private Node ParseBinary(int level)
        {
            if (level == LevelOps.Length) return ParseUnary();
            Node left = ParseBinary(level + 1);
            while (Peek.Kind == Tok.Op && Array.IndexOf(LevelOps[level], Peek.Text) >= 0)
            {
                Op op = ToOp(Peek.Text);
                m_i++;
                Node right = ParseBinary(level + 1);
                left = Fold(new BinaryNode(op, left, right), left, right);
            }
            return left;
        }

        private Node ParseUnary()
        {
            if (IsOp("-")) { m_i++; Node a = ParseUnary(); return Fold(new UnaryNode(Op.Neg, a), a); }
            if (IsOp("+")) { m_i++; return ParseUnary(); }
            if (IsOp("!")) { m_i++; Node a = ParseUnary(); return Fold(new UnaryNode(Op.Not, a), a); }
            return ParsePower();
        }

        private Node ParsePower()
        {
            Node b = ParsePrimary();
            if (!IsOp("^")) return b;
            m_i++;
            Node e = ParseUnary();   // right-associative, allows 2^-1
            return Fold(new BinaryNode(Op.Pow, b, e), b, e);
        }

        private Node ParsePrimary()
        {
            Token t = Peek;
            if (t.Kind == Tok.Num) { m_i++; return new ConstNode(t.Num); }
            if (t.Kind == Tok.Ident)
            {
                m_i++;
                if (IsOp("(")) return ParseCall(t.Text, t.Pos);
                return ResolveName(t.Text, t.Pos);
            }
            if (IsOp("("))
            {
                m_i++;
                Node n = ParseBinary(0);
                Expect(")");
                return n;
            }
            throw Unexpected(t);
        }

        private Node ParseCall(string name, int col)
        {
            Expect("(");
            List<Node> args = new List<Node>();
            if (IsOp(")")) m_i++;
            else
            {
                while (true)
                {
                    args.Add(ParseBinary(0));
                    if (IsOp(",")) { m_i++; continue; }
                    Expect(")");
                    break;
                }
            }

            string key = MTParser.Key(name);
            IMTFunction f = m_p.FindFunc(key, args.Count);
            if (f != null) return MakeCall(f, args, name, col);
            Macro m = m_p.FindMacro(key, args.Count);
            if (m != null) return ExpandMacro(m, args, col);
            f = m_p.FindFunc(key, -1);
            if (f != null) return MakeCall(f, args, name, col);
            if (m_p.m_funcs.ContainsKey(key) || m_p.m_macros.ContainsKey(key))
                throw Err("Wrong number of arguments for function '" + name + "'", col);
            throw Err("Undefined function '" + name + "'", col);
        }

        private Node MakeCall(IMTFunction f, List<Node> args, string name, int col)
        {
            BuiltinFunc b = f as BuiltinFunc;
            if (b != null)
            {
                if (b.getNbArgs() == -1 && args.Count < b.MinArgs)
                    throw Err("Wrong number of arguments for function '" + name + "'", col);
                if (b.IsIf)
                {
                    ConstNode c = args[0] as ConstNode;
                    if (c != null) return c.Value != 0 ? args[1] : args[2];
                    return new IfNode(args[0], args[1], args[2]);
                }
            }
            else
            {
                ICloneable cloneable = f as ICloneable;
                if (cloneable != null) f = (IMTFunction)cloneable.Clone();   // own state per call site
            }

            Node n;
            if (f.getNbArgs() == -1 || args.Count > 4) n = new CallNNode(f, args.ToArray());
            else
            {
                switch (args.Count)
                {
                    case 0: n = new Call0Node(f); break;
                    case 1: n = new Call1Node(f, args[0]); break;
                    case 2: n = new Call2Node(f, args[0], args[1]); break;
                    case 3: n = new Call3Node(f, args[0], args[1], args[2]); break;
                    default: n = new Call4Node(f, args[0], args[1], args[2], args[3]); break;
                }
            }
            // Only built-in pure functions are folded; user functions are always called at evaluate time.
            if (b != null && b.isConstant() == 1) return Fold(n, args.ToArray());
            return n;
        }

        private Node ExpandMacro(Macro m, List<Node> args, int col)
        {
            int callCol = m_colOverride >= 0 ? m_colOverride : col;
            if (m_depth >= MaxMacroDepth) throw Err("Macro '" + m.Name + "' is nested too deeply", col);
            Dictionary<string, Node> scope = new Dictionary<string, Node>();
            for (int i = 0; i < m.Params.Length; i++) scope[m.Params[i]] = args[i];
            return new Compiler(m_p, m.Body, scope, callCol, m_depth + 1, m_used, m_usedSet).CompileAll();
        }

        private Node ResolveName(string name, int col)
        {
            string key = MTParser.Key(name);
            Node n;
            if (m_scope != null && m_scope.TryGetValue(key, out n)) return n;
            IMTDouble v;
            if (m_p.m_vars.TryGetValue(key, out v))
            {
                if (m_usedSet.Add(key))
                {
                    string vn = v.getName();
                    m_used.Add(string.IsNullOrEmpty(vn) ? key : vn);
                }
                return new VarNode(v);
            }
            double c;
            if (m_p.m_consts.TryGetValue(key, out c)) return new ConstNode(c);
            IMTFunction f = m_p.FindFunc(key, 0);
            if (f != null) return MakeCall(f, new List<Node>(), name, col);
            throw Err("Undefined variable '" + name + "'", col);
        }
    }
}
