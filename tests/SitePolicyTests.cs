/*
 * Checks SitePolicy's static rules for navigation, support pages, the desktop bridge, signed
 * approval expiry, site config reading and the remembered-line file. Approval and Clock are
 * static, so the constructor clears approval and the expiry test restores Clock when done.
 */
using System;
using System.IO;
using Xunit;

[Collection("approval")]
public class SitePolicyTests {
    static readonly string Active = SitePolicy.Origins[0];
    const string Signed = "https://app.signed-line.example";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with no signed origin
    /// approved.
    /// </summary>
    public SitePolicyTests() { SitePolicy.SetApproved(null, DateTimeOffset.MinValue); }

    [Fact]
    public void NavigationGuardAdmitsOnlyTheActiveLineSupportAndAppleSignIn() {
        Assert.True(SitePolicy.NavigationAllowed(Active + "/desktop/desktop.html#/pages/account/index", Active));
        Assert.True(SitePolicy.NavigationAllowed("https://support.talnetia-b.example/chat?id=1", Active));
        Assert.True(SitePolicy.NavigationAllowed("https://appleid.apple.com/auth/authorize", Active));
        // Another built-in line is refused while it is not the active one. So are plain http, an
        // explicit port and user info on the active host.
        Assert.False(SitePolicy.NavigationAllowed(SitePolicy.Origins[1] + "/desktop/desktop.html", Active));
        Assert.False(SitePolicy.NavigationAllowed("http://app.talnetia-a.example/desktop/desktop.html", Active));
        Assert.False(SitePolicy.NavigationAllowed("https://app.talnetia-a.example:8443/", Active));
        Assert.False(SitePolicy.NavigationAllowed("https://user@app.talnetia-a.example/", Active));
        // The signed origin is refused even as the active line, because the constructor left it
        // unapproved.
        Assert.False(SitePolicy.NavigationAllowed(Signed + "/", Signed));
        Assert.False(SitePolicy.NavigationAllowed(Active + "/", null));
    }

    [Fact]
    public void SupportPagesAreImH5AndBelowOnly() {
        Assert.True(SitePolicy.SupportAllowed(Active + "/im-h5", Active));
        Assert.True(SitePolicy.SupportAllowed(Active + "/im-h5/index.html", Active));
        // The match is by whole path segment, so /im-h5x is not below /im-h5.
        Assert.False(SitePolicy.SupportAllowed(Active + "/im-h5x", Active));
        Assert.False(SitePolicy.SupportAllowed(Active + "/desktop/desktop.html", Active));
    }

    [Fact]
    public void OnlyTheActiveDesktopPageIsTheBridge() {
        var page = Active + "/desktop/desktop.html#/pages/account/index";
        Assert.True(SitePolicy.IsDesktopDocument(page, Active));
        Assert.False(SitePolicy.IsDesktopDocument(Active + "/im-h5/", Active));
        Assert.False(SitePolicy.IsDesktopDocument(page, SitePolicy.Origins[1]));
        // Both addresses must be the active desktop page. A support host or an im-h5 page in
        // either place is refused.
        Assert.True(SitePolicy.IsDesktopMessage(page, page, Active));
        Assert.False(SitePolicy.IsDesktopMessage("https://support.talnetia-a.example/", page, Active));
        Assert.False(SitePolicy.IsDesktopMessage(page, Active + "/im-h5/", Active));
    }

    [Fact]
    public void ASignedApprovalEndsAtItsExpiry() {
        var until = DateTimeOffset.UtcNow.AddHours(1);
        SitePolicy.SetApproved(new[] { Signed }, until);
        try {
            // Traced: one tick before the expiry the origin is approved, and at the expiry instant
            // it is not, so the end is exclusive.
            SitePolicy.Clock = () => until.AddTicks(-1);
            Assert.True(SitePolicy.NavigationAllowed(Signed + "/", Signed));
            Assert.Contains(Signed, SitePolicy.ApprovedOrigins);
            SitePolicy.Clock = () => until;
            Assert.False(SitePolicy.IsApproved(Signed));
            Assert.DoesNotContain(Signed, SitePolicy.ApprovedOrigins);
            // Built-in lines stay approved whatever the signed approval's expiry.
            Assert.True(SitePolicy.IsApproved(Active));
        } finally { SitePolicy.Clock = () => DateTimeOffset.UtcNow; }
    }

