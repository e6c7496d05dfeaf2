/*
 * Drives a CrmWindow by playing the page's side through CoreWebView2 and checks what the window
 * does in answer. The areas covered are script dialogs and permission prompts, navigation and
 * popups held to the window's origin, the print message, and the download history in
 * downloads.json under Program.StateDir. Each test opens a Crm window, makes a page call, and
 * answers any dialog with Crm.Answer. It then awaits the call, so the handler's result is final
 * before the asserts run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// Joining the CRM collection shares one CrmHome, which sets CRM_DATA_DIR and the recording
/// xdg-open before Program's fields are read.
/// </summary>
[Collection("CRM")]
public class PageTests
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// The download history file that the window reads at start and rewrites as downloads change.
    /// </summary>
    static string HistoryFile { get { return Path.Combine(Program.StateDir, "downloads.json"); } }

    /// <summary>
    /// created is counted back from now by whole days, so daysOld 15 and 13 fall on either side of
    /// the history's age cut-off.
    /// </summary>
    static DownloadRecord Row(string status, string savedPath = null, int daysOld = 0)
    {
        return new DownloadRecord { id = Guid.NewGuid().ToString("N"), savedPath = savedPath, name = "a.txt", status = status, created = DateTimeOffset.UtcNow.AddDays(-daysOld).ToUnixTimeMilliseconds() };
    }

    /// <summary>
    /// The history is written before the window exists, so the window starts from exactly these
    /// rows. An empty call writes an empty JSON array.
    /// </summary>
    static Crm StartWith(params DownloadRecord[] rows)
    {
        File.WriteAllText(HistoryFile, Json.Serialize(rows));
        return new Crm().Shown();
    }

    /// <summary>
    /// The newest message the window posted to the page, parsed as a JSON object. It throws if
    /// nothing was posted.
    /// </summary>
    static Dictionary<string, object> LastMessage(Crm crm) { return Json.Deserialize<Dictionary<string, object>>(crm.Page.PostedMessages.Last()); }

    /// <summary>
    /// Sends a downloads message as the page and expects the reply to be a crm-downloads answer. It
    /// returns the reply's items as parsed rows.
    /// </summary>
    static Dictionary<string, object>[] Items(Crm crm, string message)
    {
        Crm.Await(crm.Page.PostMessage(message));
        Dictionary<string, object> answer = LastMessage(crm);
        Assert.Equal("crm-downloads", answer["action"]);
        return ((System.Collections.IEnumerable)answer["items"]).Cast<Dictionary<string, object>>().ToArray();
    }

    /// <summary>
    /// The recording xdg-open appends each argument as a line to Crm.Opened, so a line here means
    /// the system handler was asked to open that target.
    /// </summary>
    static bool WasOpened(string target) { return File.Exists(Crm.Opened) && File.ReadAllLines(Crm.Opened).Contains(target); }

    /// <summary>
    /// An accepted alert gives back ResultText, which starts as "", while a cancelled confirm is
    /// not accepted and gives null. A prompt gives back the typed text instead of its default.
    /// </summary>
    [Fact]
    public void PageDialogsAskTheUser()
    {
        using (Crm crm = new Crm().Shown())
        {
            CoreWebView2 page = crm.Page;
            Task<string> alert = page.ShowScriptDialog(CoreWebView2ScriptDialogKind.Alert, "저장했습니다.", "");
            Assert.Contains("저장했습니다.", crm.Answer("확인"));
            Assert.Equal("", Crm.Await(alert));
            Task<string> confirm = page.ShowScriptDialog(CoreWebView2ScriptDialogKind.Confirm, "삭제할까요?", "");
            crm.Answer("취소");
            Assert.Null(Crm.Await(confirm));
            Task<string> prompt = page.ShowScriptDialog(CoreWebView2ScriptDialogKind.Prompt, "이름", "홍길동");
            crm.Answer("확인", "김철수");
            Assert.Equal("김철수", Crm.Await(prompt));
            Task<string> leave = page.ShowScriptDialog(CoreWebView2ScriptDialogKind.Beforeunload, "", "");
            crm.Answer("이동");
            Assert.Equal("", Crm.Await(leave));
            // A frame of another origin gets no dialog, so its alert is not accepted.
            Assert.Null(Crm.Await(page.ShowScriptDialog(CoreWebView2ScriptDialogKind.Alert, "x", "", "http://localhost:1/")));
        }
    }

    /// <summary>
    /// The request stays open until the user's answer, because the handler completes its deferral
    /// only then.
    /// </summary>
    [Fact]
    public void NotificationPermissionAsksTheUser()
    {
        using (Crm crm = new Crm().Shown())
        {
            Task<CoreWebView2PermissionRequestedEventArgs> asked = crm.Page.RequestPermission(CoreWebView2PermissionKind.Notifications, true);
            crm.Answer("허용");
            Assert.Equal(CoreWebView2PermissionState.Allow, Crm.Await(asked).State);
        }
    }

    /// <summary>
    /// All three requests are denied without a dialog: a camera request, a notification request the
    /// user did not start, and one from a frame of another origin. SavesInProfile starts true in
    /// the event args, so the handler has to clear it to keep each denial out of the profile.
    /// </summary>
    [Fact]
    public void OtherPermissionRequestsAreDeniedUnsaved()
    {
        using (Crm crm = new Crm().Shown())
        {
            foreach (CoreWebView2PermissionRequestedEventArgs denied in new[] {
                Crm.Await(crm.Page.RequestPermission(CoreWebView2PermissionKind.Camera, true)),
                Crm.Await(crm.Page.RequestPermission(CoreWebView2PermissionKind.Notifications, false)),
                Crm.Await(crm.Page.RequestPermission(CoreWebView2PermissionKind.Notifications, true, "http://localhost:1/")) })
            {
                Assert.Equal(CoreWebView2PermissionState.Deny, denied.State);
                Assert.False(denied.SavesInProfile);
            }
        }
    }

    /// <summary>
    /// FollowLink finishes only after NavigationCompleted, which sets Source, so the Source check
    /// sees the allowed login page. Script navigations to other origins and file addresses are
    /// cancelled and never reach xdg-open. A user's link to an outside https address is cancelled
    /// but handed to xdg-open.
    /// </summary>
    [Fact]
    public void NavigationStaysOnThisOrigin()
    {
        using (Crm crm = new Crm().Shown())
        {
            CoreWebView2 page = crm.Page;
            Assert.True(Crm.Await(page.FollowLink("http://localhost:1/script", false)).Cancel);
            Assert.True(Crm.Await(page.FollowLink("file:///etc/passwd")).Cancel);
            Assert.False(Crm.Await(page.FollowLink("about:blank")).Cancel);
            Assert.False(Crm.Await(page.FollowLink("blob:" + crm.Origin + "/5d1c")).Cancel);
            Assert.True(Crm.Await(page.FollowLink("https://example.com/help")).Cancel);
            Assert.False(Crm.Await(page.FollowLink(crm.Origin + "/login?next=1")).Cancel);
            Assert.Equal(crm.Origin + "/login?next=1", page.Source);
            // xdg-open runs as its own process after the navigation is cancelled, so the recorded
            // line is polled for rather than read once.
            Crm.Until(() => WasOpened("https://example.com/help"));
            Assert.False(WasOpened("http://localhost:1/script") || WasOpened("file:///etc/passwd"));
        }
    }

    /// <summary>
    /// A same-origin popup gets a new owned form whose WebView2 is the returned NewWindow, and its
    /// outside link goes to xdg-open like the main page's links. Closing it from the page disposes
    /// the form. An outside popup is marked Handled with no window, so the page gets no window.
    /// </summary>
    [Fact]
    public void PopupsFollowTheSameRules()
    {
        using (Crm crm = new Crm().Shown())
        {
            CoreWebView2NewWindowRequestedEventArgs opened = Crm.Await(crm.Page.OpenWindow(crm.Origin + "/login", true));
            CoreWebView2 popup = opened.NewWindow;
            Assert.True(opened.Handled);
            Assert.Equal(crm.Origin + "/login", popup.Source);
            Form form = crm.Run(() => crm.Window.OwnedForms.Single());
            Assert.Same(popup, crm.Run(() => form.Controls.OfType<WebView2>().Single().CoreWebView2));
            Assert.True(Crm.Await(popup.FollowLink("https://example.com/from-popup")).Cancel);
            Crm.Await(popup.CloseWindow());
            Crm.Until(() => crm.Run(() => form.IsDisposed));

            CoreWebView2NewWindowRequestedEventArgs outside = Crm.Await(crm.Page.OpenWindow("https://example.com/other", true));
            Assert.True(outside.Handled);
            Assert.Null(outside.NewWindow);
            Crm.Until(() => WasOpened("https://example.com/other") && WasOpened("https://example.com/from-popup"));
        }
    }

    /// <summary>
    /// crm:print must open the system print dialog exactly once.
    /// </summary>
    [Fact]
    public void PrintMessageOpensThePrintUI()
    {
        using (Crm crm = new Crm().Shown())
        {
            Crm.Await(crm.Page.PostMessage("crm:print"));
            Assert.Equal(new[] { CoreWebView2PrintDialogKind.System }, crm.Page.PrintRequests);
        }
    }

    /// <summary>
    /// Answer types the target into the save dialog's field before pressing Save. Download awaits
    /// the fetch, so the state and the file are final here. The history row records that path,
    /// "completed" and the file's byte count, and the last posted message asks the page to show the
    /// list with that row's id. Cancelling the second download adds no row, so the list still holds
    /// one item.
    /// </summary>
    [Fact]
    public void DownloadsAreSavedWhereTheUserSays()
    {
        using (Crm crm = StartWith())
        {
            string target = Path.Combine(Crm.Home, Guid.NewGuid().ToString("N") + ".html");
            Task<CoreWebView2DownloadStartingEventArgs> download = crm.Page.Download(crm.Origin + "/login");
            crm.Answer("Save", target);
            Assert.Equal(CoreWebView2DownloadState.Completed, Crm.Await(download).DownloadOperation.State);
            Assert.Contains("<title>ObmeDex CRM</title>", File.ReadAllText(target));
            DownloadRecord row = Json.Deserialize<List<DownloadRecord>>(File.ReadAllText(HistoryFile)).Single();
            Assert.Equal(target, row.savedPath);
            Assert.Equal("completed", row.status);
            Assert.Equal(new FileInfo(target).Length, row.received);
            Assert.Equal(true, LastMessage(crm)["show"]);
            Assert.Contains(row.id, crm.Page.PostedMessages.Last());

            Task<CoreWebView2DownloadStartingEventArgs> declined = crm.Page.Download(crm.Origin + "/login");
            crm.Answer("Cancel");
            Assert.True(Crm.Await(declined).Cancel);
            Assert.Single(Items(crm, "crm-downloads:list"));
        }
    }

    /// <summary>
    /// Seen state is per row when an id follows "seen:". Without an id, every row is marked seen.
    /// </summary>
    [Fact]
    public void DownloadListMarksRowsSeenAsAsked()
    {
        DownloadRecord done = Row("completed"), failed = Row("interrupted");
        using (Crm crm = StartWith(done, failed))
        {
            Assert.All(Items(crm, "crm-downloads:list"), item => Assert.Equal(false, item["seen"]));
            Dictionary<string, object>[] items = Items(crm, "crm-downloads:seen:" + failed.id);
            Assert.Equal(true, items.Single(item => (string)item["id"] == failed.id)["seen"]);
            Assert.Equal(false, items.Single(item => (string)item["id"] == done.id)["seen"]);
            Assert.All(Items(crm, "crm-downloads:seen"), item => Assert.Equal(true, item["seen"]));
        }
    }

    /// <summary>
    /// Opening a saved file, and opening its folder, each pass a path to xdg-open and post nothing
    /// back. A row whose file is gone and an unknown id both get the same error. An unknown id for
    /// the folder gets the folder error.
    /// </summary>
    [Fact]
    public void OpeningADownloadUsesTheSystemHandler()
    {
        string file = Path.Combine(Directory.CreateDirectory(Path.Combine(Crm.Home, Guid.NewGuid().ToString("N"))).FullName, "report.txt");
        File.WriteAllText(file, "report");
        DownloadRecord saved = Row("completed", file), gone = Row("completed", file + ".deleted");
        using (Crm crm = StartWith(saved, gone))
        {
            Crm.Await(crm.Page.PostMessage("crm-downloads:open:" + saved.id));
            Crm.Await(crm.Page.PostMessage("crm-downloads:folder:" + saved.id));
            Crm.Until(() => WasOpened(file) && WasOpened(Path.GetDirectoryName(file)));
            Assert.Empty(crm.Page.PostedMessages);

            // Each failure comes back as a crm-download-action message holding only the error
            // text.
            Action<string, string> answers = (message, error) =>
            {
                Crm.Await(crm.Page.PostMessage(message));
                Assert.Equal(new Dictionary<string, object> { { "type", "crm-download-action" }, { "message", error } }, LastMessage(crm));
            };
            answers("crm-downloads:open:" + gone.id, "파일이 이동되었거나 삭제되었습니다.");
            answers("crm-downloads:open:" + Guid.NewGuid().ToString("N"), "파일이 이동되었거나 삭제되었습니다.");
            answers("crm-downloads:folder:" + Guid.NewGuid().ToString("N"), "저장 폴더를 찾을 수 없습니다.");
        }
    }

    /// <summary>
    /// The 15-day-old row is dropped and the 13-day-old one kept, in their stored order. The row
    /// left "downloading" is listed as "interrupted". The file is rewritten with just the two kept
    /// rows.
    /// </summary>
    [Fact]
    public void HistoryDropsOldRowsAndInterruptsUnfinishedOnes()
    {
        DownloadRecord old = Row("completed", null, 15), recent = Row("completed", null, 13), unfinished = Row("downloading");
        using (Crm crm = StartWith(old, recent, unfinished))
        {
            Dictionary<string, object>[] items = Items(crm, "crm-downloads:list");
            Assert.Equal(new[] { recent.id, unfinished.id }, items.Select(item => (string)item["id"]));
            Assert.Equal("interrupted", items[1]["status"]);
            Assert.Equal(2, Json.Deserialize<List<DownloadRecord>>(File.ReadAllText(HistoryFile)).Count);
        }
    }

    /// <summary>
    /// A truncated JSON array is read as an empty history, and the failure is written to
    /// desktop.log with the "Download history:" prefix.
    /// </summary>
    [Fact]
    public void CorruptHistoryIsLoggedAndStartsEmpty()
    {
        string path = Path.Combine(Directory.CreateDirectory(Program.StateDir).FullName, "corrupt-downloads.json");
        File.WriteAllText(path, "[{\"id\":");
        Assert.Contains("\"items\":[]", new DownloadHistory(path).Snapshot(false));
        Assert.Contains("Download history:", Crm.Log);
    }
}
