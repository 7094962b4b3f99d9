/*
 * Shows a local web service's interface in an embedded WebView2 window, but only after the service
 * has answered a status probe. When the window is shown, ConnectAsync polls IsReadyAsync up to 12
 * times. On success it builds a WebView2 with its own profile, turns off its script bridges and
 * browser features, and sends every navigation, frame, popup and download through
 * NavigationPolicy.Classify before loading the welcome page. Until then, or after a failure, a
 * centred card shows progress or error text with a retry button. Once connected, a 15-second timer
 * runs MonitorAsync to keep the status bar current. The lifetime token is cancelled on close,
 * which ends any pending probe or delay.
 */
using System.Diagnostics;
using System.Drawing;
using MELDENEX.Branding;
using System.Net.Http;
using System.Text.Json;
using GALRALIX.Connector.Desktop.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GALRALIX.Connector.Desktop;

internal sealed class MainWindow : Form
{
    /// <summary>
    /// Cancelled in FormClosed; every probe and retry delay is linked to it, so pending work stops
    /// when the window closes.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// With redirects and proxies off, a probe goes straight to the loopback address, and a 3xx
    /// reply counts as not ready because it is not a success status.
    /// </summary>
    private readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Started only after the web view loads, and each tick re-probes the service.
    /// </summary>
    private readonly System.Windows.Forms.Timer monitor = new() { Interval = 15_000 };
    private readonly Panel content = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 247, 251) };
    /// <summary>
    /// Fills the card's stretching row and carries progress or error text while the web view is
    /// absent.
    /// </summary>
    private readonly Label message = new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Color.FromArgb(90, 105, 126),
        Font = new Font("Segoe UI", 11F)
    };
    private readonly ToolStripStatusLabel status = new() { Text = "A ligar ao serviço…", Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Starts disabled; the finally block in ConnectAsync re-enables it once an attempt ends.
    /// </summary>
    private readonly Button retry = new() { Text = "Tentar novamente", AutoSize = true, Padding = new Padding(12, 6, 12, 6), Enabled = false };
    /// <summary>
    /// Both stay disabled until CoreWebView2 exists, and their handlers also null-check it.
    /// </summary>
    private readonly ToolStripButton home = new("Início") { Enabled = false };
    private readonly ToolStripButton refresh = new("Atualizar") { Enabled = false };
    /// <summary>
    /// Null until ConnectAsync creates it, and set back to null when setup fails.
    /// </summary>
    private WebView2? web;
    /// <summary>
    /// Re-entry guard so the Shown event and retry clicks cannot run two connection loops at once.
    /// </summary>
    private bool connecting;
    /// <summary>
    /// Prevents a slow probe from overlapping the next timer tick.
    /// </summary>
    private bool checking;

    public MainWindow()
    {
        Text = "ZGconnector · Professional";
        Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        MinimumSize = new Size(960, 680);
        Size = new Size(1380, 900);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.White;

        ToolStrip toolbar = new()
        {
            GripStyle = ToolStripGripStyle.Hidden,
            BackColor = Color.White,
            Padding = new Padding(14, 7, 14, 7),
            ImageScalingSize = new Size(20, 20)
        };
        using Bitmap header = BrandAssets.LoadLogo();
        // A resized copy is kept because header is disposed at the end of the constructor; the
        // copy is freed in FormClosed.
        ToolStripLabel name = new()
        {
            Image = new Bitmap(header, new Size(181, 44)),
            ImageScaling = ToolStripItemImageScaling.None,
            AccessibleName = "ZGconnect",
            Margin = new Padding(0, 0, 20, 0)
        };
        ToolStripButton openBrowser = new("Abrir no navegador") { Alignment = ToolStripItemAlignment.Right };
        toolbar.Items.AddRange(new ToolStripItem[] { name, home, refresh, openBrowser });
        // The null-conditional calls make a click a no-op if the view was never created.
        home.Click += (_, _) => web?.CoreWebView2?.Navigate(NavigationPolicy.Home);
        refresh.Click += (_, _) => web?.CoreWebView2?.Reload();
        // Always enabled, so the service can still be opened in the default browser when the
        // embedded view fails.
        openBrowser.Click += (_, _) => OpenExternal(NavigationPolicy.Home);

        StatusStrip statusBar = new() { BackColor = Color.White, SizingGrip = true, Padding = new Padding(12, 4, 12, 4) };
        statusBar.Items.Add(status);
        statusBar.Items.Add(new ToolStripStatusLabel("Fechar a janela mantém o serviço em funcionamento.") { ForeColor = Color.FromArgb(100, 116, 139) });

        // Controls added later dock first, so the status bar and toolbar claim their edges before
        // content fills the rest.
        Controls.Add(content);
        Controls.Add(toolbar);
        Controls.Add(statusBar);

        // Two 50% tracks around a fixed 620×330 cell keep the card centred and the same size at
        // any window size.
        TableLayoutPanel center = new() { ColumnCount = 3, RowCount = 3, Dock = DockStyle.Fill };
        center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        center.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 620));
        center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        center.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        center.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));
        center.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        TableLayoutPanel card = new()
        {
            Dock = DockStyle.Fill,
            RowCount = 5,
            ColumnCount = 1,
            BackColor = Color.White,
            Padding = new Padding(24)
        };
        // Rows hold, in order: the logo, title, subtitle, message (which takes the leftover
        // height) and buttons.
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));

        // Not disposed here because the PictureBox keeps drawing it; it is freed in FormClosed.
        Bitmap splashLogo = BrandAssets.LoadLogo();
        card.Controls.Add(new PictureBox
        {
            Image = splashLogo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Width = 260,
            Height = 54,
            Anchor = AnchorStyles.None,
            AccessibleName = "ZGconnect — Liga o teu negócio"
        }, 0, 0);
        card.Controls.Add(new Label
        {
            Text = "O seu catálogo, sempre ligado.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI Semibold", 20F),
            ForeColor = Color.FromArgb(15, 23, 42)
        }, 0, 1);
        card.Controls.Add(new Label
        {
            Text = "PHC  •  WooCommerce  •  Fotografias",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(100, 116, 139)
        }, 0, 2);
        card.Controls.Add(message, 0, 3);

        FlowLayoutPanel actions = new() { AutoSize = true, Anchor = AnchorStyles.None, WrapContents = false };
        retry.BackColor = Color.FromArgb(17, 114, 100);
        retry.ForeColor = Color.White;
        retry.FlatStyle = FlatStyle.Flat;
        retry.FlatAppearance.BorderSize = 0;
        Button windowsServices = new() { Text = "Serviços do Windows", AutoSize = true, Padding = new Padding(12, 6, 12, 6) };
        windowsServices.Click += (_, _) => OpenExternal(Path.Combine(Environment.SystemDirectory, "services.msc"));
        // Reruns the whole sequence; the connecting flag makes extra clicks during a run return at
        // once.
        retry.Click += async (_, _) => await ConnectAsync();
        actions.Controls.AddRange(new Control[] { retry, windowsServices });
        card.Controls.Add(actions, 0, 4);

        center.Controls.Add(card, 1, 1);
        content.Controls.Add(center);

        // Connecting starts on Shown, not in the constructor, so the card is visible while
        // polling.
        Shown += async (_, _) => await ConnectAsync();
        monitor.Tick += async (_, _) => await MonitorAsync();
        FormClosed += (_, _) =>
        {
            // Cancelling first lets pending awaits end before the client and token source are
            // disposed.
            lifetime.Cancel();
            monitor.Dispose();
            web?.Dispose();
            client.Dispose();
            lifetime.Dispose();
            name.Image?.Dispose();
            splashLogo.Dispose();
        };
    }

    /// <summary>
    /// Returns true only when the endpoint answers 2xx with a JSON object whose appId string
    /// matches exactly; timeouts, transport, read and parse errors all return false.
    /// </summary>
    private async Task<bool> IsReadyAsync()
    {
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The probe ends at whichever comes first: the window closing or 3 seconds passing.
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            using HttpResponseMessage response = await client.GetAsync("http://127.0.0.1:5208/api/desktop/status", HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            using Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            // One byte over 8 KiB: a 500-byte body gives read = 500 and is parsed, while a
            // 10,000-byte body fills all 8193 bytes and is rejected unparsed.
            byte[] buffer = new byte[8193];
            int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, deadline.Token);
            if (read == buffer.Length)
            {
                return false;
            }

            using JsonDocument document = JsonDocument.Parse(buffer.AsMemory(0, read));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("appId", out JsonElement appId)
                && appId.ValueKind == JsonValueKind.String
                && appId.GetString() == "zgconnector.desktop.v1";
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or IOException)
        {
            return false;
        }
    }

    private async Task ConnectAsync()
    {
        if (connecting || IsDisposed)
        {
            return;
        }

        connecting = true;
        retry.Enabled = false;
        message.Text = "A preparar o seu espaço de trabalho…";
        try
        {
            bool ready = false;
            // At most 12 probes, each followed on failure by a 1.5 s pause, so the worst case is
            // about 12 × (3 + 1.5) = 54 s before giving up.
            for (int attempt = 0; attempt < 12 && !lifetime.IsCancellationRequested; attempt++)
            {
                if (await IsReadyAsync())
                {
                    ready = true;
                    break;
                }
                // Throws OperationCanceledException if the window closes, which ends the loop
                // through the filtered catch.
                await Task.Delay(1500, lifetime.Token);
            }

            if (!ready)
            {
                message.Text = "Não foi possível ligar ao ZGconnector.\nVerifique se o serviço ZGconnectorCommercial está em execução e tente novamente.";
                status.Text = "Serviço indisponível";
                return;
            }

            // A dedicated user-data folder keeps this view's cookies and storage apart from other
            // WebView2 hosts.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZGconnector", "CommercialWebView2");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
            // The window can close during each await, so cancellation is checked again before
            // controls are touched.
            if (lifetime.IsCancellationRequested)
            {
                return;
            }

            // The matching background avoids a white flash, and BringToFront places the view over
            // the card.
            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = content.BackColor };
            content.Controls.Add(web);
            web.BringToFront();
            await web.EnsureCoreWebView2Async(environment);
            if (lifetime.IsCancellationRequested)
            {
                return;
            }

            CoreWebView2 core = web.CoreWebView2;
            // Host objects, web messages, dev tools, the status bubble, autofill and password
            // saving are all turned off for the hosted pages.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            // Only Application targets load in the view. User-initiated ExternalBrowser targets open in the
            // default browser, and every other target is simply blocked.
            core.NavigationStarting += (_, e) =>
            {
                NavigationTarget target = NavigationPolicy.Classify(e.Uri);
                if (target == NavigationTarget.Application)
                {
                    return;
                }
                e.Cancel = true;
                if (e.IsUserInitiated && target == NavigationTarget.ExternalBrowser)
                {
                    OpenExternal(e.Uri);
                }
            };
            // Frames may load only Application targets, and nothing is opened externally.
            core.FrameNavigationStarting += (_, e) =>
            {
                if (NavigationPolicy.Classify(e.Uri) != NavigationTarget.Application)
                {
                    e.Cancel = true;
                }
            };
            // Handled = true suppresses every popup window; a user-initiated Application target
            // opens in this view, an ExternalBrowser target opens in the default browser, and
            // anything else is dropped.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (!e.IsUserInitiated)
                {
                    return;
                }
                NavigationTarget target = NavigationPolicy.Classify(e.Uri);
                if (target == NavigationTarget.Application)
                {
                    core.Navigate(e.Uri);
                }
                else if (target == NavigationTarget.ExternalBrowser)
                {
                    OpenExternal(e.Uri);
                }
            };
            // Every permission request is denied.
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, e) =>
            {
                string uri = e.DownloadOperation.Uri;
                // Downloads are allowed only for Application targets or for blob URLs created by the
                // service's own origin.
                if (NavigationPolicy.Classify(uri) != NavigationTarget.Application && !uri.StartsWith("blob:http://127.0.0.1:5208/", StringComparison.Ordinal))
                {
                    e.Cancel = true;
                }
            };
            // Only the status text changes; the view is not recreated.
            core.ProcessFailed += (_, _) => status.Text = "A janela deixou de responder. Feche e abra novamente o ZGconnector.";
            core.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess)
                {
                    status.Text = "Não foi possível abrir a página. Confirme o serviço e clique em Atualizar.";
                }
            };
            // Loads from the same host and port that the status probe uses.
            core.Navigate("http://127.0.0.1:5208/Setup/Welcome");
            // The toolbar and monitoring start only after setup fully succeeds.
            home.Enabled = refresh.Enabled = true;
            status.Text = "Serviço ligado • Neste computador";
            monitor.Start();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Disposing the partial view uncovers the card again so the message can be seen.
            web?.Dispose();
            web = null;
            message.Text = "O componente Microsoft WebView2 não está disponível.\nExecute novamente o instalador com ligação à Internet.";
            status.Text = "WebView2 em falta";
        }
        catch (Exception)
        {
            // A closed window means its controls are gone, so nothing is updated.
            if (IsDisposed)
            {
                return;
            }
            web?.Dispose();
            web = null;
            message.Text = "Não foi possível abrir a janela. Pode usar «Abrir no navegador»\nou voltar a executar o instalador para reparar a aplicação.";
            status.Text = "Não foi possível abrir a aplicação";
        }
        finally
        {
            // Always clears the guard; retry is re-enabled even after success, and a later click
            // returns early only while a run is active.
            connecting = false;
            if (!IsDisposed)
            {
                retry.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Only refreshes the status text; it neither reconnects nor reloads the view when the service
    /// goes down.
    /// </summary>
    private async Task MonitorAsync()
    {
        if (checking || IsDisposed)
        {
            return;
        }
        checking = true;
        try
        {
            bool ready = await IsReadyAsync();
            if (!IsDisposed)
            {
                status.Text = ready ? "Serviço ligado • Neste computador" : "Serviço indisponível • Aguarde ou verifique os Serviços do Windows";
            }
        }
        finally
        {
            checking = false;
        }
    }

    /// <summary>
    /// Shell execution opens a URL in the default browser or a .msc file with its handler; any
    /// failure becomes a message box instead of an exception escaping an event handler.
    /// </summary>
    private void OpenExternal(string address)
    {
        try
        {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
        catch (Exception)
        {
            MessageBox.Show(this, "Não foi possível abrir. Verifique a aplicação predefinida no Windows.", "ZGconnector", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
