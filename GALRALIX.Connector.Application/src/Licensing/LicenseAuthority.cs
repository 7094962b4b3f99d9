/*
 * Keeps the licence key as a compile-time constant PEM string, with BEGIN and END markers and
 * base64 lines joined by newline characters. Because it is const, its value is copied into each
 * assembly that uses it, so changing the key means rebuilding those callers too.
 */
namespace GALRALIX.Connector.Application.Licensing;

/// <summary>
/// Public key used to verify licences.
/// </summary>
public static class LicenseAuthority
{
    /// <summary>
    /// Only a public key is held here, which can check a signature but cannot make one.
    /// </summary>
    public const string PublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAsICIK0J6FxNOaneqQ+Kq\n" +
        "npW5LlXISEVRyNAKAQj0M6xqLZv/jA00YQ5i/PKRszNSBRS4jS8gnrrQXxb7CH1Y\n" +
        "B+dtkFXzmJmlDpDFBin7Up0aodiR02SV3ALVf3ok1P8ViTshr+xJ9QPoRWHjWcxq\n" +
        "UjrEfuD5C1s/w6KGXunNdz8fTeWAGlhdxsh1gjFtA5PMd6Twn3JTNYGZxQp5TL4V\n" +
        "QQmvqkfZM/vfLFQsjwy8WkG1wy7u4li5wJdWcztON3wOuaIj3LrxDqpp/fSzItb7\n" +
        "RVzM2x5FwyHYcZ3DX6IUd8tg2XKSEFXFPYOCP5sTfiysUD9Dy8DNNe4ZTjEeBvKG\n" +
        "9fnVt5OD+HJV8QbJRqsy3COAqaPMAiz+7d++q41BmS758wNztoDr/upDXrmXS7yZ\n" +
        "MDKOTIS95yV7NRHYe5+VowTU7WzuXfM0YWVJ9ndRBGR3/y+rBdsgcJFkz8LySwgD\n" +
        "/PJtCrTpb52kQr5eMERcPtN3CcOQZmWEB2dh8zqrMEgxAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";
}
