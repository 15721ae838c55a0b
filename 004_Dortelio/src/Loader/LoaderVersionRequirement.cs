/*
 * Checks whether the running loader version meets a mod's declared minimum, ordering versions the
 * way Semantic Versioning does. TryCheck parses both strings into a three-part numeric core plus
 * an optional prerelease tag and compares the cores numerically. Only on a tie does it compare the
 * prerelease identifiers dot by dot. A blank minimum, or a loader string that does not parse,
 * counts as satisfied. An unparsable minimum or an older loader yields an issue code and a
 * message.
 */
using System;
using System.Globalization;

namespace Dortelio.Loader;

internal static class LoaderVersionRequirement
{
    /// <summary>
    /// Both outputs stay null whenever true is returned.
    /// </summary>
    internal static bool TryCheck(string minimum, string loader, out string issueCode, out string issue)
    {
        issueCode = null;
        issue = null;
        if (string.IsNullOrWhiteSpace(minimum))
        {
            return true;
        }
        if (!TryParse(minimum, out var required))
        {
            issueCode = "loader-version-invalid";
            issue = $"minLoaderVersion '{minimum}' is not a version like 0.4.2.";
            return false;
        }
        if (!TryParse(loader, out var actual))
        {
            return true;
        }
        var core = Compare(actual.Core, required.Core);
        // A release outranks any prerelease of the same core. Take a minimum of 1.2.0-beta.2:
        // loader 1.2.0 passes because ComparePrerelease(null, "beta.2") is 1, while loader
        // 1.2.0-beta.1 fails because 1 < 2 in the second identifier. A minimum with no prerelease
        // tag accepts any loader with the same core, even 1.2.0-rc.1.
        var satisfied = core > 0 || (core == 0
            && (required.Prerelease == null || ComparePrerelease(actual.Prerelease, required.Prerelease) >= 0));
        if (!satisfied)
        {
            issueCode = "loader-too-old";
            issue = $"Needs Dortelio Loader {minimum.Trim()} or newer; this is {loader}.";
        }
        return satisfied;
    }

    /// <summary>
    /// For example, " 0.4.2-rc.1+x " is trimmed, loses "+x" and yields core [0, 4, 2] with
    /// prerelease "rc.1". Exactly three core parts are needed. NumberStyles.None rejects signs,
    /// spaces and empty parts, and a part above ulong's range fails. A trailing "-" leaves an empty
    /// tag, which is rejected.
    /// </summary>
    private static bool TryParse(string text, out (ulong[] Core, string Prerelease) version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        text = text.Trim();
        var build = text.IndexOf('+');
        if (build >= 0)
        {
            text = text[..build];
        }
        var dash = text.IndexOf('-');
        var prerelease = dash >= 0 ? text[(dash + 1)..] : null;
        var parts = (dash >= 0 ? text[..dash] : text).Split('.');
        if (parts.Length != 3 || prerelease is { Length: 0 })
        {
            return false;
        }
        var core = new ulong[3];
        for (var index = 0; index < 3; index++)
        {
            if (!ulong.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out core[index]))
            {
                return false;
            }
        }
        version = (core, prerelease);
        return true;
    }

    private static int Compare(ulong[] left, ulong[] right)
    {
        for (var index = 0; index < 3; index++)
        {
            if (left[index] != right[index])
            {
                return left[index].CompareTo(right[index]);
            }
        }
        return 0;
    }

    /// <summary>
    /// Null means a release and sorts above any tag. Numeric identifiers sort below alphanumeric
    /// ones. When one tag is a prefix of the other, the shorter sorts first, so "alpha" &lt;
    /// "alpha.1".
    /// </summary>
    private static int ComparePrerelease(string left, string right)
    {
        if (left == null)
        {
            return right == null ? 0 : 1;
        }
        if (right == null)
        {
            return -1;
        }
        var leftParts = left.Split('.');
        var rightParts = right.Split('.');
        for (var index = 0; index < Math.Min(leftParts.Length, rightParts.Length); index++)
        {
            var leftNumeric = IsDigits(leftParts[index]);
            var rightNumeric = IsDigits(rightParts[index]);
            var comparison = leftNumeric && rightNumeric
                ? CompareDigits(leftParts[index], rightParts[index])
                : leftNumeric
                    ? -1
                    : rightNumeric
                        ? 1
                        : string.CompareOrdinal(leftParts[index], rightParts[index]);
            if (comparison != 0)
            {
                return comparison;
            }
        }
        return leftParts.Length.CompareTo(rightParts.Length);
    }

    private static bool IsDigits(string value)
    {
        if (value.Length == 0)
        {
            return false;
        }
        foreach (var character in value)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Compares digit strings of any length without parsing them. After leading zeros are stripped,
    /// the longer string is larger; otherwise ordinal order decides. "010" vs "9" becomes "10" vs
    /// "9", giving 1; "0" and "00" both become empty and compare equal.
    /// </summary>
    private static int CompareDigits(string left, string right)
    {
        left = left.TrimStart('0');
        right = right.TrimStart('0');
        return left.Length == right.Length
            ? string.CompareOrdinal(left, right)
            : left.Length.CompareTo(right.Length);
    }
}