    static string Config(string data, int code = 200) {
        return "{\"code\":" + code + ",\"data\":{" + data + "}}";
    }

    [Fact]
    public void ConfigDemandingProtectionIsRefusedAsSuch() {
        // In every variant the key is either present and not null or missing, and each is refused
        // as demanding protection. The open form used below gives the key as null.
        foreach (var data in new[] {
            "\"ecloud_shield_configured\":true,\"ecloud_shield_key\":\"\"",
            "\"ecloud_shield_configured\":false,\"ecloud_shield_key\":\"k\"",
            "\"ecloud_shield_configured\":false",
            "\"ecloud_shield_key\":\"\"",
        }) Assert.True(Assert.Throws<SiteRejected>(() => SitePolicy.ReadPolicy(Config(data), Active)).ProtectionRequired, data);
        // Open shield fields with code 500 are still refused, but not as a protection demand.
        Assert.False(Assert.Throws<SiteRejected>(() => SitePolicy.ReadPolicy(Config("\"ecloud_shield_configured\":0,\"ecloud_shield_key\":null", 500), Active)).ProtectionRequired);
    }

    [Fact]
    public void ConfigListsNativeOriginsFirstThenStoreHostsThenTheFallback() {
        // A flag of "0" or 0 together with a null key is the open form these cases share.
        const string open = "\"ecloud_shield_configured\":\"0\",\"ecloud_shield_key\":null,";
        var origins = "\"native_network\":{\"origins\":[\"" + SitePolicy.Origins[1] + "\"]},\"store_official_https_hosts\":[\"" + Active + "\"]";
        // Native origins win over the store hosts listed beside them.
        Assert.Equal(new[] { SitePolicy.Origins[1] }, SitePolicy.ReadPolicy(Config(open + origins), Active));
        // Of the store hosts, only the known line is kept; elsewhere.example is dropped.
        Assert.Equal(new[] { Active }, SitePolicy.ReadPolicy(Config(open + "\"store_official_https_hosts\":[\"" + Active + "\",\"https://elsewhere.example\"]"), SitePolicy.Origins[1]));
        Assert.Equal(new[] { SitePolicy.Origins[1], Active }, SitePolicy.ReadPolicy(Config(open + "\"host_url\":\"" + SitePolicy.Origins[1] + "\""), Active));
        // An unknown host_url is dropped too. That leaves the current line followed by the other
        // built-in one, the reverse of the case above.
        Assert.Equal(new[] { Active, SitePolicy.Origins[1] }, SitePolicy.ReadPolicy(Config(open + "\"host_url\":\"https://elsewhere.example\""), Active));
    }

    [Fact]
    public void RememberedLineIsReadBackOnlyWhileFreshAndApproved() {
        var file = Path.Combine(Path.GetTempPath(), "zhipei-origin-" + Guid.NewGuid().ToString("n") + ".txt");
        SitePolicy.WriteCache(file, SitePolicy.Origins[1]);
        Assert.Equal(SitePolicy.Origins[1], SitePolicy.ReadCache(file));
        SitePolicy.WriteCache(file, Active);
        Assert.Equal(Active, SitePolicy.ReadCache(file));
        // The file holds the origin, then UTC ticks. A stamp eight days old is read as stale and
        // gives null.
        File.WriteAllLines(file, new[] { Active, DateTime.UtcNow.AddDays(-8).Ticks.ToString() });
        Assert.Null(SitePolicy.ReadCache(file));
        // A stamp an hour ahead is rejected too.
        File.WriteAllLines(file, new[] { Active, DateTime.UtcNow.AddHours(1).Ticks.ToString() });
        Assert.Null(SitePolicy.ReadCache(file));
        // A fresh stamp does not help an origin that is not approved.
        File.WriteAllLines(file, new[] { Signed, DateTime.UtcNow.Ticks.ToString() });
        Assert.Null(SitePolicy.ReadCache(file));
        File.Delete(file);
    }
}
