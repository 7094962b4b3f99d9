using System.Net;
using System.Net.Mail;

namespace GALRALIX.Connector.Service.Protection;

public interface IProtectionEmailSender
{
    Task SendAsync(ProtectionSettings settings, string? password, string subject, string body, CancellationToken ct);
}

/// <summary>
/// Plain SMTP through System.Net.Mail; with SmtpUseSsl the connection is upgraded with STARTTLS.
/// Failures become InvalidOperationException with a message fit to show, without server details.
/// </summary>
public sealed class ProtectionEmailSender : IProtectionEmailSender
{
    public async Task SendAsync(ProtectionSettings settings, string? password, string subject, string body, CancellationToken ct)
    {
        using var message = new MailMessage(settings.FromAddress, settings.ToAddress, subject, body);
        // Timeout is in milliseconds, so sends give up after 30 seconds.
        using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort)
        {
            EnableSsl = settings.SmtpUseSsl,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            Timeout = 30_000,
        };
        // Credentials are sent only when a user name is set. A missing password is then sent as an
        // empty one.
        if (!string.IsNullOrWhiteSpace(settings.SmtpUsername))
            client.Credentials = new NetworkCredential(settings.SmtpUsername, password ?? "");
        try
        {
            await client.SendMailAsync(message, ct);
        }
        catch (Exception ex) when (ex is SmtpException or IOException or System.Security.Authentication.AuthenticationException)
        {
            // The original exception stays as InnerException for logs, while the message stays
            // generic.
            throw new InvalidOperationException("Não foi possível enviar o e-mail. Confirma o servidor SMTP, a porta, a segurança e as credenciais.", ex);
        }
    }
}
