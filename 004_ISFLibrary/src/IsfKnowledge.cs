using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ISFLibrary
{
    // One hand-written condition language, no script engine.
    //
    // Grammar (JSON):
    //   { KEY : value }                     true when the knob equals value
    //   { KEY : [ v1, v2 ... ] }            true when the knob equals any value
    //   { A : af, B : bf }                  AND
    //   { ANY : [ c1, c2 ... ] }            OR (vacuous-true when empty)
    //   { NONE : "knobname" }               true when none of the named knobs is on
    //   { KEY : { ">" : 2 } }               numeric compare: > >= < <= !=
    //
    // KEY is a knob identifier, resolved by the host to its normalized control value. A
    // KEY beginning with '$' is a shader FACT instead: a read-only environment value the
    // host publishes rather than a control with a value. Unknown knobs make their part of
    // the condition true.

    /// A host's current value for one knob, after normalization.
    ///  - NUMBER : double (bools coerce: false = 0, true = 1)
    ///  - FLAGS  : set of stable token ids; "off" = empty set
    public readonly struct IsfKnobValue
    {
        public IsfKnobValueKind Kind { get; }
        public double Number { get; }
        public IReadOnlyList<string> Flags { get; }

        /// <summary>
        /// A null flag list becomes an empty array, so Flags is never null.
        /// </summary>
        IsfKnobValue(IsfKnobValueKind kind, double number,
                           IReadOnlyList<string> flags)
        {
            Kind = kind;
            Number = number;
            Flags = flags ?? Array.Empty<string>();
        }

        /// <summary>
        /// Bools are kept as 0 or 1 in Number, which lets numeric matching and IsOff treat them
        /// like numbers.
        /// </summary>
        public static IsfKnobValue FromBool(bool v) => new(IsfKnobValueKind.Bool, v ? 1 : 0, null);
        public static IsfKnobValue FromNumber(double v) => new(IsfKnobValueKind.Number, v, null);
        /// <summary>
        /// For flag knobs Number mirrors the set size, e.g. three ids give 3.
        /// </summary>
        public static IsfKnobValue FromFlags(IReadOnlyList<string> ids) =>
            new(IsfKnobValueKind.Flags, ids?.Count ?? 0, ids);

        // Empty flag set counts as off for condition evaluation; not a validity check.
        public bool IsOff => Kind == IsfKnobValueKind.Flags ? Flags.Count == 0
                                                       : Math.Abs(Number) < IsfCondition.Epsilon;
    }

    public static class IsfCondition
    {
        /// Equality / bound tolerance.
        public const double Epsilon = 1e-9;

        public const string AnyKey = "ANY";
        public const string NoneKey = "NONE";

        /// Fact: whether the shader uses masks. Reserved '$' name space.
        public const string MasksFact = "$masks";

        /// Fact: whether the project has beat markers.
        public const string MarkersFact = "$markers";

        /// True when `condition` holds. `knob` resolves an identifier to the host's current
        /// normalized value (null = unknown knob, condition passes). `fact` reads the value of
        /// a '$'-prefixed shader fact.
        public static bool Evaluate(JToken condition,
                                        Func<string, IsfKnobValue?> knob,
                                        Func<string, double> fact)
        {
            // Each property is a separate clause and all must hold (AND); an empty object is true.
            if (condition is not JObject obj) return true;   // absent / non-object = unconditional

            foreach (var p in obj.Properties())
                if (!EvaluateKey(p.Name, p.Value, knob, fact)) return false;
            return true;
        }

        static bool EvaluateKey(string key, JToken e,
            Func<string, IsfKnobValue?> knob, Func<string, double> fact)
        {
            if (key == AnyKey)
            {
                // A non-array ANY body is ignored as true instead of failing the whole condition.
                if (e is not JArray arr) return true;
                foreach (var c in arr)
                    if (Evaluate(c, knob, fact)) return true;
                // The loop returns early on the first passing branch, so reaching here with items
                // means none passed.
                return arr.Count == 0;   // vacuous: empty OR = true
            }

            if (key == NoneKey)
            {
                // Unknown names count as off.
                foreach (var n in Names(e))
                {
                    var v = knob(n);
                    // Unknown knobs resolve to null and are skipped, so they never fail NONE.
                    if (v is { } kv && !kv.IsOff) return false;
                }
                return true;
            }

            // '$': a shader fact (environment), not a registered knob.
            if (key.StartsWith("$", StringComparison.Ordinal))
                return MatchNumber(fact(key), e);

            var v2 = knob(key);
            // Unknown knobs are permissive so conditions naming removed controls do not hide
            // content.
            if (v2 is not { } kv2) return true;   // unknown knob = condition passes

            if (kv2.Kind == IsfKnobValueKind.Flags)
            {
                // FLAGS knob: compare the set SIZE with an operator body, or membership against
                // a value/list. Members are token ids, case-sensitive.
                if (e is JObject cmp) return Compare(kv2.Flags.Count, cmp);
                var _members = e is JArray _arr ? (IEnumerable<JToken>)_arr : new[] { e };
                foreach (var item in _members)
                {
                    var id = Id(item);
                    // Non-string items give a null id and never match.
                    if (id != null && System.Linq.Enumerable.Contains(kv2.Flags, id, StringComparer.Ordinal))
                        return true;
                }
                return false;
            }
            return MatchNumber(kv2.Number, e);
        }

        // Value, [list] (match any), or {cmp: value} compare object.
        static bool MatchNumber(double value, JToken e)
        {
            if (e is JArray arr)
            {
                foreach (var item in arr)
                    if (Number(item) is { } n && Math.Abs(n - value) < Epsilon) return true;
                return false;
            }
            if (e is JObject cmp) return Compare(value, cmp);
            // A scalar that is not a number (e.g. a string) makes the match pass rather than fail.
            return Number(e) is not { } n2 || Math.Abs(n2 - value) < Epsilon;
        }

        static bool Compare(double value, JObject cmp)
        {
            foreach (var p in cmp.Properties())
            {
                // Non-numeric bounds are skipped, and unknown operator names fall through to true,
                // so only valid parts constrain.
                if (Number(p.Value) is not { } bound) continue;
                var ok = p.Name switch
                {
                    ">" => value > bound + Epsilon,
                    ">=" => value >= bound - Epsilon,
                    "<" => value < bound - Epsilon,
                    "<=" => value <= bound + Epsilon,
                    "!=" => Math.Abs(value - bound) >= Epsilon,
                    _ => true,
                };
                if (!ok) return false;
            }
            return true;
        }

        // Booleans count as 0 / 1; everything else is read by IsfJson.Number.
        internal static double? Number(JToken t)
        {
            if (t is JValue { Type: JTokenType.Boolean } b)
                return b.Value<bool>() ? 1 : 0;
            return IsfJson.Number(t);
        }

        // Flag ids are trimmed strings, compared case-sensitively.
        static string Id(JToken t) => IsfJson.String(t)?.Trim();

        /// <summary>
        /// Accepts one name or an array; blank or non-string entries are dropped after trimming.
        /// </summary>
        static IEnumerable<string> Names(JToken e)
        {
            var items = e is JArray arr ? (IEnumerable<JToken>)arr : new[] { e };
            foreach (var item in items)
            {
                var n = IsfJson.String(item)?.Trim();
                if (!string.IsNullOrEmpty(n)) yield return n;
            }
        }

        // Compare-object operator set = exactly what Compare evaluates.
        public static readonly IReadOnlyList<string> Operators =
            new[] { ">", ">=", "<", "<=", "!=" };

        /// Every knob a condition references, in first-seen order.
        /// Identifier keys only — '$' facts are not knobs.
        public static IReadOnlyList<string> ReferencedKnobs(JToken condition)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var list = new List<string>();
            void walk(JToken c)
            {
                if (c is not JObject obj) return;
                foreach (var p in obj.Properties())
                {
                    // Knobs inside ANY branches are collected even though only one branch needs to
                    // hold.
                    if (p.Name == AnyKey)
                    {
                        if (p.Value is JArray arr) foreach (var c2 in arr) walk(c2);
                        continue;
                    }
                    if (p.Name == NoneKey)
                    {
                        // NONE names count as referenced and share the de-duplication set with
                        // plain keys.
                        foreach (var n in Names(p.Value)) if (seen.Add(n)) list.Add(n);
                        continue;
                    }
                    if (p.Name.StartsWith("$", StringComparison.Ordinal)) continue;   // shader fact, not a knob
                    if (seen.Add(p.Name)) list.Add(p.Name);
                }
            }
            walk(condition);
            return list;
        }

        /// True when any key in the condition, or in its ANY branches, names `factName`.
        public static bool UsesFact(JToken condition, string factName)
        {
            if (condition is not JObject obj) return false;
            foreach (var p in obj.Properties())
            {
                // Fact names are matched exactly and case-sensitively; NONE lists and nested
                // compare objects are not searched.
                if (p.Name == factName)
                    return true;
                if (p.Name == AnyKey && p.Value is JArray arr &&
                    arr.Any(c => UsesFact(c, factName)))
                    return true;
            }
            return false;
        }
    }
}
