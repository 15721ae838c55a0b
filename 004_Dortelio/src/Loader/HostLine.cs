using System;

namespace Dortelio.Loader;

/// <summary>
/// Reads one host request line: an optional "#id" word, an optional "confirm" word, then the
/// command and its arguments. For example "#a1 confirm stop --no-save" gives id "a1", confirmed, and
/// the command line "stop --no-save".
/// </summary>
internal static class HostLine
{
    private const int MaxIdLength = 64;

    /// <summary>
    /// On failure, error is "invalid-id" or "missing-command", and validId keeps the id if it was
    /// valid, so the reply can still carry it.
    /// </summary>
    internal static bool TryParse(string line, out string command, out bool confirmed, out string? validId, out string error)
    {
        command = "";
        confirmed = false;
        validId = null;
        error = "";
        string rest = (line ?? "").Trim();
        if (rest.StartsWith('#'))
        {
            int end = rest.IndexOfAny([' ', '\t']);
            string id = end < 0 ? rest[1..] : rest[1..end];
            if (!IsValidId(id))
            {
                error = "invalid-id";
                return false;
            }
            validId = id;
            rest = end < 0 ? "" : rest[end..].TrimStart();
        }
        int space = rest.IndexOfAny([' ', '\t']);
        if (string.Equals(space < 0 ? rest : rest[..space], "confirm", StringComparison.OrdinalIgnoreCase))
        {
            confirmed = true;
            rest = space < 0 ? "" : rest[space..].TrimStart();
        }
        if (rest.Length == 0)
        {
            error = "missing-command";
            return false;
        }
        command = rest;
        return true;
    }

    private static bool IsValidId(string id)
    {
        if (id.Length is 0 or > MaxIdLength) return false;
        foreach (char c in id)
            if (!char.IsAsciiLetterOrDigit(c) && c is not '.' and not '_' and not ':' and not '-') return false;
        return true;
    }
}
