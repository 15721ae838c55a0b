using AsmResolver;

namespace Dortelio.Preloader;

/// <summary>
/// Identifier rules for names carried from the game's metadata into generated code.
/// </summary>
internal static class InteropNaming
{
    /// <summary>
    /// Replaces every character other than ASCII letters, digits, '_' and '`' with '_', and
    /// prefixes '_' to a name starting with a digit. Null or empty gives "".
    /// </summary>
    internal static string MakeValidInSource(Utf8String? name)
    {
        if (Utf8String.IsNullOrEmpty(name))
            return "";
        var chars = name.Value.Select(character => IsValid(character) ? character : '_').ToArray();
        return char.IsAsciiDigit(chars[0]) ? "_" + new string(chars) : new string(chars);
    }

    internal static bool IsInvalidInSource(string name) => name.Any(character => !IsValid(character));

    internal static bool StartsWith(Utf8String? value, string prefix) =>
        value is not null && value.Value.StartsWith(prefix, StringComparison.Ordinal);

    private static bool IsValid(char character) =>
        char.IsAsciiLetterOrDigit(character) || character is '_' or '`';
}
