// Stand-in for the WebView2 Windows Forms control (see CoreWebView2.cs); not part of the product.
// It shows the address and page title that its CoreWebView2 loaded.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly Label page = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

    public WebView2() => Controls.Add(page);

    // Null until EnsureCoreWebView2Async, as with the real control.
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2((address, title) => page.Text = title + "\n\n" + address);
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.Close();
        }
        base.Dispose(disposing);
    }
}
