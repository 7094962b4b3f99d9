using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Licensing;
using GALRALIX.Connector.Infrastructure.WooCommerce.Configuration;

namespace GALRALIX.Connector.Service.Licensing;

/// <summary>
/// What the licence needs besides the token: this installation's id (made once and kept), the shop
/// address of the last activation request and the latest time seen, which detects a clock moved back.
/// </summary>
public sealed record LicenseInstallation(string InstallationId, string? StoreUrl, DateTimeOffset LastSeenAt)
{
    public const string Key = "license.installation";
}

/// <summary>
/// Offline commercial licence: activation requests, activation with a signed licence file, status
/// and recovery. Only licences signed for the public key given here are accepted.
/// </summary>
public sealed class CommercialLicenseService(ISecretStore secrets, ISettingsStore settings, TimeProvider time, string publicKeyPem)
{
    public const string TokenSecret = "CommercialLicense";
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<LicenseResult> StatusAsync(CancellationToken ct)
    {
        var installation = await TouchAsync(ct);
        var token = await secrets.GetAsync(TokenSecret, ct);
        return LicenseCodec.Verify(token, publicKeyPem, installation.InstallationId, await StoreUrlAsync(installation, ct), time.GetUtcNow(), installation.LastSeenAt);
    }

    public async Task<ActivationRequest> CreateRequestAsync(string storeUrl, CancellationToken ct)
    {
        var normalized = LicenseCodec.NormalizeStore(storeUrl);
        var installation = await TouchAsync(ct);
        await SaveAsync(installation with { StoreUrl = normalized }, ct);
        return new ActivationRequest(1, "ZGconnector", installation.InstallationId, normalized, time.GetUtcNow());
    }

    /// <summary>
    /// Keeps the licence only when it verifies for this installation and shop; otherwise throws
    /// InvalidDataException with the reason the user sees.
    /// </summary>
    public async Task<LicenseResult> ActivateAsync(string license, CancellationToken ct)
    {
        var token = license?.Trim() ?? "";
        if (token.Length == 0) throw new InvalidDataException("Cole ou abra o ficheiro de licença recebido.");
        var installation = await TouchAsync(ct);
        if (installation.StoreUrl is null) throw new InvalidDataException("Gere primeiro o pedido de ativação para esta loja.");
        var result = LicenseCodec.Verify(token, publicKeyPem, installation.InstallationId, await StoreUrlAsync(installation, ct), time.GetUtcNow(), installation.LastSeenAt);
        if (!result.IsValid) throw new InvalidDataException(result.Message);
        await secrets.SetAsync(TokenSecret, token, ct);
        return result;
    }

    /// <summary>
    /// A new installation id and no licence: the old licence can no longer be used here, and a
    /// clock that had run ahead stops blocking the next one.
    /// </summary>
    public async Task RecoverAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await secrets.DeleteAsync(TokenSecret, ct);
            await SaveAsync(new LicenseInstallation(NewInstallationId(), null, time.GetUtcNow()), ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Loads the installation, creating it on first use, and moves the last-seen time forward
    /// (never back), so a clock set back later is caught by LicenseCodec.Verify.
    /// </summary>
    private async Task<LicenseInstallation> TouchAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var now = time.GetUtcNow();
            var installation = await settings.GetAsync<LicenseInstallation>(LicenseInstallation.Key, ct);
            if (installation is null)
            {
                installation = new LicenseInstallation(NewInstallationId(), null, now);
                await SaveAsync(installation, ct);
                return installation;
            }
            if (now > installation.LastSeenAt)
                await SaveAsync(installation with { LastSeenAt = now }, ct);
            return installation;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The licence must name the shop the connector writes to: the configured WooCommerce store once
    /// there is one, else the address given in the activation request.
    /// </summary>
    private async Task<string> StoreUrlAsync(LicenseInstallation installation, CancellationToken ct)
    {
        var woo = await settings.GetAsync<WooCommerceOptions>("woocommerce.options", ct);
        return string.IsNullOrWhiteSpace(woo?.StoreUrl) ? installation.StoreUrl ?? "" : woo.StoreUrl;
    }

    private Task SaveAsync(LicenseInstallation installation, CancellationToken ct) =>
        settings.SetAsync(LicenseInstallation.Key, installation, time.GetUtcNow(), ct);

    private static string NewInstallationId() => Guid.NewGuid().ToString("N");
}
