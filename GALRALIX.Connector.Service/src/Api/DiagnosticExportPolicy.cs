/*
 * Decides from the file name alone whether a diagnostic export may include a file.
 */
using System;
using System.IO;

namespace GALRALIX.Connector.Service.Api;

public static class DiagnosticExportPolicy
{
    private static readonly string[] ForbiddenExtensions = [".db", ".sqlite", ".jpg", ".jpeg", ".png", ".webp"];
    public static bool IsSafeLogFile(string path)
    {
        var name = Path.GetFileName(path);
        if (!name.StartsWith("connector-", StringComparison.OrdinalIgnoreCase)) return false;
        var extension = Path.GetExtension(name);
        // The name must start with "connector-" and end in .jsonl, .log or .txt, all compared
        // case-insensitively. Only the last extension counts, so "connector-x.db.log" passes and
        // "connector-x.db" does not.
        if (Array.Exists(ForbiddenExtensions, value => value.Equals(extension, StringComparison.OrdinalIgnoreCase))) return false;
        return extension.Equals(".jsonl", StringComparison.OrdinalIgnoreCase) || extension.Equals(".log", StringComparison.OrdinalIgnoreCase) || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase);
    }
}
