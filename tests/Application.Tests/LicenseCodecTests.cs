using System.Security.Cryptography;
using System.Text.Json;
using GALRALIX.Connector.Application.Licensing;

namespace Application.Tests;

/// <summary>
/// Each test run signs with a fresh 2048-bit key and verifies against its public PEM, so no key is
/// kept between runs.
/// </summary>
public class LicenseCodecTests
{
    private const string Installation = "installation-0123456789";
    private const string Store = "https://loja.example";
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly string PublicPem = Key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Claims start a day before Now and by default expire a year after it. The store carries a
    /// trailing slash that Verify is given without, so every accepting case also covers that
    /// difference.
    /// </summary>
    private static string Token(DateTimeOffset? expires = null) => LicenseCodec.Sign(new LicenseClaims(
        1, "ZGconnector", "Professional", "LIC-1", "Cliente", Installation, Store + "/",
        Now.AddDays(-1), Now.AddDays(-1), expires ?? Now.AddYears(1)), Key);

    [Fact]
    public void Verify_accepts_a_signed_licence_for_this_installation_and_store()
    {
        // The last argument is a reference time. An hour before Now is accepted, while the
        // clock_error case passes an hour after it.
        var result = LicenseCodec.Verify(Token(), PublicPem, Installation, Store, Now, Now.AddHours(-1));
        Assert.True(result.IsValid);
        Assert.Equal("LIC-1", result.Claims!.LicenseId);
    }

    [Theory]
    [InlineData("wrong_installation")]
    [InlineData("wrong_store")]
    [InlineData("expired")]
    [InlineData("invalid_signature")]
    [InlineData("clock_error")]
    [InlineData("unlicensed")]
    public void Verify_refuses_with_the_reason(string expected)
    {
        var token = expected == "expired" ? Token(Now.AddMinutes(-1)) : Token();
        if (expected == "invalid_signature")
        {
            var envelope = JsonSerializer.Deserialize<LicenseEnvelope>(token, LicenseCodec.Json)!;
            // Every '1' byte of the decoded payload becomes '2' and the signature is left as it
            // was, so only the signature check can refuse it.
            var tampered = Convert.ToBase64String(Convert.FromBase64String(envelope.Payload).Select(b => b == (byte)'1' ? (byte)'2' : b).ToArray());
            token = JsonSerializer.Serialize(envelope with { Payload = tampered }, LicenseCodec.Json);
        }
        // An empty token reports unlicensed rather than invalid_signature.
        var result = LicenseCodec.Verify(
            expected == "unlicensed" ? "" : token, PublicPem,
            expected == "wrong_installation" ? "other-installation-000" : Installation,
            expected == "wrong_store" ? "https://outra.example" : Store,
            Now, expected == "clock_error" ? Now.AddHours(1) : Now);
        Assert.False(result.IsValid);
        Assert.Equal(expected, result.Status);
    }

    [Fact]
    public void Read_request_rejects_foreign_products_and_plain_http_stores()
    {
        var request = new ActivationRequest(1, "ZGconnector", Installation, "https://loja.example/", Now);
        // The request's trailing slash is dropped, so StoreUrl equals Store.
        Assert.Equal(Store, LicenseCodec.ReadRequest(JsonSerializer.Serialize(request, LicenseCodec.Json)).StoreUrl);
        Assert.Throws<InvalidDataException>(() => LicenseCodec.ReadRequest(JsonSerializer.Serialize(request with { Product = "Other" }, LicenseCodec.Json)));
        Assert.Throws<InvalidDataException>(() => LicenseCodec.ReadRequest(JsonSerializer.Serialize(request with { StoreUrl = "http://loja.example" }, LicenseCodec.Json)));
        // Input that is not JSON also surfaces as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => LicenseCodec.ReadRequest("not json"));
    }
}
