/*
 * Starts the desktop host. It checks the launch arguments and an optional company server address,
 * then uses a named mutex keyed to the data directory so only one instance runs per directory; a
 * second launch signals a named event and exits. It installs a resolver that loads the WebView2
 * assemblies from embedded resources, then runs CrmWindow on the STA thread. It also defines a
 * branded message dialog, a custom-painted launch progress splash, and a download history kept as
 * a JSON file and pruned after 14 days.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

static class Program {
    internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly string SystemDir = Path.Combine(Root, "system");
    /// <summary>
    /// CRM_DATA_DIR overrides the per-user default. The result is made a full path so that the
    /// instance hash below stays the same for the same directory.
    /// </summary>
    internal static readonly string DataDir = Path.GetFullPath(Environment.GetEnvironmentVariable("CRM_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObmeDex CRM", "data"));
    /// <summary>
    /// The state directory is the data directory's sibling named "desktop". For example,
    /// ...\ObmeDex CRM\data gives ...\ObmeDex CRM\desktop. The log is written here.
    /// </summary>
    internal static readonly string StateDir = Path.Combine(Path.GetDirectoryName(DataDir), "desktop");
    /// <summary>
    /// Stays null unless a server address is configured and passes the checks in Main.
    /// </summary>
    internal static string CloudOrigin = null;
    /// <summary>
    /// The default is 8000. Only smoke-test mode replaces it.
    /// </summary>
    internal static int Port = 8000;
    /// <summary>
    /// Non-null only in smoke-test mode. It sends failures to this file instead of a dialog, and it
    /// decides Run's exit code.
    /// </summary>
    internal static string SmokeReport = null;
    internal static EventWaitHandle ActivateEvent;
    private static readonly object LogLock = new object();

    [STAThread]
    static int Main(string[] args) {
        try {
            if (args.Length > 0) {
                // Any argument at all means smoke-test mode. That mode needs exactly three
                // arguments, "--smoke-test" first, and CRM_DATA_DIR set. Anything else exits with
                // code 2.
                if (args.Length != 3 || args[0] != "--smoke-test" || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CRM_DATA_DIR"))) return 2;
                SmokeReport = Path.GetFullPath(args[1]);
                // TryParse writes straight into Port. A port outside 1024–65535 also exits with
                // code 2.
                if (!int.TryParse(args[2], out Port) || Port < 1024 || Port > 65535) return 2;
            }
            string configFile = Path.Combine(SystemDir, "company-server.txt");
            string cloud = Environment.GetEnvironmentVariable("SH_CRM_SERVER_URL");
            // The environment variable wins over the file, and the file's text is trimmed.
            if (cloud == null && File.Exists(configFile)) cloud = File.ReadAllText(configFile).Trim();
            if (cloud != null) {
                Uri server;
                // Accepts only a bare HTTPS origin: no user info, path exactly "/", no query or
                // fragment, a DNS host name rather than an IP literal, and the default port 443.
                // Any other form throws, which the catch below reports.
                if (!Uri.TryCreate(cloud, UriKind.Absolute, out server) || server.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(server.UserInfo) || server.PathAndQuery != "/" || server.Fragment != "" || server.HostNameType != UriHostNameType.Dns || !server.IsDefaultPort)
                    throw new InvalidDataException("회사 CRM 서버의 HTTPS 주소를 확인하세요.");
                // Authority keeps only the scheme and host, with no trailing slash.
                CloudOrigin = server.GetLeftPart(UriPartial.Authority);
            }
            // Must exist before the first Log call, because Log writes here and silently drops
            // failures.
            Directory.CreateDirectory(StateDir);
            Log("Host start; smoke=" + SmokeReport);
            // Only the two WebView2 names are handled. For any other name the handler returns
            // null, so normal resolution failure applies.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs resolve) {
                string shortName = new AssemblyName(resolve.Name).Name;
                if (shortName != "Microsoft.Web.WebView2.Core" && shortName != "Microsoft.Web.WebView2.WinForms") return null;
                // Both ShCrm and the WinForms assembly ask for the core; the copy already loaded is
                // handed back, so the two share its types.
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) if (loaded.GetName().Name == shortName) return loaded;
                // The bytes come from an embedded resource named "ShCrm.WebView.<short name>.dll"
                // and are loaded from memory.
                using (Stream input = typeof(Program).Assembly.GetManifestResourceStream("ShCrm.WebView." + shortName + ".dll")) {
                    if (input == null) throw new FileNotFoundException("WebView2 구성요소가 누락되었습니다.", shortName);
                    using (MemoryStream copy = new MemoryStream()) {
                        input.CopyTo(copy);
                        return Assembly.Load(copy.ToArray());
                    }
                }
            };
            // The instance id is the SHA-256 of the lower-cased data path, as hex, cut to 24
            // characters. Paths that differ only in case therefore share one instance.
            string dataDirId;
            using (SHA256 hash = SHA256.Create())
                dataDirId = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(DataDir.ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
            bool first;
            // The mutex is requested with initial ownership, and first is true only when this call
            // created it. The "Local\" names are scoped to the current session.
            using (Mutex mutex = new Mutex(true, "Local\\SHCRMDesktop-" + dataDirId, out first))
            using (ActivateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\SHCRMActivate-" + dataDirId)) {
                // A later instance sets the auto-reset event to wake the running one, then exits
                // with code 0.
                if (!first) { ActivateEvent.Set(); return 0; }
                // The release is in finally so the mutex is freed on this same thread even when
                // Run throws.
                try { return Run(); } finally { mutex.ReleaseMutex(); }
            }
        }
        catch (Exception failure) {
            // Any startup failure is logged, then reported as a "FAIL" line in the smoke report or
            // in a dialog, and exit code 1 is returned.
            Log(failure.ToString());
            if (SmokeReport != null) File.WriteAllText(SmokeReport, "FAIL " + failure.Message);
            else CrmMessage.Show(null, "시작 오류", "압축파일 전체를 해제한 뒤 다시 실행하세요.\r\n\r\n" + failure.Message, "확인", null);
            return 1;
        }
    }

    /// <summary>
    /// Keeping Run out of Main means its WebView2 types are resolved when Run is first compiled,
    /// after the AssemblyResolve handler above is attached.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Run() {
        // The WebView2 loader DLL is taken from system\desktop. This is set before the window is
        // created.
        CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(SystemDir, "desktop"));
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (CrmWindow window = new CrmWindow()) Application.Run(window);
        // In smoke mode the result is 0 only when the report file exists and begins with "PASS".
        // Otherwise it is 1.
        return SmokeReport == null || (File.Exists(SmokeReport) && File.ReadAllText(SmokeReport).StartsWith("PASS")) ? 0 : 1;
    }

    internal static void Log(string text) {
        try {
            // The lock keeps appends from different threads apart. Each line gets a local
            // timestamp in sortable "s" format, and write errors are swallowed so logging never
            // throws.
            lock (LogLock) File.AppendAllText(Path.Combine(StateDir, "desktop.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine, Encoding.UTF8);
        }
        catch {}
    }
}

static class CrmMessage {
    /// <summary>
    /// Returns true only when the dialog closes with OK. With no cancelLabel, Escape is routed to
    /// the accept button and so also returns true. Closing the window by its frame button returns
    /// false.
    /// </summary>
    internal static bool Show(IWin32Window owner, string title, string message, string acceptLabel, string cancelLabel, TextBox input = null) {
        using (Font font = new Font("맑은 고딕", 10))
        using (Font bold = new Font(font, FontStyle.Bold))
        using (Form dialog = new Form()) {
            dialog.Text = "ObmeDex CRM";
            dialog.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MinimizeBox = false;
            dialog.MaximizeBox = false;
            dialog.ShowInTaskbar = false;
            dialog.BackColor = Color.White;
            dialog.Font = font;
            // The dialog is 42 pixels taller when an input box is shown, leaving room for it at y
            // 171.
            dialog.ClientSize = new Size(472, input == null ? 224 : 266);
            Label brand = new Label { Text = "ObmeDex CRM", ForeColor = Color.FromArgb(8, 123, 139), AutoSize = true, Location = new Point(24, 18) };
            Label head = new Label { Text = title, ForeColor = Color.FromArgb(25, 60, 80), Font = bold, AutoSize = true, Location = new Point(24, 47) };
            TextBox text = new TextBox { Text = message, Multiline = true, ReadOnly = true, TabStop = false, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, ForeColor = Color.FromArgb(64, 91, 107), Location = new Point(24, 78), Size = new Size(424, 87) };
            // Buttons sit 54 pixels above the bottom edge, so they move down with the taller
            // layout.
            Button accept = new Button { Text = acceptLabel, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(8, 123, 139), DialogResult = DialogResult.OK, Size = new Size(96, 34), Location = new Point(352, dialog.ClientSize.Height - 54) };
            accept.FlatAppearance.BorderSize = 0;
            dialog.Controls.AddRange(new Control[] { brand, head, text, accept });
            if (input != null) {
                input.Location = new Point(24, 171);
                input.Width = 424;
                dialog.Controls.Add(input);
            }
            dialog.AcceptButton = accept;
            if (cancelLabel != null) {
                Button cancel = new Button { Text = cancelLabel, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(44, 73, 89), BackColor = Color.White, DialogResult = DialogResult.Cancel, Size = new Size(96, 34), Location = new Point(247, dialog.ClientSize.Height - 54) };
                cancel.FlatAppearance.BorderColor = Color.FromArgb(211, 226, 233);
                dialog.Controls.Add(cancel);
                dialog.CancelButton = cancel;
                // Initial focus goes to the input box if there is one, otherwise to the cancel
                // button.
                dialog.ActiveControl = input ?? (Control)cancel;
            }
            else {
                dialog.CancelButton = accept;
                dialog.ActiveControl = accept;
            }
            DialogResult result = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            // The caller's TextBox is detached before the form is disposed. Otherwise it would be
            // disposed along with the form's controls and its Text could not be read afterwards.
            if (input != null) dialog.Controls.Remove(input);
            return result == DialogResult.OK;
        }
    }
}

/// <summary>
/// Fills its parent and paints a logo, the wordmark, a rounded progress bar and a percentage for
/// the value last given to SetStage.
/// </summary>
sealed class LaunchProgress : Control {
    private readonly Image logo;
    private readonly Font wordmark = new Font("Segoe UI", 31, FontStyle.Bold);
    private readonly Font percentFont = new Font("Segoe UI", 10, FontStyle.Bold);
    private int progress;

    internal LaunchProgress(string logoPath) {
        DoubleBuffered = true;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(240, 249, 250);
        AccessibleRole = AccessibleRole.ProgressBar;
        AccessibleName = "ObmeDex";
        // Copying into a new Bitmap lets the source image be disposed, which releases
        // Image.FromFile's lock on the logo file.
        using (Image source = Image.FromFile(logoPath)) logo = new Bitmap(source);
    }

    internal void SetStage(int value) {
        progress = value;
        AccessibleDescription = value + "%";
        // Refresh repaints at once rather than waiting for the next message-loop pass.
        Refresh();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        int cx = ClientSize.Width / 2;
        int cy = ClientSize.Height / 2;
        // Fits the logo into a 132×132 box while keeping its aspect ratio. For example, a 264×176
        // logo gives a scale of 0.5, so 132×88, and it is pushed down (132−88)/2 = 22 pixels to
        // centre it in the box.
        float scale = Math.Min(132f / logo.Width, 132f / logo.Height);
        int width = (int)Math.Round(logo.Width * scale);
        int height = (int)Math.Round(logo.Height * scale);
        graphics.DrawImage(logo, cx - width / 2, cy - 143 + (132 - height) / 2, width, height);
        Rectangle textRect = new Rectangle(cx - 250, cy - 3, 500, 62);
        using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        using (SolidBrush shadow = new SolidBrush(Color.FromArgb(36, 19, 67, 84)))
        using (LinearGradientBrush gradient = new LinearGradientBrush(textRect, Color.FromArgb(48, 112, 127), Color.FromArgb(10, 42, 58), LinearGradientMode.Vertical))
        using (SolidBrush percent = new SolidBrush(Color.FromArgb(64, 99, 115))) {
            Rectangle shadowRect = textRect;
            // The translucent shadow copy is drawn 2 pixels lower, before the gradient text on
            // top.
            shadowRect.Offset(0, 2);
            graphics.DrawString("ObmeDex", wordmark, shadow, shadowRect, format);
            graphics.DrawString("ObmeDex", wordmark, gradient, textRect, format);
            graphics.DrawString(progress + "%", percentFont, percent, new Rectangle(cx - 100, cy + 94, 200, 25), format);
        }
        Rectangle bar = new Rectangle(cx - 156, cy + 77, 312, 7);
        using (GraphicsPath clip = Rounded(bar))
        using (SolidBrush track = new SolidBrush(Color.FromArgb(211, 231, 235)))
        using (LinearGradientBrush fill = new LinearGradientBrush(bar, Color.FromArgb(5, 104, 126), Color.FromArgb(29, 189, 192), LinearGradientMode.Horizontal)) {
            graphics.FillPath(track, clip);
            GraphicsState state = graphics.Save();
            graphics.SetClip(clip);
            // The fill width uses integer math. For example, 50% of 312 is 156 pixels. The rounded
            // clip gives the fill's left end the same rounded cap as the track.
            graphics.FillRectangle(fill, bar.X, bar.Y, bar.Width * progress / 100, bar.Height);
            graphics.Restore(state);
        }
    }

    private static GraphicsPath Rounded(Rectangle rect) {
        GraphicsPath path = new GraphicsPath();
        // Two half-circles with diameter equal to the bar height form the left and right ends.
        // CloseFigure joins them with straight edges into a pill shape.
        path.AddArc(rect.Left, rect.Top, rect.Height, rect.Height, 90, 180);
        path.AddArc(rect.Right - rect.Height, rect.Top, rect.Height, rect.Height, 270, 180);
        path.CloseFigure();
        return path;
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            logo.Dispose();
            wordmark.Dispose();
            percentFont.Dispose();
        }
        base.Dispose(disposing);
    }
}


/// <summary>
/// Property names are lower case because JavaScriptSerializer writes them as JSON keys. created
/// holds Unix milliseconds in UTC.
/// </summary>
sealed class DownloadRecord {
    public string id { get; set; }
    public string savedPath { get; set; }
    public string name { get; set; }
    public long created { get; set; }
    public long received { get; set; }
    public long total { get; set; }
    public string status { get; set; }
    public bool seen { get; set; }
}

/// <summary>
/// Keeps the list newest first and writes it back to a JSON file after every change.
/// </summary>
sealed class DownloadHistory {
    private readonly string path;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private List<DownloadRecord> records = new List<DownloadRecord>();
    internal DownloadHistory(string path) {
        this.path = path;
        // With no file the list starts empty. Unreadable JSON is logged and leaves the list empty,
        // and a null result also keeps the empty list.
        try { if (File.Exists(path)) records = json.Deserialize<List<DownloadRecord>>(File.ReadAllText(path)) ?? records; }
        catch (Exception failure) { Program.Log("Download history: " + failure.Message); }
        bool changed = Prune();
        // Any record still marked downloading when the history is loaded becomes "interrupted".
        foreach (DownloadRecord row in records.Where(delegate(DownloadRecord row) { return row.status == "downloading"; })) { row.status = "interrupted"; changed = true; }
        if (changed) Save();
    }
    internal DownloadRecord Add(string savedPath, long total) {
        DownloadRecord row = new DownloadRecord { id = Guid.NewGuid().ToString("N"), savedPath = savedPath, name = Path.GetFileName(savedPath), total = total, created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), status = "downloading" };
        // Inserting at index 0 keeps the newest record first. The new record is saved at once.
        Prune(); records.Insert(0, row); Save(); return row;
    }
    internal string Snapshot(bool markSeen, string id = null, bool show = false) {
        bool changed = Prune();
        // markSeen marks every finished record, while id marks only that record. Records still
        // downloading stay unseen either way.
        if (markSeen || id != null) foreach (DownloadRecord row in records.Where(delegate(DownloadRecord row) { return !row.seen && row.status != "downloading" && (markSeen || row.id == id); })) { row.seen = true; changed = true; }
        if (changed) Save();
        // In this output savedPath is only a flag for a completed record with a path. The path
        // itself is returned only by OpenTarget.
        return json.Serialize(new { action = "crm-downloads", show = show, items = records.Select(delegate(DownloadRecord row) { return new { id = row.id, name = row.name, created = row.created, received = row.received, total = row.total, status = row.status, seen = row.seen, savedPath = row.status == "completed" && !string.IsNullOrEmpty(row.savedPath) }; }).ToArray() });
    }
    internal string OpenTarget(string id, bool folder) {
        Prune();
        // Only completed records match. An unknown id or a missing path throws
        // FileNotFoundException.
        DownloadRecord target = records.FirstOrDefault(delegate(DownloadRecord row) { return row.id == id && row.status == "completed"; });
        if (target == null || string.IsNullOrEmpty(target.savedPath)) throw new FileNotFoundException();
        return folder ? Path.GetDirectoryName(target.savedPath) : target.savedPath;
    }
    private bool Prune() {
        // Removes null entries and records created 14 days or more ago. It returns true if
        // anything was removed, so callers know to save.
        long cutoff = DateTimeOffset.UtcNow.AddDays(-14).ToUnixTimeMilliseconds();
        return records.RemoveAll(delegate(DownloadRecord row) { return row == null || row.created <= cutoff; }) > 0;
    }
    internal void Save() {
        try {
            // The list is written to a .tmp file first, which then replaces or becomes the real
            // file, so readers see either the old file or the whole new one. Failures are logged,
            // not thrown.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, json.Serialize(records));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        catch (Exception failure) { Program.Log("Download history: " + failure.Message); }
    }
}
