/*
 * Turns free manifest text into a single line of at most 1024 characters. The input is trimmed,
 * CR, LF and tab become spaces, other control characters are dropped, and null is returned when
 * nothing is left.
 */
using System;
using System.Text;

namespace Dortelio.Loader;

internal static class ModManifestText
{
    internal const int MaxDescriptionLength = 1024;

    internal static string Description(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var builder = new StringBuilder(Math.Min(value.Length, MaxDescriptionLength));
        var text = value.Trim();
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            // The cap is checked before appending, so the result never exceeds the limit and the
            // rest of the input is ignored.
            if (builder.Length == MaxDescriptionLength)
            {
                break;
            }
            if (character is '\r' or '\n' or '\t')
            {
                builder.Append(' ');
            }
            else if (!char.IsControl(character))
            {
                builder.Append(character);
            }
        }
        return builder.Length == 0 ? null : builder.ToString();
    }
}
