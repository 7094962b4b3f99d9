/*
 * Tests backups, backup failures and test e-mail through the protection API, each test on its own
 * ServiceFactory. Backups are written as id + ".db" files and verified by id, and the status
 * reports the last backup, the last verification and the last error. Settings carry the SMTP
 * details and an optional password that, when left out, keeps the stored one.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace GALRALIX.Connector.Service.Tests;

public class ProtectionTests
{
    /// <summary>
    /// A null backupDirectory leaves the default folder in use, which the first test finds under
    /// Root/backups. A null password sends no new password, which the e-mail test relies on to keep
    /// the stored one.
    /// </summary>
    private static object Settings(string? backupDirectory = null, int smtpPort = 25, string? password = null) => new
    {
        config = new
        {
            backupDirectory, keepAutomaticBackups = 14, emailAlerts = true, smtpHost = "127.0.0.1", smtpPort, smtpUseSsl = false,
            smtpUsername = "alertas", fromAddress = "conector@loja.example", toAddress = "dono@loja.example",
        },
        smtpPassword = password,
    };

    [Fact]
    public async Task Backup_now_then_verify_it()
    {
        using var factory = new ServiceFactory();
        var client = await factory.CsrfClientAsync();

        // The backup call returns the id that names the file and is used to verify it.
        var backup = await (await client.PostAsync("/api/protection/backup", null)).Content.ReadFromJsonAsync<JsonElement>();
        var id = backup.GetProperty("id").GetString()!;
        var file = Path.Combine(factory.Root, "backups", id + ".db");
        Assert.True(File.Exists(file));
        (await client.PostAsync($"/api/protection/backups/{id}/verify", null)).EnsureSuccessStatusCode();

        var status = await client.GetFromJsonAsync<JsonElement>("/api/protection/status");
        Assert.Equal(id, status.GetProperty("backup").GetProperty("lastBackupId").GetString());
        // A successful verification stores its time in the status.
        Assert.NotEqual(JsonValueKind.Null, status.GetProperty("backup").GetProperty("lastVerifiedAt").ValueKind);

        // A damaged copy and a name outside the backup folder are both refused.
        await File.WriteAllBytesAsync(file, new byte[8192]);
        Assert.Equal(400, (int)(await client.PostAsync($"/api/protection/backups/{id}/verify", null)).StatusCode);
        // %2F is an encoded slash, so this id would lead out of the backups folder to
        // ../data/connector.
        Assert.Equal(400, (int)(await client.PostAsync("/api/protection/backups/..%2Fdata%2Fconnector/verify", null)).StatusCode);
    }

    [Fact]
    public async Task A_failed_backup_is_reported_in_the_status()
    {
        using var factory = new ServiceFactory();
        var client = await factory.CsrfClientAsync();
        // A file where the backup folder should be cannot hold backups.
        var blocked = Path.Combine(factory.Root, "not-a-folder");
        await File.WriteAllTextAsync(blocked, "");
        (await client.PostAsJsonAsync("/api/protection/settings", Settings(blocked))).EnsureSuccessStatusCode();

        // The failed backup gets 400, and its error is kept for the status page.
        Assert.Equal(400, (int)(await client.PostAsync("/api/protection/backup", null)).StatusCode);
        var status = await client.GetFromJsonAsync<JsonElement>("/api/protection/status");
        Assert.False(string.IsNullOrEmpty(status.GetProperty("backup").GetProperty("lastError").GetString()));
        // The status reports the configured folder as the effective one even though it cannot be
        // used.
        Assert.Equal(blocked, status.GetProperty("backupDirectoryEffective").GetString());
    }

    [Fact]
    public async Task Test_email_reaches_the_smtp_server_with_the_stored_password()
    {
        using var factory = new ServiceFactory();
        var client = await factory.CsrfClientAsync();
        var shop = await factory.StartShopAsync();

        (await client.PostAsJsonAsync("/api/protection/settings", Settings(smtpPort: shop.Smtp.Port, password: "errada"))).EnsureSuccessStatusCode();
        // A wrong password fails the test e-mail with 400 and leaves no message at the SMTP
        // server.
        Assert.Equal(400, (int)(await client.PostAsync("/api/protection/email/test", null)).StatusCode);
        Assert.Empty(Directory.GetFiles(shop.Smtp.Folder));

        // A blank password keeps the stored one, so the page need not send it back.
        (await client.PostAsJsonAsync("/api/protection/settings", Settings(smtpPort: shop.Smtp.Port, password: shop.Settings.Smtp.Password))).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/protection/settings", Settings(smtpPort: shop.Smtp.Port))).EnsureSuccessStatusCode();
        (await client.PostAsync("/api/protection/email/test", null)).EnsureSuccessStatusCode();

        // Exactly one message was delivered, sent to the configured recipient.
        var message = await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(shop.Smtp.Folder, "*.eml")));
        Assert.Contains("X-Envelope-To: dono@loja.example", message);
        Assert.Contains("teste", message);
        // The status reports only that a password is stored, not its value.
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/protection/status")).GetProperty("hasPassword").GetBoolean());
    }
}
