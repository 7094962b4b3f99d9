/*
 * Reads activation requests and signs and checks license files offline. Sign serializes validated
 * claims with a normalized store address, signs those exact bytes with RSA SHA-256 PKCS#1, and
 * wraps payload and signature as Base64 in a JSON envelope. Verify reverses this with a PEM public
 * key and checks the signature before trusting any claim. NormalizeStore is shared by these paths
 * so that store addresses compare equal however they were typed.
 */
using System;
using System.IO;
using System.Text.Json;
namespace GALRALIX.Connector.Application.Licensing;

/// <summary>Formato assinado e verificação offline.</summary>
public static class LicenseCodec
{
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	/// <summary>
	/// Upper bound in characters for request and license text, checked before any JSON parsing.
	/// </summary>
	public const int MaxFileLength = 32 * 1024;
	public static string NormalizeStore(string value)
	{
		if (string.IsNullOrWhiteSpace(value)||value.Length>2048||!Uri.TryCreate(value.Trim(),UriKind.Absolute,out var u)||u.Scheme!="https"||string.IsNullOrEmpty(u.Host)||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Query)||!string.IsNullOrEmpty(u.Fragment)) throw new InvalidDataException("Indique o endereço HTTPS da loja, sem utilizador, parâmetros ou fragmentos.");
		// Keeps scheme, host, port and path and drops trailing slashes, so a store URL with a
		// trailing slash normalizes to the same text as one without.
		return u.GetLeftPart(UriPartial.Path).TrimEnd('/');
	}
	public static ActivationRequest ReadRequest(string json)
	{
		// The returned request carries the normalized store URL. An invalid URL surfaces as
		// InvalidDataException from NormalizeStore, which the JsonException handler does not
		// catch.
		try { if(json.Length>MaxFileLength) throw new InvalidDataException("Pedido demasiado grande."); var r=JsonSerializer.Deserialize<ActivationRequest>(json,Json)??throw new InvalidDataException("Pedido vazio."); if(r.Schema!=1||r.Product!="ZGconnector"||string.IsNullOrWhiteSpace(r.InstallationId)||r.InstallationId.Length<16||r.InstallationId.Length>128||r.CreatedAtUtc==default) throw new InvalidDataException("Pedido de ativação inválido."); return r with{StoreUrl=NormalizeStore(r.StoreUrl)};}
		catch(JsonException){throw new InvalidDataException("O ficheiro não contém um pedido ZGconnector válido.");}
	}
	public static string Sign(LicenseClaims claims, System.Security.Cryptography.RSA privateKey)
	{ ValidateClaims(claims); byte[] payload=JsonSerializer.SerializeToUtf8Bytes(claims with{StoreUrl=NormalizeStore(claims.StoreUrl)},Json); return JsonSerializer.Serialize(new LicenseEnvelope(Convert.ToBase64String(payload),Convert.ToBase64String(privateKey.SignData(payload,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1))),Json); }
	public static LicenseResult Verify(string? token,string publicKey,string installationId,string storeUrl,DateTimeOffset now,DateTimeOffset lastSeen)
	{
		if(string.IsNullOrWhiteSpace(token)) return new(false,"unlicensed","Ative a licença para iniciar os envios para a loja.",null);
		// Checks run in a fixed order and the first failure wins: signature, claim rules,
		// installation, store, clock rollback, start time, then expiry. A clock more than five
		// minutes behind lastSeen is rejected. The issuance check allows five minutes of skew, so
		// a license issued at 10:00 still passes that check at 09:56.
		try{ if(token.Length>MaxFileLength) throw new InvalidDataException(); var env=JsonSerializer.Deserialize<LicenseEnvelope>(token,Json)??throw new InvalidDataException(); var payload=Convert.FromBase64String(env.Payload); using var rsa=System.Security.Cryptography.RSA.Create(); rsa.ImportFromPem(publicKey); if(!rsa.VerifyData(payload,Convert.FromBase64String(env.Signature),System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1)) return new(false,"invalid_signature","A assinatura da licença é inválida.",null); var c=JsonSerializer.Deserialize<LicenseClaims>(payload,Json)??throw new InvalidDataException(); ValidateClaims(c); if(c.InstallationId!=installationId)return new(false,"wrong_installation","A licença pertence a outra instalação.",null); if(NormalizeStore(c.StoreUrl)!=NormalizeStore(storeUrl))return new(false,"wrong_store","A licença pertence a outra loja.",null); if(now<lastSeen.AddMinutes(-5))return new(false,"clock_error","O relógio recuou. Corrija a data e hora do Windows.",c); if(now<c.NotBeforeUtc||now<c.IssuedAtUtc.AddMinutes(-5))return new(false,"not_yet_valid","A licença ainda não está válida. Verifique a data do Windows.",c); if(now>=c.ExpiresAtUtc)return new(false,"expired","Licença terminada. Renove para retomar os envios; os seus dados estão preservados.",c); return new(true,"active","Licença ativa",c);}
		catch(Exception ex) when(ex is JsonException or FormatException or System.Security.Cryptography.CryptographicException or ArgumentException or InvalidDataException or NullReferenceException) {return new(false,"invalid_license","O ficheiro de licença é inválido ou está danificado.",null);}
	}
	/// <summary>
	/// Calls NormalizeStore only to reject a bad store URL.
	/// </summary>
	private static void ValidateClaims(LicenseClaims c){ if(c.Schema!=1||c.Product!="ZGconnector"||c.Edition!="Professional"||string.IsNullOrWhiteSpace(c.LicenseId)||c.LicenseId.Length>128||string.IsNullOrWhiteSpace(c.Customer)||c.Customer.Length>200||string.IsNullOrWhiteSpace(c.InstallationId)||c.InstallationId.Length<16||c.InstallationId.Length>128||c.IssuedAtUtc==default||c.NotBeforeUtc==default||c.ExpiresAtUtc<=c.NotBeforeUtc||c.ExpiresAtUtc<=c.IssuedAtUtc)throw new InvalidDataException("Campos da licença inválidos."); NormalizeStore(c.StoreUrl);}
}
