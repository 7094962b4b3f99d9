/*
 * Runs licensing end to end through the real program. Each test builds its own ServiceFactory, so
 * licence state does not carry from one test to the next. WithTestKey rebuilds
 * CommercialLicenseService around TestKey's public key, and optionally around a test clock.
 * CsrfClientAsync adds the anti-forgery header that the POST calls need. A licence is obtained by
 * asking for an activation request for a store URL, signing claims for its installation id with
 * TestKey and posting them to activate.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Licensing;
using GALRALIX.Connector.Service.Licensing;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace GALRALIX.Connector.Service.Tests;

/// <summary>
/// The licence through the real program, with the licence service built on this test's own key
/// pair (the shipped key is never used to sign here).
/// </summary>
public class LicenceTests
{
    /// <summary>
    /// One 2048-bit key is shared by every test in the class; the service only receives its public
    /// half.
    /// </summary>
    private static readonly RSA TestKey = RSA.Create(2048);

    /// <summary>
    /// A TimeProvider whose time the test sets; Now is settable so the time can be moved after
    /// activation.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Registered after the program's own services, so this registration is the one
    /// GetRequiredService resolves. The clock is added only when given, and the licence service
    /// resolves TimeProvider, so a test clock reaches its checks.
    /// </summary>
    private static WebApplicationFactory<Program> WithTestKey(ServiceFactory factory, TimeProvider? clock = null) =>
        factory.WithWebHostBuilder(builder => builder.ConfigureServices(services =>
        {
            if (clock is not null) services.AddSingleton(clock);
            services.AddSingleton(sp => new CommercialLicenseService(sp.GetRequiredService<ISecretStore>(),
                sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<TimeProvider>(), TestKey.ExportSubjectPublicKeyInfoPem()));
        }));

    /// <summary>
    /// The token is put on the client's default headers, so every later request carries
    /// X-CSRF-TOKEN.
    /// </summary>
    private static async Task<HttpClient> CsrfClientAsync(WebApplicationFactory<Program> app)
    {
        var client = app.CreateClient();
        var token = await client.GetFromJsonAsync<JsonElement>("/api/antiforgery/token");
        client.DefaultRequestHeaders.Add("X-CSRF-TOKEN", token.GetProperty("requestToken").GetString());
        return client;
    }

    /// <summary>
    /// Both earlier timestamps sit one minute before now, so the licence already holds at now; the
    /// last one is 30 days later.
    /// </summary>
    private static string Sign(string installationId, string store, DateTimeOffset now) =>
        LicenseCodec.Sign(new LicenseClaims(1, "ZGconnector", "Professional", "LIC-TEST-1", "Loja de Teste", installationId, store,
            now.AddMinutes(-1), now.AddMinutes(-1), now.AddDays(30)), TestKey);

    /// <summary>Asks for a request for the store and activates a licence signed for it.</summary>
    private static async Task<HttpResponseMessage> ActivateAsync(HttpClient client, string store, DateTimeOffset now)
    {
        // The licence is signed for the installation id returned here and for the same store
        // string that was sent.
        var request = await (await client.PostAsJsonAsync("/api/license/request", new { storeUrl = store })).Content.ReadFromJsonAsync<ActivationRequest>();
        return await client.PostAsJsonAsync("/api/license/activate", new { license = Sign(request!.InstallationId, store, now) });
    }

    [Fact]
    public async Task Request_activate_status_and_recover()
    {
        using var factory = new ServiceFactory();
        using var app = WithTestKey(factory);
        var client = await CsrfClientAsync(app);

        // A fresh installation has no licence.
        Assert.Equal("unlicensed", (await client.GetFromJsonAsync<LicenseResult>("/api/license/status"))!.Status);
        // Recovery works on a fresh installation too, before any secret was stored.
        (await client.PostAsJsonAsync("/api/license/recover", new { confirmNewInstallation = true })).EnsureSuccessStatusCode();
        var request = await (await client.PostAsJsonAsync("/api/license/request", new { storeUrl = "https://loja.example/" })).Content.ReadFromJsonAsync<ActivationRequest>();
        Assert.Equal("https://loja.example", request!.StoreUrl);
        // The request file is what the vendor reads back.
        Assert.Equal(request.InstallationId, LicenseCodec.ReadRequest(JsonSerializer.Serialize(request)).InstallationId);

        // Text that cannot be read as a licence gets 400 with a message in Portuguese.
        var bad = await client.PostAsJsonAsync("/api/license/activate", new { license = "isto não é uma licença" });
        Assert.Equal(400, (int)bad.StatusCode);
        Assert.Equal("O ficheiro de licença é inválido ou está danificado.", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

        // Signed for the URL without its slash, as stored by the request.
        var activated = await client.PostAsJsonAsync("/api/license/activate", new { license = Sign(request.InstallationId, "https://loja.example", DateTimeOffset.UtcNow) });
        Assert.True((await activated.Content.ReadFromJsonAsync<LicenseResult>())!.IsValid);
        var status = await client.GetFromJsonAsync<LicenseResult>("/api/license/status");
        Assert.Equal(("active", "Loja de Teste"), (status!.Status, status.Claims!.Customer));

        // Recovery without confirmation is refused.
        Assert.Equal(400, (int)(await client.PostAsJsonAsync("/api/license/recover", new { confirmNewInstallation = false })).StatusCode);
        (await client.PostAsJsonAsync("/api/license/recover", new { confirmNewInstallation = true })).EnsureSuccessStatusCode();
        // Recovery drops the active licence, and the next request carries a new installation id.
        Assert.Equal("unlicensed", (await client.GetFromJsonAsync<LicenseResult>("/api/license/status"))!.Status);
        var renewed = await (await client.PostAsJsonAsync("/api/license/request", new { storeUrl = "https://loja.example" })).Content.ReadFromJsonAsync<ActivationRequest>();
        Assert.NotEqual(request.InstallationId, renewed!.InstallationId);
    }

    [Fact]
    public async Task A_clock_moved_back_suspends_the_licence()
    {
        using var factory = new ServiceFactory();
        var clock = new Clock(DateTimeOffset.UtcNow);
        using var app = WithTestKey(factory, clock);
        var client = await CsrfClientAsync(app);
        (await ActivateAsync(client, "https://loja.example", clock.Now)).EnsureSuccessStatusCode();

        // Two hours back puts the clock before the moment of activation.
        clock.Now = clock.Now.AddHours(-2);
        Assert.Equal("clock_error", (await client.GetFromJsonAsync<LicenseResult>("/api/license/status"))!.Status);
    }

    [Fact]
    public async Task The_gate_refuses_shop_writes_until_a_licence_is_active()
    {
        using var factory = new ServiceFactory();
        using var app = WithTestKey(factory);
        var client = await CsrfClientAsync(app);
        var shop = await factory.StartShopAsync();
        (await client.PostAsJsonAsync("/api/setup/woocommerce", ServiceFactory.ShopRequest(shop))).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/setup/wordpress-media", new { siteUrl = shop.BaseUrl.ToString(),
            username = shop.Settings.WordPressUsername, applicationPassword = shop.Settings.WordPressApplicationPassword })).EnsureSuccessStatusCode();

        // The media adapter is resolved from a scope so that scoped registrations can be built.
        using var scope = app.Services.CreateScope();
        var media = scope.ServiceProvider.GetRequiredService<IWordPressMediaAdapter>();
        // With no active licence the upload throws before anything reaches the shop.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => media.UploadAsync(new MemoryStream([1, 2, 3]), "foto.png", "image/png", "", default));
        Assert.Contains("bloqueado pela licença", refused.Message);
        Assert.Empty(shop.Store.Media);
        // Reads still pass while unlicensed.
        Assert.True((await client.PostAsync("/api/setup/wordpress-media/test", null)).IsSuccessStatusCode);

        // The licence names the shop the connector is set up to write to.
        (await ActivateAsync(client, shop.BaseUrl.ToString(), DateTimeOffset.UtcNow)).EnsureSuccessStatusCode();
        // The same adapter instance now succeeds, so the licence is checked at each call rather
        // than when the adapter is built.
        var uploaded = await media.UploadAsync(new MemoryStream([1, 2, 3]), "foto.png", "image/png", "", default);
        Assert.True(shop.Store.Media.ContainsKey(uploaded.Id));
    }
}
