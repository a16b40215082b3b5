using TorveRia.Common.Enums;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorveRia.Common.Redundancy
{
    /// <summary>
    /// Draad-protocol van de redundancy-datagrammen: compact JSON met een HMAC-SHA256-handtekening
    /// over het rauwe body-object. Ongeldige of verouderde pakketten worden geweigerd met een korte
    /// foutcode.
    /// </summary>
    public static class RedundancyProtocol
    {
        /// <summary>
        /// TryDecode rejects any envelope whose "v" differs from this value. Both nodes must carry
        /// the same value to talk to each other.
        /// </summary>
        public const int Version = 1;

        /// <summary>Maximaal verschil tussen de klok van de zender ("t") en de klok van de ontvanger; daarbuiten wordt het pakket geweigerd.</summary>
        public const int MaxClockSkewMs = 30_000;

        /// <summary>Maximale datagram-grootte — ruim boven de grootste pakketsoort.</summary>
        public const int MaxDatagramBytes = 8 * 1024;

        /// <summary>Operaties — het <c>op</c>-veld in de body.</summary>
        public const string OpHeartbeat = "ls-redundancy-heartbeat";
        public const string OpYield = "ls-redundancy-yield";
        public const string OpTakeover = "ls-redundancy-takeover";
        public const string OpProject = "ls-redundancy-project";

        /// <summary>HMAC-SHA256 (hex) van het rauwe <paramref name="text"/> met de gedeelde sleutel; leeg bij lege sleutel.</summary>
        public static string Sign(string key, string text)
        {
            // Without a key no HMAC is computed. TryDecode compares against Sign with its own key,
            // so both nodes must be given the same key.
            if (string.IsNullOrEmpty(key)) return string.Empty;
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>Verpakt een body in een envelop met versie (<c>v</c>), handtekening (<c>sig</c>) en de body zelf.</summary>
        public static string EncodeText(JsonObject body, string key)
        {
            // The body is serialised exactly once. The same raw text is signed and spliced into
            // the envelope, so the receiver's GetRawText of "body" returns these bytes and the
            // HMAC matches. Serialising it a second time could format it differently and break the
            // check.
            string raw = body.ToJsonString();
            string sig = Sign(key, raw);
            var sb = new StringBuilder(raw.Length + 64);
            // The envelope is built by hand so the body is copied verbatim and not re-serialised.
            // The signature is hex, so it needs no escaping.
            sb.Append("{\"v\":").Append(Version)
              .Append(",\"sig\":\"").Append(sig)
              .Append("\",\"body\":").Append(raw).Append('}');
            return sb.ToString();
        }

        public static byte[] Encode(JsonObject body, string key)
            => Encoding.UTF8.GetBytes(EncodeText(body, key));

        /// <summary>
        /// Controleert een ondertekend redundancy-datagram (versie, body, handtekening en klokverschil).
        /// Bij succes is <paramref name="error"/> leeg en is de body alleen geldig zolang het
        /// teruggegeven <c>JsonDocument</c> in leven is; de aanroeper moet het weggooien nadat de body
        /// gelezen is. Bij een fout is het resultaat <c>null</c> en staat de reden in <paramref name="error"/>.
        /// </summary>
        public static JsonDocument? TryDecode(ReadOnlyMemory<byte> data, string key, DateTime nowUtc, out JsonElement body, out string error)
        {
            body = default;
            error = string.Empty;
            JsonDocument? doc = null;
            try
            {
                // Malformed input makes Parse throw JsonException before doc is assigned. Fail
                // below accepts that null.
                doc = JsonDocument.Parse(data);
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) { error = "not-object"; return Fail(doc); }

                // "v" must be present, an integer and equal to Version. A string "1" is rejected.
                if (!root.TryGetProperty("v", out var versionEl) || !versionEl.TryGetInt32(out int version)
                    || version != Version) { error = "version"; return Fail(doc); }
                if (!root.TryGetProperty("body", out body) || body.ValueKind != JsonValueKind.Object)
                { error = "body"; return Fail(doc); }

                // A missing "sig", or one that is not a string, becomes empty and then fails
                // against any computed HMAC.
                string sig = root.TryGetProperty("sig", out var s) && s.ValueKind == JsonValueKind.String
                    ? s.GetString()! : string.Empty;
                // The signature is recomputed over the body text exactly as received, including
                // its whitespace and key order.
                string expected = Sign(key, body.GetRawText());
                if (!FixedEquals(sig, expected)) { error = "signature"; return Fail(doc); }

                // The skew check only runs when "t" is present and fits in a long. A body without
                // "t" passes it. Example: 30,000 ms of difference is accepted and 30,001 is
                // rejected.
                if (body.TryGetProperty("t", out var ts) && ts.TryGetInt64(out long unixMs))
                {
                    // DateTimeOffset(DateTime) applies the local offset unless Kind is Utc, so
                    // nowUtc must have Kind Utc or the comparison shifts by the time-zone offset.
                    long nowMs = new DateTimeOffset(nowUtc).ToUnixTimeMilliseconds();
                    if (Math.Abs(nowMs - unixMs) > MaxClockSkewMs) { error = "clock-skew"; return Fail(doc); }
                }
                return doc; // de aanroeper bezit het; de body blijft geldig tot de doc weggegooid wordt
            }
            catch (JsonException) { error = "json"; return Fail(doc); }
        }

        /// <summary>
        /// Every failure path returns through here, so the parsed document is released before null
        /// is returned.
        /// </summary>
        private static JsonDocument? Fail(JsonDocument? doc) { doc?.Dispose(); return null; }

        private static bool FixedEquals(string a, string b)
        {
            byte[] ba = Encoding.UTF8.GetBytes(a);
            byte[] bb = Encoding.UTF8.GetBytes(b);
            // The comparison takes constant time for equal lengths. Inputs of different lengths
            // return false.
            return CryptographicOperations.FixedTimeEquals(ba, bb);
        }

        /// <summary>Operatiecode van een body, of leeg als die ontbreekt/onjuist is.</summary>
        public static string Op(JsonElement body)
            => body.TryGetProperty("op", out var o) && o.ValueKind == JsonValueKind.String
                ? o.GetString()! : string.Empty;

        /// <summary>
        /// Same Kind rule as in TryDecode: a non-Utc DateTime is converted using the local offset.
        /// </summary>
        public static long UnixMs(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeMilliseconds();

        /// <summary>Body voor een commando: operatie, afzender-id en tijdstempel.</summary>
        public static JsonObject CommandBody(string op, string instanceId, DateTime nowUtc) => new()
        {
            ["op"] = op,
            ["id"] = instanceId,
            ["t"] = UnixMs(nowUtc)
        };

        /// <summary>Maakt de heartbeat-body (<see cref="OpHeartbeat"/>) uit de status van een node.</summary>
        public static JsonObject HeartbeatBody(RedundancyNodeInfo n, DateTime nowUtc) => new()
        {
            ["op"] = OpHeartbeat,
            ["t"] = UnixMs(nowUtc),
            ["id"] = n.InstanceId,
            ["host"] = n.Host,
            ["ver"] = n.Version,
            ["role"] = (int)n.Role,
            ["state"] = (int)n.State,
            ["artnet"] = n.ArtNetRunning,
            ["ticks"] = n.ArtNetTicksPerSecond,
            ["project"] = n.ProjectName,
            ["path"] = n.ProjectPath,
            ["hash"] = n.ProjectHash,
            ["mtime"] = n.ProjectModifiedUtc.HasValue ? UnixMs(n.ProjectModifiedUtc.Value) : 0L,
            ["playing"] = n.Playing,
            ["fps"] = n.Fps,
            ["up"] = n.UptimeSeconds,
            ["manual"] = n.ManualStandby
        };

        /// <summary>Zet een heartbeat-body terug om naar een <see cref="RedundancyNodeInfo"/>.</summary>
        public static RedundancyNodeInfo ParseHeartbeat(JsonElement body, string address) => new()
        {
            Address = address,
            InstanceId = Str(body, "id"),
            Host = Str(body, "host"),
            Version = Str(body, "ver"),
            Role = Int(body, "role") == 2 ? RedundancyRole.Backup : RedundancyRole.Primary,
            State = ParseState(Int(body, "state")),
            ArtNetRunning = Bool(body, "artnet"),
            ArtNetTicksPerSecond = Int(body, "ticks"),
            ProjectName = Str(body, "project"),
            ProjectPath = Str(body, "path"),
            ProjectHash = Str(body, "hash"),
            ProjectModifiedUtc = Long(body, "mtime") > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(Long(body, "mtime")).UtcDateTime : null,
            Playing = Str(body, "playing"),
            Fps = Int(body, "fps"),
            UptimeSeconds = Long(body, "up"),
            ManualStandby = Bool(body, "manual"),
            TimestampUtc = Long(body, "t") > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(Long(body, "t")).UtcDateTime : DateTime.UtcNow
        };

        /// <summary>Getalcode van <see cref="RedundancyNodeState"/> → de opgezochte waarde; onbekende codes worden <see cref="RedundancyNodeState.Disabled"/>.</summary>
        public static RedundancyNodeState ParseState(int value) => value switch
        {
            (int)RedundancyNodeState.Starting => RedundancyNodeState.Starting,
            (int)RedundancyNodeState.Active => RedundancyNodeState.Active,
            (int)RedundancyNodeState.Standby => RedundancyNodeState.Standby,
            _ => RedundancyNodeState.Disabled,
        };

        // Hulpmiddelen: velden van een body uitlezen met een standaardwaarde als ze ontbreken.

        public static string Str(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : string.Empty;

        /// <summary>
        /// Missing, non-numeric, fractional or out-of-int-range values all give 0, so callers
        /// cannot tell 0 from absent.
        /// </summary>
        public static int Int(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

        /// <summary>
        /// Same rule for long: anything unreadable gives 0. ParseHeartbeat uses that 0 as "no
        /// value".
        /// </summary>
        public static long Long(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : 0L;

        /// <summary>
        /// Only JSON true or a non-zero int counts as true. "true" as a string, fractions and
        /// out-of-range numbers give false.
        /// </summary>
        public static bool Bool(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) && i != 0));
    }
}
