// Stand-in for the MTParser COM library (MTPARSERCOMLib), which is not served: a small working expression parser with only the members the program calls.
using System;
using System.Collections.Generic;

namespace MTPARSERCOMLib
{
    // ---- Compiled expression tree: each node evaluates itself, no re-parsing at evaluate time ----

    internal abstract class Node
    {
        public abstract double Eval();
    }

    internal sealed class ConstNode : Node
    {
        public readonly double Value;
        public ConstNode(double value) { Value = value; }
        public override double Eval() { return Value; }
    }

    internal sealed class VarNode : Node
    {
        private readonly IMTDouble m_var;
        public VarNode(IMTDouble v) { m_var = v; }
        public override double Eval() { return m_var.getValue(); }
    }

    internal enum Op { Or, And, Eq, Ne, Lt, Gt, Le, Ge, Add, Sub, Mul, Div, Mod, Pow, Neg, Not }

    internal sealed class UnaryNode : Node
    {
        private readonly Op m_op;
        private readonly Node m_a;
        public UnaryNode(Op op, Node a) { m_op = op; m_a = a; }
        public override double Eval()
        {
            double a = m_a.Eval();
            return m_op == Op.Neg ? -a : (a != 0 ? 0.0 : 1.0);
        }
    }

    internal sealed class BinaryNode : Node
    {
        private readonly Op m_op;
        private readonly Node m_a, m_b;
        public BinaryNode(Op op, Node a, Node b) { m_op = op; m_a = a; m_b = b; }

        public override double Eval()
        {
            // Both operands are always evaluated (also for & and |) so stateful functions keep ticking.
            double a = m_a.Eval(), b = m_b.Eval();
            switch (m_op)
            {
                case Op.Add: return a + b;
                case Op.Sub: return a - b;
                case Op.Mul: return a * b;
                case Op.Div: return a / b;
                case Op.Mod: return a % b;
                case Op.Pow: return Math.Pow(a, b);
                case Op.Lt: return a < b ? 1.0 : 0.0;
                case Op.Gt: return a > b ? 1.0 : 0.0;
                case Op.Le: return a <= b ? 1.0 : 0.0;
                case Op.Ge: return a >= b ? 1.0 : 0.0;
                case Op.Eq: return a == b ? 1.0 : 0.0;
                case Op.Ne: return a != b ? 1.0 : 0.0;
                case Op.And: return (a != 0 && b != 0) ? 1.0 : 0.0;
                default: return (a != 0 || b != 0) ? 1.0 : 0.0;
            }
        }
    }

    internal sealed class IfNode : Node
    {
        private readonly Node m_cond, m_then, m_else;
        public IfNode(Node c, Node t, Node e) { m_cond = c; m_then = t; m_else = e; }
        public override double Eval() { return m_cond.Eval() != 0 ? m_then.Eval() : m_else.Eval(); }
    }

    internal sealed class Call0Node : Node
    {
        private readonly IMTFunction m_f;
        public Call0Node(IMTFunction f) { m_f = f; }
        public override double Eval() { return m_f.evaluate0(); }
    }

    internal sealed class Call1Node : Node
    {
        private readonly IMTFunction m_f;
        private readonly Node m_a;
        public Call1Node(IMTFunction f, Node a) { m_f = f; m_a = a; }
        public override double Eval() { return m_f.evaluate1(m_a.Eval()); }
    }

    internal sealed class Call2Node : Node
    {
        private readonly IMTFunction m_f;
        private readonly Node m_a, m_b;
        public Call2Node(IMTFunction f, Node a, Node b) { m_f = f; m_a = a; m_b = b; }
        public override double Eval() { double a = m_a.Eval(); return m_f.evaluate2(a, m_b.Eval()); }
    }

    internal sealed class Call3Node : Node
    {
        private readonly IMTFunction m_f;
        private readonly Node m_a, m_b, m_c;
        public Call3Node(IMTFunction f, Node a, Node b, Node c) { m_f = f; m_a = a; m_b = b; m_c = c; }
        public override double Eval()
        {
            double a = m_a.Eval(), b = m_b.Eval();
            return m_f.evaluate3(a, b, m_c.Eval());
        }
    }

