using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// Points CRM_DATA_DIR at the tests' own folder before any test reads Program's fields, and puts a
/// recording xdg-open first on PATH as the system's handler.
/// </summary>
public sealed class CrmHome : IDisposable
{
    public CrmHome()
    {
        Environment.SetEnvironmentVariable("CRM_DATA_DIR", Path.Combine(Crm.Home, "data"));
        string bin = Directory.CreateDirectory(Path.Combine(Crm.Home, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + Crm.Opened + "'\n");
        Assert.True(Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit(30000));
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose() { Directory.Delete(Crm.Home, true); }
}

[CollectionDefinition("CRM")]
public sealed class CrmCollection : ICollectionFixture<CrmHome> { }

/// <summary>Shows a CrmWindow as Program.Run does, on the tests' one UI thread, against the stand-in backend.</summary>
sealed class Crm : IDisposable
{
    internal static readonly string Home = Path.Combine(Path.GetTempPath(), "shcrm-tests-" + Guid.NewGuid().ToString("N"));
    internal static readonly string Opened = Path.Combine(Home, "opened.txt");

    /// <summary>
    /// One UI thread for every window: Mono's WindowsFormsSynchronizationContext posts to the
    /// thread that first used it, so a window on a later thread would never see its awaits resume.
    /// </summary>
    static readonly Control Loop = StartLoop();

    internal readonly CrmWindow Window;
    readonly ManualResetEventSlim closed = new ManualResetEventSlim();

    internal Crm(int port = 0)
    {
        Directory.CreateDirectory(Program.StateDir);
        if (Program.ActivateEvent == null) Program.ActivateEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        Program.Port = port == 0 ? FreePort() : port;
        Window = OnUi(Loop, new Func<CrmWindow>(delegate
        {
            CrmWindow window = new CrmWindow();
            window.FormClosed += delegate { closed.Set(); };
            window.Show();
            return window;
        }));
    }

    static Control StartLoop()
    {
        var created = new TaskCompletionSource<Control>();
        Thread ui = new Thread(delegate()
        {
            // The test host swallows a thread's unhandled exception, so a failure here is handed on.
            try
            {
                Control control = new Control();
                control.CreateControl();
                created.SetResult(control);
                Application.Run();
            }
            catch (Exception failure) { created.TrySetException(failure); }
        });
        ui.IsBackground = true;
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(created.Task.Wait(30000), "the UI thread did not start");
        return created.Task.Result;
    }

    internal string Origin { get { return "http://127.0.0.1:" + Program.Port; } }
    internal WebView2 View { get { return Run(() => Window.Controls.OfType<WebView2>().First()); } }
    internal CoreWebView2 Page { get { return Run(() => View.CoreWebView2); } }
    internal bool Closed { get { return closed.IsSet; } }

    internal static string Log { get { return File.ReadAllText(Path.Combine(Program.StateDir, "desktop.log")); } }

    internal Crm Shown()
    {
        Until(() => Run(() => View.Visible));
        return this;
    }

    internal T Run<T>(Func<T> action) { return OnUi(Window, action); }

    /// <summary>Invoke, but a UI thread that does not answer, held in a dialog say, fails the test.</summary>
    static T OnUi<T>(Control control, Func<T> action)
    {
        if (!control.InvokeRequired) return action();
        IAsyncResult call = control.BeginInvoke(action);
        Assert.True(call.AsyncWaitHandle.WaitOne(30000), "the UI thread did not answer");
        return (T)control.EndInvoke(call);
    }

    internal static T Await<T>(Task<T> task)
    {
        Await((Task)task);
        return task.Result;
    }

    internal static void Await(Task task) { Assert.True(task.Wait(30000), "the page's call did not finish"); }

    internal static void Until(Func<bool> condition)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(50))
            Assert.True(clock.ElapsedMilliseconds < 30000, "timed out");
    }

    /// <summary>
    /// Answers the open dialog that has the button, by that button, after typing into its field if
    /// asked; gives back the dialog's texts.
    /// </summary>
    internal string Answer(string button, string typed = null)
    {
        string texts = null;
        Until(() => Run(delegate
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                List<Control> controls = All(form).ToList();
                Button target = controls.OfType<Button>().FirstOrDefault(b => b.Text == button && b.Visible);
                if (target == null || form == Window) continue;
                if (typed != null) controls.First(c => c is TextBox && !((TextBox)c).ReadOnly || c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown).Text = typed;
                texts = string.Join("\n", controls.Select(c => c.Text));
                target.PerformClick();
                return true;
            }
            return false;
        }));
        return texts;
    }

    static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control grandchild in All(child)) yield return grandchild;
        }
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!Closed) Window.BeginInvoke(new Action(Window.Close));
        Assert.True(closed.Wait(30000), "the window did not close");
    }
}
