/*
 * Builds JSON text by hand in a StringBuilder, one property per line with space indentation.
 * AppendProperty writes a single "name": value line. AppendPhases writes the phases array and then
 * closes both the array and the enclosing object. Because of that, AppendPhases must be the last
 * call, after the caller has written the opening brace and its other properties.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Dortelio.Bootstrap;

internal static class StateJson
{
    internal static string JsonBool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Null and empty both give an empty string. Other text goes through JsonEncodedText, which
    /// escapes quotes, backslashes and control characters so they cannot break the string literal.
    /// </summary>
    internal static string Escape(string? value)
        => string.IsNullOrEmpty(value) ? "" : JsonEncodedText.Encode(value).ToString();

    internal static void AppendProperty(
        StringBuilder builder,
        string name,
        string value,
        bool quote,
        int indent = 2,
        bool comma = true)
    {
        builder.Append(' ', indent);
        builder.Append('"');
        builder.Append(Escape(name));
        builder.Append("\": ");
        if (quote)
        {
            builder.Append('"');
            builder.Append(Escape(value));
            builder.Append('"');
        }
        else
        {
            // Unquoted values are appended raw, so the caller must pass valid JSON text, such as
            // JsonBool output.
            builder.Append(value);
        }

        // Pass comma as false only for the last property of an object, because JSON forbids a
        // trailing comma.
        if (comma) builder.Append(',');
        builder.AppendLine();
    }

    internal static void AppendPhases(
        StringBuilder builder,
        IReadOnlyList<PhaseRecord> phases)
    {
        builder.AppendLine("  \"phases\": [");
        for (var i = 0; i < phases.Count; i++)
        {
            var phase = phases[i];
            builder.AppendLine("    {");
            AppendProperty(builder, "name", phase.Name, true, 6, true);
            AppendProperty(builder, "status", phase.Status, true, 6, true);
            AppendProperty(builder, "startedUtc", phase.StartedUtc, true, 6, true);
            AppendProperty(builder, "completedUtc", phase.CompletedUtc, true, 6, true);
            AppendProperty(builder, "exceptionType", phase.ExceptionType, true, 6, true);
            AppendProperty(builder, "detail", phase.Detail, true, 6, false);
            builder.Append("    }");
            // With three phases, i = 0 and i = 1 add a comma after the object, and i = 2 does not.
            if (i + 1 < phases.Count) builder.Append(",");
            builder.AppendLine();
        }

        builder.AppendLine("  ]");
        builder.AppendLine("}");
    }
}

/// <summary>
/// Holds one phase's mutable record, with times kept as preformatted strings. Status starts as
/// PENDING and the other values start empty until the caller fills them.
/// </summary>
internal sealed class PhaseRecord
{
    internal PhaseRecord(string name) => Name = name;
    internal string Name { get; }
    internal string Status { get; set; } = "PENDING";
    internal string StartedUtc { get; set; } = "";
    internal string CompletedUtc { get; set; } = "";
    internal string ExceptionType { get; set; } = "";
    internal string Detail { get; set; } = "";
}
