/*
 * Shows one approved site's desktop page in a WebView2 control inside a WinForms window, picks
 * which candidate origin to use, and moves to another origin when health checks keep failing. Main
 * sets up the profile folder and logging, then runs the form, whose Shown event calls Connect.
 * Connect prepares the browser once, gives the entry manifest a short refresh, lets the site
 * policy choose an origin through Open and Report, caches the choice and starts the timers. The
 * active origin is shared state: navigation, web messages, support windows and posted messages are
 * all checked against it, and Connect and Block clear it. The busy and probing flags keep connects
 * and health checks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class DesktopWindow : Form
{
	/// <summary>
	/// Owned by the window and disposed when the form closes. It fetches manifests, checks origin
	/// health and chooses origins.
	/// </summary>
	private readonly SitePolicy policy = new SitePolicy();
	private readonly WebView2 browser = new WebView2 { Dock = DockStyle.Fill, Visible = false };
	private readonly FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(12, 9, 12, 0), WrapContents = false };
	private readonly Label message = new Label { AutoSize = true, Margin = new Padding(2, 8, 14, 2) };
	private readonly ProgressBar progress = new ProgressBar { Width = 136, Height = 15, Style = ProgressBarStyle.Marquee, Margin = new Padding(2, 9, 12, 2) };
	private readonly Button retry = new Button { AutoSize = true, Text = "重新连接", Visible = false };
	private readonly Timer monitor = new Timer { Interval = 15000 };
	private readonly Timer recheck = new Timer { Interval = 3000 };
	private readonly Timer manifestTimer = new Timer { Interval = 1800000 };
	/// <summary>
	/// Created from the profile folder. It supplies Signed and FailSwitch to the health check and
	/// is published after every load or refresh.
	/// </summary>
	private EntryRoutes routes;
	/// <summary>
	/// Started only after browser set-up finishes. Each tick posts a tick message to the desktop
	/// page.
	/// </summary>
	private readonly Timer supportTimer = new Timer { Interval = 15000 };
	private readonly NotifyIcon supportNotice = new NotifyIcon { Text = "弘马智配" };
	private readonly string profile;
	private readonly string cache;
	/// <summary>
	/// The origin being opened or shown. It is null while Connect runs and after Block.
	/// </summary>
	private string active;
	/// <summary>
	/// Tracks open support windows so CloseSupport can dispose them. Each form removes itself from
	/// the set when it is disposed.
	/// </summary>
	private readonly HashSet<Form> supportWindows = new HashSet<Form>();
	/// <summary>
	/// busy covers the whole of Connect, and probing covers one health check. Each blocks re-entry
	/// into the other path.
	/// </summary>
	private bool busy;
	private bool probing;
	/// <summary>
	/// Counts consecutive failed health checks. It is reset by a passing check or a successful
	/// connect.
	/// </summary>
	private int failures;
	/// <summary>
	/// Holds the shared set-up task, so calls that overlap wait on the same initialization.
	/// </summary>
	private Task coreStart;
	private bool browserReady;
	/// <summary>
	/// Set when a balloon is shown. ClearSupportNotice does nothing unless it is set.
	/// </summary>
	private bool noticePending;

	[STAThread] private static void Main(string[] arguments)
	{
		string profile = null;
		try
		{
			// Only the first argument with this prefix counts. For example, "--user-data-dir=data"
			// becomes the absolute path of "data"; with no such argument, a folder under
			// LocalApplicationData is used.
			string supplied = arguments.FirstOrDefault(item => item.StartsWith("--user-data-dir=", StringComparison.Ordinal));
			profile = supplied == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalnetiaZhipeiLight") : Path.GetFullPath(supplied.Substring("--user-data-dir=".Length));
			SupportLog.Init(profile);
			SupportLog.Write("main enter " + SupportLog.Facts());
			// Log thread exceptions and unhandled ones instead of crashing
			// silently with no diagnostics.
			Application.ThreadException += (_, args) => SupportLog.Write("ui thread exception " + SupportLog.Describe(args.Exception));
			AppDomain.CurrentDomain.UnhandledException += (_, args) => SupportLog.Write("unhandled exception " + SupportLog.Describe(args.ExceptionObject as Exception));
			// Sends UI-thread exceptions to the ThreadException handler above instead of the
			// default error dialog.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// Blocks until the window closes. The exit line is logged only after a normal close.
			Application.Run(new DesktopWindow(profile));
			SupportLog.Write("main exit");
		}
		catch (Exception ex)
		{
			SupportLog.Write("startup failed " + SupportLog.Describe(ex));
			string where;
			// This fallback text is shown if the log path and profile are both null or cannot be
			// read.
			try { where = SupportLog.Path ?? profile ?? "%LOCALAPPDATA%\\TalnetiaZhipeiLight\\logs"; }
			catch (Exception) { where = "%LOCALAPPDATA%\\TalnetiaZhipeiLight\\logs"; }
			MessageBox.Show("弘马智配启动失败。\r\n\r\n" + ex.GetType().Name + "\r\n\r\n日志：" + where + "\r\n请把日志文本发给客服。", "弘马智配", MessageBoxButtons.OK, MessageBoxIcon.Error);
			// Exit code 1 marks a failed start.
			Environment.Exit(1);
		}
	}

	private DesktopWindow(string profile)
	{
		this.profile = profile;
		// This file keeps the last selected origin across runs.
		cache = Path.Combine(profile, "desktop-origin.txt");
		Text = Application.ProductName;
		Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		SupportLog.Write("host start version=" + Assembly.GetExecutingAssembly().GetName().Version + " exe=" + Application.ExecutablePath + " profile=" + profile + " pid=" + Process.GetCurrentProcess().Id);
		// Load the cached entry manifest before the first connect.
		routes = new EntryRoutes(profile, null);
		// Cached routes are loaded and published before the approved origins are logged on the
		// next line.
		SupportLog.Write("entry manifest " + routes.LoadCached(DateTimeOffset.UtcNow));
		routes.Publish(DateTimeOffset.UtcNow);
		SupportLog.Write("entry approved " + string.Join(",", SitePolicy.ApprovedOrigins));
		supportNotice.Icon = Icon;
		supportNotice.ContextMenuStrip = new ContextMenuStrip();
		supportNotice.ContextMenuStrip.Items.Add("打开弘马智配", null, (_, args) => RestoreWindow());
		supportNotice.ContextMenuStrip.Items.Add("测试客服提醒（5 秒后）", null, (_, args) => TestSupportNotice());
		supportNotice.ContextMenuStrip.Items.Add("退出", null, (_, args) => Close());
		// Clicking the balloon clears the notice, restores the window and asks the page to open
		// its support panel.
		supportNotice.BalloonTipClicked += (_, args) => { SupportLog.Write("notification clicked"); OpenSupportNotice(); };
		supportNotice.MouseClick += (_, args) => { if (args.Button == MouseButtons.Left) RestoreWindow(); };
		supportNotice.Visible = true;

		Font = new Font("Microsoft YaHei UI", 10F);
		Size = new Size(1460, 900);
		MinimumSize = new Size(940, 620);
		StartPosition = FormStartPosition.CenterScreen;
		BackColor = Color.FromArgb(245, 247, 251);

		bar.BackColor = Color.FromArgb(233, 242, 255);
		bar.Controls.Add(message); bar.Controls.Add(progress); bar.Controls.Add(retry);
		Controls.Add(browser); Controls.Add(bar);
		// A manual retry passes no origin to avoid, so the cached selection is tried first.
		retry.Click += async (_, args) => await Connect();
		monitor.Tick += async (_, args) => await MonitorSite();
		// The manifest refreshes every 30 minutes; a degraded line is
		// re-verified after a short 3-second backoff.
		recheck.Tick += async (_, args) => { recheck.Stop(); await MonitorSite(); };
		manifestTimer.Tick += async (_, args) => await RefreshManifest();
		supportTimer.Tick += (_, args) => PostSupportMessage("talnetia-support-tick");
		// The first connection waits until the window is on screen, so status text is visible
		// during start-up.
		Shown += async (_, args) => await Connect();
		// Bringing the window to the front stops the taskbar flash.
		Activated += (_, args) => TaskbarFlash.Stop(Handle);
		FormClosed += (_, args) =>
		{
			SupportLog.Write("host closed");
			CloseSupport(); SupportBalloon.Dispose(); supportNotice.Dispose(); supportTimer.Dispose(); monitor.Dispose(); recheck.Dispose(); manifestTimer.Dispose(); policy.Dispose();
		};
		// The page stays hidden with a spinner until Connect finishes.
		Status("正在准备启动…", true, false, false);
	}

	/// <summary>
	/// Empty text hides the whole bar. keepPage decides whether the browser is visible, so loading
	/// and blocked states hide the page.
	/// </summary>
	private void Status(string text, bool loading, bool reconnect, bool keepPage)
	{
		// Timer and async continuations can arrive after the form is closed.
		if (IsDisposed) return;
		bar.Visible = text.Length > 0;
		message.Text = text;
		progress.Visible = loading;
		retry.Visible = reconnect;
		browser.Visible = keepPage;
	}

	private async Task SetUpBrowser()
	{
		// The WebView user-data folder is created under this profile folder.
		Directory.CreateDirectory(profile);
		try { SupportLog.Write("webview2 runtime " + CoreWebView2Environment.GetAvailableBrowserVersionString()); }
		catch (Exception ex) { SupportLog.Write("webview2 runtime check failed " + SupportLog.Describe(ex)); }
		// On a retry the existing core is reused; an environment is only created when none exists
		// yet.
		if (browser.CoreWebView2 == null)
		{
			var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "WebView"));
			await browser.EnsureCoreWebView2Async(environment);
		}
		SupportLog.Write("webview2 initialized");
		var core = browser.CoreWebView2;
		ConfigureWebView(core);
		core.NavigationStarting += (_, args) =>
		{
			// Connect and Block both set active to null before loading about:blank. This exception
			// lets that blank load through.
			if (active == null && args.Uri == "about:blank") return;
			// Every other navigation is cancelled unless the policy allows it for the active
			// origin.
			args.Cancel = !SitePolicy.NavigationAllowed(args.Uri, active);
			if (args.Cancel) SupportLog.Write("navigation blocked " + SupportLog.Where(args.Uri));
		};
		core.SourceChanged += (_, args) => { if (args.IsNewDocument) SupportLog.Write("document " + SupportLog.Where(core.Source)); };
		core.NavigationCompleted += async (_, args) =>
		{
			// A failed load of an allowed page schedules one 3-second recheck, unless a connect is
			// already in progress.
			if (!args.IsSuccess) { SupportLog.Write("navigation failed status=" + args.WebErrorStatus + " http=" + args.HttpStatusCode + " url=" + SupportLog.Where(core.Source)); if (active != null && !busy && SitePolicy.Allowed(core.Source, active)) recheck.Start(); return; }
			if (!SitePolicy.IsDesktopDocument(core.Source, active)) return;
			try
			{
				// The diagnostic probe reports the flag set by the injected script, whether the
				// message bridge exists, whether this is the top frame, and whether audio is
				// supported.
				string probe = await core.ExecuteScriptAsync("JSON.stringify({flag:window.__TALNETIA_WEBVIEW2_SUPPORT__===true,bridge:typeof(window.chrome&&window.chrome.webview&&window.chrome.webview.postMessage),top:window===window.top,audio:typeof(window.AudioContext||window.webkitAudioContext)})");
				SupportLog.Write("page probe " + probe + " webMessageEnabled=" + core.Settings.IsWebMessageEnabled);
			}
			catch (Exception ex) { SupportLog.Write("page probe failed " + ex.GetType().Name); }
		};
		core.WebMessageReceived += (_, args) =>
		{
			string name;
			// A message that is not a string becomes null, which no case in the switch matches.
			try { name = args.TryGetWebMessageAsString(); } catch (Exception) { name = null; }
			string from = args.Source;
			// Only messages posted by the verified desktop page, and only while
			// it is the page we are showing.
			bool admitted = SitePolicy.IsDesktopMessage(from, core.Source, active);
			SupportLog.Write("web message kind=" + (name ?? "(not a string)") + " source=" + SupportLog.Where(from) + " top=" + SupportLog.Where(core.Source) + " active=" + (active ?? "(none)") + " admitted=" + admitted);
			if (!admitted) return;
			switch (name)
			{
				case "talnetia-support-reply":
					HandleSupportReply("page");
					break;
				case "talnetia-support-clear":
					ClearSupportNotice();
					break;
				case "talnetia-support-ready":
					SupportLog.Write("page bridge ready");
					break;
			}
		};
		core.NewWindowRequested += async (_, args) => await OpenSupportWindow(args);
		// The embedded stylesheet is serialized to a JavaScript string literal, so quotes and line
		// breaks are escaped before it is spliced into the script.
		var stylesheet = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("desktop-chrome.css"));
		string css;
		try { css = new JavaScriptSerializer().Serialize(stylesheet.ReadToEnd()); }
		finally { stylesheet.Dispose(); }
		// The script runs in every document but only acts in the top frame at the desktop path. It
		// defines the support flag and appends the style once, at DOMContentLoaded.
		await core.AddScriptToExecuteOnDocumentCreatedAsync("if(window === top && location.pathname === '/desktop/desktop.html'){Object.defineProperty(window,'__TALNETIA_WEBVIEW2_SUPPORT__',{value:true});document.addEventListener('DOMContentLoaded',()=>{const style=document.createElement('style');style.textContent=" + css + ";document.head.append(style);},{once:true});}");
		// These run last, after every handler is attached. If an earlier step throws, browserReady
		// stays false and the faulted task is discarded on the next attempt.
		supportTimer.Start();
		browserReady = true;
	}

	private async Task InitializeBrowser()
	{
		if (browserReady) return;
		// A faulted or cancelled attempt is dropped so a retry starts fresh; an attempt still
		// running is reused.
		if (coreStart != null && (coreStart.IsFaulted || coreStart.IsCanceled)) coreStart = null;
		var start = coreStart ?? (coreStart = SetUpBrowser());
		// Bound the native initialization.
		var done = await Task.WhenAny(start, Task.Delay(40000));
		// The timeout abandons only this wait. The set-up task stays in coreStart, so the next
		// call waits on it again.
		if (done != start) { SupportLog.Write("webview2 set-up timed out after 40s"); throw new TimeoutException("WebView2 set-up timed out"); }
		// Rethrows any set-up failure, such as a missing runtime, to Connect.
		await start;
	}

	private void HandleSupportReply(string source)
	{
		// Minimized is checked both through WindowState and through the native window state.
		bool minimized = WindowState == FormWindowState.Minimized || TaskbarFlash.IsMinimized(Handle);
		// A reply counts as seen only when the window is not minimized and is in the foreground.
		bool seen = !minimized && TaskbarFlash.IsForeground(Handle);
		SupportLog.Write("support reply from=" + source + " minimized=" + minimized + " foreground=" + seen);
		// The page gets an acknowledgement only when the chime actually played.
		if (SupportChime.Play()) PostSupportMessage("talnetia-support-ack");
		if (seen) return;
		ShowSupportNotice();
	}

	private void ShowSupportNotice()
	{
		// The flag is set before the balloon is shown, so a later clear works even if showing the
		// balloon throws. The balloon times out after 10 seconds.
		try { noticePending = true; supportNotice.Visible = true; SupportBalloon.Show(supportNotice, "在线客服", "您有新的客服回复。", 10000); }
		catch (Exception ex) { SupportLog.Write("balloon failed " + ex.GetType().Name + ": " + ex.Message); }
		try { SupportLog.Write(TaskbarFlash.Flash(Handle)); }
		catch (Exception ex) { SupportLog.Write("flash failed " + ex.GetType().Name + ": " + ex.Message); }
	}

	private void ClearSupportNotice()
	{
		if (!noticePending || IsDisposed) return;
		noticePending = false;
		// Hiding and showing the tray icon cancels any active balloon tip
		// while keeping the same tray icon.
		supportNotice.Visible = false;
		supportNotice.Visible = true;
		TaskbarFlash.Stop(Handle);
	}

	private void RestoreWindow()
	{
		if (IsDisposed) return;
		if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
		Show();
		Activate();
	}

	private void OpenSupportNotice()
	{
		ClearSupportNotice();
		RestoreWindow();
		// Ask the page to open its existing support panel instead of navigating.
		PostSupportMessage("talnetia-support-open");
	}

	private void TestSupportNotice()
	{
		SupportLog.Write("manual test requested, alert in 5s");
		// One-shot timer: it disposes itself on the first tick, 5 seconds later.
		var wait = new Timer { Interval = 5000 };
		wait.Tick += (_, args) => { wait.Dispose(); HandleSupportReply("tray-test"); };
		wait.Start();
	}

	private void PostSupportMessage(string request)
	{
		var core = browser.CoreWebView2;
		// Messages go only to the active origin's desktop document. Tick messages are not logged,
		// to avoid a log line every 15 seconds.
		if (core != null && SitePolicy.IsDesktopDocument(core.Source, active))
		{
			core.PostWebMessageAsString(request);
			if (request != "talnetia-support-tick") SupportLog.Write("posted to page: " + request);
		}
		else if (request != "talnetia-support-tick")
		{
			SupportLog.Write("not posted (no desktop document): " + request);
		}
	}

	private static void ConfigureWebView(CoreWebView2 core)
	{
		// These settings apply to the main browser and to every support window. Every permission
		// request is denied.
		core.Settings.IsWebMessageEnabled = true;
		core.Settings.AreHostObjectsAllowed = false;
		core.Settings.AreDevToolsEnabled = false;
		core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
	}

	private async Task OpenSupportWindow(CoreWebView2NewWindowRequestedEventArgs args)
	{
		// Marking the request handled first stops the default popup. A disallowed URL then returns
		// without setting NewWindow, so no window opens.
		args.Handled = true;
		// The support window stays bound to the origin that was active when
		// it was requested.
		string origin = active;
		if (!SitePolicy.SupportAllowed(args.Uri, origin)) return;
		// The deferral keeps the request open across the awaits below. It is completed in finally
		// on every path.
		var deferral = args.GetDeferral();
		var child = new Form { Text = "在线客服", Size = new Size(860, 740), StartPosition = FormStartPosition.CenterParent };
		supportWindows.Add(child);
		child.Disposed += (_, e) => supportWindows.Remove(child);
		var childBrowser = new WebView2 { Dock = DockStyle.Fill };
		child.Controls.Add(childBrowser);
		try
		{
			var core = browser.CoreWebView2;
			child.Show(this);
			// Support windows share the main browser's environment, and so its profile.
			await childBrowser.EnsureCoreWebView2Async(core.Environment);
			// The window is discarded if the main form or the child closed, or if the active
			// origin changed, while the core was starting.
			if (IsDisposed || child.IsDisposed || active != origin) { child.Dispose(); return; }
			var childCore = childBrowser.CoreWebView2;
			ConfigureWebView(childCore);
			// Navigation inside the support window stays limited to support URLs for the captured
			// origin.
			childCore.NavigationStarting += (_, next) => next.Cancel = !SitePolicy.SupportAllowed(next.Uri, origin);
			// Popups from a support window are handled the same way, recursively.
			childCore.NewWindowRequested += async (_, next) => await OpenSupportWindow(next);
			childCore.WindowCloseRequested += (_, next) => { if (!child.IsDisposed) child.Close(); };
			args.NewWindow = childCore;
		}
		catch (Exception) { child.Dispose(); }
		finally { deferral.Complete(); }
	}

	private void CloseSupport()
	{
		// Copied to an array because each Disposed handler removes its form from the set during
		// the loop.
		foreach (var child in supportWindows.ToArray()) child.Dispose();
	}

	private async Task Open(string origin)
	{
		if (IsDisposed) throw new SiteUnavailable();
		// Mark the origin being opened as active before navigating to it.
		active = origin;
		var core = browser.CoreWebView2;
		// The destination is the origin, then the desktop path, then the account page fragment.
		string destination = origin + SitePolicy.DesktopPath + "#/pages/account/index";
		var result = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>();
		ulong? id = null;
		// Track only the navigation started for this exact destination.
		EventHandler<CoreWebView2NavigationStartingEventArgs> started = (_, args) => { if (args.Uri == destination) id = args.NavigationId; };
		// id stays null until the start handler sees this destination, and a navigation id is
		// never null. Earlier or unrelated completions are therefore ignored.
		EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (_, args) => { if (args.NavigationId == id) result.TrySetResult(args); };
		core.NavigationStarting += started;
		core.NavigationCompleted += completed;
		try
		{
			core.Navigate(destination);
			// After 10 seconds the navigation is stopped and the origin is treated as unavailable.
			var done = await Task.WhenAny(result.Task, Task.Delay(10000));
			if (done != result.Task) { if (!IsDisposed) core.Stop(); throw new SiteUnavailable(); }
			var outcome = await result.Task;
			// Statuses the policy counts as unavailable, 404, 410 and the listed network errors
			// throw SiteUnavailable. Any other failure falls through to the rejection check below.
			if (SitePolicy.Unavailable(outcome.HttpStatusCode) || outcome.HttpStatusCode == 404 || outcome.HttpStatusCode == 410 || new[] { CoreWebView2WebErrorStatus.Timeout, CoreWebView2WebErrorStatus.ConnectionAborted, CoreWebView2WebErrorStatus.ConnectionReset, CoreWebView2WebErrorStatus.Disconnected, CoreWebView2WebErrorStatus.CannotConnect, CoreWebView2WebErrorStatus.HostNameNotResolved, CoreWebView2WebErrorStatus.ServerUnreachable }.Contains(outcome.WebErrorStatus)) throw new SiteUnavailable();
			// The final main-frame URL must still be on the approved set.
			if (!outcome.IsSuccess || outcome.HttpStatusCode != 200 || !SitePolicy.Allowed(core.Source, origin)) throw new SiteRejected(false);
		}
		finally
		{
			// Both handlers are detached on every exit path, except when the form is already
			// disposed.
			if (!IsDisposed) { core.NavigationStarting -= started; core.NavigationCompleted -= completed; }
		}
	}

	private static string SiteName(string origin)
	{
		// Origins[0] and Origins[1] get fixed labels; any other origin is labelled by its host
		// name.
		if (origin == SitePolicy.Origins[0]) return "主站";
		if (origin == SitePolicy.Origins[1]) return "备用站";
		return "备用线路 " + new Uri(origin).Host;
	}

	private void Report(string phase, string origin)
	{
		// "probing" shows a generic message, "checking" shows a verifying message, and any other
		// phase shows a loading message.
		if (phase == "probing") { Status("正在检测可用线路…", true, false, false); return; }
		string label = SiteName(origin);
		Status(phase == "checking" ? "正在验证" + label + "…" : "正在加载" + label + "桌面页面…", true, false, false);
	}

	private async Task RefreshManifest()
	{
		try
		{
			string state = await routes.Refresh(url => policy.FetchManifest(url), () => DateTimeOffset.UtcNow);
			SupportLog.Write("entry " + state);
		}
		catch (Exception ex) { SupportLog.Write("entry refresh failed " + ex.GetType().Name); }
		if (IsDisposed) return;
		routes.Publish(DateTimeOffset.UtcNow);
		// A refreshed manifest may drop the origin we are running on; follow it
		// the same way a failed health check does.
		if (active != null && !SitePolicy.IsApproved(active))
		{
			SupportLog.Write("entry active origin no longer approved " + active);
			await Connect(active);
		}
	}

	private void Block(string explanation, bool canRetry = true)
	{
		// These steps run even after disposal, so the notice and support windows are cleared when
		// the form is closing.
		active = null; ClearSupportNotice(); CloseSupport();
		if (IsDisposed) return;
		// The blank page removes site content and passes the navigation guard because active is
		// now null.
		if (browser.CoreWebView2 != null) browser.CoreWebView2.Navigate("about:blank");
		Status(explanation, false, canRetry, false);
	}

	private async Task Connect(string avoid = null)
	{
		// Retry clicks, rechecks, manifest follow-ups and failovers that arrive during a connect
		// are dropped.
		if (busy || IsDisposed) return;
		busy = true;
		// Remembered so a switch to a different origin can be reported on the status bar.
		string failedOrigin = active;
		// With no active origin, page messages are not admitted and nothing is posted while the
		// connect runs.
		active = null;
		try
		{
			ClearSupportNotice(); CloseSupport();
			Status("正在准备桌面环境…", true, false, false);
			await InitializeBrowser();
			browser.CoreWebView2.Navigate("about:blank");
			// Give the manifest refresh a short head start; a slow answer
			// falls back to whatever was cached.
			var work = RefreshManifest();
			// The refresh gets 4 seconds normally and 1.5 seconds when failing over. It keeps
			// running in the background if the wait expires.
			await Task.WhenAny(work, Task.Delay(avoid == null ? 4000 : 1500));
			routes.Publish(DateTimeOffset.UtcNow);
			// The remembered selection is tried first unless an origin is
			// being avoided.
			string selected = await policy.Choose(avoid == null ? SitePolicy.ReadCache(cache) : null, avoid, routes, Open, Report);
			if (IsDisposed) return;
			// A successful selection resets the failure count and is written to the cache for the
			// next start.
			failures = 0; SitePolicy.WriteCache(cache, selected);
			SupportLog.Write("entry selected " + selected + (failedOrigin != null && failedOrigin != selected ? " switched-from=" + failedOrigin : "") + (avoid != null ? " avoid=" + avoid : ""));
			if (failedOrigin != null && failedOrigin != selected)
			{
				Status("已自动切换到" + SiteName(selected) + "。如页面要求，请重新登录。", false, false, true);
			}
			else
			{
				Status("", false, false, true);
			}
			// The timers start only after a successful connect. After a Block they keep ticking,
			// but MonitorSite returns early because active is null.
			monitor.Start(); manifestTimer.Start();
		}
		catch (WebView2RuntimeNotFoundException ex)
		{
			SupportLog.Write("webview2 runtime not found " + SupportLog.Describe(ex));
			Block("此电脑缺少 Microsoft Edge WebView2 运行时。安装后可在这里重试。");
			return;
		}
		catch (SiteRejected ex) { Block(ex.ProtectionRequired ? "站点需要受保护的网络连接。" : "站点未通过连接验证。"); return; }
		catch (SiteUnavailable) { Block("主站和备用站暂时无法连接。请检查网络后重新连接。"); return; }
		catch (Exception ex) { SupportLog.Write("connect failed " + SupportLog.Describe(ex)); Block("暂时无法打开站点，请检查网络后重试。"); return; }
		finally { busy = false; }
	}

	private async Task MonitorSite()
	{
		// The check is skipped during a connect, during another check, or when nothing is shown.
		if (busy || probing || active == null || IsDisposed) return;
		// Approval can lapse when a refreshed manifest is published. The origin is then avoided at
		// once, without counting failures.
		if (!SitePolicy.IsApproved(active))
		{
			SupportLog.Write("entry active origin no longer approved " + active);
			await Connect(active); return;
		}
		// Set before the await, so a timer tick during the check is skipped.
		probing = true;
		string origin = active;
		bool failed = false;
		try
		{
			string[] config = await policy.Check(origin);
			// The result is ignored if the form closed, the active origin changed, or a connect
			// started during the check.
			if (IsDisposed || active != origin || busy) return;
			// An origin missing from the check result still passes while the
			// signed routes vouch for it.
			if (!config.Contains(origin) && !routes.Signed(origin, DateTimeOffset.UtcNow)) throw new SiteRejected(false);
			if (failures > 0) SupportLog.Write("entry health recovered " + origin);
			failures = 0;
			// Clears the switch notice once the new origin has passed a check.
			if (message.Text.StartsWith("已自动切换", StringComparison.Ordinal)) Status("", false, false, true);
		}
		catch (SiteRejected ex)
		{
			// Errors are counted only if the state is still the one that was checked.
			if (!IsDisposed && active == origin && !busy)
			{
				// A check that requires a protected connection blocks at once instead of counting
				// toward failover.
				if (ex.ProtectionRequired) { Block("站点需要受保护的网络连接。"); return; }
				SupportLog.Write("entry health rejected " + origin);
				failed = true;
			}
		}
		catch (SiteUnavailable)
		{
			if (!IsDisposed && active == origin && !busy) failed = true;
		}
		finally { probing = false; }
		// Runs after finally, so probing is already false when CountFailure may call Connect.
		if (failed) await CountFailure(origin);
	}

	private async Task CountFailure(string origin)
	{
		failures++;
		SupportLog.Write("entry health failed " + origin + " count=" + failures);
		// For example, if FailSwitch returns 3, the first two failures each schedule a 3-second
		// recheck, and the third calls Connect and avoids this origin.
		if (failures >= routes.FailSwitch(DateTimeOffset.UtcNow))
		{
			SupportLog.Write("entry switching away from " + origin);
			// Passing the origin skips the cached selection and shortens the manifest wait to 1.5
			// seconds.
			probing = false; await Connect(origin);
		}
		else recheck.Start();
	}
}
