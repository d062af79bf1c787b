/*
 * Exercises manifest checking and line routing with manifests signed by the test key pair. Verify
 * is called directly to read fields and to map each kind of distrust to its error code, while
 * EntryRoutes instances accept, save, refresh and order lines. Refresh and FirstHealthy take their
 * network work as delegates, so the tests feed them dictionary lookups and timed lambdas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class EntryRoutesTests {
    /// <summary>
    /// Sequence 12 with one entry of weight 10; the rollback and refresh cases compare other
    /// sequences against it.
    /// </summary>
    static readonly string Body = Signing.Sign(Signing.Payload(12, Signing.Entry("app.line-one.example", 10)));

    static string Profile() {
        // A new folder name per call keeps tests from reading each other's saved manifests.
        return Path.Combine(Path.GetTempPath(), "zhipei-test-" + Guid.NewGuid().ToString("n"));
    }

    [Fact]
    public void SignedManifestIsVerifiedWithItsFields() {
        var manifest = EntryManifest.Verify(Body, Signing.Keys, DateTimeOffset.UtcNow, null);
        Assert.Equal(Signing.Kid, manifest.Kid);
        Assert.Equal(12, manifest.Seq);
        // 64 characters is the length of a SHA-256 digest written in hex.
        Assert.Equal(64, manifest.Sha256.Length);
        Assert.Equal(EntryRoutes.DefaultParallel, manifest.Parallel);
        Assert.Equal("app.line-one.example", manifest.Entries.Single().Host);
        Assert.True(manifest.Entries[0].Desktop);
    }

    [Fact]
    public void DistrustIsReportedByCode() {
        var parts = Body.Split('"');
        // Splitting on quotes puts each JSON key and value in its own cell (kid, :, test-1 and so
        // on), so the cell two after payload holds its value. Putting a seq 13 payload under the
        // seq 12 signature must then fail.
        var payload = Array.IndexOf(parts, "payload") + 2;
        parts[payload] = Signing.B64(System.Text.Encoding.UTF8.GetBytes(Signing.Payload(13, Signing.Entry("app.line-one.example", 10))));
        Assert.Equal("manifest_bad_signature", Code(string.Join("\"", parts), null));
        Assert.Equal("manifest_unknown_kid", Code(Signing.Sign(Signing.Payload(12, ""), "prd-hm1"), null));
        Assert.Equal("manifest_expired", Code(Signing.Sign(Signing.Payload(12, "", -1)), null));
        Assert.Equal("manifest_seq_rollback", Code(Body, new HighWater { Seq = 13 }));
        Assert.Equal("manifest_malformed", Code("{\"kid\":\"test-1\"}", null));
    }

    static string Code(string body, HighWater mark) {
        return Assert.Throws<ManifestError>(() => EntryManifest.Verify(body, Signing.Keys, DateTimeOffset.UtcNow, mark)).Code;
    }

    [Fact]
    public void AcceptedManifestIsLoadedBackFromTheProfile() {
        var profile = Profile();
        new EntryRoutes(profile, Signing.Keys).Accept(Body, DateTimeOffset.UtcNow);
        var again = new EntryRoutes(profile, Signing.Keys);
        Assert.Equal("cached seq=12", again.LoadCached(DateTimeOffset.UtcNow));
        Assert.Equal(12, again.Mark.Seq);
        Assert.Contains("https://app.line-one.example" + EntryRoutes.ManifestPath, again.Sources());
    }

    [Fact]
    public async Task RefreshKeepsTheHighestSequenceAndReportsRejections() {
        var bodies = new Dictionary<string, string> {
            { EntryRoutes.BootstrapUrls[0], Body },
            { EntryRoutes.BootstrapUrls[1], Signing.Sign(Signing.Payload(20, Signing.Entry("app.line-two.example", 1))) },
            { EntryRoutes.BootstrapUrls[2], "not json" },
        };
        var routes = new EntryRoutes(null, Signing.Keys);
        Assert.StartsWith("refresh accepted seq=20", await routes.Refresh(url => Fetch(bodies, url), () => DateTimeOffset.UtcNow));
        Assert.Equal(20, routes.Current.Seq);

        bodies.Remove(EntryRoutes.BootstrapUrls[1]);
        // With the seq 20 source removed, its fetch throws and counts neither as fetched nor as an
        // error. The two bodies left fail, one as a rollback below the current 20 and one as
        // unparsable text.
        Assert.Equal("refresh none sources=6 fetched=2 errors=manifest_seq_rollback,manifest_malformed",
            await routes.Refresh(url => Fetch(bodies, url), () => DateTimeOffset.UtcNow));
    }

    static Task<string> Fetch(IDictionary<string, string> bodies, string url) {
        string body;
        if (!bodies.TryGetValue(url, out body)) throw new System.Net.Http.HttpRequestException("down");
        return Task.FromResult(body);
    }

    [Fact]
    public void CandidatesPutSignedHostsByWeightBeforeBuiltInsAndTheRememberedFirst() {
        var routes = new EntryRoutes(null, Signing.Keys);
        routes.Accept(Signing.Sign(Signing.Payload(3, Signing.Entry("app.light.example", 1) + "," + Signing.Entry("app.heavy.example", 9))), DateTimeOffset.UtcNow);
        // Traced: the remembered Origins[1] comes first, then the signed hosts by weight (9 before
        // 1), then the remaining built-in Origins[0]. The remembered line is not repeated.
        Assert.Equal(new[] { SitePolicy.Origins[1], "https://app.heavy.example", "https://app.light.example", SitePolicy.Origins[0] },
            routes.Candidates(SitePolicy.Origins[1], DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task FirstHealthyReturnsTheEarliestHealthyInOrderAcrossBatches() {
        var asked = new List<string>();
        // With batches of two, a and b fail. In the next batch d answers first, but c comes
        // earlier in the list and is returned, and e is never asked.
        var healthy = await EntryRoutes.FirstHealthy(new[] { "a", "b", "c", "d", "e" }, 2, async origin => {
            lock (asked) asked.Add(origin);
            await Task.Delay(origin == "c" ? 50 : 1);
            return origin == "c" || origin == "d";
        });
        Assert.Equal("c", healthy);
        Assert.DoesNotContain("e", asked);
    }
}
