/*
 * Works out, for each non-audio ISF input, whether its value can still reach the shader's output
 * once every audio-derived value is taken to be zero or false. The source is stripped of comments
 * and lexed. It is then parsed into a loose syntax tree in which #define macros become globals or
 * functions, and spans that do not parse become Opaque lists of identifiers. Analyzer renames
 * function locals apart and collects every write. It finds, by shrinking fixpoints, the variables
 * and functions that are audio-zero and the variables that are false. It then records each read
 * with a Dead, Suppressed or Live context and the name it flows into, and raises statuses to a
 * fixpoint. Mark drives this pipeline and turns Dead into SoundByCode, and Suppressed into
 * SilentModeByCode when the input's wording names a silent mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ISFLibrary
{
    /// <summary>
    /// Stateless entry points: every call builds its own token stream, parse tree, Env and
    /// Analyzer, and the only static state is read-only name tables.
    /// </summary>
    public static class IsfSoundKnobAnalysis
    {
        /// <summary>
        /// The levels are ordered so Math.Min and comparisons can combine them. Dead means a read
        /// cannot reach the output once audio values are zero, and Live means it can. Suppressed
        /// lies between and is produced only where a factor of the form x minus an audio zero
        /// scales the value.
        /// </summary>
        public const int Dead = 0;
        public const int Suppressed = 1;
        public const int Live = 2;

        /// <summary>
        /// Host-provided scalars read as zero. Each is added to Env only when an audio mode is set
        /// and no declared input already uses that name.
        /// </summary>
        private static readonly string[] HostZeroScalars = { "RMS", "PEAK", "BEAT", "BPM" };
        /// <summary>
        /// Host-provided flags read as false, under the same two conditions as the zero scalars.
        /// </summary>
        private static readonly string[] HostFalseBools = { "HAS_AUDIO", "HAS_AUDIO_BANDS" };
        /// <summary>
        /// Host sampler names whose texture reads count as zero, added under the same two
        /// conditions.
        /// </summary>
        private static readonly string[] HostAudioSamplers = { "audioSpectrum", "audioWave", "audioBands" };
        /// <summary>
        /// Lower-case phrases in several languages, matched as substrings against an input's label
        /// and hint. A match lets a Suppressed input be flagged as a silent-mode control.
        /// </summary>
        private static readonly string[] SilentModeWords =
        {
            "idle", "without sound", "no sound", "silence", "silent", "without music",
            "без звука", "тишин", "без музыки", "无声", "無聲", "静音", "靜音", "senza suono", "in silenzio"
        };

        public static void Mark(ISFAttributes attr, string code)
        {
            // With no inputs there is nothing to flag or reset.
            if (attr?.INPUTS == null) return;
            // Both flags are cleared on every input before any analysis, so an empty code string,
            // a null result or a thrown exception leaves inputs unflagged rather than keeping an
            // earlier call's answer.
            foreach (var c in attr.INPUTS) { if (c != null) { c.SoundByCode = false; c.SilentModeByCode = false; } }
            if (string.IsNullOrEmpty(code)) return;
            // Any exception from tokenizing, parsing or analysis is swallowed here, leaving the
            // flags as just cleared.
            try
            {
                // Null means the shader has no zero source at all. Otherwise the map holds entries
                // only for declared inputs the code mentions, and inputs missing from it keep both
                // flags false.
                var status = Analyze(attr, code);
                if (status == null) return;
                foreach (var inp in attr.INPUTS)
                {
                    // Inputs whose TYPE IsAudio accepts are themselves zero sources, so they are
                    // never flagged.
                    if (inp?.NAME == null || IsfInputTypes.IsAudio(inp.TYPE)) continue;
                    if (!status.TryGetValue(inp.NAME, out int st)) continue;
                    // A Live input gets neither flag. A Suppressed input is flagged only when its
                    // label or hint reads as a silent-mode setting.
                    if (st == Dead) inp.SoundByCode = true;
                    else if (st == Suppressed && DescribesSilentMode(inp)) inp.SilentModeByCode = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the Env of zero sources from the inputs and attributes, parses and analyses the
        /// code, and returns a status per declared input that the code mentions.
        /// </summary>
        public static Dictionary<string, int> Analyze(ISFAttributes attr, string code)
        {
            var inputs = attr.INPUTS ?? Array.Empty<ISFInput>();
            // Names are compared ordinally, as in every set used here, so RMS and rms are
            // different names.
            var declared = new HashSet<string>(inputs.Where(i => i?.NAME != null).Select(i => i.NAME), StringComparer.Ordinal);
            // Audio-type inputs count as samplers whatever the audio mode, so texture reads from
            // them are zero.
            var env = new Env();
            foreach (var inp in inputs)
                if (inp?.NAME != null && IsfInputTypes.IsAudio(inp.TYPE)) env.AudioSamplers.Add(inp.NAME);
            // Host names join only when GetAudioMode() differs from its default value, and a
            // declared input of the same name shadows the host meaning.
            if (attr.GetAudioMode() != default)
            {
                foreach (var n in HostZeroScalars) if (!declared.Contains(n)) env.ZeroScalars.Add(n);
                foreach (var n in HostFalseBools) if (!declared.Contains(n)) env.FalseBools.Add(n);
                foreach (var n in HostAudioSamplers) if (!declared.Contains(n)) env.AudioSamplers.Add(n);
            }
            // When UsesHits() is true, LS_HITS is sampled as audio and every element of LS_HIT_N
            // and LS_HIT_N2 reads as zero.
            if (attr.UsesHits())
            {
                env.AudioSamplers.Add("LS_HITS");
                env.ZeroArrays.Add("LS_HIT_N");
                env.ZeroArrays.Add("LS_HIT_N2");
            }
            // With no sampler, scalar or array to treat as zero, null is returned without parsing;
            // FalseBools is not part of this test.
            if (env.AudioSamplers.Count == 0 && env.ZeroScalars.Count == 0 && env.ZeroArrays.Count == 0) return null;
            // Parsing does not fail on malformed statements: they become Opaque nodes whose
            // identifiers are later treated as flowing to the output.
            var prog = Parser.ParseProgram(Tokenizer.Tokenize(code));
            var analyzer = new Analyzer(env, prog);
            // Run fills Mentioned and the solved statuses read below.
            analyzer.Run();
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only declared input names are reported, and only those the Analyzer saw read,
            // declared or assigned. Function locals carry an @ suffix after scoping, so they
            // cannot answer for an input name.
            foreach (var name in declared)
                if (analyzer.Mentioned.Contains(name)) result[name] = analyzer.StatusOf(name);
            return result;
        }

        /// <summary>
        /// Joins LABEL and LsHint with a space and lower-cases them invariantly, treating null as
        /// empty. Returns true at the first phrase found as a substring, so silent also matches
        /// inside silently.
        /// </summary>
        public static bool DescribesSilentMode(ISFInput inp)
        {
            string text = ((inp.LABEL ?? string.Empty) + " " + (inp.LsHint ?? string.Empty)).ToLowerInvariant();
            foreach (var word in SilentModeWords)
                if (text.Contains(word)) return true;
            return false;
        }

        /// <summary>
        /// Sentinel targets that begin with a control character, which the lexer never puts in an
        /// identifier, so they cannot equal a shader name. Root stands for output or control flow,
        /// and Discard for a value nobody uses.
        /// </summary>
        private const string Root = "\u0001root";
        private const string Discard = "\u0001discard";
        /// <summary>
        /// Identifiers include keywords and type names; numbers keep their raw text including
        /// suffixes; every other character or operator sequence is an Op.
        /// </summary>
        internal enum TokKind { Ident, Number, Op }
        /// <summary>
        /// Is matches Op tokens only, by exact text, so identifiers and numbers never match it.
        /// </summary>
        internal readonly struct Tok
        {
            public readonly TokKind Kind;
            public readonly string Text;
            public readonly int Line;
            public Tok(TokKind kind, string text, int line) { Kind = kind; Text = text; Line = line; }
            public bool Is(string s) => Kind == TokKind.Op && Text == s;
            public override string ToString() => Text;
        }

        /// <summary>
        /// A captured #define: its name, its parameter names (null for an object-like macro,
        /// possibly empty for a function-like one) and the lexed replacement tokens.
        /// </summary>
        internal sealed class Directive
        {
            public string Name = "";
            public List<string> Params = null;
            public List<Tok> Body = new List<Tok>();
        }

        /// <summary>
        /// Code tokens and defines are kept apart because directive lines are removed from the
        /// token flow.
        /// </summary>
        internal sealed class TokenStream
        {
            public readonly List<Tok> Tokens = new List<Tok>();
            public readonly List<Directive> Defines = new List<Directive>();
        }

        internal static class Tokenizer
        {
            /// <summary>
            /// Comments are stripped before backslash continuations are joined. Each produced line,
            /// including the empty placeholders for continued lines, advances lineNo, so token line
            /// numbers follow the source lines.
            /// </summary>
            public static TokenStream Tokenize(string src)
            {
                var ts = new TokenStream();
                var lines = JoinContinuations(StripComments(src).Split('\n'));
                int lineNo = 0;
                foreach (string raw in lines)
                {
                    lineNo++;
                    string line = raw.TrimEnd('\r');
                    string trimmed = line.TrimStart();
                    // Every line whose first non-blank character is # is withheld from the tokens.
                    // Only #define lines are kept, and other directives are dropped, so code under
                    // both sides of an #if is lexed.
                    if (trimmed.StartsWith("#", StringComparison.Ordinal))
                    {
                        var d = ParseDefine(trimmed, lineNo);
                        if (d != null) ts.Defines.Add(d);
                        continue;
                    }
                    Lex(line, lineNo, ts.Tokens);
                }
                return ts;
            }

            /// <summary>
            /// Accepts '#', optional blanks, 'define', at least one whitespace character, then a
            /// name. As in C, a '(' directly after the name makes a function-like macro, while
            /// '#define N (1)' stays object-like with body '(1)'.
            /// </summary>
            private static Directive ParseDefine(string line, int lineNo)
            {
                string s = line.Substring(1).TrimStart();
                if (!s.StartsWith("define", StringComparison.Ordinal)) return null;
                s = s.Substring(6);
                // Rejects words that only start with define: '#defined X' leaves 'd' here and
                // returns null.
                if (s.Length == 0 || !char.IsWhiteSpace(s[0])) return null;
                s = s.TrimStart();
                int i = 0;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                if (i == 0) return null;
                var d = new Directive { Name = s.Substring(0, i) };
                string rest = s.Substring(i);
                if (rest.StartsWith("(", StringComparison.Ordinal))
                {
                    // The first ')' ends the list; without one the whole define is dropped.
                    int close = rest.IndexOf(')');
                    if (close < 0) return null;
                    // Blank entries are removed. Example: '(a, b )' gives [a, b], and '()' gives
                    // an empty list, which still makes a zero-parameter function.
                    d.Params = rest.Substring(1, close - 1).Split(',')
                        .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                    rest = rest.Substring(close + 1);
                }
                Lex(rest, lineNo, d.Body);
                return d;
            }

            /// <summary>
            /// A line ending in a backslash is buffered with the backslash replaced by a space, and
            /// an empty string stands in for it. The joined text lands at the index of the last
            /// physical line. Example: lines 'a \' and 'b' give '' and 'a  b'.
            /// </summary>
            private static List<string> JoinContinuations(string[] lines)
            {
                var result = new List<string>();
                var cur = new System.Text.StringBuilder();
                foreach (var raw in lines)
                {
                    string line = raw.TrimEnd('\r');
                    if (line.EndsWith("\\", StringComparison.Ordinal))
                    {
                        cur.Append(line, 0, line.Length - 1).Append(' ');
                        result.Add(string.Empty);
                    }
                    else
                    {
                        cur.Append(line);
                        result.Add(cur.ToString());
                        cur.Clear();
                    }
                }
                // Text that ends with a backslash on the final line is still flushed, so it is not
                // lost.
                if (cur.Length > 0) result.Add(cur.ToString());
                return result;
            }

            private static string StripComments(string s)
            {
                var sb = new System.Text.StringBuilder(s.Length);
                int i = 0;
                while (i < s.Length)
                {
                    if (i + 1 < s.Length && s[i] == '/' && s[i + 1] == '/')
                    {
                        while (i < s.Length && s[i] != '\n') i++;
                        continue;
                    }
                    if (i + 1 < s.Length && s[i] == '/' && s[i + 1] == '*')
                    {
                        i += 2;
                        while (i + 1 < s.Length && !(s[i] == '*' && s[i + 1] == '/'))
                        {
                            if (s[i] == '\n') sb.Append('\n');
                            i++;
                        }
                        i += 2;
                        sb.Append(' ');
                        continue;
                    }
                    sb.Append(s[i]);
                    i++;
                }
                return sb.ToString();
            }

            /// <summary>
            /// Lex tries three-character operators, then two-character ones, before falling back to
            /// one character. So '&lt;&lt;=' is one token, and 'a+++b' lexes as a, '++', '+', b.
            /// </summary>
            private static readonly string[] Ops3 = { "<<=", ">>=" };
            private static readonly string[] Ops2 =
            {
                "++", "--", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=",
                "==", "!=", "<=", ">=", "&&", "||", "^^", "<<", ">>"
            };

            /// <summary>
            /// Splits one line into identifiers, numbers and operators. Any other character, such
            /// as '.', '?', '#' or an unknown symbol, becomes a one-character Op token.
            /// </summary>
            private static void Lex(string s, int line, List<Tok> into)
            {
                int i = 0;
                while (i < s.Length)
                {
                    char ch = s[i];
                    if (char.IsWhiteSpace(ch)) { i++; continue; }
                    // Identifiers start with a letter or underscore and continue with letters,
                    // digits and underscores, so no token ever contains '@' or a control
                    // character.
                    if (char.IsLetter(ch) || ch == '_')
                    {
                        int start = i;
                        while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                        into.Add(new Tok(TokKind.Ident, s.Substring(start, i - start), line));
                        continue;
                    }
                    // A number starts with a digit, or with '.' followed by a digit. So '.5' is a
                    // number, while 'v.x' lexes as identifier, operator, identifier.
                    if (char.IsDigit(ch) || (ch == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                    {
                        int start = i;
                        // Hex literals take every following hex digit. Example: '0x1Au' gives
                        // digits 1A, and the suffix loop below then takes the 'u'.
                        if (ch == '0' && i + 1 < s.Length && (s[i + 1] == 'x' || s[i + 1] == 'X'))
                        {
                            i += 2;
                            while (i < s.Length && Uri.IsHexDigit(s[i])) i++;
                        }
                        else
                        {
                            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                            // An exponent is kept only when digits follow the optional sign.
                            // '2.5e-3' is one token, while '1e' backs up so that 'e' starts an
                            // identifier.
                            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
                            {
                                int save = i++;
                                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                                if (i < s.Length && char.IsDigit(s[i]))
                                    while (i < s.Length && char.IsDigit(s[i])) i++;
                                else
                                    i = save;
                            }
                        }
                        // Trailing u, U, f, F, l and L are taken as suffixes after either form,
                        // e.g. '1.0f' or '1.0lf'.
                        while (i < s.Length && (s[i] == 'u' || s[i] == 'U' || s[i] == 'f' || s[i] == 'F' || s[i] == 'l' || s[i] == 'L'))
                            i++;
                        into.Add(new Tok(TokKind.Number, s.Substring(start, i - start), line));
                        continue;
                    }
                    string op = null;
                    // The bounds check ensures three, then two, characters remain before the
                    // substring is taken.
                    if (i + 2 < s.Length) { var c3 = s.Substring(i, 3); if (Array.IndexOf(Ops3, c3) >= 0) op = c3; }
                    if (op == null && i + 1 < s.Length) { var c2 = s.Substring(i, 2); if (Array.IndexOf(Ops2, c2) >= 0) op = c2; }
                    if (op == null) op = ch.ToString();
                    into.Add(new Tok(TokKind.Op, op, line));
                    i += op.Length;
                }
            }
        }

        /// <summary>
        /// Expression nodes are mutable: scoping later rewrites Id and Opaque names in place.
        /// </summary>
        internal abstract class Node { }
        /// <summary>
        /// Value is null when the number text fails to parse. true and false are stored as 1 and 0
        /// with IsBool set, which keeps them out of every numeric zero check.
        /// </summary>
        internal sealed class Lit : Node { public double? Value; public bool IsBool; public Lit(double? v, bool isBool = false) { Value = v; IsBool = isBool; } }
        internal sealed class Id : Node { public string Name; public Id(string n) { Name = n; } }
        /// <summary>
        /// Name is set for plain calls and constructors. A method call such as v.length() has a
        /// null Name and its receiver in Callee, as a Member.
        /// </summary>
        internal sealed class Call : Node
        {
            public string Name;
            public Node Callee;
            public List<Node> Args = new List<Node>();
        }
        /// <summary>
        /// Idx is null for an empty subscript such as a[].
        /// </summary>
        internal sealed class Index : Node { public Node Base, Idx; public Index(Node b, Node i) { Base = b; Idx = i; } }
        internal sealed class Member : Node { public Node Base; public string Field; public Member(Node b, string f) { Base = b; Field = f; } }
        /// <summary>
        /// Postfix tells x++ from ++x; analysis treats both alike.
        /// </summary>
        internal sealed class Unary : Node { public string Op; public Node X; public bool Postfix; public Unary(string op, Node x, bool post) { Op = op; X = x; Postfix = post; } }
        internal sealed class Bin : Node { public string Op; public Node L, R; public Bin(string op, Node l, Node r) { Op = op; L = l; R = r; } }
        internal sealed class Tern : Node { public Node C, A, B; public Tern(Node c, Node a, Node b) { C = c; A = a; B = b; } }
        internal sealed class Assign : Node { public string Op; public Node Lhs, Rhs; public Assign(string op, Node l, Node r) { Op = op; Lhs = l; Rhs = r; } }
        /// <summary>
        /// A comma expression, whose value is its last item.
        /// </summary>
        internal sealed class Seq : Node { public List<Node> Items = new List<Node>(); }
        /// <summary>
        /// Stands for tokens that did not parse. Only their identifiers are kept, in order, and
        /// each is later treated as flowing to the output.
        /// </summary>
        internal sealed class Opaque : Node { public List<string> Names = new List<string>(); }

        internal abstract class Stmt { }
        internal sealed class ExprStmt : Stmt { public Node E; public ExprStmt(Node e) { E = e; } }
        /// <summary>
        /// One entry per declarator, with Init null when there is no initializer. Also used for
        /// #define constants and for declarators after a struct body.
        /// </summary>
        internal sealed class DeclStmt : Stmt { public List<(string Name, Node Init)> Vars = new List<(string, Node)>(); }
        /// <summary>
        /// Also represents a switch, with the scrutinee as Cond and the whole body as Then.
        /// </summary>
        internal sealed class IfStmt : Stmt { public Node Cond; public Stmt Then, Else; }
        /// <summary>
        /// Covers for, while and do-while. The last two have no Init or Step, and whether the body
        /// runs before the condition is not recorded.
        /// </summary>
        internal sealed class LoopStmt : Stmt { public Stmt Init; public Node Cond, Step; public Stmt Body; }
        internal sealed class ReturnStmt : Stmt { public Node E; }
        internal sealed class BlockStmt : Stmt { public List<Stmt> Items = new List<Stmt>(); }
        internal sealed class EmptyStmt : Stmt { }
        /// <summary>
        /// IsIn defaults to true. ParseParams sets out to IsOut only and inout to both, and #define
        /// parameters keep the default.
        /// </summary>
        internal sealed class Param { public string Name = ""; public bool IsOut, IsIn = true; }
        /// <summary>
        /// IsVoid is set only when the return type token is exactly void; #define functions are
        /// never void.
        /// </summary>
        internal sealed class FuncDef
        {
            public string Name = "";
            public bool IsVoid;
            public List<Param> Params = new List<Param>();
            public BlockStmt Body = new BlockStmt();
        }
        /// <summary>
        /// Funcs maps a name to all its overloads, #define functions first, then code definitions
        /// in order. Globals holds top-level declarations and statements, with #define constants
        /// first.
        /// </summary>
        internal sealed class Program
        {
            public readonly Dictionary<string, List<FuncDef>> Funcs = new Dictionary<string, List<FuncDef>>(StringComparer.Ordinal);
            public readonly List<Stmt> Globals = new List<Stmt>();
        }

        /// <summary>
        /// Recursive descent over a window [_p, _end) of a shared token list. Bracketed ranges get
        /// their own sub-parser, so a block or header can never be read past its closing bracket.
        /// </summary>
        internal sealed class Parser
        {
            private readonly List<Tok> _t;
            private int _p;
            /// <summary>
            /// _end bounds every lookahead. Peek past it returns an Op token with text '\0', which
            /// no check matches.
            /// </summary>
            private readonly int _end;

            /// <summary>
            /// Words skipped before a declaration's type and ignored when collecting parameter
            /// names.
            /// </summary>
            private static readonly HashSet<string> Qualifiers = new HashSet<string>(StringComparer.Ordinal)
            {
                "const", "uniform", "in", "out", "inout", "highp", "mediump", "lowp", "flat",
                "smooth", "noperspective", "centroid", "invariant", "precise", "varying",
                "attribute", "buffer", "shared", "coherent", "volatile", "restrict", "readonly",
                "writeonly", "static"
            };
            /// <summary>
            /// Operators that make ParseAssign build an Assign node; compound forms are kept by
            /// text for DefIsZero.
            /// </summary>
            private static readonly HashSet<string> AssignOps = new HashSet<string>(StringComparer.Ordinal)
            {
                "=", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "<<=", ">>="
            };

            private Parser(List<Tok> t, int start, int end) { _t = t; _p = start; _end = end; }

            /// <summary>
            /// Defines are turned into Program entries before the code is parsed. Macro bodies are
            /// parsed as expressions and are never expanded at their use sites, so a macro name is
            /// analysed as a variable or a function.
            /// </summary>
            public static Program ParseProgram(TokenStream ts)
            {
                var prog = new Program();
                foreach (var d in ts.Defines)
                {
                    // A define with no body produces no entry.
                    if (d.Body.Count == 0) continue;
                    var expr = ParseExpressionTokens(d.Body);
                    if (d.Params != null)
                    {
                        var f = new FuncDef { Name = d.Name, IsVoid = false };
                        foreach (var p in d.Params) f.Params.Add(new Param { Name = p });
                        f.Body.Items.Add(new ReturnStmt { E = expr });
                        AddFunc(prog, f);
                    }
                    else
                    {
                        var ds = new DeclStmt();
                        ds.Vars.Add((d.Name, expr));
                        prog.Globals.Add(ds);
                    }
                }
                var p2 = new Parser(ts.Tokens, 0, ts.Tokens.Count);
                p2.ParseTopLevel(prog);
                return prog;
            }

            private static void AddFunc(Program prog, FuncDef f)
            {
                if (!prog.Funcs.TryGetValue(f.Name, out var list)) prog.Funcs[f.Name] = list = new List<FuncDef>();
                list.Add(f);
            }

            /// <summary>
            /// Parses the whole list as one expression. Trailing tokens or a ParseError turn the
            /// whole list into an Opaque, never a partial tree.
            /// </summary>
            internal static Node ParseExpressionTokens(List<Tok> toks)
            {
                var p = new Parser(toks, 0, toks.Count);
                try
                {
                    var n = p.ParseExpr();
                    if (p._p != p._end) return OpaqueOf(toks, 0, toks.Count);
                    return n;
                }
                catch (ParseError) { return OpaqueOf(toks, 0, toks.Count); }
            }

            private bool AtEnd => _p >= _end;
            private Tok Peek(int k = 0) => _p + k < _end ? _t[_p + k] : new Tok(TokKind.Op, "\0", -1);
            private bool PeekIs(string s, int k = 0) => _p + k < _end && _t[_p + k].Is(s);
            /// <summary>
            /// Next and Expect throw ParseError instead of reading past _end or accepting the wrong
            /// token; callers catch it to fall back to Opaque.
            /// </summary>
            private Tok Next() { if (_p >= _end) throw new ParseError(); return _t[_p++]; }
            private void Expect(string s) { if (!PeekIs(s)) throw new ParseError(); _p++; }

            /// <summary>
            /// Counts only the one bracket pair asked for, starting at openPos, which should hold
            /// the opener, and returns the matching closer's index or -1. Example: tokens '( a ( b
            /// ) )' scanned from 0 give 5.
            /// </summary>
            private int MatchClose(int openPos, string open, string close)
            {
                int depth = 0;
                for (int i = openPos; i < _end; i++)
                {
                    if (_t[i].Is(open)) depth++;
                    else if (_t[i].Is(close)) { depth--; if (depth == 0) return i; }
                }
                return -1;
            }

            /// <summary>
            /// Returns the first ';' at depth zero, the first closer with no opener after from, or
            /// _end. Stopping at an unmatched closer keeps a statement inside its block. Example:
            /// in 'f ( a ; b ) ; c' from 0 it returns 6.
            /// </summary>
            private int FindSemicolon(int from)
            {
                int depth = 0;
                for (int i = from; i < _end; i++)
                {
                    var t = _t[i];
                    if (t.Is("(") || t.Is("[") || t.Is("{")) { depth++; continue; }
                    if (t.Is(")") || t.Is("]") || t.Is("}")) { if (depth == 0) return i; depth--; continue; }
                    if (t.Is(";") && depth == 0) return i;
                }
                return _end;
            }

            /// <summary>
            /// layout(...) is skipped as one unit, and an unmatched '(' after layout raises
            /// ParseError.
            /// </summary>
            private void SkipQualifiers()
            {
                while (!AtEnd)
                {
                    var t = Peek();
                    if (t.Kind == TokKind.Ident && Qualifiers.Contains(t.Text)) { _p++; continue; }
                    if (t.Kind == TokKind.Ident && t.Text == "layout" && PeekIs("(", 1))
                    {
                        int close = MatchClose(_p + 1, "(", ")");
                        if (close < 0) throw new ParseError();
                        _p = close + 1;
                        continue;
                    }
                    break;
                }
            }

            /// <summary>
            /// Each top-level item is tried from its start token. Precision statements are skipped
            /// and struct blocks yield only their trailing declarators. Ident Ident '(' after
            /// qualifiers is a function definition or prototype, and anything else is parsed as a
            /// statement.
            /// </summary>
            private void ParseTopLevel(Program prog)
            {
                while (!AtEnd)
                {
                    int start = _p;
                    try
                    {
                        if (PeekIs(";")) { _p++; continue; }
                        var t = Peek();
                        // 'precision mediump float;' carries no uses, so it is skipped through its
                        // ';'.
                        if (t.Kind == TokKind.Ident && t.Text == "precision") { _p = FindSemicolon(_p) + 1; continue; }
                        // For 'struct S { ... } a, b;' every identifier between '}' and ';' is
                        // recorded as a global with no initializer, here a and b; the members are
                        // skipped. Without a matching '}' the remaining tokens are dropped and
                        // parsing ends.
                        if (t.Kind == TokKind.Ident && t.Text == "struct")
                        {
                            int brace = _p;
                            while (brace < _end && !_t[brace].Is("{")) brace++;
                            int clos = MatchClose(brace, "{", "}");
                            if (clos < 0) { _p = _end; break; }
                            _p = clos + 1;
                            int semi = FindSemicolon(_p);
                            var ds = new DeclStmt();
                            for (int i = _p; i < semi; i++)
                                if (_t[i].Kind == TokKind.Ident) ds.Vars.Add((_t[i].Text, null));
                            if (ds.Vars.Count > 0) prog.Globals.Add(ds);
                            _p = semi + 1;
                            continue;
                        }
                        SkipQualifiers();
                        // Two identifiers then '(' are read as return type, name and parameter
                        // list. A prototype without a body is skipped through its ';'.
                        if (Peek().Kind == TokKind.Ident && Peek(1).Kind == TokKind.Ident && PeekIs("(", 2))
                        {
                            string retTok = Next().Text;
                            string name = Next().Text;
                            int close = MatchClose(_p, "(", ")");
                            if (close < 0) { _p = _end; break; }
                            var ps = ParseParams(_p + 1, close);
                            _p = close + 1;
                            if (PeekIs("{"))
                            {
                                int bClose = MatchClose(_p, "{", "}");
                                if (bClose < 0) { _p = _end; break; }
                                // The body is parsed by a sub-parser limited to the braces, so its
                                // errors are recovered inside it.
                                var bodyParser = new Parser(_t, _p + 1, bClose);
                                var f = new FuncDef { Name = name, IsVoid = retTok == "void", Params = ps };
                                f.Body = bodyParser.ParseBlockItems();
                                AddFunc(prog, f);
                                _p = bClose + 1;
                                continue;
                            }
                            _p = FindSemicolon(_p) + 1;
                            continue;
                        }
                        // Not a function: rewind past the skipped qualifiers so ParseStatement
                        // sees the whole declaration, qualifiers included.
                        _p = start;
                        var globalStmt = ParseStatement();
                        prog.Globals.Add(globalStmt);
                    }
                    catch (ParseError)
                    {
                        // On a ParseError the tokens up to the next depth-zero ';' become an
                        // Opaque global. Parsing resumes after it, always at least one token
                        // further, so the loop ends.
                        int semi = FindSemicolon(start);
                        prog.Globals.Add(new ExprStmt(OpaqueOf(_t, start, Math.Min(semi, _end))));
                        _p = Math.Max(semi + 1, start + 1);
                    }
                }
            }

            /// <summary>
            /// Splits the tokens between the parentheses at commas outside () and [], and keeps a
            /// parameter only when at least two non-qualifier words come before any '['; the last
            /// one is the name. Example: 'inout vec3 c, float k[2]' gives c (out and in) and k (in
            /// only), while 'void' alone gives none.
            /// </summary>
            private List<Param> ParseParams(int from, int to)
            {
                var result = new List<Param>();
                int depth = 0;
                int segStart = from;
                // Index to is visited as a final boundary without reading its token, so the last
                // segment is flushed.
                for (int i = from; i <= to; i++)
                {
                    bool boundary = i == to;
                    if (!boundary)
                    {
                        if (_t[i].Is("(") || _t[i].Is("[")) depth++;
                        else if (_t[i].Is(")") || _t[i].Is("]")) depth--;
                    }
                    if (!boundary && !(_t[i].Is(",") && depth == 0)) continue;
                    // one parameter: qualifiers then TYPE [name [array-size]]
                    var names = new List<string>();
                    bool isOut = false, isIn = true;
                    for (int j = segStart; j < i; j++)
                    {
                        var tk = _t[j];
                        if (tk.Is("[")) break;
                        if (tk.Kind != TokKind.Ident) continue;
                        if (tk.Text == "out") { isOut = true; isIn = false; }
                        else if (tk.Text == "inout") { isOut = true; isIn = true; }
                        else if (!Qualifiers.Contains(tk.Text)) names.Add(tk.Text);
                    }
                    if (names.Count >= 2)
                        result.Add(new Param { Name = names[names.Count - 1], IsOut = isOut, IsIn = isIn });
                    segStart = i + 1;
                }
                return result;
            }

            /// <summary>
            /// Parses statements until the window ends. A failing statement is rewound, and its
            /// tokens up to ';' are kept as an Opaque, so identifiers in unparseable code still
            /// count as uses.
            /// </summary>
            private BlockStmt ParseBlockItems()
            {
                var block = new BlockStmt();
                while (!AtEnd)
                {
                    int start = _p;
                    try { block.Items.Add(ParseStatement()); }
                    catch (ParseError)
                    {
                        _p = start;
                        int semi = FindSemicolon(start);
                        block.Items.Add(new ExprStmt(OpaqueOf(_t, start, Math.Min(semi, _end))));
                        // Advances past the ';' but not beyond _end, and always by at least one
                        // token.
                        _p = Math.Max(Math.Min(semi + 1, _end), start + 1);
                    }
                }
                return block;
            }

            /// <summary>
            /// Dispatches on the first token: block, control keyword, label, or else a simple
            /// statement ending at ';'.
            /// </summary>
            private Stmt ParseStatement()
            {
                var t = Peek();
                if (t.Is(";")) { _p++; return new EmptyStmt(); }
                if (t.Is("{"))
                {
                    int close = MatchClose(_p, "{", "}");
                    if (close < 0) throw new ParseError();
                    var sub = new Parser(_t, _p + 1, close);
                    var block = sub.ParseBlockItems();
                    _p = close + 1;
                    return block;
                }
                if (t.Kind == TokKind.Ident)
                {
                    switch (t.Text)
                    {
                        // else binds to the nearest if, because Then is parsed in full before else
                        // is looked for.
                        case "if":
                            _p++;
                            var cond = ParseParenExpr();
                            var iff = new IfStmt { Cond = cond, Then = ParseStatement() };
                            if (Peek().Kind == TokKind.Ident && Peek().Text == "else")
                            {
                                _p++;
                                iff.Else = ParseStatement();
                            }
                            return iff;
                        // The header is split at its two depth-zero semicolons inside the
                        // parentheses. The init is parsed as a declaration or expression, and the
                        // condition and step as expressions; any part may be empty. Example:
                        // 'for(int i=0;i<n;i++)' gives Init declaring i, Cond i<n and Step i++.
                        case "for":
                            {
                                _p++;
                                int close = MatchClose(_p, "(", ")");
                                if (close < 0) throw new ParseError();
                                var header = new Parser(_t, _p + 1, close);
                                var loop = new LoopStmt();
                                int s1 = header.FindSemicolon(header._p);
                                if (s1 > header._p)
                                    loop.Init = new Parser(_t, header._p, s1).ParseSimpleStatement();
                                // A parser bounded by close keeps the search for the second ';'
                                // inside the header; with no second ';' it returns close.
                                int s2 = new Parser(_t, s1 + 1, close).FindSemicolon(s1 + 1);
                                if (s2 > s1 + 1)
                                    loop.Cond = ParseExpressionTokens(_t.GetRange(s1 + 1, s2 - s1 - 1));
                                if (close > s2 + 1)
                                    loop.Step = ParseExpressionTokens(_t.GetRange(s2 + 1, close - s2 - 1));
                                _p = close + 1;
                                loop.Body = ParseStatement();
                                return loop;
                            }
                        case "while":
                            _p++;
                            var wc = ParseParenExpr();
                            return new LoopStmt { Cond = wc, Body = ParseStatement() };
                        case "do":
                            {
                                _p++;
                                var body = ParseStatement();
                                if (Peek().Kind != TokKind.Ident || Peek().Text != "while") throw new ParseError();
                                _p++;
                                var dc = ParseParenExpr();
                                if (PeekIs(";")) _p++;
                                return new LoopStmt { Cond = dc, Body = body };
                            }
                        // A bare return leaves E null, and CollectReturns then records that null,
                        // which keeps the function out of the zero-returning set.
                        case "return":
                            {
                                _p++;
                                int end = FindSemicolon(_p);
                                var r = new ReturnStmt();
                                if (end > _p) r.E = ParseExpressionTokens(_t.GetRange(_p, end - _p));
                                _p = end + 1;
                                return r;
                            }
                        // These carry no value and become empty statements.
                        case "break":
                        case "continue":
                        case "discard":
                            _p = FindSemicolon(_p) + 1;
                            return new EmptyStmt();
                        // The scrutinee reaches Root through the if condition, and a body under a
                        // scrutinee proven false is read as Dead.
                        case "switch":
                            {
                                _p++;
                                var scrut = ParseParenExpr();
                                var body = ParseStatement();
                                return new IfStmt { Cond = scrut, Then = body };
                            }
                        // case and default labels are skipped through the ':'; the case value is
                        // not recorded as a use.
                        case "case":
                        case "default":
                            while (!AtEnd && !PeekIs(":")) _p++;
                            _p++;
                            return new EmptyStmt();
                    }
                }
                // Anything else is a simple statement, parsed in a window ending at its ';'.
                int semi = FindSemicolon(_p);
                var p2 = new Parser(_t, _p, semi);
                var stmt = p2.ParseSimpleStatement();
                _p = Math.Min(semi + 1, _end);
                return stmt;
            }

            /// <summary>
            /// Requires '(' at the cursor and parses the enclosed tokens as one expression, which
            /// becomes Opaque if it does not parse cleanly.
            /// </summary>
            private Node ParseParenExpr()
            {
                if (!PeekIs("(")) throw new ParseError();
                int close = MatchClose(_p, "(", ")");
                if (close < 0) throw new ParseError();
                var e = ParseExpressionTokens(_t.GetRange(_p + 1, close - _p - 1));
                _p = close + 1;
                return e;
            }

            /// <summary>
            /// Tries a declaration first, Ident Ident or Ident '[...]' Ident after qualifiers;
            /// otherwise it rewinds and parses one expression. The whole window must be consumed or
            /// ParseError is thrown. Example: 'float a, b[2] = c' gives a without initializer and b
            /// initialised to c.
            /// </summary>
            private Stmt ParseSimpleStatement()
            {
                int save = _p;
                SkipQualifiers();
                if (Peek().Kind == TokKind.Ident && (Peek(1).Kind == TokKind.Ident ||
                    (PeekIs("[", 1) && IsArrayType())))
                {
                    _p++;
                    if (PeekIs("[")) { int c = MatchClose(_p, "[", "]"); if (c < 0) throw new ParseError(); _p = c + 1; }
                    var decl = new DeclStmt();
                    while (!AtEnd)
                    {
                        if (Peek().Kind != TokKind.Ident) throw new ParseError();
                        string name = Next().Text;
                        while (PeekIs("["))
                        {
                            int c = MatchClose(_p, "[", "]");
                            if (c < 0) throw new ParseError();
                            _p = c + 1;
                        }
                        Node init = null;
                        if (PeekIs("="))
                        {
                            _p++;
                            // ParseAssign stops at ',', so the comma separates declarators instead
                            // of forming a sequence.
                            init = ParseAssign();
                        }
                        decl.Vars.Add((name, init));
                        if (!PeekIs(",")) break;
                        _p++;
                    }
                    if (!AtEnd) throw new ParseError();
                    return decl;
                }
                _p = save;
                // An empty window, such as the init part of 'for(;;)' never reaching here, yields
                // an EmptyStmt when it does.
                if (AtEnd) return new EmptyStmt();
                var expr = ParseExpr();
                if (!AtEnd) throw new ParseError();
                return new ExprStmt(expr);
            }

            /// <summary>
            /// True for 'float[3] x', where ']' is followed by an identifier, but false for 'a[3] =
            /// x'.
            /// </summary>
            private bool IsArrayType()
            {
                int close = MatchClose(_p + 1, "[", "]");
                return close > 0 && close + 1 < _end && _t[close + 1].Kind == TokKind.Ident;
            }

            private Node ParseExpr()
            {
                var first = ParseAssign();
                if (!PeekIs(",")) return first;
                var seq = new Seq { Items = { first } };
                while (PeekIs(","))
                {
                    _p++;
                    seq.Items.Add(ParseAssign());
                }
                return seq;
            }

            /// <summary>
            /// Right-associative: 'a = b = c' becomes Assign(a, Assign(b, c)). The left side is any
            /// ternary and is not checked for being writable.
            /// </summary>
            private Node ParseAssign()
            {
                var lhs = ParseTernary();
                if (!AtEnd && Peek().Kind == TokKind.Op && AssignOps.Contains(Peek().Text))
                {
                    string op = Next().Text;
                    var rhs = ParseAssign();
                    return new Assign(op, lhs, rhs);
                }
                return lhs;
            }

            /// <summary>
            /// Both arms are parsed with ParseAssign, so nested ternaries group to the right.
            /// </summary>
            private Node ParseTernary()
            {
                var cond = ParseBinary(0);
                if (PeekIs("?"))
                {
                    _p++;
                    var a = ParseAssign();
                    Expect(":");
                    var b = ParseAssign();
                    return new Tern(cond, a, b);
                }
                return cond;
            }

            /// <summary>
            /// Higher numbers bind tighter. -1 marks tokens that end a binary chain, such as ')',
            /// ',', '?', ':' or an assignment operator.
            /// </summary>
            private static int Prec(string op)
            {
                switch (op)
                {
                    case "||": return 1;
                    case "^^": return 2;
                    case "&&": return 3;
                    case "|": return 4;
                    case "^": return 5;
                    case "&": return 6;
                    case "==": case "!=": return 7;
                    case "<": case "<=": case ">": case ">=": return 8;
                    case "<<": case ">>": return 9;
                    case "+": case "-": return 10;
                    case "*": case "/": case "%": return 11;
                }
                return -1;
            }

            /// <summary>
            /// Precedence climbing: the right operand is parsed at p + 1, so equal operators group
            /// left. Example: a - b - c gives Bin(-, Bin(-, a, b), c), and a + b * c gives Bin(+,
            /// a, Bin(*, b, c)).
            /// </summary>
            private Node ParseBinary(int minPrec)
            {
                var left = ParseUnary();
                while (!AtEnd && Peek().Kind == TokKind.Op)
                {
                    string op = Peek().Text;
                    int p = Prec(op);
                    if (p < 0 || p < minPrec) break;
                    _p++;
                    var right = ParseBinary(p + 1);
                    left = new Bin(op, left, right);
                }
                return left;
            }

            /// <summary>
            /// Prefix operators recurse, and postfix forms bind tighter, so -x.y becomes Unary(-,
            /// Member(x, y)).
            /// </summary>
            private Node ParseUnary()
            {
                var t = Peek();
                if (t.Kind == TokKind.Op && (t.Text == "-" || t.Text == "+" || t.Text == "!" || t.Text == "~" || t.Text == "++" || t.Text == "--"))
                {
                    _p++;
                    var x = ParseUnary();
                    return new Unary(t.Text, x, false);
                }
                return ParsePostfix(ParsePrimary());
            }

            private Node ParsePrimary()
            {
                var t = Next();
                if (t.Kind == TokKind.Number) return new Lit(ParseNumber(t.Text));
                if (t.Kind == TokKind.Ident)
                {
                    if (t.Text == "true") return new Lit(1, true);
                    if (t.Text == "false") return new Lit(0, true);
                    if (PeekIs("("))
                    {
                        var call = new Call { Name = t.Text };
                        ParseArgs(call);
                        return call;
                    }
                    // 'T[](...)' is an array constructor, recorded as a call to T.
                    if (PeekIs("[") && PeekIs("]", 1) && PeekIs("(", 2))
                    {
                        _p += 2;
                        var arrayCtor = new Call { Name = t.Text };
                        ParseArgs(arrayCtor);
                        return arrayCtor;
                    }
                    return new Id(t.Text);
                }
                // A parenthesised expression returns its inner node; no grouping node is kept.
                if (t.Is("("))
                {
                    var e = ParseExpr();
                    Expect(")");
                    return e;
                }
                throw new ParseError();
            }

            /// <summary>
            /// f() and f(void) both give no arguments. Each argument is a ParseAssign, so commas
            /// separate arguments.
            /// </summary>
            private void ParseArgs(Call call)
            {
                Expect("(");
                if (PeekIs(")")) { _p++; return; }
                if (Peek().Kind == TokKind.Ident && Peek().Text == "void" && PeekIs(")", 1)) { _p += 2; return; }
                while (true)
                {
                    call.Args.Add(ParseAssign());
                    if (!PeekIs(",")) break;
                    _p++;
                }
                Expect(")");
            }

            private Node ParsePostfix(Node n)
            {
                while (!AtEnd)
                {
                    if (PeekIs("["))
                    {
                        _p++;
                        Node idx = null;
                        if (!PeekIs("]")) idx = ParseExpr();
                        Expect("]");
                        n = new Index(n, idx);
                        continue;
                    }
                    if (PeekIs("."))
                    {
                        _p++;
                        var f = Next();
                        if (f.Kind != TokKind.Ident) throw new ParseError();
                        // A field followed by '(' is a method call; the receiver is kept in Callee
                        // and the name is left null.
                        if (PeekIs("("))
                        {
                            var mcall = new Call { Name = null, Callee = new Member(n, f.Text) };
                            ParseArgs(mcall);
                            n = mcall;
                            continue;
                        }
                        n = new Member(n, f.Text);
                        continue;
                    }
                    if (PeekIs("++") || PeekIs("--"))
                    {
                        string op = Next().Text;
                        n = new Unary(op, n, true);
                        continue;
                    }
                    break;
                }
                return n;
            }

            /// <summary>
            /// Suffixes are trimmed before parsing. Hex text is read as a long and everything else
            /// as an invariant-culture double, with failure giving null. Example: '0x10u' gives 16
            /// and '2.5e-1' gives 0.25.
            /// </summary>
            private static double? ParseNumber(string s)
            {
                var core = s.TrimEnd('u', 'U', 'f', 'F', 'l', 'L');
                if (core.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    return long.TryParse(core.Substring(2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out long hx) ? hx : null;
                return double.TryParse(core, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : null;
            }

            /// <summary>
            /// Keeps only identifiers from the range, clamped to the list length.
            /// </summary>
            private static Opaque OpaqueOf(List<Tok> toks, int from, int to)
            {
                var o = new Opaque();
                for (int i = from; i < to && i < toks.Count; i++)
                    if (toks[i].Kind == TokKind.Ident) o.Names.Add(toks[i].Text);
                return o;
            }

            /// <summary>
            /// Private, so parse failures never escape the Parser; every entry point catches it.
            /// </summary>
            private sealed class ParseError : Exception { }
        }

        /// <summary>
        /// The zero sources for one analysis. AudioSamplers are samplers whose reads are zero,
        /// ZeroScalars are names that read as zero, FalseBools are names that read as false, and
        /// ZeroArrays are arrays whose elements all read as zero.
        /// </summary>
        internal sealed class Env
        {
            public readonly HashSet<string> AudioSamplers = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> ZeroScalars = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> FalseBools = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> ZeroArrays = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Run calls each phase once, in order. The phases fill the fields below, and each phase
        /// relies on the ones before it.
        /// </summary>
        internal sealed class Analyzer
        {
            /// <summary>
            /// One write to a variable. It is an assignment or initializer (Op and Rhs), a write
            /// through an out parameter (OutFn and OutIndex), or an unknown value taken as non-zero
            /// (NonZero) for ++, -- and incoming parameters.
            /// </summary>
            private sealed class Def
            {
                public Node Rhs;
                public string Op = "=";
                public string OutFn;
                public int OutIndex;
                public bool NonZero;
            }
            /// <summary>
            /// One read of a name: Local is the status of the context it is read in, and Target is
            /// where the value goes. The target is a variable, a function's return key or Root;
            /// Discard is never stored.
            /// </summary>
            private readonly struct Use
            {
                public readonly int Local;
                public readonly string Target;
                public Use(int local, string target) { Local = local; Target = target; }
            }

            private readonly Env _env;
            private readonly Program _prog;
            private readonly Dictionary<string, List<Def>> _defs = new Dictionary<string, List<Def>>(StringComparer.Ordinal);
            /// <summary>
            /// _zVars holds variables that read as an audio zero, and _fVars those that read as
            /// false. Both are shrunk to a fixpoint before uses are gathered.
            /// </summary>
            private readonly HashSet<string> _zVars = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> _fVars = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Functions whose every overload returns an audio zero on every return.
            /// </summary>
            private readonly HashSet<string> _zFns = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Functions that write some name that is neither a declared local nor a non-out
            /// parameter; calls to them pass their arguments as Live.
            /// </summary>
            private readonly HashSet<string> _impureFns = new HashSet<string>(StringComparer.Ordinal);
            private readonly Dictionary<string, List<Use>> _uses = new Dictionary<string, List<Use>>(StringComparer.Ordinal);
            private readonly Dictionary<string, int> _status = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly HashSet<string> Mentioned = new HashSet<string>(StringComparer.Ordinal);

            // Per-pass memo. A diamond-shaped expression DAG costs 2^depth
            // to walk and reads as a hang, not a crash.
            private readonly Dictionary<Node, bool> _zMemo = new Dictionary<Node, bool>(ReferenceEqualityComparer.Instance);
            /// <summary>
            /// A separate cache for strict answers, which can differ from loose ones for the same
            /// node, as for the literal 0.0.
            /// </summary>
            private readonly Dictionary<Node, bool> _zMemoStrict = new Dictionary<Node, bool>(ReferenceEqualityComparer.Instance);

            /// <summary>
            /// Called at each fixpoint pass, because the cached answers depend on _zVars, _zFns and
            /// _fVars, which the passes shrink.
            /// </summary>
            private void ClearZMemo() { _zMemo.Clear(); _zMemoStrict.Clear(); }

            public Analyzer(Env env, Program prog) { _env = env; _prog = prog; }

            /// <summary>
            /// A name with recorded reads gets its solved status. A name mentioned but never read
            /// into anything, such as one only declared, or only assigned by a whole statement, is
            /// reported Live.
            /// </summary>
            public int StatusOf(string name)
            {
                if (!_status.TryGetValue(name, out int s)) return _uses.ContainsKey(name) ? Dead : Live;
                return s;
            }

            /// <summary>
            /// ScopeLocals comes first so definitions are keyed by scoped names. ComputeZero runs
            /// while _fVars is still empty, so IsF there sees only false literals, FalseBools and
            /// comparisons. ComputeFalse then uses the final zero sets, and CollectUses needs both
            /// sets to pick dead contexts before Solve.
            /// </summary>
            public void Run()
            {
                ScopeLocals();
                CollectDefs();
                ComputeZero();
                ComputeFalse();
                CollectUses();
                Solve();
            }

            // Name every function's locals per function so a definition
            // cannot answer for another function's same-named local.
            private void ScopeLocals()
            {
                int fid = 0;
                foreach (var list in _prog.Funcs.Values)
                foreach (var f in list)
                {
                    fid++;
                    // Parameters and every declared local, including those in nested blocks and
                    // loop headers, are scoped. Names read but not declared in the function stay
                    // global.
                    var locals = new HashSet<string>(f.Params.Select(p => p.Name), StringComparer.Ordinal);
                    CollectLocals(f.Body, locals);
                    if (locals.Count == 0) continue;
                    // Example: a local t in the third function visited becomes t@3. '@' never
                    // occurs in a lexed identifier, so a scoped name cannot equal a global.
                    var map = locals.ToDictionary(n => n, n => n + "@" + fid.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparer.Ordinal);
                    foreach (var prm in f.Params) prm.Name = map[prm.Name];
                    RenameStmt(f.Body, map);
                }
            }

            /// <summary>
            /// Rewrites names in place throughout the statement tree; EmptyStmt holds nothing to
            /// rename.
            /// </summary>
            private static void RenameStmt(Stmt s, Dictionary<string, string> map)
            {
                switch (s)
                {
                    case BlockStmt b: foreach (var x in b.Items) RenameStmt(x, map); break;
                    case DeclStmt d:
                        for (int i = 0; i < d.Vars.Count; i++)
                        {
                            var (name, init) = d.Vars[i];
                            if (init != null) RenameNode(init, map);
                            d.Vars[i] = (map.TryGetValue(name, out var r) ? r : name, init);
                        }
                        break;
                    case ExprStmt e: RenameNode(e.E, map); break;
                    case IfStmt f:
                        RenameNode(f.Cond, map); RenameStmt(f.Then, map);
                        if (f.Else != null) RenameStmt(f.Else, map);
                        break;
                    case LoopStmt l:
                        if (l.Init != null) RenameStmt(l.Init, map);
                        if (l.Cond != null) RenameNode(l.Cond, map);
                        if (l.Step != null) RenameNode(l.Step, map);
                        RenameStmt(l.Body, map);
                        break;
                    case ReturnStmt r: if (r.E != null) RenameNode(r.E, map); break;
                }
            }

            /// <summary>
            /// Lit nodes, a Member's field and a Call's name are left unchanged. So swizzles such
            /// as .x are never renamed, and a local cannot rename a function.
            /// </summary>
            private static void RenameNode(Node n, Dictionary<string, string> map)
            {
                switch (n)
                {
                    case Id i: if (map.TryGetValue(i.Name, out var r)) i.Name = r; break;
                    case Opaque o:
                        for (int i = 0; i < o.Names.Count; i++) if (map.TryGetValue(o.Names[i], out var renamed)) o.Names[i] = renamed;
                        break;
                    case Call c:
                        if (c.Callee != null) RenameNode(c.Callee, map);
                        foreach (var a in c.Args) RenameNode(a, map);
                        break;
                    case Index i: RenameNode(i.Base, map); if (i.Idx != null) RenameNode(i.Idx, map); break;
                    case Member p: RenameNode(p.Base, map); break;
                    case Unary u: RenameNode(u.X, map); break;
                    case Bin b: RenameNode(b.L, map); RenameNode(b.R, map); break;
                    case Tern t: RenameNode(t.C, map); RenameNode(t.A, map); RenameNode(t.B, map); break;
                    case Assign a: RenameNode(a.Lhs, map); RenameNode(a.Rhs, map); break;
                    case Seq q: foreach (var x in q.Items) RenameNode(x, map); break;
                }
            }

            private void AddDef(string name, Def d)
            {
                if (!_defs.TryGetValue(name, out var list)) _defs[name] = list = new List<Def>();
                list.Add(d);
            }

            /// <summary>
            /// Global writes are collected with no function, so they never mark anything impure.
            /// Each incoming parameter of a function gets a NonZero definition, because its value
            /// comes from the caller.
            /// </summary>
            private void CollectDefs()
            {
                foreach (var g in _prog.Globals) DefsInStmt(g, null);
                foreach (var list in _prog.Funcs.Values)
                    foreach (var f in list)
                    {
                        foreach (var prm in f.Params) if (prm.IsIn) AddDef(prm.Name, new Def { NonZero = true });
                        // The purity check excludes out and inout parameters, so assigning to one
                        // marks the function impure, as does writing any global.
                        var locals = new HashSet<string>(f.Params.Where(p => !p.IsOut).Select(p => p.Name), StringComparer.Ordinal);
                        CollectLocals(f.Body, locals);
                        DefsInStmt(f.Body, f, locals);
                    }
            }

            /// <summary>
            /// Gathers names from declarations, blocks, both if branches and loop init and body;
            /// expression statements and returns declare nothing.
            /// </summary>
            private static void CollectLocals(Stmt s, HashSet<string> into)
            {
                switch (s)
                {
                    case DeclStmt d: foreach (var v in d.Vars) into.Add(v.Name); break;
                    case BlockStmt b: foreach (var x in b.Items) CollectLocals(x, into); break;
                    case IfStmt f: CollectLocals(f.Then, into); if (f.Else != null) CollectLocals(f.Else, into); break;
                    case LoopStmt l: if (l.Init != null) CollectLocals(l.Init, into); CollectLocals(l.Body, into); break;
                }
            }

            /// <summary>
            /// A declaration without an initializer adds no definition, so a variable that is
            /// declared but never written has none and is never zero or false.
            /// </summary>
            private void DefsInStmt(Stmt s, FuncDef fn, HashSet<string> locals = null)
            {
                switch (s)
                {
                    case DeclStmt d:
                        foreach (var (name, init) in d.Vars)
                            if (init != null)
                            {
                                AddDef(name, new Def { Rhs = init });
                                DefsInExpr(init, fn, locals);
                            }
                        break;
                    case BlockStmt b: foreach (var x in b.Items) DefsInStmt(x, fn, locals); break;
                    case IfStmt f:
                        DefsInExpr(f.Cond, fn, locals); DefsInStmt(f.Then, fn, locals);
                        if (f.Else != null) DefsInStmt(f.Else, fn, locals);
                        break;
                    case LoopStmt l:
                        if (l.Init != null) DefsInStmt(l.Init, fn, locals);
                        if (l.Cond != null) DefsInExpr(l.Cond, fn, locals);
                        if (l.Step != null) DefsInExpr(l.Step, fn, locals);
                        DefsInStmt(l.Body, fn, locals);
                        break;
                    case ExprStmt e: DefsInExpr(e.E, fn, locals); break;
                    case ReturnStmt r: if (r.E != null) DefsInExpr(r.E, fn, locals); break;
                }
            }

            private void NoteAssigned(string name, FuncDef fn, HashSet<string> locals)
            {
                if (fn != null && locals != null && !locals.Contains(name))
                    _impureFns.Add(fn.Name);
            }

            private void DefsInExpr(Node n, FuncDef fn, HashSet<string> locals)
            {
                switch (n)
                {
                    case Assign a:
                        {
                            // A write to a component or element, such as v.x = 0.0 or a[i] = 0.0,
                            // is recorded as a definition of the whole variable.
                            string root = RootName(a.Lhs);
                            if (root != null) { AddDef(root, new Def { Op = a.Op, Rhs = a.Rhs }); NoteAssigned(root, fn, locals); }
                            DefsInExpr(a.Lhs, fn, locals);
                            DefsInExpr(a.Rhs, fn, locals);
                            break;
                        }
                    case Unary u:
                        {
                            // ++ and -- make the value unknown, so the variable can no longer be
                            // zero.
                            if (u.Op == "++" || u.Op == "--")
                            {
                                string root = RootName(u.X);
                                if (root != null) { AddDef(root, new Def { NonZero = true }); NoteAssigned(root, fn, locals); }
                            }
                            DefsInExpr(u.X, fn, locals);
                            break;
                        }
                    // An argument passed to an out parameter of any overload with the same
                    // argument count is recorded as written by that callee at that position.
                    // Whether it is zero is decided later from the callee's parameter.
                    case Call c:
                        if (c.Name != null && _prog.Funcs.TryGetValue(c.Name, out var overloads))
                            foreach (var f in overloads)
                                if (f.Params.Count == c.Args.Count)
                                    for (int i = 0; i < f.Params.Count; i++)
                                        if (f.Params[i].IsOut)
                                        {
                                            string root = RootName(c.Args[i]);
                                            if (root != null) { AddDef(root, new Def { OutFn = f.Name, OutIndex = i }); NoteAssigned(root, fn, locals); }
                                        }
                        if (c.Callee != null) DefsInExpr(c.Callee, fn, locals);
                        foreach (var a in c.Args) DefsInExpr(a, fn, locals);
                        break;
                    case Bin b: DefsInExpr(b.L, fn, locals); DefsInExpr(b.R, fn, locals); break;
                    case Tern t: DefsInExpr(t.C, fn, locals); DefsInExpr(t.A, fn, locals); DefsInExpr(t.B, fn, locals); break;
                    case Index i: DefsInExpr(i.Base, fn, locals); if (i.Idx != null) DefsInExpr(i.Idx, fn, locals); break;
                    case Member p: DefsInExpr(p.Base, fn, locals); break;
                    case Seq q: foreach (var x in q.Items) DefsInExpr(x, fn, locals); break;
                }
            }

            /// <summary>
            /// Strips members and subscripts down to the written variable. Other expressions have
            /// no root: f().x gives null.
            /// </summary>
            private static string RootName(Node n)
            {
                switch (n)
                {
                    case Id i: return i.Name;
                    case Member m: return RootName(m.Base);
                    case Index i: return RootName(i.Base);
                    default: return null;
                }
            }

            /// <summary>
            /// Shrinking fixpoint: it starts with every variable that has a definition and every
            /// function with no void overload, then drops those whose writes or returns are not all
            /// zero, until nothing changes. A variable also needs one audio-derived write, so
            /// 'float b = 0.0;' is dropped while 'float a = RMS * 2.0;' stays.
            /// </summary>
            private void ComputeZero()
            {
                foreach (var kv in _defs)
                    if (kv.Value.Count > 0) _zVars.Add(kv.Key);
                foreach (var kv in _prog.Funcs)
                    if (kv.Value.All(f => !f.IsVoid)) _zFns.Add(kv.Key);
                bool changed = true;
                while (changed)
                {
                    changed = false;
                    ClearZMemo();
                    foreach (var name in _zVars.ToList())
                    {
                        bool anyOk = true, anyAudio = false;
                        foreach (var d in _defs[name])
                        {
                            if (!DefIsZero(name, d, out bool audio)) { anyOk = false; break; }
                            anyAudio |= audio;
                        }
                        // Dropped when any write can be non-zero, or when every write is zero only
                        // through literals.
                        if (!anyOk || !anyAudio) { _zVars.Remove(name); changed = true; }
                    }
                    foreach (var fn in _zFns.ToList())
                    {
                        bool ok = true;
                        foreach (var f in _prog.Funcs[fn])
                        {
                            var returns = new List<Node>();
                            CollectReturns(f.Body, returns);
                            // Every overload needs at least one return, and each returned
                            // expression must be a strict, audio-derived zero; a bare return
                            // fails.
                            if (returns.Count == 0 || returns.Any(r => r == null || !IsZ(r, strict: true))) { ok = false; break; }
                        }
                        if (!ok) { _zFns.Remove(fn); changed = true; }
                    }
                }
                ClearZMemo();
            }

            /// <summary>
            /// Decides whether one write keeps the variable zero, and reports through audio whether
            /// that zero comes from an audio source.
            /// </summary>
            private bool DefIsZero(string name, Def d, out bool audio)
            {
                audio = false;
                if (d.NonZero) return false;
                // For an out-parameter write, every overload of the callee must leave that
                // parameter position in _zVars; a position past an overload's parameter count
                // fails.
                if (d.OutFn != null)
                {
                    foreach (var f in _prog.Funcs[d.OutFn])
                    {
                        if (d.OutIndex >= f.Params.Count) return false;
                        if (!_zVars.Contains(f.Params[d.OutIndex].Name)) return false;
                    }
                    audio = true;   // callee's zero-ness is itself audio-derived on the fixpoint path
                    return true;
                }
                if (d.Rhs == null) return false;
                switch (d.Op)
                {
                    // These keep zero only when the right side is zero, and are audio when that
                    // zero is strict. Example: 'x += RMS' is zero and audio, while 'x -= 0.0' is
                    // zero but not audio.
                    case "=": case "+=": case "-=": case "|=": case "^=":
                        if (!IsZ(d.Rhs)) return false;
                        audio = IsZ(d.Rhs, strict: true);
                        return true;
                    // Multiplying or and-ing keeps an existing zero whatever the right side is,
                    // and adds audio only when the right side is itself an audio zero.
                    case "*=": case "&=":
                        audio = IsZ(d.Rhs, strict: true);
                        return true;
                    // Dividing, taking the remainder of or shifting a zero leaves zero, but adds
                    // no audio origin.
                    case "/=": case "%=": case "<<=": case ">>=":
                        return true;
                    // Any other operator, including a missing one, means the value is unknown.
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Finds returns in nested blocks, in both if branches and in loop bodies, adding null
            /// for a bare return.
            /// </summary>
            private static void CollectReturns(Stmt s, List<Node> into)
            {
                switch (s)
                {
                    case ReturnStmt r: into.Add(r.E); break;
                    case BlockStmt b: foreach (var x in b.Items) CollectReturns(x, into); break;
                    case IfStmt f: CollectReturns(f.Then, into); if (f.Else != null) CollectReturns(f.Else, into); break;
                    case LoopStmt l: CollectReturns(l.Body, into); break;
                }
            }

            /// <summary>
            /// The numeric value of a literal, optionally under unary minus or plus: -(0.5) gives
            /// -0.5. Names, bool literals and unparsed numbers give null.
            /// </summary>
            private static double? LitValue(Node n)
            {
                switch (n)
                {
                    case Lit l when !l.IsBool: return l.Value;
                    case Unary u when u.Op == "-": { var v = LitValue(u.X); return v.HasValue ? -v.Value : null; }
                    case Unary u when u.Op == "+": return LitValue(u.X);
                    default: return null;
                }
            }

            /// <summary>
            /// Loose mode asks whether n is zero once audio values are zero. Strict mode also
            /// requires the zero to come from an audio source, so 0.0 is loosely but not strictly
            /// zero. Results are cached per node until the next ClearZMemo.
            /// </summary>
            private bool IsZ(Node n, bool strict = false)
            {
                var memo = strict ? _zMemoStrict : _zMemo;
                if (memo.TryGetValue(n, out bool v)) return v;
                bool r = IsZCore(n, strict);
                memo[n] = r;
                return r;
            }

            private bool IsZCore(Node n, bool strict)
            {
                switch (n)
                {
                    case Lit l when !l.IsBool: return !strict && l.Value == 0.0;
                    case Id i:
                        // Host zero scalars and variables that survived ComputeZero are both audio
                        // zeros, so they satisfy either mode.
                        if (_env.ZeroScalars.Contains(i.Name)) return true;
                        return _zVars.Contains(i.Name);
                    // Any field or swizzle of a zero value is zero.
                    case Member m: return IsZ(m.Base, strict);
                    case Index ix:
                        // An element of a ZeroArrays array is zero for any index; other subscripts
                        // are zero only when the indexed value is.
                        if (ix.Base is Id arr && _env.ZeroArrays.Contains(arr.Name)) return true;
                        return IsZ(ix.Base, strict);
                    case Unary u when u.Op == "-" || u.Op == "+": return IsZ(u.X, strict);
                    case Bin b:
                        switch (b.Op)
                        {
                            // A product or bitwise and is zero when either side is, in the same
                            // mode. Example: speed * RMS is strictly zero because RMS is.
                            case "&": case "*": return IsZ(b.L, strict) || IsZ(b.R, strict) ||
                                                      (IsZ(b.L) && IsZ(b.R) && (IsZ(b.L, true) || IsZ(b.R, true)));
                            // A zero left operand stays zero when shifted, divided or reduced
                            // modulo anything.
                            case "<<": case ">>": case "%": case "/": return IsZ(b.L, strict);
                            case "+": case "-": case "^": case "|":
                                // A sum, difference, | or ^ is zero only when both sides are, and
                                // is strict only when at least one side is strict. Example: RMS +
                                // 0.0 is strictly zero, 0.0 + 0.0 only loosely, and RMS + 1.0 not
                                // at all.
                                return IsZ(b.L) && IsZ(b.R) && (!strict || IsZ(b.L, true) || IsZ(b.R, true));
                            default: return false;
                        }
                    case Tern t:
                        // A false condition selects the else arm; otherwise both arms must be
                        // zero, with one strict for strict mode.
                        if (IsF(t.C)) return IsZ(t.B, strict);
                        return IsZ(t.A) && IsZ(t.B) && (!strict || IsZ(t.A, true) || IsZ(t.B, true));
                    case Assign a:
                        // An assignment expression is zero by its right side, and only for plain
                        // '='.
                        return a.Op == "=" && IsZ(a.Rhs, strict);
                    case Seq s:
                        // A comma expression takes the value of its last item; an empty one is not
                        // zero.
                        return s.Items.Count > 0 && IsZ(s.Items[s.Items.Count - 1], strict);
                    case Call c: return CallIsZ(c, strict);
                    default: return false;
                }
            }

            private bool AnyStrict(IEnumerable<Node> args) => args.Any(a => IsZ(a, strict: true));

            private bool CallIsZ(Call c, bool strict)
            {
                string name = c.Name;
                // Method calls such as v.length() are never zero.
                if (name == null) return false;
                var args = c.Args;
                // A texture-style read of an audio sampler is zero in both modes; its coordinates
                // do not matter.
                if (SampleFns.Contains(name))
                    return args.Count > 0 && args[0] is Id si && _env.AudioSamplers.Contains(si.Name);
                // A user function, including a #define function, is judged by _zFns alone, so a
                // definition named like a builtin replaces the builtin rules below.
                if (_prog.Funcs.ContainsKey(name)) return _zFns.Contains(name);
                // False arguments count here because a false bool converts to zero in a
                // constructor.
                bool allZeroish = args.Count > 0 && args.All(a => IsZ(a) || IsF(a));
                if (Constructors.Contains(name))
                {
                    // int(x) or uint(x) of an audio zero plus a literal in [0, 1), such as int(RMS
                    // + 0.5), is taken as zero.
                    if (Truncating.Contains(name) && args.Count == 1 && TruncatesToZero(args[0]))
                        return true;
                    // A constructor is zero when all arguments are zero or false, and strict when
                    // one of them is strict or false. Example: vec3(RMS, 0.0, 0.0) is strict, and
                    // vec2(0.0) only loose.
                    return allZeroish && (!strict || args.Any(a => IsZ(a, strict: true) || IsF(a)));
                }
                // These pass their first argument's zero through in the same mode; atan counts
                // only in its one-argument form.
                if (ZeroPreserving1.Contains(name) || (name == "atan" && args.Count == 1))
                    return args.Count >= 1 && IsZ(args[0], strict);
                // floor, trunc, round and roundEven of a zero are zero. With one argument they
                // also accept an audio zero plus a literal in [0, 1), through TruncatesToZero.
                if (Truncating.Contains(name) || name == "round" || name == "roundEven")
                    return args.Count == 1 && (IsZ(args[0], strict) || TruncatesToZero(args[0]));
                switch (name)
                {
                    // pow needs a zero base and an exponent that is either a positive literal or
                    // not a literal. So pow(RMS, 2.0) is zero, while pow(RMS, 0.0) is not
                    // accepted.
                    case "pow":
                        if (args.Count != 2 || !IsZ(args[0], strict)) return false;
                        { var e = LitValue(args[1]); return e == null || e.Value > 0; }
                    // min and max are zero when all arguments are zero or false, and strict when
                    // one is an audio zero.
                    case "min": case "max":
                        return allZeroish && (!strict || AnyStrict(args));
                    // clamp(x, lo, hi) is zero when x is zero, lo is zero or a literal at most 0,
                    // and hi is a literal at least 0 or not a literal. Example: clamp(RMS, 0.0,
                    // 1.0).
                    case "clamp":
                        if (args.Count == 3 && IsZ(args[0], strict) &&
                            (IsZ(args[1]) || LitValue(args[1]) is double lo && lo <= 0) &&
                            (LitValue(args[2]) is double hi && hi >= 0 || LitValue(args[2]) == null))
                            return true;
                        return false;
                    // smoothstep(e0, e1, x) needs x zero and both edges literal, with e0 at least
                    // 0 and e1 above e0, so x sits at or below the lower edge. Example:
                    // smoothstep(0.1, 0.5, RMS).
                    case "smoothstep":
                        if (args.Count == 3 && IsZ(args[2], strict) &&
                            (IsZ(args[0]) || LitValue(args[0]) is double e0 && e0 >= 0) &&
                            LitValue(args[1]) is double e1 && LitValue(args[0]) is double e0b && e1 > e0b)
                            return true;
                        return false;
                    // step(edge, x) is zero when x is zero and edge is a literal above 0, e.g.
                    // step(0.5, RMS).
                    case "step":
                        return args.Count == 2 && IsZ(args[1], strict) &&
                               LitValue(args[0]) is double ev && ev > 0;
                    // mix(a, b, t) is zero when a is zero and either b or t is, since a*(1-t)+b*t
                    // then vanishes. Strict mode needs an audio-zero argument.
                    case "mix":
                        return args.Count == 3 && IsZ(args[0]) &&
                               (IsZ(args[1]) || IsZ(args[2])) &&
                               (!strict || AnyStrict(args));
                    // A dot or cross product with a zero vector is zero.
                    case "dot": case "cross":
                        return args.Count == 2 && (IsZ(args[0], strict) || IsZ(args[1], strict));
                    // mod(0, y) is zero for any y.
                    case "mod":
                        return args.Count == 2 && IsZ(args[0], strict);
                }
                return false;
            }

            /// <summary>
            /// True for an audio zero plus a literal in [0, 1), in either order, e.g. 0.25 + RMS.
            /// </summary>
            private bool TruncatesToZero(Node n)
            {
                if (n is Bin b && b.Op == "+")
                {
                    if (IsZ(b.L, strict: true) && LitValue(b.R) is double c1 && c1 >= 0 && c1 < 1) return true;
                    if (IsZ(b.R, strict: true) && LitValue(b.L) is double c2 && c2 >= 0 && c2 < 1) return true;
                }
                return false;
            }

            /// <summary>
            /// A shrinking fixpoint like ComputeZero. Candidates are variables whose writes are all
            /// plain '=' with a right side, and each pass drops any with a right side not provably
            /// false. Out-parameter writes, ++, -- and incoming parameters have no Rhs and exclude
            /// a variable. Example: 'bool on = HAS_AUDIO &amp;&amp; x &gt; 0.5;' stays.
            /// </summary>
            private void ComputeFalse()
            {
                foreach (var kv in _defs)
                    if (kv.Value.Count > 0 && kv.Value.All(d => d.Rhs != null && d.Op == "="))
                        _fVars.Add(kv.Key);
                bool changed = true;
                while (changed)
                {
                    changed = false;
                    ClearZMemo();
                    foreach (var name in _fVars.ToList())
                        if (_defs[name].Any(d => !IsF(d.Rhs))) { _fVars.Remove(name); changed = true; }
                }
                ClearZMemo();
            }

            /// <summary>
            /// Whether n is false once audio values are zero. There is no strict mode, but every
            /// comparison rule needs one side to be an audio zero.
            /// </summary>
            private bool IsF(Node n)
            {
                switch (n)
                {
                    case Lit l when l.IsBool: return l.Value == 0;
                    // Numeric literals are never treated as false.
                    case Lit l: return false;
                    case Id i:
                        if (_env.FalseBools.Contains(i.Name)) return true;
                        return _fVars.Contains(i.Name);
                    case Bin b:
                        switch (b.Op)
                        {
                            // && is false when either side is, and || only when both are.
                            case "&&": return IsF(b.L) || IsF(b.R);
                            case "||": return IsF(b.L) && IsF(b.R);
                            // z > c, with z an audio zero, is false when c is a literal at least 0
                            // or c is zero. Example: RMS > 0.1 and RMS > 0.0 are both false.
                            case ">":
                                if (!IsZ(b.L, strict: true)) return false;
                                if (LitValue(b.R) is double v1 && v1 >= 0) return true;
                                return IsZ(b.R);
                            // >= needs a literal strictly above 0, since 0 >= 0 holds.
                            case ">=":
                                return IsZ(b.L, strict: true) && LitValue(b.R) is double v2 && v2 > 0;
                            // The mirror of '>', written c < z.
                            case "<":
                                if (!IsZ(b.R, strict: true)) return false;
                                if (LitValue(b.L) is double v3 && v3 >= 0) return true;
                                return IsZ(b.L);
                            case "<=":
                                return IsZ(b.R, strict: true) && LitValue(b.L) is double v4 && v4 > 0;
                            // An audio zero compared equal to a non-zero literal is false, e.g.
                            // RMS == 1.0.
                            case "==":
                                return (IsZ(b.L, strict: true) && LitValue(b.R) is double v5 && v5 != 0) ||
                                       (IsZ(b.R, strict: true) && LitValue(b.L) is double v6 && v6 != 0);
                            // != is false when both sides are zero and one is an audio zero, e.g.
                            // RMS != 0.0.
                            case "!=":
                                return (IsZ(b.L, strict: true) && IsZ(b.R)) || (IsZ(b.R, strict: true) && IsZ(b.L));
                        }
                        return false;
                    // bool() of an audio zero is false.
                    case Call c when c.Name == "bool" && c.Args.Count == 1: return IsZ(c.Args[0], strict: true);
                    // A false condition selects the else arm; otherwise both arms must be false.
                    case Tern t: return IsF(t.C) ? IsF(t.B) : (IsF(t.A) && IsF(t.B));
                    case Assign a: return a.Op == "=" && IsF(a.Rhs);
                    default: return false;
                }
            }

            /// <summary>
            /// Matches x - z, where z is an audio zero and x is not zero, such as 1.0 - RMS: a
            /// factor that equals x when the audio value is zero and varies with it.
            /// </summary>
            private bool IsWeakenedBySound(Node n) =>
                n is Bin b && b.Op == "-" && IsZ(b.R, strict: true) && !IsZ(b.L);

            /// <summary>
            /// Every name reaching here counts as mentioned, but a Discard target records no use,
            /// so a value used only as a whole statement adds nothing to Solve.
            /// </summary>
            private void AddUse(string name, int local, string target)
            {
                Mentioned.Add(name);
                if (target == Discard) return;
                if (!_uses.TryGetValue(name, out var list)) _uses[name] = list = new List<Use>();
                list.Add(new Use(local, target));
            }

            /// <summary>
            /// Globals and every function body are walked in a Live context. A function's
            /// parameters and return key get their liveness from the call sites through Solve.
            /// </summary>
            private void CollectUses()
            {
                foreach (var g in _prog.Globals) UsesInStmt(g, null, Live);
                foreach (var list in _prog.Funcs.Values)
                    foreach (var f in list)
                        UsesInStmt(f.Body, f, Live);
            }

            /// <summary>
            /// Declarations send each initializer into the declared name, and expression statements
            /// feed Discard. Conditions of if, switch and loops feed Root, because they steer
            /// control. Returns feed Root in void functions and globals, and the return key
            /// otherwise.
            /// </summary>
            private void UsesInStmt(Stmt s, FuncDef fn, int ctx)
            {
                switch (s)
                {
                    case DeclStmt d:
                        foreach (var (name, init) in d.Vars)
                        {
                            Mentioned.Add(name);
                            if (init != null) Visit(init, ctx, name);
                        }
                        break;
                    case ExprStmt e: Visit(e.E, ctx, Discard); break;
                    case BlockStmt b:
                        foreach (var x in b.Items) UsesInStmt(x, fn, ctx);
                        break;
                    case IfStmt f:
                        Visit(f.Cond, ctx, Root);
                        // Then is read as Dead when the condition is false in silence, e.g. if
                        // (HAS_AUDIO) { ... }; Else keeps the current context.
                        UsesInStmt(f.Then, fn, IsF(f.Cond) ? Dead : ctx);
                        if (f.Else != null) UsesInStmt(f.Else, fn, ctx);
                        break;
                    case LoopStmt l:
                        if (l.Init != null) UsesInStmt(l.Init, fn, ctx);
                        if (l.Cond != null) Visit(l.Cond, ctx, Root);
                        // The step's own value is discarded; assignments inside it still record
                        // uses.
                        if (l.Step != null) Visit(l.Step, ctx, Discard);
                        UsesInStmt(l.Body, fn, ctx);
                        break;
                    case ReturnStmt r:
                        if (r.E != null) Visit(r.E, ctx, fn == null || fn.IsVoid ? Root : RetKey(fn.Name));
                        break;
                }
            }
            /// <summary>
            /// A target name for a function's return value. The leading control character keeps it
            /// apart from shader names, and all overloads of a name share one key.
            /// </summary>
            private static string RetKey(string fn) => "\u0001ret:" + fn;

            /// <summary>
            /// Records each identifier read within n with context ctx and target. Some operators
            /// lower one operand's context when the other side makes it irrelevant.
            /// </summary>
            private void Visit(Node n, int ctx, string target)
            {
                switch (n)
                {
                    case Lit _:
                        break;
                    case Id i:
                        AddUse(i.Name, ctx, target);
                        break;
                    case Opaque o:
                        // Names in unparsed code go to Root at the current context, so they are
                        // Dead only inside a dead branch.
                        foreach (var name in o.Names) AddUse(name, ctx, Root);
                        break;
                    case Member m:
                        Visit(m.Base, ctx, target);
                        break;
                    case Index i:
                        Visit(i.Base, ctx, target);
                        // The subscript of a ZeroArrays element is Dead, since the element is zero
                        // wherever it points.
                        if (i.Idx != null) Visit(i.Idx, i.Base is Id ai && _env.ZeroArrays.Contains(ai.Name) ? Dead : ctx, target);
                        break;
                    case Unary u:
                        Visit(u.X, ctx, target);
                        break;
                    case Bin b:
                        {
                            int cl = ctx, cr = ctx;
                            switch (b.Op)
                            {
                                case "*": case "&":
                                    // In a product or bitwise and, an audio-zero side makes the
                                    // other side Dead. Example: speed * RMS records speed as Dead.
                                    if (IsZ(b.L, strict: true)) cr = Dead;
                                    if (IsZ(b.R, strict: true)) cl = Dead;
                                    if (b.Op == "*")
                                    {
                                        // A factor x - audioZero caps the other operand at
                                        // Suppressed. Example: glow * (1.0 - RMS) records glow as
                                        // Suppressed.
                                        if (IsWeakenedBySound(b.R)) cl = Math.Min(cl, Suppressed);
                                        if (IsWeakenedBySound(b.L)) cr = Math.Min(cr, Suppressed);
                                    }
                                    break;
                                // A zero numerator makes the divisor or modulus Dead.
                                case "/": case "%": if (IsZ(b.L, strict: true)) cr = Dead; break;
                                // A false side of && makes the other side Dead.
                                case "&&": if (IsF(b.L)) cr = Dead; if (IsF(b.R)) cl = Dead; break;
                            }
                            Visit(b.L, cl, target);
                            Visit(b.R, cr, target);
                            break;
                        }
                    case Tern t:
                        // The condition flows to the same target as the result, and the true arm
                        // is Dead when the condition is false.
                        Visit(t.C, ctx, target);
                        Visit(t.A, IsF(t.C) ? Dead : ctx, target);
                        Visit(t.B, ctx, target);
                        break;
                    case Assign a:
                        {
                            // Inside `z *= z` each factor refutes the other, so a
                            // read as the right operand of its own compound
                            // assignment with a zero left must be Dead.
                            string root = RootName(a.Lhs);
                            VisitLvalueIndices(a.Lhs, ctx);
                            // Without a root, as when writing through a call result, the right
                            // side goes to Root.
                            if (root == null) { Visit(a.Rhs, ctx, Root); break; }
                            int cr = ctx;
                            // Multiplying or and-ing an audio-zero variable leaves it zero, so its
                            // right side is Dead.
                            if ((a.Op == "*=" || a.Op == "&=") && _zVars.Contains(root)) cr = Dead;
                            Visit(a.Rhs, cr, root);
                            // The written variable flows into the enclosing target, so in 'a = b =
                            // c' b feeds a. An assignment statement's target is Discard, which
                            // adds no use.
                            AddUse(root, ctx, target);
                            break;
                        }
                    case Seq s:
                        // Only the last item carries the sequence's value; the others are
                        // discarded, though their assignments still record uses.
                        for (int i = 0; i < s.Items.Count; i++)
                            Visit(s.Items[i], ctx, i == s.Items.Count - 1 ? target : Discard);
                        break;
                    case Call c:
                        VisitCall(c, ctx, target);
                        break;
                }
            }

            // Writes at i[j], v[k].x, v.x[k] read j and k as values.
            private void VisitLvalueIndices(Node lhs, int ctx)
            {
                switch (lhs)
                {
                    case Index ix:
                        VisitLvalueIndices(ix.Base, ctx);
                        // Subscripts of a written location go to Root, since they choose which
                        // element changes.
                        if (ix.Idx != null) Visit(ix.Idx, ctx, Root);
                        break;
                    case Member m: VisitLvalueIndices(m.Base, ctx); break;
                }
            }

            /// <summary>
            /// Routes a call's arguments: audio reads make them Dead, user functions send them into
            /// their parameters, and unknown callees pass them to the call's target.
            /// </summary>
            private void VisitCall(Call c, int ctx, string target)
            {
                // A method call's receiver flows into the call's target.
                if (c.Callee != null) Visit(c.Callee, ctx, target);
                string name = c.Name;
                // Every argument of an audio sampler read, coordinates included, is Dead, because
                // the result is zero.
                if (name != null && SampleFns.Contains(name) && c.Args.Count > 0 && c.Args[0] is Id s && _env.AudioSamplers.Contains(s.Name))
                {
                    foreach (var a in c.Args) Visit(a, Dead, target);
                    return;
                }
                if (name != null && _prog.Funcs.TryGetValue(name, out var cands))
                {
                    // Only the first overload with a matching argument count is used; with none,
                    // every argument goes to Root.
                    var cand = cands.FirstOrDefault(f => f.Params.Count == c.Args.Count);
                    if (cand == null) { foreach (var a in c.Args) Visit(a, ctx, Root); return; }
                    // A non-void call adds a use of the return key with this call's context and
                    // target, so returned values are only as live as their call sites.
                    if (!cand.IsVoid) AddUse(RetKey(name), ctx, target);
                    // A call is pure when the function writes no outside name and has no out
                    // parameters. Then each argument takes the call's context; otherwise arguments
                    // are Live, since the call's side effects occur whatever its result feeds.
                    bool pure = !_impureFns.Contains(name) && !cand.Params.Any(p => p.IsOut);
                    for (int i = 0; i < c.Args.Count; i++)
                    {
                        var prm = cand.Params[i];
                        var arg = c.Args[i];
                        if (prm.IsOut)
                        {
                            string root = RootName(arg);
                            // Subscripts inside an out argument are read as Live.
                            VisitLvalueIndices(arg, Live);
                            if (root != null)
                            {
                                // The parameter's final value flows into the argument's variable.
                                // For inout, the variable's old value also flows into the
                                // parameter.
                                AddUse(prm.Name, Live, root);
                                if (prm.IsIn) AddUse(root, Live, prm.Name);
                            }
                        }
                        else Visit(arg, pure ? ctx : Live, prm.Name);
                    }
                }
                else
                {
                    // Unknown callee: every argument flows to the call's target.
                    foreach (var a in c.Args) Visit(a, ctx, target);
                }
            }

            /// <summary>
            /// Least fixpoint: every read name starts Dead, and each pass raises it to the best,
            /// over its uses, of the smaller of the use's context and the target's status, with
            /// Root counting as Live. Statuses only rise, and the 10000 cap bounds the loop.
            /// Example: speed read Live into g, and g read Dead into the output, gives g Dead and
            /// so speed Dead.
            /// </summary>
            private void Solve()
            {
                foreach (var kv in _uses) _status[kv.Key] = Dead;
                bool changed = true;
                int iters = 0;
                while (changed && iters++ < 10000)
                {
                    changed = false;
                    foreach (var kv in _uses)
                    {
                        int best = Dead;
                        foreach (var u in kv.Value)
                        {
                            // A target with no status has no recorded reads and counts as Live.
                            int outer = u.Target == Root ? Live : TargetStatus(u.Target);
                            int v = Math.Min(u.Local, outer);
                            if (v > best) best = v;
                            // Live is the top level, so the remaining uses cannot raise it.
                            if (best == Live) break;
                        }
                        if (best > _status[kv.Key]) { _status[kv.Key] = best; changed = true; }
                    }
                }
            }

            /// <summary>
            /// Names absent from _status are treated as Live.
            /// </summary>
            private int TargetStatus(string name) { return _status.TryGetValue(name, out int s) ? s : Live; }

            /// <summary>
            /// Calls whose first argument names the sampler; when that sampler is an audio source,
            /// the call reads as zero.
            /// </summary>
            private static readonly HashSet<string> SampleFns = new HashSet<string>(StringComparer.Ordinal)
            {
                "texture", "texture2D", "texelFetch", "textureLod", "textureGrad", "textureOffset",
                "texelFetchOffset", "textureProj", "textureLodOffset", "texture2DLod",
                "IMG_PIXEL", "IMG_NORM_PIXEL", "IMG_THIS_PIXEL", "IMG_THIS_NORM_PIXEL",
                "IMG_SIZE", "textureSize"
            };
            /// <summary>
            /// Builtins that map 0 to 0 in their first argument.
            /// </summary>
            private static readonly HashSet<string> ZeroPreserving1 = new HashSet<string>(StringComparer.Ordinal)
            { "sqrt", "abs", "sign", "sin", "tan", "asin", "sinh", "tanh", "asinh", "atanh", "radians", "degrees", "ceil", "fract", "length" };
            /// <summary>
            /// Truncating conversions and rounding; int and uint are also constructors and are
            /// checked there first.
            /// </summary>
            private static readonly HashSet<string> Truncating = new HashSet<string>(StringComparer.Ordinal)
            { "floor", "int", "uint", "trunc" };
            /// <summary>
            /// Type constructors are zero when all arguments are zero or false.
            /// </summary>
            private static readonly HashSet<string> Constructors = new HashSet<string>(StringComparer.Ordinal)
            { "float", "double", "int", "uint", "vec2", "vec3", "vec4", "ivec2", "ivec3", "ivec4", "uvec2", "uvec3", "uvec4", "dvec2", "dvec3", "dvec4", "mat2", "mat3", "mat4" };
        }
    }
}
