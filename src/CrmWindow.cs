/*
 * Hosts the CRM web interface in a WebView2 control inside a WinForms window, starting a bundled
 * Python server first unless Program.CloudOrigin is set. Once the form is shown, StartAsync makes
 * sure the WebView2 runtime exists, waits for the server's ready line, creates the browser
 * environment and navigates to origin + "/login", while a LaunchProgress overlay covers the hidden
 * view until the first successful navigation. Configure confines every browser, including popups,
 * to origin and routes dialogs, permissions, page messages and downloads through native code.
 * Closing is intercepted so ClosingAsync can stop the server before the form really closes, and
 * the shared closing flag makes every async path give up once shutdown starts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class CrmWindow : Form
{
    readonly WebView2 view;
    readonly LaunchProgress status;
    readonly DownloadHistory downloads;
    readonly Timer timer;
    /// <summary>
    /// Stays null in cloud mode and is reset to null after ClosingAsync disposes it; the timer and
    /// ClosingAsync both check it.
    /// </summary>
    Process backend;
    CoreWebView2Environment environment;
    /// <summary>
    /// Completed by the server's output handlers: a result on the ready line, an exception on an
    /// error line or on process exit. Only the first outcome counts, since the Try methods ignore
    /// later ones.
    /// </summary>
    TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
    /// <summary>
    /// closing is set once by ClosingAsync and never cleared. allowClose lets the final Close pass
    /// through. showingReadyScreen makes the overlay-to-view switch run at most once.
    /// </summary>
    bool closing, allowClose, showingReadyScreen;
    readonly string origin, boundsFile;

    public CrmWindow()
    {
        Text = "WELREVEL international CRM";
        Font = new Font("맑은 고딕", 10F);
        MinimumSize = new Size(1040, 700);
        Size = new Size(1440, 940);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;

        string icon = Path.Combine(Program.SystemDir, "static", "launcher.ico");
        if (File.Exists(icon)) Icon = new Icon(icon);

        origin = Program.CloudOrigin ?? "http://127.0.0.1:" + Program.Port;
        boundsFile = Path.Combine(Program.StateDir, "window.txt");
        downloads = new DownloadHistory(Path.Combine(Program.StateDir, "downloads.json"));
        view = new WebView2();
        status = new LaunchProgress(Path.Combine(Program.SystemDir, "static", "sh-brand-3d.png"));
        // Progress stages climb through 8, 26, 60, 76, 92 and 100 during start-up. Shutdown then
        // reuses 12, 42, 88 and 100.
        status.SetStage(8);
        view.Dock = DockStyle.Fill;
        // The view stays hidden behind the overlay until NavigationCompleted reports the first
        // successful page.
        view.Visible = false;

        Controls.Add(view);
        Controls.Add(status);
        // Runs before the window is shown, so restored bounds and the maximized state take effect
        // on first display.
        LoadBounds();
        // Start-up waits until the window is visible so the overlay shows during a runtime install
        // or server start. StartAsync catches its own exceptions.
        Shown += async (s, e) => await StartAsync();

        FormClosing += ClosingAsync;
        timer = new Timer();
        timer.Interval = 300;
        // Runs on the UI thread every 300 ms. WaitOne(0) polls the activation event without
        // blocking, then restores and raises the window.
        timer.Tick += delegate
        {
            if (Program.ActivateEvent.WaitOne(0))
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show(); Activate();
            }
            // Checked only once the view is visible and shutdown has not begun. Earlier exits fail
            // start-up through the ready task, and ClosingAsync ends the server on purpose.
            if (backend != null && backend.HasExited && !closing && view.Visible)
                Failure("내부 서버가 종료되었습니다. 프로그램을 다시 실행하세요.");
        };
        timer.Start();
    }

    protected override void OnActivated(EventArgs e)
    {
        // Moves keyboard focus into the web view whenever the form is activated.
        base.OnActivated(e);
        if (!view.Visible || closing || view.ContainsFocus) return;
        // Focusing is queued until activation handling has finished, and the conditions are
        // checked again because the form may have closed or lost activation by then.
        BeginInvoke(new Action(delegate
        {
            if (!closing && Form.ActiveForm == this && view.Visible && !view.ContainsFocus) view.Focus();
        }));
    }

    async Task StartAsync()
    {
        // After each awaited step, a close that started meanwhile ends start-up quietly. Any
        // exception is shown through Failure unless the window is already closing.
        try
        {
            string log = Path.Combine(Program.StateDir, "desktop.log");
            // Keeps one earlier run: the old desktop.log is copied over desktop.log.previous and
            // the current file is emptied.
            if (File.Exists(log)) File.Copy(log, log + ".previous", true);
            File.WriteAllText(log, "");
            Program.Log("Preparing runtime");
            await EnsureRuntime();
            Program.Log("Runtime ready");
            if (closing) return;
            status.SetStage(26);

            if (Program.CloudOrigin == null) await StartLocalBackend();
            if (closing) return;
            status.SetStage(60);
            // A null browser folder uses the installed runtime. Local and cloud modes get separate
            // user data folders, so their cookies and storage stay apart.
            environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Program.StateDir, Program.CloudOrigin == null ? "webview" : "cloud-webview"));
            Program.Log("Environment ready");
            if (closing) return;
            status.SetStage(76);
            await view.EnsureCoreWebView2Async(environment);
            Program.Log("Control ready");
            if (closing) return;
            // Restrictions are installed before the first navigation so they cover the login page
            // too.
            Configure(view);
            view.CoreWebView2.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                // Acts only until the view has been shown. After that, later page navigations are
                // ignored here.
                if (closing || view.Visible || showingReadyScreen) return;
                Program.Log("Navigation complete: " + e.IsSuccess);
                if (!e.IsSuccess)
                {
                    if (!view.Visible) Failure("CRM 화면을 불러오지 못했습니다. 프로그램을 다시 실행하세요.");
                    return;
                }
                showingReadyScreen = true;
                status.SetStage(100);
                // Holds the full progress bar on screen for 160 ms before the swap.
                await Task.Delay(160);
                if (closing) return;
                status.Visible = false;
                view.Visible = true; view.BringToFront(); view.Focus();
                // Smoke mode resizes the client area and compares the zoom that ApplyWindowZoom
                // sets. At 96 DPI, 1600x900 gives 1.0 and 1040x700 gives min(0.65, 0.78) = 0.65,
                // raised to 0.82. Because 0.82 < 1.0, the result is PASS.
                if (Program.SmokeReport != null)
                {
                    WindowState = FormWindowState.Normal; ClientSize = new Size(1600, 900);
                    double wide = view.ZoomFactor; ClientSize = new Size(1040, 700);
                    double compact = view.ZoomFactor;
                    string result = compact < wide ? "PASS" : "FAIL";
                    File.WriteAllText(Program.SmokeReport, result + " native WebView2 navigation and resize (" + wide + " → " + compact + "); bundled Python; isolated backend; runtime=" + environment.BrowserVersionString);
                    // Queued so the handler finishes first. The close still goes through
                    // ClosingAsync, which stops the server.
                    BeginInvoke(new Action(Close));
                }
            };
            status.SetStage(92);
            // Navigation starts only after the completion handler is attached, so the first result
            // is not missed.
            view.CoreWebView2.Navigate(origin + "/login");
        }
        catch (Exception e) { if (!closing) Failure(e.Message); }
    }

    async Task StartLocalBackend()
    {
        // -B stops Python from writing bytecode files, and -u leaves stdout unbuffered so the
        // ready line arrives as soon as it is printed.
        var startInfo = new ProcessStartInfo(Path.Combine(Program.SystemDir, "runtime", "python.exe"));
        startInfo.Arguments = "-B -u \"" + Path.Combine(Program.SystemDir, "app", "desktop_server64.py") + "\" --port " + Program.Port;
        startInfo.WorkingDirectory = Program.SystemDir;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        // Standard input is redirected so ClosingAsync can later write the STOP line to the
        // server.
        startInfo.RedirectStandardInput = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        startInfo.EnvironmentVariables["CRM_DATA_DIR"] = Program.DataDir;
        // PYTHONUTF8 makes Python's standard streams UTF-8, matching the decoding set above.
        // Removing PYTHONHOME and PYTHONPATH keeps outside Python settings from redirecting the
        // bundled interpreter.
        startInfo.EnvironmentVariables["PYTHONUTF8"] = "1";
        startInfo.EnvironmentVariables.Remove("PYTHONHOME");
        startInfo.EnvironmentVariables.Remove("PYTHONPATH");
        backend = new Process();
        backend.StartInfo = startInfo;
        // Without this setting the Exited event would never fire.
        backend.EnableRaisingEvents = true;
        backend.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
        {
            // The exact line "SHCRM_READY" completes start-up and is not logged. A line
            // "SHCRM_ERROR text" fails start-up with the text after the 12-character prefix. A
            // null line marks the end of the stream.
            if (e.Data == "SHCRM_READY") ready.TrySetResult(true);
            else if (e.Data != null)
            {
                Program.Log(e.Data);
                if (e.Data.StartsWith("SHCRM_ERROR "))
                    ready.TrySetException(new Exception(e.Data.Substring(12)));
            }
        };
        backend.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null) Program.Log(e.Data);
        };
        // An exit before the ready line fails start-up with a message about an earlier instance.
        // After ready, TrySetException does nothing and the timer reports the exit instead.
        backend.Exited += delegate
        {
            ready.TrySetException(new Exception("내부 서버를 시작하지 못했습니다. 이전 CRM이 실행 중이면 종료한 뒤 다시 실행하세요."));
        };
        if (!backend.Start()) throw new Exception("CRM 실행 환경을 시작하지 못했습니다.");
        // Asynchronous reading can only begin after Start.
        backend.BeginOutputReadLine();
        backend.BeginErrorReadLine();
        // Allows 90 seconds. On timeout the process stays in backend, so ClosingAsync, reached
        // through Failure's Close, still stops it.
        Task finished = await Task.WhenAny(ready.Task, Task.Delay(90000));
        if (finished != ready.Task) throw new Exception("CRM 시작 시간이 초과되었습니다. 다시 실행해 주세요.");
        // Awaited again so a faulted ready task rethrows the server's error message.
        await ready.Task;
        Program.Log("Backend ready");
    }

    async Task EnsureRuntime()
    {
        bool available;
        // This probe throws WebView2RuntimeNotFoundException when no runtime is installed.
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(null); available = true; }
        catch (WebView2RuntimeNotFoundException) { available = false; }
        if (available) return;
        // Smoke runs fail here rather than install anything.
        if (Program.SmokeReport != null) throw new Exception("WebView2 runtime unavailable");

        string installer = Path.Combine(Program.SystemDir, "desktop", "MicrosoftEdgeWebView2RuntimeInstallerX64.exe");
        if (!File.Exists(installer))
            throw new Exception("화면 구성요소 설치 파일이 없습니다. 압축파일 전체를 다시 해제하세요.");
        // The silent installer runs on a pool thread so the UI keeps painting while it waits.
        int code = await Task.Run(delegate
        {
            var info = new ProcessStartInfo(installer, "/silent /install");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        });
        // Success is judged by probing again, not by the exit code. The code appears only in the
        // failure message.
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(null); }
        catch { throw new Exception("화면 구성요소 설치를 완료하지 못했습니다. Windows를 재시작한 뒤 다시 실행해 주세요. (" + code + ")"); }
    }

    static void ApplyWindowZoom(WebView2 browser)
    {
        // Skips browsers that are not yet initialized and zero-sized (for example minimized)
        // client areas.
        if (browser.CoreWebView2 == null || browser.ClientSize.Width == 0 || browser.ClientSize.Height == 0) return;
        double dpi;
        using (Graphics graphics = browser.CreateGraphics()) dpi = graphics.DpiX / 96.0;
        // 화면 전체 확대 버튼 / Ctrl+휠은 없애되, "창 크기"에 따른 크기 변화는 유지 — 휠 줌의 기준도 CRM 논리 폭 1600 CSS px
        double wide = browser.ClientSize.Width / (1600 * dpi);
        // The layout is treated as 1600x900 CSS pixels, with device pixels converted through the
        // DPI factor. At 144 DPI (1.5) and 1920x1080, both ratios are 0.8, so the zoom is clamped
        // up to 0.82.
        double tall = browser.ClientSize.Height / (900 * dpi);
        double zoom = Math.Round(Math.Max(0.82, Math.Min(1.10, Math.Min(wide, tall))), 2);
        // The zoom is rounded to two decimals and only rewritten on a real change, so repeated
        // resize events don't keep setting the same value.
        if (Math.Abs(browser.ZoomFactor - zoom) >= 0.005) browser.ZoomFactor = zoom;
    }

    void Configure(WebView2 browser)
    {
        // Applied to the main view and to every popup browser, so popups get the same origin
        // rules.
        CoreWebView2 core = browser.CoreWebView2;
        // WebView2 zoom is per instance, not per HTML page: the first server page
        // can no longer change the size of the login or application window.
        browser.ClientSizeChanged += delegate { ApplyWindowZoom(browser); };
        ApplyWindowZoom(browser);
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        core.ScriptDialogOpening += delegate(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            Uri dialogUri;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out dialogUri) ||
                dialogUri.GetLeftPart(UriPartial.Authority) != origin) return;
            // The deferral holds the page's script until Complete runs. The modal dialog runs
            // after this handler returns, and finally completes the deferral even when closing or
            // after an error.
            CoreWebView2Deferral deferral = e.GetDeferral();
            BeginInvoke(new Action(delegate
            {
                try
                {
                    if (closing) return;
                    CoreWebView2ScriptDialogKind kind = e.Kind;
                    Form owner = browser.FindForm();
                    if (kind == CoreWebView2ScriptDialogKind.Alert)
                    {
                        CrmMessage.Show(owner, "안내", e.Message, "확인", null, null);
                        e.Accept();
                    }
                    else if (kind == CoreWebView2ScriptDialogKind.Prompt)
                    {
                        using (var input = new TextBox { Text = e.DefaultText })
                        {
                            if (CrmMessage.Show(owner, "입력", e.Message, "확인", "취소", input))
                            {
                                // A prompt's text must be set before Accept for the page to
                                // receive it.
                                e.ResultText = input.Text;
                                e.Accept();
                            }
                        }
                    }
                    else if (kind == CoreWebView2ScriptDialogKind.Beforeunload)
                    {
                        // Leave-page confirmations show a fixed message instead of the page's
                        // text.
                        if (CrmMessage.Show(owner, "화면 이동 확인", "저장하지 않은 변경 내용이 있습니다. 다른 화면으로 이동할까요?", "이동", "계속 편집", null))
                            e.Accept();
                    }
                    else if (CrmMessage.Show(owner, "확인", e.Message, "확인", "취소", null)) e.Accept();
                }
                catch (Exception x) { Program.Log("CRM dialog: " + x.Message); }
                finally { deferral.Complete(); }
            }));
        };
        core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            Uri permissionUri;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out permissionUri) ||
                permissionUri.GetLeftPart(UriPartial.Authority) != origin ||
                e.PermissionKind != CoreWebView2PermissionKind.Notifications || !e.IsUserInitiated)
            {
                // Only user-initiated notification requests from origin reach the question.
                // Everything else is denied and the denial is not stored in the profile.
                e.SavesInProfile = false;
                e.State = CoreWebView2PermissionState.Deny;
                return;
            }
            CoreWebView2Deferral deferral = e.GetDeferral();
            BeginInvoke(new Action(delegate
            {
                try
                {
                    e.State = !closing && CrmMessage.Show(browser.FindForm(), "WELREVEL TALK 알림",
                        "새 메시지가 오면 Windows 알림을 표시할까요?", "허용", "허용 안 함", null)
                        ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                }
                catch (Exception x) { e.State = CoreWebView2PermissionState.Deny; Program.Log("CRM permission: " + x.Message); }
                finally { deferral.Complete(); }
            }));
        };
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // Also turns off context menus, browser shortcut keys, zoom controls, swipe navigation,
        // the status bar and the built-in error page.
        core.Settings.IsBuiltInErrorPageEnabled = false;
        core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri uri;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) &&
                uri.GetLeftPart(UriPartial.Authority) == origin) return;
            // Within the browser only origin pages, about:blank and blob URLs created by origin
            // may load. Anything else is cancelled and, if the user started it, passed to
            // OpenExternal.
            if (e.Uri == "about:blank" || e.Uri.StartsWith("blob:" + origin + "/")) return;
            e.Cancel = true;
            if (e.IsUserInitiated) OpenExternal(e.Uri);
        };
        core.NewWindowRequested += async delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Uri uri;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) ||
                (uri.GetLeftPart(UriPartial.Authority) != origin && e.Uri != "about:blank" &&
                 !e.Uri.StartsWith("blob:" + origin + "/")))
            {
                // Refused popups open no window. User-started ones go to OpenExternal, which
                // accepts only http, https and mailto.
                e.Handled = true; if (e.IsUserInitiated) OpenExternal(e.Uri); return;
            }
            CoreWebView2Deferral deferral = e.GetDeferral();
            try
            {
                // An owned popup form whose browser shares the environment, and so the same
                // profile as the main view.
                var popup = new Form { Text = "WELREVEL international CRM", Size = new Size(1100, 800), StartPosition = FormStartPosition.CenterParent, Icon = Icon };
                var child = new WebView2 { Dock = DockStyle.Fill };
                popup.Controls.Add(child); popup.Show(this);
                await child.EnsureCoreWebView2Async(environment);
                Configure(child);
                // The popup closes when its page calls window.close, and its browser is disposed
                // with the form.
                child.CoreWebView2.WindowCloseRequested += delegate { popup.Close(); };
                popup.FormClosed += delegate { child.Dispose(); };
                // The deferral keeps the opener waiting until NewWindow is assigned. If creation
                // fails, Handled is still set so no default window appears.
                e.NewWindow = child.CoreWebView2; e.Handled = true;
            }
            catch (Exception x) { Program.Log(x.ToString()); e.Handled = true; }
            finally { deferral.Complete(); }
        };
        core.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri uri;
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out uri) ||
                uri.GetLeftPart(UriPartial.Authority) != origin) return;
            string message;
            // Messages that are not strings make this throw ArgumentException and are ignored.
            try { message = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { return; }
            // Replies go back to the sending page as the JSON that DownloadHistory.Snapshot
            // returns. The id in a seen command must be 32 hex digits (Guid format "N").
            if (message == "crm:print") core.ShowPrintUI(CoreWebView2PrintDialogKind.System);
            else if (message == "crm-downloads:list" || message == "crm-downloads:seen")
                core.PostWebMessageAsJson(downloads.Snapshot(message == "crm-downloads:seen", null, false));
            else if (message.StartsWith("crm-downloads:seen:", StringComparison.Ordinal))
            {
                Guid id;
                if (Guid.TryParseExact(message.Substring("crm-downloads:seen:".Length), "N", out id))
                    core.PostWebMessageAsJson(downloads.Snapshot(false, id.ToString("N"), false));
            }
            else if (message.StartsWith("crm-downloads:open:", StringComparison.Ordinal) ||
                     message.StartsWith("crm-downloads:folder:", StringComparison.Ordinal))
                OpenDownload(core, message);
        };
        core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // Handled hides the browser's own download UI, and the deferral lets a modal save
            // dialog run before the download continues.
            e.Handled = true; CoreWebView2Deferral deferral = e.GetDeferral();
            try
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "파일 저장"; dialog.FileName = Path.GetFileName(e.ResultFilePath);
                    // For a suggested name "report.xlsx", DefaultExt becomes "xlsx", so a typed
                    // name without an extension gets ".xlsx" added.
                    dialog.DefaultExt = Path.GetExtension(dialog.FileName).TrimStart('.');
                    dialog.AddExtension = true; dialog.OverwritePrompt = true;
                    dialog.Filter = "모든 파일 (*.*)|*.*";
                    // Dismissing the dialog, or any exception, cancels the download.
                    if (dialog.ShowDialog(this) != DialogResult.OK) { e.Cancel = true; return; }
                    e.ResultFilePath = dialog.FileName;
                    TrackDownload(e.DownloadOperation, dialog.FileName);
                }
            }
            catch (Exception x) { e.Cancel = true; Program.Log("Download: " + x.Message); }
            finally { deferral.Complete(); }
        };
    }

    void OpenDownload(CoreWebView2 core, string message)
    {
        // A message such as "crm-downloads:folder:<32 hex digits>" splits into exactly three
        // parts. Any second part other than "folder" opens the file itself.
        string[] parts = message.Split(':'); Guid id;
        if (parts.Length != 3 || !Guid.TryParseExact(parts[2], "N", out id)) return;
        bool folder = parts[1] == "folder"; string error;
        try
        {
            string target = downloads.OpenTarget(id.ToString("N"), folder);
            // A missing file or folder takes the FileNotFoundException path so the page gets a
            // specific message.
            if (folder ? !Directory.Exists(target) : !File.Exists(target)) throw new FileNotFoundException();
            Process.Start(SystemHandler(target));
            return;
        }
        catch (FileNotFoundException) { error = folder ? "저장 폴더를 찾을 수 없습니다." : "파일이 이동되었거나 삭제되었습니다."; }
        catch (Exception e) { Program.Log("Open download: " + e.Message); error = folder ? "저장 폴더를 열 수 없습니다." : "파일을 열 수 없습니다."; }
        // Only failures are reported back to the page. A successful launch returns without a
        // reply.
        core.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new Dictionary<string, string>
        {
            { "type", "crm-download-action" }, { "message", error }
        }));
    }

    void TrackDownload(CoreWebView2DownloadOperation operation, string savedPath)
    {
        // Record sizes are clamped to Int64.MaxValue. A total of 0 means the size is not known
        // yet.
        DownloadRecord record = downloads.Add(savedPath, (long)Math.Min(operation.TotalBytesToReceive ?? 0, (ulong)Int64.MaxValue));
        EventHandler<object> bytesChanged = delegate
        {
            record.received = operation.BytesReceived;
            if (record.total == 0 && operation.TotalBytesToReceive != null)
                record.total = (long)Math.Min(operation.TotalBytesToReceive.Value, (ulong)Int64.MaxValue);
        };
        EventHandler<object> stateChanged = null;
        // Declared first as null so the handler can unsubscribe itself. When the download finishes
        // it stores the final byte count and status, detaches both handlers and saves the history.
        stateChanged = delegate
        {
            CoreWebView2DownloadState state = operation.State;
            if (state == CoreWebView2DownloadState.InProgress) return;
            record.received = operation.BytesReceived;
            record.status = state == CoreWebView2DownloadState.Completed ? "completed" : "interrupted";
            operation.BytesReceivedChanged -= bytesChanged;
            operation.StateChanged -= stateChanged;
            downloads.Save();
        };
        operation.BytesReceivedChanged += bytesChanged;
        operation.StateChanged += stateChanged;
        // Called once at once in case the download finished before the handlers were attached.
        stateChanged(operation, null);
        // The updated list is always posted to the main view, even when a popup started the
        // download.
        if (!closing && view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsJson(downloads.Snapshot(false, null, true));
    }

    void OpenExternal(string url)
    {
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto)) return;
        try { Process.Start(SystemHandler(url)); }
        catch (Exception e) { Program.Log(e.Message); }
    }

    /// <summary>
    /// Opens a file, folder or address with the system's handler. Mono's shell execute does not
    /// reach it, so on Unix xdg-open is started directly.
    /// </summary>
    static ProcessStartInfo SystemHandler(string target)
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix) return new ProcessStartInfo(target) { UseShellExecute = true };
        // Wrapping the target in quotes keeps paths with spaces as one argument.
        return new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false };
    }

    void Failure(string message)
    {
        // After shutdown begins, errors are neither shown nor reported again.
        if (closing) return;
        // The timer would go on ticking inside the dialog's loop and open another one.
        timer.Stop();
        Program.Log(message);
        // Smoke mode writes a FAIL line to the report file instead of showing a dialog. Either way
        // Close then runs ClosingAsync, which stops the server.
        if (Program.SmokeReport != null)
            File.WriteAllText(Program.SmokeReport, "FAIL " + message);
        else CrmMessage.Show(this, "실행 오류", message, "확인", null, null);
        Close();
    }

    /// <summary>
    /// A two-pass close. The first call cancels the close and starts shutdown, calls during
    /// shutdown are just cancelled, and once allowClose is set the final Close goes through.
    /// </summary>
    async void ClosingAsync(object sender, FormClosingEventArgs e)
    {
        if (allowClose) return;
        Program.Log("Closing: " + e.CloseReason);
        // Cancel must be set before the first await, because the form reads it as soon as this
        // handler returns.
        e.Cancel = true;
        if (closing) return;
        closing = true;
        timer.Stop();
        SaveBounds();
        view.Visible = false;
        status.Visible = true; status.BringToFront();
        status.SetStage(12);
        // Yields to the message loop so the overlay can paint before the server wait.
        await Task.Yield();
        bool exited = true;
        if (backend != null)
        {
            try
            {
                if (!backend.HasExited)
                {
                    // A STOP line on standard input asks the server to exit. An IOException from a
                    // closed pipe is logged and the wait still runs.
                    try { backend.StandardInput.WriteLine("STOP"); backend.StandardInput.Flush(); }
                    catch (IOException x) { Program.Log(x.Message); }
                    status.SetStage(42);
                    // Runs off the UI thread and returns false if the process is still alive after
                    // the graceful wait and the kill.
                    exited = await Task.Run(WaitForBackendStop);
                }
            }
            catch (Exception x) { exited = false; Program.Log(x.Message); }
            // The process object is released whether or not it confirmed its exit.
            backend.Dispose(); backend = null;
        }
        // Both paths dispose the view. Only a confirmed exit shows the final stage and holds it
        // for 160 ms.
        if (exited)
        {
            status.SetStage(88);
            view.Dispose();
            status.SetStage(100);
            await Task.Delay(160);
        }
        else
        {
            Program.Log("Backend did not confirm shutdown");
            view.Dispose();
        }
        allowClose = true;
        Close();
    }

    void SaveBounds()
    {
        try
        {
            // When maximized or minimized, RestoreBounds stores the normal-size rectangle. The
            // saved line reads "x,y,width,height,maximized", for example "100,50,1440,940,1".
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            File.WriteAllText(boundsFile, String.Join(",", new[] {
                bounds.X, bounds.Y, bounds.Width, bounds.Height, WindowState == FormWindowState.Maximized ? 1 : 0
            }));
        }
        catch { }
    }

    void LoadBounds()
    {
        try
        {
            // A missing file or a bad number ends in the catch, so the default centred size stays.
            int[] parts = File.ReadAllText(boundsFile).Split(',').Select(Int32.Parse).ToArray();
            // Rejects a wrong field count and any size below MinimumSize (1040x700).
            if (parts.Length != 5 || parts[2] < MinimumSize.Width || parts[3] < MinimumSize.Height) return;
            Rectangle bounds = new Rectangle(parts[0], parts[1], parts[2], parts[3]);
            // Bounds that meet no screen's working area are ignored, so the window can't open out
            // of sight.
            if (!Screen.AllScreens.Any(delegate(Screen screen) { return screen.WorkingArea.IntersectsWith(bounds); })) return;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            // A window saved while minimized was stored with 0, so it reopens in the normal state.
            if (parts[4] == 1) WindowState = FormWindowState.Maximized;
        }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed with the form, while the view is already disposed in ClosingAsync.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }

    bool WaitForBackendStop()
    {
        // Allows 12 seconds for a graceful exit, then kills the process and waits up to 3 seconds
        // more.
        if (backend.WaitForExit(12000)) return true;
        // Kill throws InvalidOperationException when the process has already exited, so HasExited
        // decides the result.
        try { backend.Kill(); } catch (InvalidOperationException) { return backend.HasExited; }
        return backend.WaitForExit(3000);
    }
}
