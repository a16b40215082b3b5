/*
 * Compiles an LS_LOOP period, given as a JSON number or a string expression, into a tree of
 * closures, each of which takes a knob-lookup delegate and returns a double. Tokenize splits the
 * text into number, identifier and operator tokens. Parser then descends from Ternary down to
 * Primary, building closures and recording each bare identifier in a shared name set. Compile
 * turns any parse error into null, and evaluates a formula with no knobs once to store it in
 * Constant. Period runs the root closure with the caller's lookup, and Normalize maps exceptions,
 * NaN, infinity and values below MinPeriod to 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ISFLibrary
{
    /// <summary>
    /// Минимальный калькулятор для <c>LS_LOOP.period</c>: число, имена кнопок, арифметика, сравнения, <c>?:</c>
    /// и функции <c>min/max</c>, <c>floor/ceil/abs/round/fract</c>, <c>clamp</c>, <c>lcm</c>.
    /// Значения кнопок даёт вызывающий через делегат.
    /// </summary>
    public sealed class IsfLoopFormula
    {
        /// <summary>
        /// Smallest accepted period; smaller results are normalized to 0, which callers receive as
        /// "no valid period".
        /// </summary>
        public const double MinPeriod = 0.01;

        private readonly Func<Func<string, double>, double> _eval;
        private readonly HashSet<string> _names;

        /// <summary>
        /// Checked only after TwoCharOps, so that "&lt;=" is not split into "&lt;" and "=". A lone
        /// "=", "&amp;" or "|" is in neither list and fails tokenizing.
        /// </summary>
        private const string OneCharOps = "-+*/(),?:<>!";

        private IsfLoopFormula(
            Func<Func<string, double>, double> eval, HashSet<string> names, double? constant)
        {
            _eval = eval;
            _names = names;
            Constant = constant;
        }

        /// <summary>Кешированное значение, если формула — константа и не ссылается на кнопки; иначе <c>null</c>.</summary>
        public double? Constant { get; }

        /// <summary>Имена кнопок, на которые ссылается формула.</summary>
        public IReadOnlyCollection<string> ReferencedKnobs => _names;

        /// <summary>JToken — уже разобранный JSON: число или строка. Массив, объект и прочее дают <c>null</c>.</summary>
        public static IsfLoopFormula? Compile(JToken? token)
        {
            if (token is null) return null;
            try
            {
                switch (token.Type)
                {
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        var number = token.Value<double>();
                        // The negated comparison also rejects NaN, since every comparison with NaN
                        // is false.
                        if (!(number >= MinPeriod) || double.IsInfinity(number))
                            return null;
                        return new IsfLoopFormula(
                            _ => number, new HashSet<string>(StringComparer.Ordinal), number);
                    case JTokenType.String:
                        // A JSON string goes through the text overload.
                        return Compile(token.Value<string?>());
                    default:
                        return null;
                }
            }
            catch { return null; }
        }

        /// <summary>Строка вроде <c>"SPEED*4"</c> или константа <c>"4"</c>; пустая строка или ошибка разбора дают <c>null</c>.</summary>
        public static IsfLoopFormula? Compile(string? source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return null;
            try
            {
                var names = new HashSet<string>(StringComparer.Ordinal);
                var parser = new Parser(Tokenize(source!), names);
                var root = parser.Parse();
                double? constant = null;
                if (names.Count == 0)
                {
                    // Формула без кнопок считается один раз, её значение кешируется как константа.
                    var c = Normalize(SafeEval(root, _ => double.NaN));
                    // Normalize has already turned bad results into 0: "0.005" or "1/0" (infinity)
                    // both make Compile return null.
                    if (c <= 0) return null;
                    constant = c;
                }
                // The root closure is kept even for constants, so Period recomputes the value
                // rather than reading Constant.
                return new IsfLoopFormula(root, names, constant);
            }
            catch { return null; }
        }

        /// <summary>
        /// With the lookup returning SPEED = 0.5, "SPEED*4" gives 2, while SPEED = -1 gives -4,
        /// which is normalized to 0.
        /// </summary>
        public double Period(Func<string, double> knob) => Normalize(SafeEval(_eval, knob));

        /// <summary>Исключение при вычислении даёт 0.</summary>
        private static double SafeEval(Func<Func<string, double>, double> f, Func<string, double> knob)
        {
            try { return f(knob); }
            catch { return 0.0; }
        }

        private static double Normalize(double p) =>
            double.IsNaN(p) || double.IsInfinity(p) || p < MinPeriod ? 0.0 : p;

        /// <summary>Наименьшее общее кратное двух положительных вещественных; перебираются до 64 кратных, иначе 0.</summary>
        public static double Lcm(double a, double b)
        {
            if (!(a > 0) || !(b > 0)) return 0;
            for (var k = 1; k <= 64; k++)
            {
                // For a = 1.5 and b = 2, the ratios for k = 1, 2 and 3 are 0.75, 1.5 and 2.25; k =
                // 4 gives 3, so the result is 6.
                var ratio = k * a / b;
                // The tolerance scales with the ratio but is never tighter than 1e-6 absolute.
                if (Math.Abs(ratio - Math.Round(ratio)) < 1e-6 * Math.Max(1.0, ratio))
                    return k * a;
            }
            return 0;
        }

        #region Tокензирование/разбор

        /// <summary>
        /// Tokenize sets exactly one of Number, Id or Op on each token.
        /// </summary>
        private readonly struct Token
        {
            public Token(double? number, string? id, string? op) { Number = number; Id = id; Op = op; }
            public double? Number { get; }
            public string? Id { get; }
            public string? Op { get; }
        }

        private static readonly string[] TwoCharOps = { "<=", ">=", "==", "!=", "&&", "||" };

        private static List<Token> Tokenize(string src)
        {
            var toks = new List<Token>();
            int i = 0;
            while (i < src.Length)
            {
                char c = src[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                // A number may start with a dot followed by a digit, as in ".5"; a lone "." falls
                // through and throws.
                if (char.IsDigit(c) || (c == '.' && i + 1 < src.Length && char.IsDigit(src[i + 1])))
                {
                    int s = i;
                    while (i < src.Length && char.IsDigit(src[i])) i++;
                    if (i < src.Length && src[i] == '.') { i++; while (i < src.Length && char.IsDigit(src[i])) i++; }
                    // The exponent is consumed only when digits follow, so for "2e" the position
                    // is restored and "e" is scanned next as an identifier.
                    if (i < src.Length && (src[i] == 'e' || src[i] == 'E'))
                    {
                        int save = i++;
                        if (i < src.Length && (src[i] == '+' || src[i] == '-')) i++;
                        if (i < src.Length && char.IsDigit(src[i])) { while (i < src.Length && char.IsDigit(src[i])) i++; }
                        else i = save;
                    }
                    // Invariant culture keeps "." as the decimal point whatever the machine's
                    // locale.
                    toks.Add(new Token(double.Parse(src.Substring(s, i - s), NumberStyles.Float, CultureInfo.InvariantCulture), null, null));
                    continue;
                }
                // Identifiers cover both knob names and function names; Primary later tells them
                // apart by a following "(".
                if (char.IsLetter(c) || c == '_')
                {
                    int s = i;
                    while (i < src.Length && (char.IsLetterOrDigit(src[i]) || src[i] == '_')) i++;
                    toks.Add(new Token(null, src.Substring(s, i - s), null));
                    continue;
                }
                if (i + 1 < src.Length && Array.IndexOf(TwoCharOps, src.Substring(i, 2)) >= 0)
                {
                    toks.Add(new Token(null, null, src.Substring(i, 2)));
                    i += 2;
                    continue;
                }
                if (OneCharOps.IndexOf(c) >= 0)
                {
                    toks.Add(new Token(null, null, c.ToString()));
                    i++;
                    continue;
                }
                // The exception propagates to Compile, which returns null.
                throw new FormatException("LS_LOOP: не разобрать «" + src.Substring(i) + "»");
            }
            return toks;
        }

        /// <summary>
        /// Рекурсивный спуск: тернарный оператор ?:, логические || и &amp;&amp;, сравнения,
        /// сложение и вычитание, умножение и деление, унарные - и !, вызовы функций.
        /// </summary>
        private sealed class Parser
        {
            private readonly List<Token> _tk;
            private readonly HashSet<string> _names;
            /// <summary>
            /// Shared cursor into _tk; each rule consumes its tokens and leaves the cursor just
            /// past them.
            /// </summary>
            private int _i;

            public Parser(List<Token> tk, HashSet<string> names) { _tk = tk; _names = names; }

            public Func<Func<string, double>, double> Parse()
            {
                var root = Ternary();
                // Rejects trailing tokens, so "1 2" fails instead of silently ignoring the 2.
                if (_i < _tk.Count) throw new FormatException("LS_LOOP: лишнее в конце");
                return root;
            }

            /// <summary>
            /// Truthiness rule: any non-zero, non-NaN value is true. Logical and comparison
            /// operators produce 1.0 or 0.0.
            /// </summary>
            private static bool T(double x) => x != 0 && !double.IsNaN(x);

            private bool Peek(string op) => _i < _tk.Count && _tk[_i].Op == op;

            private void Eat(string op)
            {
                if (!Peek(op)) throw new FormatException("LS_LOOP: ждал «" + op + "»");
                _i++;
            }

            /// <summary>
            /// Right-associative: "a ? b : c ? d : e" means a ? b : (c ? d : e). At run time only
            /// the chosen branch is evaluated.
            /// </summary>
            private Func<Func<string, double>, double> Ternary()
            {
                var c = Or();
                if (!Peek("?")) return c;
                _i++;
                var t = Ternary();
                Eat(":");
                var e = Ternary();
                return V => T(c(V)) ? t(V) : e(V);
            }

            private Func<Func<string, double>, double> Or()
            {
                var l = And();
                // Copying l into a is needed because lambdas capture variables, not values;
                // capturing l itself would make the new closure call itself forever. The C# ||
                // also skips the right side when the left is true.
                while (Peek("||")) { _i++; var r = And(); var a = l; l = V => (T(a(V)) || T(r(V))) ? 1.0 : 0.0; }
                return l;
            }

            private Func<Func<string, double>, double> And()
            {
                var l = Compare();
                // Same capture rule as in Or; the right side is skipped when the left is false.
                while (Peek("&&")) { _i++; var r = Compare(); var a = l; l = V => (T(a(V)) && T(r(V))) ? 1.0 : 0.0; }
                return l;
            }

            private Func<Func<string, double>, double> Compare()
            {
                var l = Add();
                while (_i < _tk.Count)
                {
                    // Comparisons chain left to right: "1<2<3" becomes (1<2)<3, that is 1<3,
                    // giving 1. Equality uses an absolute tolerance of 1e-9.
                    Func<double, double, bool>? f = _tk[_i].Op switch
                    {
                        "<"  => (x, y) => x <  y,
                        "<=" => (x, y) => x <= y,
                        ">"  => (x, y) => x >  y,
                        ">=" => (x, y) => x >= y,
                        "==" => (x, y) => Math.Abs(x - y) < 1e-9,
                        "!=" => (x, y) => !(Math.Abs(x - y) < 1e-9),
                        _    => null
                    };
                    if (f == null) break;
                    _i++;
                    var r = Add();
                    var a = l;
                    var op = f;
                    l = V => op(a(V), r(V)) ? 1.0 : 0.0;
                }
                return l;
            }

            private Func<Func<string, double>, double> Add()
            {
                var l = Mul();
                while (Peek("+") || Peek("-"))
                {
                    // Left-associative, so "8-2-1" gives 5.
                    bool sub = _tk[_i++].Op == "-";
                    var r = Mul();
                    var a = l;
                    l = sub ? V => a(V) - r(V) : V => a(V) + r(V);
                }
                return l;
            }

            private Func<Func<string, double>, double> Mul()
            {
                var l = Unary();
                while (Peek("*") || Peek("/"))
                {
                    // Division by zero yields infinity or NaN instead of an exception, and
                    // Normalize later maps it to 0.
                    bool div = _tk[_i++].Op == "/";
                    var r = Unary();
                    var a = l;
                    l = div ? V => a(V) / r(V) : V => a(V) * r(V);
                }
                return l;
            }

            private Func<Func<string, double>, double> Unary()
            {
                // Unary operators bind tighter than "*", so "-2*3" is (-2)*3. "!0" gives 1 and
                // "--2" gives 2.
                if (Peek("-")) { _i++; var a = Unary(); return V => -a(V); }
                if (Peek("!")) { _i++; var a = Unary(); return V => T(a(V)) ? 0.0 : 1.0; }
                return Primary();
            }

            private Func<Func<string, double>, double> Primary()
            {
                if (_i >= _tk.Count) throw new FormatException("LS_LOOP: оборвалось");
                var t = _tk[_i++];
                if (t.Number.HasValue) { var n = t.Number.Value; return _ => n; }
                // Parentheses restart at Ternary, so a full expression including "?:" is allowed
                // inside.
                if (t.Op == "(") { var e = Ternary(); Eat(")"); return e; }
                if (t.Id is { } name)
                {
                    // An identifier followed by "(" is a call, and "min()" with no arguments is
                    // accepted.
                    if (Peek("("))
                    {
                        _i++;
                        var args = new List<Func<Func<string, double>, double>>();
                        if (!Peek(")"))
                        {
                            args.Add(Ternary());
                            while (Peek(",")) { _i++; args.Add(Ternary()); }
                        }
                        Eat(")");
                        return Function(name, args.ToArray());
                    }
                    // Only bare identifiers become knobs, matched case-sensitively. Repeats
                    // collapse in the set but are looked up on every evaluation.
                    _names.Add(name);
                    return V => V(name);
                }
                throw new FormatException("LS_LOOP: лишнее «" + t.Op + "»");
            }

            private static Func<Func<string, double>, double> Function(string name,
                Func<Func<string, double>, double>[] a)
            {
                // Missing arguments read as NaN, and extra arguments are never evaluated.
                double Nth(Func<string, double> V, int i) => i < a.Length ? a[i](V) : double.NaN;
                // The switch runs at parse time, so an unknown function name throws during
                // Compile. round(-2.5) gives -2, and clamp(x, lo, hi) is min(hi, max(lo, x)).
                return name switch
                {
                    "min"   => V => Math.Min(Nth(V, 0), Nth(V, 1)),
                    "max"   => V => Math.Max(Nth(V, 0), Nth(V, 1)),
                    "floor" => V => Math.Floor(Nth(V, 0)),
                    "ceil"  => V => Math.Ceiling(Nth(V, 0)),
                    "abs"   => V => Math.Abs(Nth(V, 0)),
                    "round" => V => Math.Floor(Nth(V, 0) + 0.5),
                    "fract" => V => { double x = Nth(V, 0); return x - Math.Floor(x); },
                    "clamp" => V => Math.Min(Nth(V, 2), Math.Max(Nth(V, 1), Nth(V, 0))),
                    "lcm"   => V => IsfLoopFormula.Lcm(Nth(V, 0), Nth(V, 1)),
                    _       => throw new FormatException("LS_LOOP: нет функции " + name)
                };
            }
        }

        #endregion
    }
}
