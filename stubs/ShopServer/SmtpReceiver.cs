// Part of the shop stand-in (stubs/ShopServer); not part of the product. It stands in for the mail server
// the connector's protection alerts go to: plain SMTP on a loopback port from its settings, with AUTH LOGIN /
// PLAIN against the user and password in its settings, storing each message it accepts as an .eml file.
// The SMTP protocol itself is the SmtpServer package's.
using System.Buffers;
using System.Net;
using System.Text;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace ShopServer;

public sealed class SmtpReceiverSettings
{
    /// <summary>0 takes a free port (tests); appsettings.json gives runs a fixed one.</summary>
    public int Port { get; set; }
    /// <summary>Blank keeps the messages in a new temporary folder.</summary>
    public string Folder { get; set; } = "";
    /// <summary>Blank accepts mail without login.</summary>
    public string Username { get; set; } = "alertas";
    public string Password { get; set; } = "local smtp password";
}

public sealed class SmtpReceiver : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _running;
    private int _disposed;

    private SmtpReceiver(SmtpReceiverSettings settings)
    {
        Folder = string.IsNullOrWhiteSpace(settings.Folder) ? Directory.CreateTempSubdirectory("shop-mail-").FullName : Path.GetFullPath(settings.Folder);
        Directory.CreateDirectory(Folder);
        var needsAuth = !string.IsNullOrEmpty(settings.Username);
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, settings.Port)).AuthenticationRequired(needsAuth).AllowUnsecureAuthentication())
            .Build();
        var listeners = new EndpointListenerFactory();
        var started = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        listeners.EndpointStarted += (_, e) => started.TrySetResult(((IPEndPoint)e.LocalEndPoint).Port);
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(listeners);
        services.Add(new EmlFolderStore(Folder));
        if (needsAuth)
            services.Add(new DelegatingUserAuthenticator((user, password) => user == settings.Username && password == settings.Password));
        _running = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
        // The port is known once the listener is bound; a listener that cannot bind ends the server with its error.
        if (Task.WhenAny(started.Task, _running).GetAwaiter().GetResult() != started.Task)
            _running.GetAwaiter().GetResult();
        Port = started.Task.GetAwaiter().GetResult();
    }

    public int Port { get; }
    /// <summary>Where the received messages are kept, one .eml file each.</summary>
    public string Folder { get; }

    public static SmtpReceiver Start(SmtpReceiverSettings settings) => new(settings);

    private sealed class EmlFolderStore(string folder) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken ct)
        {
            var envelope = $"X-Envelope-From: {transaction.From.AsAddress()}\r\nX-Envelope-To: {string.Join(", ", transaction.To.Select(x => x.AsAddress()))}\r\n";
            await using var file = File.Create(Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.eml"));
            await file.WriteAsync(Encoding.Latin1.GetBytes(envelope), ct);
            foreach (var segment in buffer)
                await file.WriteAsync(segment, ct);
            return SmtpResponse.Ok;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _stop.Cancel();
        try { await _running; } catch (Exception) { }
        _stop.Dispose();
    }
}
