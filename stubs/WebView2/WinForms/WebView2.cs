// Stand-in for the WebView2 WinForms control (the real one dies under Mono): a control that paints
// the address its CoreWebView2 stand-in shows.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) {
        CoreWebView2 = new CoreWebView2(a => BeginInvoke(a));
        CoreWebView2.DocumentTitleChanged += delegate { Invalidate(); };
      }
      return Task.FromResult(0);
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      if (CoreWebView2 != null) TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, new Point(12, 12), Color.Gainsboro, TextFormatFlags.NoPrefix);
    }
  }
}
