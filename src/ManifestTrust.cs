using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

/// Thrown for every distrust condition; the message is a stable code.
internal sealed class ManifestError : Exception {
    internal readonly string Code;
    /// <summary>
    /// Code and Message always carry the same string.
    /// </summary>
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
            // All three roles are required. Roles must not be null or this throws.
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
