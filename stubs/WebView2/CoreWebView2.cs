// Stand-in for the Microsoft WebView2 browser engine, which runs only on Windows; it is not part of
// the product. The desktop compiles it in on other systems so MainWindow's navigation policy runs:
// Navigate raises NavigationStarting, loads the address over HTTP when not cancelled, shows the
// address and page title it loaded, prints them to standard output and raises NavigationCompleted
// with the real outcome. It renders no page and runs no script.
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder) =>
        Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2
{
    private readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(30) };
    private readonly CancellationTokenSource closing = new();
    private readonly Action<string, string> show;
    private string? source;

    internal CoreWebView2(Action<string, string> show) => this.show = show;

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
#pragma warning disable CS0067 // Without frames, scripts, pop-ups, permissions, downloads or a browser process these never fire.
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

    public void Navigate(string uri) => _ = NavigateAsync(uri, redirects: 0);

    public void Reload()
    {
        if (source is not null)
        {
            Navigate(source);
        }
    }

    internal void Close()
    {
        closing.Cancel();
        client.Dispose();
    }

    private async Task NavigateAsync(string uri, int redirects)
    {
        CoreWebView2NavigationStartingEventArgs starting = new(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel || closing.IsCancellationRequested)
        {
            return;
        }

        bool success;
        try
        {
            using HttpResponseMessage response = await client.GetAsync(uri, closing.Token);
            // Redirects go through NavigationStarting again, as a browser's do; a loop ends as a failure.
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is Uri next && redirects < 20)
            {
                await NavigateAsync(new Uri(new Uri(uri), next).AbsoluteUri, redirects + 1);
                return;
            }

            string html = await response.Content.ReadAsStringAsync();
            string title = WebUtility.HtmlDecode(Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value).Trim();
            source = uri;
            show(uri, title);
            success = response.IsSuccessStatusCode;
            Console.WriteLine($"WebView2 stand-in: loaded {uri} ({(int)response.StatusCode}) \"{title}\"");
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            if (closing.IsCancellationRequested)
            {
                return;
            }
            success = false;
            Console.WriteLine($"WebView2 stand-in: failed {uri} ({exception.Message})");
        }
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreHostObjectsAllowed { get; set; }
    public bool IsWebMessageEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    // Only Navigate and Reload start navigations here, and neither is a user's gesture.
    public bool IsUserInitiated => false;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated) : EventArgs
{
    public string Uri { get; } = uri;
    public bool IsUserInitiated { get; } = isUserInitiated;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
}

public enum CoreWebView2PermissionState
{
    Default,
    Allow,
    Deny
}

public sealed class CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation downloadOperation) : EventArgs
{
    public CoreWebView2DownloadOperation DownloadOperation { get; } = downloadOperation;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2DownloadOperation(string uri)
{
    public string Uri { get; } = uri;
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs;

public sealed class WebView2RuntimeNotFoundException : Exception;
