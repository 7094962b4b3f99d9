using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace GALRALIX.Connector.Infrastructure.PHC.Sql;

/// <summary>
/// Tells whether the connected login could change the PHC database. The connector only reads, so
/// a login that can write is reported to the user rather than refused.
/// </summary>
public sealed class PhcPermissionInspector
{
    // Database-level permissions cover what db_datawriter, db_ddladmin and db_owner grant.
    private const string WritePermissionSql =
        "SELECT CASE WHEN HAS_PERMS_BY_NAME(@database, 'DATABASE', 'INSERT') = 1" +
        " OR HAS_PERMS_BY_NAME(@database, 'DATABASE', 'UPDATE') = 1" +
        " OR HAS_PERMS_BY_NAME(@database, 'DATABASE', 'DELETE') = 1" +
        " OR HAS_PERMS_BY_NAME(@database, 'DATABASE', 'ALTER') = 1" +
        " OR HAS_PERMS_BY_NAME(@database, 'DATABASE', 'CREATE TABLE') = 1 THEN 1 ELSE 0 END";

    public async Task<bool> HasWritePermissionsAsync(SqlConnection connection, CancellationToken ct)
    {
        await using var command = new SqlCommand(WritePermissionSql, connection);
        command.Parameters.Add(new SqlParameter("@database", SqlDbType.NVarChar, 128) { Value = connection.Database });
        var result = await command.ExecuteScalarAsync(ct);
        return result is not null and not DBNull && Convert.ToInt32(result, CultureInfo.InvariantCulture) == 1;
    }
}
