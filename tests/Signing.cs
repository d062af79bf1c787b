/*
 * Builds manifest JSON by string concatenation and signs its UTF-8 bytes with Ed25519. Tests use
 * it to make valid, expired, tampered or wrong-kid manifests.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

/// A key pair made for the tests, and manifests signed with it.
internal static class Signing {
    internal const string Kid = "test-1";
    /// <summary>
    /// A new random key is made each run, so Keys verifies only manifests signed in the same run.
    /// </summary>
    static readonly Ed25519PrivateKeyParameters Private = new Ed25519PrivateKeyParameters(new SecureRandom());
    internal static readonly IDictionary<string, string> Keys = new Dictionary<string, string> {
        { Kid, B64(Private.GeneratePublicKey().GetEncoded()) }
    };

    internal static string B64(byte[] bytes) {
        // Base64url without padding: + becomes -, / becomes _ and trailing = signs are dropped.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    internal static string Payload(long seq, string hosts, int days = 7) {
        var now = DateTimeOffset.UtcNow;
        // Issued an hour ago; a negative days value puts expires_at in the past.
        return "{\"seq\":" + seq + ",\"issued_at\":\"" + now.AddHours(-1).ToString("o") + "\",\"expires_at\":\"" + now.AddDays(days).ToString("o")
            + "\",\"entries\":[" + hosts + "]}";
    }

    internal static string Entry(string host, int weight) {
        return "{\"host\":\"" + host + "\",\"pool\":\"main\",\"weight\":" + weight + ",\"roles\":[\"app\",\"api\",\"ws\"]}";
    }

    internal static string Sign(string payload, string kid = Kid) {
        var bytes = Encoding.UTF8.GetBytes(payload);
        var signer = new Ed25519Signer();
        signer.Init(true, Private);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // The signed bytes are the ones embedded here, so any change to the payload text breaks
        // the signature.
        return "{\"kid\":\"" + kid + "\",\"payload\":\"" + B64(bytes) + "\",\"sig\":\"" + B64(signer.GenerateSignature()) + "\"}";
    }
}
