using System.Text;
using System.Text.RegularExpressions;

namespace GALRALIX.Connector.Infrastructure.PHC.Profiles;

/// <summary>
/// Accepts one read-only SELECT (or WITH ... SELECT) per profile. Literals, quoted names and
/// comments are blanked before the checks, so a word inside them neither passes nor fails a query.
/// </summary>
public sealed class PhcQueryProfileValidator
{
    // Statements and functions that write, run code, declare variables or reach other servers.
    private static readonly Regex Forbidden = new(
        @"\b(INSERT|UPDATE|DELETE|MERGE|INTO|DROP|ALTER|CREATE|TRUNCATE|GRANT|REVOKE|DENY|EXEC|EXECUTE|DECLARE|SET|USE|GO|BACKUP|RESTORE|DBCC|KILL|SHUTDOWN|RECONFIGURE|WAITFOR|BULK|OPENROWSET|OPENQUERY|OPENDATASOURCE|OPENXML|(?:sp|xp)_\w+)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public void Validate(PhcQueryProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrWhiteSpace(profile.Query))
            throw new InvalidDataException($"O perfil PHC '{profile.Name}' não tem SQL.");

        var code = Blank(profile.Name, profile.Query).Trim();
        // One trailing semicolon is harmless; any other one starts a second statement.
        if (code.EndsWith(';')) code = code[..^1].TrimEnd();
        if (code.Contains(';'))
            throw new InvalidDataException($"O perfil PHC '{profile.Name}' tem mais do que uma instrução SQL; só é aceite uma consulta SELECT.");

        var first = Regex.Match(code, @"^\w+").Value.ToUpperInvariant();
        if (first is not ("SELECT" or "WITH"))
            throw new InvalidDataException($"O perfil PHC '{profile.Name}' tem de começar por SELECT ou WITH; só são aceites consultas de leitura.");

        var forbidden = Forbidden.Match(code);
        if (forbidden.Success)
            throw new InvalidDataException($"O perfil PHC '{profile.Name}' contém '{forbidden.Value.ToUpperInvariant()}', que não é permitido numa consulta só de leitura.");

        if (!Regex.IsMatch(code, @"\bSELECT\b", RegexOptions.IgnoreCase))
            throw new InvalidDataException($"O perfil PHC '{profile.Name}' não contém nenhuma consulta SELECT.");
    }

    private static string Blank(string name, string sql)
    {
        var result = new StringBuilder(sql.Length);
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            string? end = c switch
            {
                '-' when next == '-' => "\n",
                '/' when next == '*' => "*/",
                '\'' => "'",
                '"' => "\"",
                '[' => "]",
                _ => null,
            };
            if (end is null)
            {
                result.Append(c);
                continue;
            }

            var from = c is '-' or '/' ? i + 2 : i + 1;
            var close = sql.IndexOf(end, from, StringComparison.Ordinal);
            // Doubled quotes and brackets escape themselves inside literals and names.
            while (close >= 0 && end is "'" or "\"" or "]" && close + 1 < sql.Length && sql[close + 1] == end[0])
                close = sql.IndexOf(end, close + 2, StringComparison.Ordinal);
            if (close < 0 && end != "\n")
                throw new InvalidDataException($"O perfil PHC '{name}' tem um texto, nome ou comentário por fechar.");

            // Literals and names keep a placeholder so the words around them stay apart.
            result.Append(c is '-' or '/' ? " " : "x");
            i = close < 0 ? sql.Length : close + end.Length - 1;
        }

        return result.ToString();
    }
}