    internal sealed class Call4Node : Node
    {
        private readonly IMTFunction m_f;
        private readonly Node m_a, m_b, m_c, m_d;
        public Call4Node(IMTFunction f, Node a, Node b, Node c, Node d) { m_f = f; m_a = a; m_b = b; m_c = c; m_d = d; }
        public override double Eval()
        {
            double a = m_a.Eval(), b = m_b.Eval(), c = m_c.Eval();
            return m_f.evaluate4(a, b, c, m_d.Eval());
        }
    }

    /// <summary>Call through evaluate(Array): for nbArgs > 4 or nbArgs == -1. The argument buffer is reused per call site.</summary>
    internal sealed class CallNNode : Node
    {
        private readonly IMTFunction m_f;
        private readonly Node[] m_args;
        private readonly double[] m_values;
        public CallNNode(IMTFunction f, Node[] args) { m_f = f; m_args = args; m_values = new double[args.Length]; }
        public override double Eval()
        {
            for (int i = 0; i < m_args.Length; i++) m_values[i] = m_args[i].Eval();
            return m_f.evaluate(m_values);
        }
    }

    // ---- Built-in functions ----

    internal sealed class BuiltinFunc : IMTFunction
    {
        private readonly string m_symbol, m_help, m_description;
        private readonly int m_nbArgs;
        private readonly bool m_pure;
        public int MinArgs;       // for variable-count functions
        public bool IsIf;         // compiled as a lazy IfNode
        public Func<double> F0;
        public Func<double, double> F1;
        public Func<double, double, double> F2;
        public Func<double, double, double, double> F3;
        public Func<double[], double> FN;

        public BuiltinFunc(string symbol, int nbArgs, string help, string description, bool pure)
        {
            m_symbol = symbol; m_nbArgs = nbArgs; m_help = help; m_description = description; m_pure = pure;
        }

        public double evaluate(Array pArgs)
        {
            double[] a = pArgs as double[];
            if (a == null)
            {
                a = new double[pArgs.Length];
                for (int i = 0; i < a.Length; i++) a[i] = Convert.ToDouble(pArgs.GetValue(i));
            }
            return FN(a);
        }
        public double evaluate0() { return F0(); }
        public double evaluate1(double a) { return F1(a); }
        public double evaluate2(double a, double b) { return F2(a, b); }
        public double evaluate3(double a, double b, double c) { return F3(a, b, c); }
        public double evaluate4(double a, double b, double c, double d) { return FN(new double[] { a, b, c, d }); }
        public string getSymbol() { return m_symbol; }
        public int getNbArgs() { return m_nbArgs; }
        public string getHelpString() { return m_help; }
        public string getDescription() { return m_description; }
        public int isConstant() { return m_pure ? 1 : 0; }

        private static BuiltinFunc U(string s, string help, string desc, Func<double, double> f)
        { return new BuiltinFunc(s, 1, help, desc, true) { F1 = f }; }
        private static BuiltinFunc B(string s, string help, string desc, Func<double, double, double> f)
        { return new BuiltinFunc(s, 2, help, desc, true) { F2 = f }; }
        private static BuiltinFunc T(string s, string help, string desc, Func<double, double, double, double> f)
        { return new BuiltinFunc(s, 3, help, desc, true) { F3 = f }; }
        private static BuiltinFunc V(string s, string help, string desc, Func<double[], double> f)
        { return new BuiltinFunc(s, -1, help, desc, true) { FN = f, MinArgs = 1 }; }

        private static double Sign(double x) { return x > 0 ? 1 : x < 0 ? -1 : x == 0 ? 0 : double.NaN; }
        private static double Clamp(double x, double lo, double hi) { return x < lo ? lo : x > hi ? hi : x; }
        private static double Rand() { return Random.Shared.NextDouble(); }

