/*
 * Writes diagnostic lines to a size-capped log file under the profile directory and builds the
 * redacted strings that callers log. Init must run first; until it succeeds, Write does nothing.
 * Every method swallows its own exceptions, so logging never propagates a failure to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// Diagnostics-only rolling support log.
internal static class SupportLog {
    /// <summary>
    /// 256 KiB; checked before each append, so the file can exceed it by one line before it rolls.
    /// </summary>
    const long Limit = 256 * 1024;
    static readonly object Gate = new object();
    static string file;
    internal static string Path { get { return file; } }

    internal static void Init(string profile) {
        try {
            var dir = System.IO.Path.Combine(profile, "logs");
            Directory.CreateDirectory(dir);
            file = System.IO.Path.Combine(dir, "desktop-support.log");
        } catch (Exception) { file = null; }
    }
    internal static string Facts() {
        try {
            string net = "?";
            try {
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) {
                    // Release is the .NET Framework 4 build number from the registry; "?" stays
                    // when the key is absent.
                    if (key != null) { net = Convert.ToString(key.GetValue("Release")); }
                }
            } catch (Exception) { }
            return "os=" + Environment.OSVersion.VersionString
             + " os64=" + Environment.Is64BitOperatingSystem
             + " proc64=" + Environment.Is64BitProcess
             + " clr=" + Environment.Version + " netfx-release=" + net
             + " dir=" + AppDomain.CurrentDomain.BaseDirectory;
        } catch (Exception) { return "facts-unavailable"; }
    }
    internal static string Describe(Exception error) {
        if (error == null) { return "(null)"; }
        try {
            var text = error.GetType().FullName + " hr=0x" + error.HResult.ToString("x8")
             + " msg=" + Clean(error.Message);
            if (error.InnerException != null) {
                text += " inner=" + error.InnerException.GetType().FullName
                 + ": " + Clean(error.InnerException.Message);
            }
            var frames = (error.StackTrace ?? "").Split('\n');
            // At most the first four stack frames are kept, so each entry stays one short line.
            for (var i = 0; i < frames.Length && i < 4; i++) { text += " | " + frames[i].Trim(); }
            return text;
        } catch (Exception) { return error.GetType().FullName; }
    }
    static string Clean(string text) {
        return Regex.Replace((text ?? "").Replace("\r", " ").Replace("\n", " "),
                             @"\?[^\s]*", "?");
    }
    /// Strip ?credential=... and #fragment before anything reaches a log.
    internal static string Where(string address) {
        if (string.IsNullOrEmpty(address)) { return "(empty)"; }
        Uri uri;
        if (!Uri.TryCreate(address, UriKind.Absolute, out uri)) { return "(unparsable)"; }
        // Rebuilding from scheme, host, non-default port and path drops user info, query and
        // fragment.
        return uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? ""
            : ":" + uri.Port) + uri.AbsolutePath;
    }
    internal static void Write(string text) {
        var path = file;
        if (path == null) { return; }
        try {
            lock (Gate) {
                var info = new FileInfo(path);
                if (info.Exists && info.Length > Limit) {
                    // Only one older generation, the ".1" file, is kept; it is overwritten at each
                    // roll.
                    var rolled = path + ".1";
                    if (File.Exists(rolled)) { File.Delete(rolled); }
                    File.Move(path, rolled);
                }
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")
                    + " " + text + Environment.NewLine, Encoding.UTF8);
            }
        } catch (Exception) { }
    }
}
