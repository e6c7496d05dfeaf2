// Stand-in for the WebView2 SDK's WinForms control, with only the members that the launcher uses
// (see CoreWebView2.cs beside the Core stand-in for why). It renders no page: it shows the loaded
// page's title and address, so a look at the window tells what loaded.
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            BackColor = Color.White;
            ZoomFactor = 1.0;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public double ZoomFactor { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(SynchronizationContext.Current);
                CoreWebView2.NavigationCompleted += delegate { Invalidate(); };
            }
            return Task.FromResult(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 != null)
                TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source, Font, ClientRectangle, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
