/*
 * Decides which web origins a desktop shell may load, navigate to and accept messages from, and
 * picks a working entry origin at startup. A fixed list of built-in origins is always approved,
 * while SetApproved adds signed extra origins that count only until their expiry, judged by the
 * replaceable Clock. Choose probes candidates from EntryRoutes, fetches each healthy one's config
 * through Check and ReadPolicy, and opens the first that the policy or a signature admits.
 * Transient network trouble surfaces as SiteUnavailable and policy failures as SiteRejected, and a
 * two-line cache file remembers a chosen origin for up to seven days.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

sealed class SitePolicy : IDisposable
{
    internal const string DesktopPath = "/desktop/desktop.html";
    internal const string AppleSignInHost = "appleid.apple.com";
    internal static readonly string[] Origins = {
        "https://app.talnetia-a.example",
        "https://app.talnetia-b.example",
    };
    internal static readonly string[] BootstrapOrigins = Origins.Concat(new[] {
        "https://entry-one.example",
        "https://entry-two.example",
        "https://entry-three.example",
    }).ToArray();
    private static readonly string[] SupportOrigins = {
        "https://support.talnetia-a.example",
        "https://support.talnetia-b.example",
    };
    /// <summary>
    /// Only the approval expiry checks read this clock, so tests can fix the time those checks see.
    /// </summary>
    internal static Func<DateTimeOffset> Clock = () => DateTimeOffset.UtcNow;
    private readonly HttpClient client;
    private sealed class Approval
    {
        internal string[] Signed;
        internal DateTimeOffset Until;
    }
    /// <summary>
    /// Each update swaps in a whole new object and never mutates it, so readers take the reference
    /// once and see Signed and Until from the same update. It starts with no entries and already
    /// expired.
    /// </summary>
    private static volatile Approval approval = new Approval {
        Signed = new string[0],
        Until = DateTimeOffset.MinValue,
    };
    internal static void SetApproved(IEnumerable<string> signed, DateTimeOffset until)
    {
        // A null list counts as empty; built-in origins and duplicates are dropped with ordinal
        // comparison, so origins differing only in case stay separate.
        approval = new Approval {
            Signed = (signed ?? new string[0]).Where(o => !Origins.Contains(o, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToArray(),
            Until = until,
        };
    }
    internal static string[] ApprovedOrigins
    {
        get
        {
            var saved = approval;
            // Expiry is exclusive: with Until at 12:00 and Clock at 12:00 the signed list is
            // ignored and only the built-ins come back, signed entries otherwise coming first.
            var active = Clock() < saved.Until ? saved.Signed : new string[0];
            return active.Concat(Origins).ToArray();
        }
    }
    internal static bool IsApproved(string origin)
    {
        if (origin == null) return false;
        if (Origins.Contains(origin, StringComparer.Ordinal)) return true;
        var saved = approval;
        return Clock() < saved.Until && saved.Signed.Contains(origin, StringComparer.Ordinal);
    }
    internal static bool Allowed(string address, string origin)
    {
        Uri uri;
        return origin != null && Uri.TryCreate(address, UriKind.Absolute, out uri)
            && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0
            && uri.GetLeftPart(UriPartial.Authority) == origin;
    }
    internal static bool AppleSignInAllowed(string address, string desktopOrigin)
    {
        Uri uri;
        // The host must match the sign-in host exactly, so subdomains fail; any path is allowed.
        return IsApproved(desktopOrigin) && Uri.TryCreate(address, UriKind.Absolute, out uri)
            && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0
            && string.Equals(uri.Host, AppleSignInHost, StringComparison.Ordinal);
    }
    internal static bool NavigationAllowed(string address, string desktopOrigin)
    {
        return IsApproved(desktopOrigin) && (Allowed(address, desktopOrigin)
            || SupportAllowed(address, desktopOrigin) || AppleSignInAllowed(address, desktopOrigin));
    }
    internal static bool SupportAllowed(string address, string desktopOrigin)
    {
        if (!IsApproved(desktopOrigin)) return false;
        // On the desktop origin itself only the "/im-h5" path and paths beneath it count as
        // support pages, so "/im-h5x" is refused.
        if (Allowed(address, desktopOrigin)) {
            // Allowed has already parsed the address, so this constructor cannot throw here.
            var path = new Uri(address).AbsolutePath;
            return path == "/im-h5" || path.StartsWith("/im-h5/", StringComparison.Ordinal);
        }
        // Listed support origins accept any path, but only while the desktop origin is approved.
        return SupportOrigins.Any(origin => Allowed(address, origin));
    }
    internal static bool IsDesktopDocument(string address, string origin)
    {
        return IsApproved(origin) && Allowed(address, origin)
            && new Uri(address).AbsolutePath == DesktopPath;
    }
    internal static bool IsDesktopMessage(string sender, string top, string origin)
    {
        // The sending frame must share the origin, and the top document must be the desktop page
        // on that origin.
        return IsApproved(origin) && Allowed(sender, origin) && IsDesktopDocument(top, origin);
    }
    private static string Origin(object value)
    {
        var origin = OriginOrNull(value);
        // A malformed or unapproved origin is an ordinary rejection, not one that demands
        // protection.
        if (origin == null) throw new SiteRejected(false);
        return origin;
    }
    internal static string OriginOrNull(object value)
    {
        Uri uri;
        if (!Uri.TryCreate(value as string, UriKind.Absolute, out uri)
            || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
                return null;
        var result = uri.GetLeftPart(UriPartial.Authority);
        return IsApproved(result) && Allowed(uri.AbsoluteUri, result) ? result : null;
    }
    private static object Field(IDictionary<string, object> values, string name)
    {
        object value;
        return values != null && values.TryGetValue(name, out value) ? value : null;
    }
    internal static string[] ReadPolicy(string json, string source)
    {
        // Documents longer than 512 K characters are refused by the serializer rather than parsed.
        var serializer = new JavaScriptSerializer { MaxJsonLength = 512 * 1024 };
        var response = serializer.DeserializeObject(json) as IDictionary<string, object>;
        var data = Field(response, "data") as IDictionary<string, object>;
        // The code may arrive as the number 200 or the string "200"; invariant conversion makes
        // both "200".
        if (Convert.ToString(Field(response, "code"), CultureInfo.InvariantCulture) != "200" || data == null)
            throw new SiteRejected(false);
        var configured = Field(data, "ecloud_shield_configured");
        var key = Field(data, "ecloud_shield_key");
        // The site passes only when the configured flag is false, 0 or "0" (a missing flag is null
        // and fails) and the key field is present and null or empty. Anything else is a rejection
        // that marks protection as required.
        if ((!object.Equals(configured, false) && !object.Equals(configured, 0) && !object.Equals(configured, "0"))
            || (!data.ContainsKey("ecloud_shield_key") || key != null && !object.Equals(key, "")))
                throw new SiteRejected(true);
        var native = Field(data, "native_network") as IDictionary<string, object>;
        // The nested native_network origins win over the flat host list. A non-array value or more
        // than 64 entries rejects, while invalid entries are silently dropped, so the result can
        // be empty.
        var hostsValue = Field(native, "origins") ?? Field(data, "store_official_https_hosts") ?? new object[0];
        var hosts = hostsValue as object[];
        if (hosts == null || hosts.Length > 64) throw new SiteRejected(false);
        if (hosts.Length > 0)
            return hosts.Select(OriginOrNull).Where(o => o != null).Distinct(StringComparer.Ordinal).ToArray();
        // Without a host list, a valid host_url or else the queried origin is used, followed by
        // the built-ins.
        var host = OriginOrNull(Field(data, "host_url"));
        return new[] { host ?? Origin(source) }.Concat(Origins).Distinct(StringComparer.Ordinal).ToArray();
    }
    internal static bool Unavailable(int code)
    {
        // These statuses mean try another site later; every other failure status becomes a
        // rejection.
        return code == 408 || code == 500 || code == 502 || code == 503 || code == 504;
    }
    private async Task<string> Get(string url, string mediaType, bool readBody, int timeoutMs = 5500)
    {
        // The client has no timeout of its own, so this token is the only time limit and covers
        // reading the body too.
        using (var cancel = new CancellationTokenSource(timeoutMs))
        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
        {
            request.Headers.Accept.ParseAdd(mediaType);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            try
            {
                using (var response = await client.SendAsync(request,
                    readBody ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead,
                    cancel.Token))
                {
                    var code = (int)response.StatusCode;
                    if (Unavailable(code) || !readBody && (code == 404 || code == 410))
                        throw new SiteUnavailable();
                    var contentType = response.Content.Headers.ContentType;
                    // Redirects are disabled, so a 3xx lands here; MediaType excludes parameters,
                    // so a charset suffix still matches.
                    if (response.StatusCode != HttpStatusCode.OK || contentType == null || contentType.MediaType != mediaType)
                        throw new SiteRejected(false);
                    return readBody ? await response.Content.ReadAsStringAsync() : "";
                }
            }
            catch (OperationCanceledException) { throw new SiteUnavailable(); }
            catch (HttpRequestException error)
            {
                // Only these transport failures are treated as temporary; any other failure, such
                // as a certificate trust failure, rejects the site.
                var network = error.InnerException as WebException;
                if (network != null && new[] {
                    WebExceptionStatus.NameResolutionFailure,
                    WebExceptionStatus.ProxyNameResolutionFailure,
                    WebExceptionStatus.ConnectFailure,
                    WebExceptionStatus.Timeout,
                    WebExceptionStatus.ConnectionClosed,
                    WebExceptionStatus.SendFailure,
                    WebExceptionStatus.ReceiveFailure,
                    WebExceptionStatus.KeepAliveFailure,
                }.Contains(network.Status)) throw new SiteUnavailable();
                throw new SiteRejected(false);
            }
        }
    }
    internal async Task<string[]> Check(string origin)
    {
        try
        {
            return ReadPolicy(await Get(Origin(origin) + "/Api/Common/config", "application/json", true), origin);
        }
        catch (ArgumentException)
        {
            throw new SiteRejected(false);
        }
        catch (InvalidOperationException)
        {
            throw new SiteRejected(false);
        }
    }
    internal async Task<bool> Probe(string origin, int timeoutMs)
    {
        try
        {
            // A probe succeeds on a 200 HTML response for the desktop page; every known failure
            // just reports false.
            await Get(Origin(origin) + DesktopPath, "text/html", false, timeoutMs);
            return true;
        }
        catch (SiteUnavailable) { return false; }
        catch (SiteRejected) { return false; }
    }
    internal async Task<string> FetchManifest(string url)
    {
        Uri uri;
        // Any HTTPS host on the default port is accepted here, not only approved origins.
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort || uri.UserInfo.Length != 0) throw new SiteRejected(false);
        var result = await Get(uri.AbsoluteUri, "application/json", true, 5000);
        // The limit counts characters of the decoded body, after the response has already been
        // read.
        if (result.Length > 64 * 1024) throw new SiteRejected(false);
        return result;
    }
    internal async Task<string> Choose(string previous, string avoid,
        EntryRoutes routes, Func<string, Task> open, Action<string, string> report)
    {
        var now = DateTimeOffset.UtcNow;
        var candidates = routes.Candidates(previous, now).ToList();
        // The avoided origin is moved last, not dropped: with [A, B, C] and avoid A the order
        // becomes [B, C, A].
        if (avoid != null && candidates.Remove(avoid)) candidates.Add(avoid);
        var timeoutMs = routes.TimeoutMs(now);
        var attempted = new HashSet<string>(StringComparer.Ordinal);
        SiteRejected rejected = null;
        while (true)
        {
            report("probing", null);
            // The attempted set grows by one each round; a null result ends the search.
            var healthy = await EntryRoutes.FirstHealthy(candidates,
                routes.Parallel(now), o => Probe(o, timeoutMs), attempted);
            if (healthy == null) break;
            attempted.Add(healthy);
            try
            {
                report("checking", healthy);
                var config = await Check(healthy);
                // A site is opened only if its own policy lists it or the routes report it as
                // signed; otherwise the next candidate is tried.
                if (!config.Contains(healthy, StringComparer.Ordinal) && !routes.Signed(healthy, now)) continue;
                report("loading", healthy);
                // Unavailable or rejected failures from open also move on to the next candidate;
                // other exceptions propagate.
                await open(healthy);
                return healthy;
            }
            catch (SiteUnavailable) { continue; }
            catch (SiteRejected error)
            {
                // The first rejection is kept unless a later one requires protection, which then
                // wins.
                if (rejected == null || error.ProtectionRequired) rejected = error;
                continue;
            }
        }
        // Only a protection-required rejection is reported as such; every other outcome becomes
        // unavailable.
        if (rejected != null && rejected.ProtectionRequired) throw rejected;
        throw new SiteUnavailable();
    }
    internal static string ReadCache(string file)
    {
        try
        {
            var lines = File.ReadAllLines(file);
            var now = DateTime.UtcNow.Ticks;
            long saved;
            // The file must hold exactly the origin and its UTC write ticks, not in the future,
            // within the last seven days, and the origin must still be approved now. A missing
            // file raises an IOException and yields null.
            if (lines.Length == 2 && long.TryParse(lines[1], out saved)
                && saved > now - TimeSpan.FromDays(7).Ticks && saved <= now && IsApproved(lines[0])) return lines[0];
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }
    internal static void WriteCache(string file, string origin)
    {
        // Writing to a unique temporary file and then replacing or moving it means readers never
        // see a half-written cache.
        var temp = file + "." + Guid.NewGuid().ToString("n");
        try
        {
            // An invalid origin throws SiteRejected out of this method, unlike I/O errors, which
            // are swallowed.
            File.WriteAllLines(temp, new[] { Origin(origin), DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) });
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    public void Dispose() { client.Dispose(); }
    public SitePolicy()
    {
        // Redirects, cookies and default credentials are off, so each response comes straight from
        // the requested URL. Bodies are buffered up to 512 KiB, and timeouts are left to each
        // request's own token.
        client = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            UseCookies = false,
            UseDefaultCredentials = false,
        }) { MaxResponseContentBufferSize = 512 * 1024, Timeout = Timeout.InfiniteTimeSpan };
    }
}
