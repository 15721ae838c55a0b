using System.Text.Json;
using AsmResolver.DotNet;

namespace Dortelio.Preloader;

/// <summary>
/// What the method restoration pass did with each Unity method, written as JSON beside the
/// interop directory.
/// </summary>
internal sealed class InteropRestorationReport
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly List<InteropRestorationEntry> entries = new();

    internal bool Started { get; set; }

    internal bool Completed { get; set; }

    internal IReadOnlyList<InteropRestorationEntry> Entries => entries;

    internal InteropRestorationEntry Add(MethodDefinition method)
    {
        var entry = new InteropRestorationEntry(method);
        entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Text for a report line that must not fail the pass: a describer that throws yields the
    /// exception's message instead.
    /// </summary>
    internal static string Describe(Func<string> describe)
    {
        try
        {
            return describe();
        }
        catch (Exception error)
        {
            return $"<{error.GetType().Name}: {error.Message}>";
        }
    }

    internal void Write(string path)
    {
        var summary = entries.GroupBy(entry => entry.Outcome ?? "pending")
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Count());
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            started = Started,
            completed = Completed,
            summary,
            methods = entries.Select(entry => new
            {
                method = entry.Method,
                representation = entry.Representation,
                outcome = entry.Outcome,
                reason = entry.Reason,
                detail = entry.Detail,
                failure = entry.Failure,
            }),
        }, JsonOptions));
    }
}

internal sealed class InteropRestorationEntry
{
    internal InteropRestorationEntry(MethodDefinition method)
    {
        Method = InteropRestorationReport.Describe(() => method.FullName);
        EffectiveName = method.Name!;
    }

    internal string Method { get; }

    /// <summary>The name the restored method takes on the interop type.</summary>
    internal string EffectiveName { get; set; }

    internal string? Representation { get; set; }

    internal string? Outcome { get; private set; }

    internal string? Reason { get; private set; }

    internal string? Detail { get; private set; }

    internal InteropTranslationFailure? Failure { get; set; }

    /// <summary>A later call replaces the outcome set by an earlier one.</summary>
    internal void Set(string outcome, string? reason = null, string? detail = null)
    {
        Outcome = outcome;
        Reason = reason;
        Detail = detail;
    }
}
