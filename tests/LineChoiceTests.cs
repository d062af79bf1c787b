/*
 * Drives SitePolicy.Choose, Probe and Check with EntryRoutes built by Approve. Each call passes an
 * open callback that decides which lines succeed and a reporter that records each phase.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

/// Runs against the site stand-in (stubs/site/start). SitePolicy's approval is static, so every
/// class that changes it is in this collection and none runs beside another.
[Collection("approval")]
public class LineChoiceTests {
    const string Broken = "https://app.talnetia-broken.example";

    static EntryRoutes Approve(params string[] hosts) {
        var routes = new EntryRoutes(null, Signing.Keys);
        var entries = new List<string>();
        foreach (var host in hosts) entries.Add(Signing.Entry(host, 10));
        // Publish runs even when no host is given and no manifest is accepted.
        if (hosts.Length > 0) routes.Accept(Signing.Sign(Signing.Payload(1, string.Join(",", entries))), DateTimeOffset.UtcNow);
        routes.Publish(DateTimeOffset.UtcNow);
        return routes;
    }

    [Fact]
    public async Task ChooseOpensTheFirstHealthyLineAndReportsEachPhase() {
        var reports = new List<string>();
        using (var policy = new SitePolicy()) {
            var chosen = await policy.Choose(null, null, Approve(), origin => Task.FromResult(0), (phase, origin) => reports.Add(phase + " " + origin));
            Assert.Equal(SitePolicy.Origins[0], chosen);
        }
        // Probing is reported with a null origin, which concatenation turns into the bare "probing
        // ".
        Assert.Equal(new[] { "probing ", "checking " + SitePolicy.Origins[0], "loading " + SitePolicy.Origins[0] }, reports);
    }

    [Fact]
    public async Task AnAvoidedLineIsTriedLast() {
        var opened = new List<string>();
        using (var policy = new SitePolicy()) {
            // Origins[0] is passed as the line to avoid, and the open callback fails every other
            // line. The opened order therefore shows Origins[1] tried first and Origins[0] last.
            var chosen = await policy.Choose(null, SitePolicy.Origins[0], Approve(), origin => {
                opened.Add(origin);
                if (origin != SitePolicy.Origins[0]) throw new SiteUnavailable();
                return Task.FromResult(0);
            }, (phase, origin) => { });
            Assert.Equal(SitePolicy.Origins[0], chosen);
        }
        Assert.Equal(new[] { SitePolicy.Origins[1], SitePolicy.Origins[0] }, opened);
    }

    [Fact]
    public async Task ALineDemandingProtectionIsReportedWhenNoOtherOpens() {
        using (var policy = new SitePolicy()) {
            var error = await Assert.ThrowsAsync<SiteRejected>(() => policy.Choose(null, null, Approve("app.talnetia-shielded.example"),
                origin => { throw new SiteUnavailable(); }, (phase, origin) => { }));
            Assert.True(error.ProtectionRequired);
        }
    }

    [Fact]
    public async Task AMissingDesktopPageIsDownAndAWrongMediaTypeIsRefused() {
        // The returned routes are discarded; the call is made only for the approval it publishes
        // for the broken host.
        Approve("app.talnetia-broken.example");
        using (var policy = new SitePolicy()) {
            Assert.True(await policy.Probe(SitePolicy.Origins[0], 3000));
            Assert.False(await policy.Probe(Broken, 3000));
            Assert.Contains(SitePolicy.Origins[0], await policy.Check(SitePolicy.Origins[0]));
            // Check on the broken host is refused, but not as a demand for protection.
            Assert.False((await Assert.ThrowsAsync<SiteRejected>(() => policy.Check(Broken))).ProtectionRequired);
        }
    }
}