        private static double Min(double[] a) { double r = a[0]; for (int i = 1; i < a.Length; i++) r = Math.Min(r, a[i]); return r; }
        private static double Max(double[] a) { double r = a[0]; for (int i = 1; i < a.Length; i++) r = Math.Max(r, a[i]); return r; }
        private static double Sum(double[] a) { double r = 0; for (int i = 0; i < a.Length; i++) r += a[i]; return r; }

        /// <summary>Shared, stateless built-in function objects (rand uses the thread-safe Random.Shared).</summary>
        public static readonly BuiltinFunc[] All = new BuiltinFunc[]
        {
            U("sin", "sin(x)", "Sine of x (radians)", Math.Sin),
            U("cos", "cos(x)", "Cosine of x (radians)", Math.Cos),
            U("tan", "tan(x)", "Tangent of x (radians)", Math.Tan),
            U("asin", "asin(x)", "Arc sine of x, in radians", Math.Asin),
            U("acos", "acos(x)", "Arc cosine of x, in radians", Math.Acos),
            U("atan", "atan(x)", "Arc tangent of x, in radians", Math.Atan),
            B("atan2", "atan2(y, x)", "Angle of the point (x, y), in radians", Math.Atan2),
            U("sinh", "sinh(x)", "Hyperbolic sine of x", Math.Sinh),
            U("cosh", "cosh(x)", "Hyperbolic cosine of x", Math.Cosh),
            U("tanh", "tanh(x)", "Hyperbolic tangent of x", Math.Tanh),
            U("abs", "abs(x)", "Absolute value of x", Math.Abs),
            U("sqrt", "sqrt(x)", "Square root of x", Math.Sqrt),
            U("exp", "exp(x)", "e raised to the power x", Math.Exp),
            U("ln", "ln(x)", "Natural logarithm of x", Math.Log),
            U("log", "log(x)", "Natural logarithm of x", Math.Log),
            U("log10", "log10(x)", "Base 10 logarithm of x", Math.Log10),
            U("log2", "log2(x)", "Base 2 logarithm of x", Math.Log2),
            B("pow", "pow(x, y)", "x raised to the power y", Math.Pow),
            U("floor", "floor(x)", "Largest integer less than or equal to x", Math.Floor),
            U("ceil", "ceil(x)", "Smallest integer greater than or equal to x", Math.Ceiling),
            U("round", "round(x)", "x rounded to the nearest integer (halves away from zero)", x => Math.Round(x, MidpointRounding.AwayFromZero)),
            U("trunc", "trunc(x)", "Integer part of x", Math.Truncate),
            U("sign", "sign(x)", "-1, 0 or 1 according to the sign of x", Sign),
            U("frac", "frac(x)", "Fractional part of x (x - trunc(x))", x => x - Math.Truncate(x)),
            U("isnan", "isnan(x)", "1 if x is not a number, else 0", x => double.IsNaN(x) ? 1.0 : 0.0),
            T("clamp", "clamp(x, min, max)", "x limited to the range [min, max]", Clamp),
            V("min", "min(a, b, ...)", "Smallest of the arguments", Min),
            V("max", "max(a, b, ...)", "Largest of the arguments", Max),
            V("sum", "sum(a, b, ...)", "Sum of the arguments", Sum),
            V("avg", "avg(a, b, ...)", "Average of the arguments", a => Sum(a) / a.Length),
            new BuiltinFunc("rand", 0, "rand()", "Random number between 0 and 1", false) { F0 = Rand },
            new BuiltinFunc("rand", 1, "rand(max)", "Random number between 0 and max", false) { F1 = m => Rand() * m },
            new BuiltinFunc("rand", 2, "rand(min, max)", "Random number between min and max", false) { F2 = (a, b) => a + Rand() * (b - a) },
            new BuiltinFunc("if", 3, "if(condition, a, b)", "a when condition is not 0, else b (only the chosen branch is evaluated)", true)
            {
                IsIf = true, F3 = (c, a, b) => c != 0 ? a : b
            },
        };
    }
}
