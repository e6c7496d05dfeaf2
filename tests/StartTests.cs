/*
 * Tests the desktop program's start-up from end to end. Launch runs the built executable under
 * mono as a separate process, with a chosen data folder and server address. The other tests drive
 * a program instance through the Crm helper and check the page, the log, the zoom, the window
 * state and the saved bounds. The smoke-test arguments are a report path and a port, and the exit
 * codes 0, 1 and 2 mark a pass, a failure and rejected arguments. The class sits in an xUnit
 * collection, so it doesn't run in parallel with other tests in that collection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

[Collection("CRM")]
public class StartTests
{
    /// <summary>Runs the built ShCrm.exe, whose WebView2 comes from its own resources.</summary>
    static int Launch(string dataDir, string serverUrl, params string[] args)
    {
        // The executable's folder is found by swapping the tests/bin segment of this assembly's
        // folder for src/bin, so both builds must share that layout.
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/src/bin/"), "ShCrm.exe");
        // Only the executable path is quoted, and the other arguments are joined with plain
        // spaces, so they must not contain spaces.
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false };
        // An inherited CRM_DATA_DIR is removed so that a null dataDir really starts without one,
        // which the argument test relies on.
        start.EnvironmentVariables.Remove("CRM_DATA_DIR");
        if (dataDir != null) start.EnvironmentVariables["CRM_DATA_DIR"] = dataDir;
        if (serverUrl != null) start.EnvironmentVariables["SH_CRM_SERVER_URL"] = serverUrl;
        using (Process process = Process.Start(start))
        {
            // The wait lasts at most 60 seconds.
            bool exited = process.WaitForExit(60000);
            // One left running would hold the test run's output open.
            if (!exited) process.Kill();
            Assert.True(exited);
            return process.ExitCode;
        }
    }

    /// <summary>
    /// The folder name is unique for each call, but the folder itself is not created here.
    /// </summary>
    static string NewFolder() { return Path.Combine(Crm.Home, Guid.NewGuid().ToString("N")); }

    [Fact]
    public void SmokeRunPassesThroughTheRealStart()
    {
        string folder = NewFolder(), report = Path.Combine(folder, "report.txt");
        // A free port is passed so the local backend can use it; the log must then show that the
        // backend started.
        Assert.Equal(0, Launch(Path.Combine(folder, "data"), null, "--smoke-test", report, Crm.FreePort().ToString()));
        Assert.StartsWith("PASS", File.ReadAllText(report));
        Assert.Contains("Backend ready", File.ReadAllText(Path.Combine(folder, "desktop", "desktop.log")));
    }

    [Fact]
    public void WrongSmokeArgumentsExitWithTwo()
    {
        string folder = NewFolder(), report = Path.Combine(folder, "report.txt");
        // Exit code 2 is expected for no data folder, a missing port, port 80 and a non-numeric
        // port, and none of these may write a report.
        Assert.Equal(2, Launch(null, null, "--smoke-test", report, "8123"));
        Assert.Equal(2, Launch(folder, null, "--smoke-test", report));
        Assert.Equal(2, Launch(folder, null, "--smoke-test", report, "80"));
        Assert.Equal(2, Launch(folder, null, "--smoke-test", report, "port"));
        Assert.False(File.Exists(report));
    }

    [Fact]
    public void CompanyServerModeOpensTheServerWithoutABackend()
    {
        string folder = Directory.CreateDirectory(NewFolder()).FullName, report = Path.Combine(folder, "report.txt");
        // An http server address must end with exit code 1 and a report asking for an HTTPS
        // address.
        Assert.Equal(1, Launch(Path.Combine(folder, "data"), "http://localhost/", "--smoke-test", report, "8123"));
        Assert.Equal("FAIL 회사 CRM 서버의 HTTPS 주소를 확인하세요.", File.ReadAllText(report));
        // Nothing listens on this machine's port 443, so the page fails to load.
        Assert.Equal(1, Launch(Path.Combine(folder, "data"), "https://localhost/", "--smoke-test", report, "8123"));
        Assert.Equal("FAIL CRM 화면을 불러오지 못했습니다. 프로그램을 다시 실행하세요.", File.ReadAllText(report));
        // With a server address, browser state goes to cloud-webview rather than webview, and no
        // backend is started.
        Assert.True(Directory.Exists(Path.Combine(folder, "desktop", "cloud-webview")));
        Assert.False(Directory.Exists(Path.Combine(folder, "desktop", "webview")));
        Assert.DoesNotContain("Backend ready", File.ReadAllText(Path.Combine(folder, "desktop", "desktop.log")));
    }

    [Fact]
    public void LocalStartShowsTheLoginPage()
    {
        using (Crm crm = new Crm().Shown())
        {
            Assert.Equal(crm.Origin + "/login", crm.Page.Source);
            Assert.Equal("ObmeDex CRM", crm.Page.DocumentTitle);
            // The launch progress control must be hidden once the page is shown.
            Assert.False(crm.Run(() => crm.Window.Controls.OfType<LaunchProgress>().Single().Visible));
            Assert.Contains("Backend ready", Crm.Log);
            Assert.Contains("Navigation complete: True", Crm.Log);
            Assert.True(Directory.Exists(Path.Combine(Program.StateDir, "webview")));
        }
    }

    [Fact]
    public void BackendErrorEndsInTheErrorDialog()
    {
        // Port 0 lets the system pick a free port, and keeping the listener open holds that port
        // while the program starts.
        var taken = new TcpListener(System.Net.IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            int port = ((System.Net.IPEndPoint)taken.LocalEndpoint).Port;
            using (Crm crm = new Crm(port))
            {
                // The error dialog's text must name the occupied address, and answering it must
                // then close the window.
                Assert.Contains("127.0.0.1:" + port, crm.Answer("확인"));
                Crm.Until(() => crm.Closed);
            }
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public void ZoomFollowsTheWindow()
    {
        using (Crm crm = new Crm().Shown())
        {
            // Resizes the client area on the window's thread and reads the zoom that follows; for
            // example, a 1500 by 1000 area gives 0.94.
            Func<int, int, double> zoom = (width, height) => crm.Run(delegate { crm.Window.ClientSize = new Size(width, height); return crm.View.ZoomFactor; });
            Assert.Equal(0.94, zoom(1500, 1000));
            Assert.Equal(0.82, zoom(1100, 900));
            Assert.Equal(1.10, zoom(1900, 1000));
        }
    }

    [Fact]
    public void ActivationRestoresTheWindow()
    {
        using (Crm crm = new Crm().Shown())
        {
            crm.Run(() => crm.Window.WindowState = FormWindowState.Minimized);
            // Setting the activation event must bring the minimized window back to Normal.
            Program.ActivateEvent.Set();
            Crm.Until(() => crm.Run(() => crm.Window.WindowState) == FormWindowState.Normal);
        }
    }

    [Fact]
    public void CloseStopsTheBackendAndKeepsTheBounds()
    {
        Rectangle bounds = new Rectangle(40, 30, 1200, 800);
        string origin;
        using (Crm crm = new Crm().Shown())
        {
            origin = crm.Origin;
            crm.Run(() => crm.Window.Bounds = bounds);
        }
        // The bounds are saved as x, y, width and height followed by a trailing 0, and are read
        // back on the next start.
        Assert.Equal("40,30,1200,800,0", File.ReadAllText(Path.Combine(Program.StateDir, "window.txt")));
        Assert.Contains("Closing: UserClosing", Crm.Log);
        // A refused connection shows that nothing listens on the backend's port after close.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", new Uri(origin).Port));
        using (Crm crm = new Crm())
            Assert.Equal(bounds, crm.Run(() => crm.Window.Bounds));
    }
}
