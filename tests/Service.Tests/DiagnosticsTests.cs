/*
 * Checks that the diagnostics export is a zip holding diagnostics.json and the log files, leaving
 * out files that are not logs. Connection-string credentials, WooCommerce keys, Basic auth, JSON
 * passwords, request tokens and e-mail addresses must be masked, while the server name and the
 * request path stay readable.
 */
using System.IO.Compression;
using GALRALIX.Connector.Service.Hosting;

namespace GALRALIX.Connector.Service.Tests;

public class DiagnosticsTests(ServiceFactory factory) : IClassFixture<ServiceFactory>
{
    [Fact]
    public async Task Export_is_a_zip_of_the_overview_and_the_logs_with_secrets_masked()
    {
        var client = factory.CreateClient();
        // The logs folder may not exist yet under a fresh root, so it is created before the sample
        // log is written.
        Directory.CreateDirectory(ConnectorPaths.Logs);
        await File.WriteAllTextAsync(Path.Combine(ConnectorPaths.Logs, "connector-20260101.log"),
            "Server=phc;User ID=sa;Password=Segredo1;\n" +
            "GET https://loja.example/wp-json/wc/v3/products?consumer_key=ck_0123456789abcdef&consumer_secret=cs_0123456789abcdef\n" +
            "Authorization: Basic bG2cWEavTGczXIOo {\"password\": \"Segredo2\", \"requestToken\": \"CfDJ8abc\"} alerta para gestor@loja.pt\n");
        // A .db file in the logs folder must be left out of the zip.
        await File.WriteAllTextAsync(Path.Combine(ConnectorPaths.Logs, "connector-copy.db"), "not a log");

        var response = await client.GetAsync("/api/diagnostics/export");
        response.EnsureSuccessStatusCode();
        Assert.Equal("application/zip", response.Content.Headers.ContentType?.MediaType);

        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        Assert.Contains(zip.Entries, x => x.FullName == "diagnostics.json");
        Assert.DoesNotContain(zip.Entries, x => x.FullName.EndsWith(".db"));
        // Logs are stored under logs/ with their file name; if the entry is missing, the
        // null-forgiving GetEntry result throws.
        using var reader = new StreamReader(zip.GetEntry("logs/connector-20260101.log")!.Open());
        var log = await reader.ReadToEndAsync();
        // One fragment of each secret form in the sample log, including "=sa;" for the
        // connection-string user.
        foreach (var secret in new[] { "Segredo1", "Segredo2", "=sa;", "0123456789abcdef", "bG2cWEavTGczXIOo", "CfDJ8abc", "gestor@loja.pt" })
            Assert.DoesNotContain(secret, log);
        // Masking replaces only the secret values, so the context around them is kept.
        Assert.Contains("Server=phc", log);
        Assert.Contains("loja.example/wp-json/wc/v3/products", log);
    }
}
