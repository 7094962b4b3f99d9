using System.Net;
using System.Net.Http.Json;

namespace GALRALIX.Connector.Service.Licensing;

/// <summary>
/// Sits in the pipeline of the shop and media clients: reads pass, and every other request is
/// answered here with 403 unless the licence is valid. The refusal is a JSON reply in the shop's
/// own error shape (code, message), so the clients report it through their usual error path and
/// the job processor treats it as permanent instead of retrying.
/// </summary>
public sealed class LicensedWriteHandler(CommercialLicenseService license) : DelegatingHandler
{
    public const string RefusalCode = "connector_license_required";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Method == HttpMethod.Get)
            return await base.SendAsync(request, cancellationToken);
        var status = await license.StatusAsync(cancellationToken);
        if (status.IsValid)
            return await base.SendAsync(request, cancellationToken);
        return new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            RequestMessage = request,
            Content = JsonContent.Create(new
            {
                code = RefusalCode,
                message = $"Envio para a loja bloqueado pela licença: {status.Message}",
                data = new { status = 403 }
            })
        };
    }
}
