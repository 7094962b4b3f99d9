// Part of the shop stand-in (stubs/ShopServer); not part of the product. It stands in for the mail server
// the connector's protection alerts go to: plain SMTP on a loopback port from its settings, with AUTH LOGIN /
// PLAIN against the user and password in its settings, storing each message it accepts as an .eml file.
using System.Net;
using System.Net.Sockets;
using System.Text;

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
    private readonly TcpListener _listener;
    private readonly SmtpReceiverSettings _settings;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _accepting;
    private int _disposed;

    private SmtpReceiver(SmtpReceiverSettings settings)
    {
        _settings = settings;
        Folder = string.IsNullOrWhiteSpace(settings.Folder) ? Directory.CreateTempSubdirectory("shop-mail-").FullName : Path.GetFullPath(settings.Folder);
        Directory.CreateDirectory(Folder);
        _listener = new TcpListener(IPAddress.Loopback, settings.Port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accepting = AcceptAsync();
    }

    public int Port { get; }
    /// <summary>Where the received messages are kept, one .eml file each.</summary>
    public string Folder { get; }

    public static SmtpReceiver Start(SmtpReceiverSettings settings) => new(settings);

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await SessionAsync(client.GetStream()); }
                    catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException) { }
                }
            });
        }
    }

    private async Task SessionAsync(NetworkStream stream)
    {
        using var reader = new StreamReader(stream, Encoding.Latin1);
        await using var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        var ct = _stop.Token;
        var needsAuth = !string.IsNullOrEmpty(_settings.Username);
        var authenticated = false;
        string? from = null;
        var to = new List<string>();
        await writer.WriteLineAsync("220 localhost SMTP stand-in");
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            var verb = line.Split(' ', 2)[0].ToUpperInvariant();
            var argument = line.Length > verb.Length ? line[(verb.Length + 1)..] : "";
            switch (verb)
            {
                case "EHLO":
                    await writer.WriteLineAsync("250-localhost");
                    if (needsAuth) await writer.WriteLineAsync("250-AUTH LOGIN PLAIN");
                    await writer.WriteLineAsync("250 8BITMIME");
                    break;
                case "HELO": await writer.WriteLineAsync("250 localhost"); break;
                case "AUTH":
                    authenticated = await AuthenticateAsync(argument, reader, writer, ct);
                    await writer.WriteLineAsync(authenticated ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
                    break;
                case "MAIL":
                    if (needsAuth && !authenticated) { await writer.WriteLineAsync("530 5.7.0 Authentication required"); break; }
                    from = Address(argument); to.Clear();
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "RCPT":
                    if (from is null) { await writer.WriteLineAsync("503 5.5.1 MAIL first"); break; }
                    to.Add(Address(argument));
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "DATA":
                    if (from is null || to.Count == 0) { await writer.WriteLineAsync("503 5.5.1 RCPT first"); break; }
                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    while (await reader.ReadLineAsync(ct) is { } dataLine && dataLine != ".")
                        data.Append(dataLine.StartsWith("..") ? dataLine[1..] : dataLine).Append("\r\n");
                    var envelope = $"X-Envelope-From: {from}\r\nX-Envelope-To: {string.Join(", ", to)}\r\n";
                    await File.WriteAllTextAsync(Path.Combine(Folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.eml"), envelope + data, Encoding.Latin1, ct);
                    from = null; to.Clear();
                    await writer.WriteLineAsync("250 OK message stored");
                    break;
                case "RSET": from = null; to.Clear(); await writer.WriteLineAsync("250 OK"); break;
                case "NOOP": await writer.WriteLineAsync("250 OK"); break;
                case "QUIT": await writer.WriteLineAsync("221 Bye"); return;
                default: await writer.WriteLineAsync("502 5.5.2 Command not implemented"); break;
            }
        }
    }

    private async Task<bool> AuthenticateAsync(string argument, StreamReader reader, StreamWriter writer, CancellationToken ct)
    {
        var parts = argument.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
        if (mechanism == "PLAIN")
        {
            var initial = parts.Length > 1 ? parts[1] : await Challenge("", reader, writer, ct);
            var fields = Decode(initial).Split('\0');
            return fields.Length == 3 && Matches(fields[1], fields[2]);
        }
        if (mechanism == "LOGIN")
        {
            var user = parts.Length > 1 ? Decode(parts[1]) : Decode(await Challenge("VXNlcm5hbWU6", reader, writer, ct));
            var password = Decode(await Challenge("UGFzc3dvcmQ6", reader, writer, ct));
            return Matches(user, password);
        }
        return false;
    }

    private static async Task<string> Challenge(string prompt, StreamReader reader, StreamWriter writer, CancellationToken ct)
    {
        await writer.WriteLineAsync("334 " + prompt);
        return await reader.ReadLineAsync(ct) ?? "";
    }

    private bool Matches(string user, string password) => user == _settings.Username && password == _settings.Password;

    private static string Decode(string base64)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(base64.Trim())); }
        catch (FormatException) { return ""; }
    }

    private static string Address(string argument)
    {
        var start = argument.IndexOf('<');
        var end = argument.IndexOf('>');
        return start >= 0 && end > start ? argument[(start + 1)..end] : argument[(argument.IndexOf(':') + 1)..].Trim();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _stop.Cancel();
        _listener.Stop();
        try { await _accepting; } catch (Exception) { }
        _stop.Dispose();
    }
}
