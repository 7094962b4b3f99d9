// Part of the shop stand-in (stubs/ShopServer); not part of the product.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ShopServer;

/// <summary>
/// Self-signed certificate for the loopback host names the stand-in answers. It is kept on disk and
/// reused, so a client trusting the file (SSL_CERT_FILE) keeps trusting it after a restart.
/// </summary>
public static class ShopCertificate
{
    public static readonly string[] HostNames = ["localhost", "fornecedor.example"];

    public static X509Certificate2 LoadOrCreate(string certPath)
    {
        var keyPath = Path.ChangeExtension(certPath, ".key");
        if (!File.Exists(certPath) || !File.Exists(keyPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(certPath)!);
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            foreach (var name in HostNames) san.AddDnsName(name);
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            // A CA flag lets OpenSSL-based clients take this one file as their trust anchor.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllText(certPath, created.ExportCertificatePem());
            File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
        }
        using var pem = X509Certificate2.CreateFromPemFile(certPath, keyPath);
        // SslStream on Windows refuses the ephemeral key a PEM load gives; a PKCS#12 round trip works everywhere.
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }
}
