/*
 * Verifies a signed manifest envelope and turns its JSON payload into a VerifiedManifest of
 * weighted route entries and tuning values. Verify parses the outer JSON, finds the public key for
 * its kid in the caller's trusted map, and checks the Ed25519 signature over the raw payload bytes
 * before reading any payload field. It then parses the payload strictly, hashes the full envelope
 * text, and rejects expired manifests and sequence numbers below the caller's HighWater. Every
 * failure is reported as a ManifestError whose message is one of a fixed set of codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

/// Thrown for every distrust condition; the message is a stable code.
internal sealed class ManifestError : Exception {
    internal readonly string Code;
    internal ManifestError(string code) : base(code) { Code = code; }
}

/// One weighted route entry of a manifest.
internal sealed class ManifestEntry {
    internal string Host;
    internal string Pool;
    internal long Weight;
    internal string[] Roles;
    /// A serving app host is recognised by role membership, not its name.
    internal bool Desktop {
        get {
            // Role matching is exact and case-sensitive, and all three roles must be present.
            return Roles.Contains("app") && Roles.Contains("api") && Roles.Contains("ws");
        }
    }
}

internal sealed class VerifiedManifest {
    internal string Kid;
    internal long Seq;
    internal string Sha256;
    internal DateTimeOffset IssuedAt, ExpiresAt;
    internal ManifestEntry[] Entries;
    internal int Parallel;
    internal int TimeoutMs;
    internal int FailSwitch;
}

internal sealed class HighWater {
    internal long Seq;
    internal string Sha256;
}

/// Reads and verifies a signed entry manifest: {"kid", "payload" (base64url JSON), "sig" (base64url
/// Ed25519 over the payload bytes)}.
internal static class EntryManifest {
    /// <summary>
    /// Accepts lowercase dotted names only: 1 to 253 characters overall, each label 1 to 63
    /// characters, with no hyphen at either end of a label.
    /// </summary>
    internal static readonly Regex Host = new Regex(@"^(?=.{1,253}$)[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?(\.[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)*$");

    internal static byte[] B64UrlDecode(string text) {
        // Null, characters outside the URL-safe alphabet, or a length of 4n+1 (which no base64
        // encoding produces) yield null rather than an exception.
        if (text == null || text.Length % 4 == 1 || !Regex.IsMatch(text, "^[A-Za-z0-9_-]*$")) return null;
        // Maps the URL-safe alphabet back to standard base64 and restores padding, so a
        // 22-character input is padded to 24.
        return Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight((text.Length + 3) / 4 * 4, '='));
    }

    internal static VerifiedManifest Verify(string text, IDictionary<string, string> trusted, DateTimeOffset now, HighWater mark) {
        var body = Parse(text);
        string kid = Field<string>(body, "kid"), key;
        // Missing fields and undecodable base64 are reported as malformed before the kid lookup,
        // so an unknown kid is only reported for a well-formed envelope.
        byte[] payload = Decoded(Field<string>(body, "payload")), sig = Decoded(Field<string>(body, "sig"));
        if (!trusted.TryGetValue(kid, out key)) throw new ManifestError("manifest_unknown_kid");
        var publicKey = B64UrlDecode(key);
        var signer = new Ed25519Signer();
        // An Ed25519 public key must be exactly KeySize (32) bytes.
        if (publicKey == null || publicKey.Length != Ed25519PublicKeyParameters.KeySize) throw new ManifestError("manifest_bad_signature");
        signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        signer.BlockUpdate(payload, 0, payload.Length);
        if (!signer.VerifySignature(sig)) throw new ManifestError("manifest_bad_signature");
        IDictionary<string, object> values;
        // Decoding happens only after the signature passes, and the strict UTF-8 decoder throws on
        // invalid bytes instead of substituting characters.
        try { values = Parse(new UTF8Encoding(false, true).GetString(payload)); }
        catch (DecoderFallbackException) { throw new ManifestError("manifest_malformed"); }
        var result = new VerifiedManifest {
            Kid = kid,
            Seq = Whole(Field<object>(values, "seq")),
            IssuedAt = Time(Field<string>(values, "issued_at")),
            ExpiresAt = Time(Field<string>(values, "expires_at")),
            Parallel = Optional(values, "parallel", EntryRoutes.DefaultParallel),
            TimeoutMs = Optional(values, "timeout_ms", EntryRoutes.DefaultTimeoutMs),
            FailSwitch = Optional(values, "fail_switch", EntryRoutes.DefaultFailSwitch),
            Entries = Field<object[]>(values, "entries").Select(Entry).ToArray(),
        };
        // Seq must be at least 1.
        if (result.Seq < 1) throw new ManifestError("manifest_malformed");
        using (var sha = SHA256.Create())
            result.Sha256 = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        // A manifest expires at the exact instant ExpiresAt, not after it.
        if (now >= result.ExpiresAt) throw new ManifestError("manifest_expired");
        // Only a strictly lower sequence is refused, so an equal Seq passes; a null mark skips the
        // check.
        if (mark != null && result.Seq < mark.Seq) throw new ManifestError("manifest_seq_rollback");
        return result;
    }

    static ManifestEntry Entry(object value) {
        // A non-object entry gives null here, and Field then reports it as malformed.
        var values = value as IDictionary<string, object>;
        var entry = new ManifestEntry {
            Host = Field<string>(values, "host"),
            Pool = Field<string>(values, "pool"),
            Weight = Whole(Field<object>(values, "weight")),
            Roles = Field<object[]>(values, "roles").Select(role => role as string).ToArray(),
        };
        if (!Host.IsMatch(entry.Host) || entry.Roles.Any(role => role == null)) throw new ManifestError("manifest_malformed");
        return entry;
    }

    static IDictionary<string, object> Parse(string json) {
        // A top-level JSON array or scalar yields null, which later Field calls report as
        // malformed.
        try { return new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>; }
        catch (ArgumentException) { throw new ManifestError("manifest_malformed"); }
        catch (InvalidOperationException) { throw new ManifestError("manifest_malformed"); }
    }

    /// <summary>
    /// A null value never matches T, so every field returned is non-null and of the requested type.
    /// </summary>
    static T Field<T>(IDictionary<string, object> values, string name) where T : class {
        object value;
        if (values == null || !values.TryGetValue(name, out value) || !(value is T)) throw new ManifestError("manifest_malformed");
        return (T)value;
    }

    static byte[] Decoded(string text) {
        var bytes = B64UrlDecode(text);
        if (bytes == null) throw new ManifestError("manifest_malformed");
        return bytes;
    }

    static long Whole(object value) {
        // The serializer yields int or long for integral JSON numbers; fractional numbers arrive
        // as another type and are refused.
        if (value is int || value is long) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        throw new ManifestError("manifest_malformed");
    }

    static int Optional(IDictionary<string, object> values, string name, int fallback) {
        if (!values.ContainsKey(name)) return fallback;
        var value = values[name];
        // Only values that fit in int are accepted; a larger integer arrives as long and is
        // refused.
        if (value is int) return (int)value;
        throw new ManifestError("manifest_malformed");
    }

    static DateTimeOffset Time(string text) {
        DateTimeOffset value;
        // A timestamp without an offset is read as UTC, and every result is normalised to offset
        // zero.
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value))
            throw new ManifestError("manifest_malformed");
        return value;
    }
}
