/*
 * Keeps the current signed entry manifest and uses it to rank and approve the origins the client
 * may use. Manifests come in through Accept, LoadCached or Refresh; each one is verified against
 * the key map and the last accepted sequence mark, then installed under a lock. Once installed, a
 * manifest remains in effect until its ExpiresAt passes, and after that every query falls back to
 * SitePolicy origins and the default settings. The sequence mark, the manifest text and a capped
 * list of api hosts are written to the profile folder, so a later LoadCached can restore them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// All mutable state (current, highWater, knownHosts, persisted) is read and written only while
/// holding gate.
/// </summary>
internal sealed class EntryRoutes {
    // Only keys with the "prd-" prefix that decode correctly are trusted by default.
    internal static readonly Dictionary<string, string> TrustedKeys = new Dictionary<string, string>(StringComparer.Ordinal) {
        { "prd-hm1", "D2c3Et9GgxYztmGHFcpgCABP_fCfO7WDNbuTOP3HkMs" },
        { "prd-hm2", "U4jsdT_JevX4lE7LYDW5_Hlcp_x7yoVKQdwPg8A7shY" }
    };
    internal const string ManifestPath = "/Api/Common/entryManifest";

    internal const int MaxKnownHosts = 64;
    private readonly IDictionary<string, string> trusted;
    private readonly object gate = new object();
    private VerifiedManifest current;
    private HighWater highWater;
    private readonly string manifestFile, stateFile;
    private bool persisted = true;
    private List<string> knownHosts = new List<string>();

    internal static readonly string[] BootstrapUrls = SitePolicy.BootstrapOrigins
        .Select(origin => origin + ManifestPath).ToArray();

    internal EntryRoutes(string profile, IDictionary<string, string> trustedKeys = null) {
        // A map supplied by the caller is used exactly as given; only the built-in default map
        // goes through the filter.
        trusted = trustedKeys ?? TrustedKeys.Where(pair =>
            EntryManifest.B64UrlDecode(pair.Value) != null && pair.Key.StartsWith("prd-", StringComparison.Ordinal)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // A null profile turns off persistence: Save returns at once, and LoadCached returns
        // "no-profile".
        manifestFile = profile == null ? null : Path.Combine(profile, "entry-manifest.json");
        stateFile = profile == null ? null : Path.Combine(profile, "entry-manifest-state.txt");
    }

    /// <summary>
    /// Unlike Valid, this getter returns the manifest even after it has expired.
    /// </summary>
    internal VerifiedManifest Current { get { lock (gate) return current; } }
    internal HighWater Mark { get { lock (gate) return highWater; } }

    internal static string OriginOf(string host) { return "https://" + host; }

    internal string[] Approved(DateTimeOffset now) {
        VerifiedManifest manifest = Valid(now);
        // Desktop entries from the manifest come first, then SitePolicy.Origins; Distinct keeps
        // the first copy of any duplicate.
        IEnumerable<string> signed = manifest == null ? new string[0] : manifest.Entries.Where(e => e.Desktop).Select(e => OriginOf(e.Host));
        return signed.Concat(SitePolicy.Origins).Distinct(StringComparer.Ordinal).ToArray();
    }
    internal void Publish(DateTimeOffset now) {
        VerifiedManifest manifest = Valid(now);
        // With no unexpired manifest, SetApproved receives null and DateTimeOffset.MinValue.
        if (manifest == null) { SitePolicy.SetApproved(null, DateTimeOffset.MinValue); return; }
        SitePolicy.SetApproved(manifest.Entries.Where(e => e.Desktop).Select(e => OriginOf(e.Host)), manifest.ExpiresAt);
    }
    internal bool Signed(string origin, DateTimeOffset now) {
        VerifiedManifest manifest = Valid(now);
        return manifest != null && manifest.Entries.Any(e => e.Desktop && OriginOf(e.Host) == origin);
    }
    private VerifiedManifest Valid(DateTimeOffset now) {
        // Expiry is strict, so when now equals ExpiresAt the manifest no longer counts.
        lock (gate) return current != null && now < current.ExpiresAt ? current : null;
    }

    internal string[] Candidates(string previous, DateTimeOffset now) {
        VerifiedManifest manifest = Valid(now);
        IEnumerable<string> signed = manifest == null ? Enumerable.Empty<string>()
            : manifest.Entries.Where(e => e.Desktop)
                .OrderByDescending(e => e.Weight).ThenBy(e => e.Host, StringComparer.Ordinal)
                .Select(e => OriginOf(e.Host));
        var ordered = signed.Concat(SitePolicy.Origins).Distinct(StringComparer.Ordinal).ToList();
        // The previous origin moves to the front only if it is already in the list. For example,
        // [a,b,c] with previous c becomes [c,a,b], while a previous x that is not listed leaves
        // the order unchanged.
        if (previous != null && ordered.Remove(previous)) ordered.Insert(0, previous);
        return ordered.ToArray();
    }
    internal const int DefaultTimeoutMs = 3000;
    internal const int DefaultParallel = 3;
    internal const int DefaultFailSwitch = 2;
    /// <summary>
    /// These three settings fall back to 3000 ms, 3 and 2 whenever no unexpired manifest exists.
    /// </summary>
    internal int TimeoutMs(DateTimeOffset now) { var m = Valid(now); return m == null ? DefaultTimeoutMs : m.TimeoutMs; }
    internal int Parallel(DateTimeOffset now) { var m = Valid(now); return m == null ? DefaultParallel : m.Parallel; }
    internal int FailSwitch(DateTimeOffset now) { var m = Valid(now); return m == null ? DefaultFailSwitch : m.FailSwitch; }

    internal string[] Sources() {
        List<string> known;
        lock (gate) known = knownHosts.ToList();
        // Bootstrap URLs are listed first, followed by manifest URLs built from the known hosts
        // copied under the lock.
        return BootstrapUrls.Concat(known.Select(host => OriginOf(host) + ManifestPath)).Distinct(StringComparer.Ordinal).ToArray();
    }
    internal VerifiedManifest Accept(string text, DateTimeOffset now) {
        HighWater mark;
        lock (gate) mark = highWater;
        VerifiedManifest parsed = EntryManifest.Verify(text, trusted, now, mark);
        bool save;
        lock (gate) {
            // An equal sequence is allowed and only a lower one is rejected. For example, with a
            // mark of 7, an incoming sequence of 6 throws.
            if (highWater != null && parsed.Seq < highWater.Seq) throw new ManifestError("manifest_seq_rollback");
            // A write is needed only when there was no manifest before or its hash has changed.
            save = current == null || current.Sha256 != parsed.Sha256;
            current = parsed;
            highWater = new HighWater {
                Seq = parsed.Seq,
                Sha256 = parsed.Sha256
            };
            // Api-role hosts from the new manifest go in front of the older known hosts, and the
            // list is cut at 64. For example, 3 new hosts plus 63 distinct older ones keeps 64,
            // dropping the last old host.
            knownHosts = parsed.Entries.Where(e => e.Roles.Contains("api")).Select(e => e.Host)
                .Concat(knownHosts).Distinct(StringComparer.Ordinal).Take(MaxKnownHosts).ToList();
            // A write that failed earlier leaves persisted false, so an unchanged manifest is
            // still written again.
            if (save || !persisted) Save(text);
        }
        return parsed;
    }
    internal string LoadCached(DateTimeOffset now) {
        if (stateFile == null) return "no-profile";
        try {
            if (File.Exists(stateFile)) {
                string[] lines = File.ReadAllLines(stateFile, Encoding.UTF8);
                long seq;
                // The first line must be plain digits with no sign or spaces and a value of at
                // least 1, and the second line must be 64 lowercase hex characters. Any further
                // lines are hosts, and those failing EntryManifest.Host are discarded.
                if (lines.Length >= 2 && long.TryParse(lines[0], NumberStyles.None, CultureInfo.InvariantCulture, out seq) && seq >= 1 && Regex.IsMatch(lines[1], "^[0-9a-f]{64}$")) {
                    lock (gate) {
                        highWater = new HighWater {
                            Seq = seq,
                            Sha256 = lines[1]
                        };
                        knownHosts = lines.Skip(2).Where(h => EntryManifest.Host.IsMatch(h)).Distinct(StringComparer.Ordinal).Take(MaxKnownHosts).ToList();
                    }
                }
            }
            if (!File.Exists(manifestFile)) return "no-cache";
            string text = File.ReadAllText(manifestFile, Encoding.UTF8);
            // The cached text is checked against the mark that was just loaded from the state
            // file.
            VerifiedManifest parsed = EntryManifest.Verify(text, trusted, now, Mark);
            lock (gate) {
                current = parsed;
                // The cache can raise the mark but never lower it.
                if (highWater == null || parsed.Seq > highWater.Seq) highWater = new HighWater {
                    Seq = parsed.Seq,
                    Sha256 = parsed.Sha256
                };
                knownHosts = parsed.Entries.Where(e => e.Roles.Contains("api")).Select(e => e.Host)
                    .Concat(knownHosts).Distinct(StringComparer.Ordinal).Take(MaxKnownHosts).ToList();
            }
            return "cached seq=" + parsed.Seq;
        } catch (ManifestError ex) { return "cache rejected " + ex.Code; } 
        catch (IOException) { return "cache unreadable"; }
        catch (UnauthorizedAccessException) { return "cache unreadable"; }
    }
    private void Save(string text) {
        if (stateFile == null) return;
        // Setting the flag false before the writes means any failure leaves it false, which makes
        // the next Accept try again.
        persisted = false;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
            // The state file holds the sequence, then the hash, then one host per line, and it is
            // written before the manifest text.
            Replace(stateFile, string.Join("\n", new[] { highWater.Seq.ToString(CultureInfo.InvariantCulture), highWater.Sha256 }.Concat(knownHosts)) + "\n");
            Replace(manifestFile, text);
            persisted = true;
        } catch (IOException) { } 
        catch (UnauthorizedAccessException) { }
    }
    private static void Replace(string file, string text) {
        // Content goes first to a sibling file with a random suffix and is then swapped into
        // place, so the target is never left holding a partial write.
        string temp = file + "." + Guid.NewGuid().ToString("n");
        try {
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(temp, file, null);
            else File.Move(temp, file);
        } finally {
            // After a successful swap the temporary file is already gone, and this cleanup covers
            // the case where the write or swap failed.
            try { File.Delete(temp); } catch (IOException) { } 
            catch (UnauthorizedAccessException) { }
        }
    }

    internal async Task<string> Refresh(Func<string, Task<string>> fetch, Func<DateTimeOffset> clock) {
        string[] sources = Sources();
        // Every source is fetched at once, and a fetch that throws counts as null.
        string[] values = await Task.WhenAll(sources.Select(async url => {
            try { return await fetch(url); } catch (Exception) { return null; }
        }));
        var parsed = new List<Tuple<VerifiedManifest, string>>();
        var errors = new List<string>();
        foreach (string text in values.Where(v => v != null).Distinct(StringComparer.Ordinal)) {
            try { parsed.Add(Tuple.Create(EntryManifest.Verify(text, trusted, clock(), Mark), text)); } catch (ManifestError ex) { errors.Add(ex.Code); }
        }
        // The highest sequence is chosen, and because the sort is stable, a tie goes to the text
        // fetched first in source order.
        Tuple<VerifiedManifest, string> best = parsed.OrderByDescending(v => v.Item1.Seq).FirstOrDefault();
        // For example, 5 sources with 2 fetched that both fail verification produce "refresh none
        // sources=5 fetched=2 errors=…".
        if (best == null) return "refresh none sources=" + sources.Length + " fetched=" + values.Count(v => v != null) + (errors.Count > 0 ? " errors=" + string.Join(",", errors.Distinct()) : "");
        // Accept verifies again with a fresh clock and the current mark, and also runs the
        // rollback check.
        try { Accept(best.Item2, clock()); } 
        catch (ManifestError ex) { return "refresh rejected " + ex.Code; }
        return "refresh accepted seq=" + best.Item1.Seq + " kid=" + best.Item1.Kid + " desktop=" + best.Item1.Entries.Count(e => e.Desktop);
    }
    // Probes the candidates in batches of the given size and returns the first
    // healthy one in candidate order, or null when none responds.
    internal static async Task<string> FirstHealthy(IList<string> candidates, int parallel, Func<string, Task<bool>> probe, ISet<string> skip = null) {
        // The batch size is at least 1 even when parallel is zero or negative. For example, 7
        // candidates with parallel 3 are probed as batches of 3, 3 and 1.
        var pending = candidates.Where(c => skip == null || !skip.Contains(c)).ToList();
        for (int offset = 0; offset < pending.Count; offset += Math.Max(1, parallel)) {
            var slice = pending.Skip(offset).Take(Math.Max(1, parallel)).ToList();
            bool[] values = await Task.WhenAll(slice.Select(async origin => {
                try { return await probe(origin); } catch (Exception) { return false; }
            }));
            // Every probe in a batch is awaited first, so an earlier candidate wins even if a
            // later one answered sooner; a probe that throws counts as unhealthy.
            for (int j = 0; j < slice.Count; j++) if (values[j]) return slice[j];
        }
        return null;
    }
}
