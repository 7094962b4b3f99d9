namespace GALRALIX.Connector.Infrastructure.PHC.Configuration;

/// <summary>
/// The PHC SQL Server connection as saved under "phc.sql". The password is not here: it is the
/// secret "PhcSqlPassword". WarehouseCode and PriceListCode are optional and reach the profile as
/// @warehouse and @priceList.
/// </summary>
public sealed record PhcSqlOptions(
    string Server,
    string Database,
    bool IntegratedSecurity,
    string? Username,
    bool Encrypt,
    bool TrustServerCertificate,
    string ProfileName,
    string? WarehouseCode,
    string? PriceListCode);
