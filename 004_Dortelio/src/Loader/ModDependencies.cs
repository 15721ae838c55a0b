/*
 * Validates the optional dortelioDependencies block of a native mod manifest, then orders all load
 * candidates so each dependency comes before its dependents. Read yields a
 * ModDependencyDeclaration holding either the parsed id and version requirements or an issue text;
 * an empty issue means no problem. Plan takes snapshots of every candidate and records one failure
 * message per candidate for hosting problems, duplicate ids or assemblies, and unmet requirements.
 * It spreads failures to every dependent, then sorts the rest topologically, with ties going to
 * the lowest index. Failed and cyclic candidates still appear in the returned order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Dortelio.Loader;

internal static class ModDependencies
{
    private const int MaxRequirements = 64;
    private const int MaxTextLength = 256;

    /// <summary>
    /// Exceptions of these two types raised while reading the element become an issue that counts
    /// as declared, rather than escaping to the caller.
    /// </summary>
    internal static ModDependencyDeclaration Read(JsonElement root, string modId)
    {
        try
        {
            return ReadDeclaration(root, modId);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return Invalid("The native dependency declaration contains invalid JSON text.");
        }
    }

    private static ModDependencyDeclaration ReadDeclaration(JsonElement root, string modId)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            // Only this case and an absent block report declared as false.
            return Invalid("The native manifest must be a JSON object.", declared: false);
        }
        var seenDeclaration = false;
        var declaration = default(JsonElement);
        // Names match case-insensitively and the whole root is scanned. So "dortelioDependencies"
        // and "DortelioDependencies" together are rejected as a duplicate instead of one of them
        // silently winning.
        foreach (var property in root.EnumerateObject())
        {
            if (!property.Name.Equals("dortelioDependencies", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (seenDeclaration)
            {
                return Invalid("Duplicate dortelioDependencies declaration.");
            }
            seenDeclaration = true;
            declaration = property.Value;
        }
        if (!seenDeclaration)
        {
            // With no block, the result has an empty requirement list, an empty issue, and
            // declared set to false.
            return new ModDependencyDeclaration([], "", declared: false);
        }
        // The mod's own id is validated only when a block is present, using the same rules that
        // apply to required ids.
        if (!IsValidText(modId, ModHost.MaxModIdLength))
        {
            var issue = "A native mod declaring dependencies must have an unmodified, nonblank id of at most 96 characters, without control characters or surrounding whitespace.";
            return Invalid(issue);
        }
        if (declaration.ValueKind != JsonValueKind.Object)
        {
            return Invalid("dortelioDependencies must be an object.");
        }

        // Member names are tracked case-insensitively, so two casings of one key count as a
        // duplicate. The same set is cleared and reused for each requirement below.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var requirementsValue = default(JsonElement);
        foreach (var property in declaration.EnumerateObject())
        {
            if (!seen.Add(property.Name))
            {
                return Invalid("Duplicate member in dortelioDependencies.");
            }
            if (property.Name.Equals("schemaVersion", StringComparison.OrdinalIgnoreCase))
            {
                // The value must be a JSON number that fits Int32 and equals 1; a string "1" or
                // 1.5 fails.
                if (property.Value.ValueKind != JsonValueKind.Number
                    || !property.Value.TryGetInt32(out var schemaVersion)
                    || schemaVersion != 1)
                {
                    return Invalid("dortelioDependencies.schemaVersion must be the integer 1.");
                }
            }
            else if (property.Name.Equals("required", StringComparison.OrdinalIgnoreCase))
            {
                requirementsValue = property.Value;
            }
            else
            {
                return Invalid("Unknown member in dortelioDependencies.");
            }
        }
        // This is checked after the loop because the key may appear in any position, and the
        // case-insensitive set accepts any casing.
        if (!seen.Contains("schemaVersion"))
        {
            return Invalid("dortelioDependencies.schemaVersion is required.");
        }
        // A missing "required" leaves the default element, whose kind is Undefined, so the member
        // is mandatory. An empty array passes and gives a declared block with no requirements.
        if (requirementsValue.ValueKind != JsonValueKind.Array)
        {
            return Invalid("dortelioDependencies.required must be an array.");
        }
        // The entry count is checked before any entry is read.
        if (requirementsValue.GetArrayLength() > MaxRequirements)
        {
            return Invalid($"dortelioDependencies.required may contain at most {MaxRequirements} entries.");
        }

        var requirements = new List<ModDependency>();
        var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var requirement in requirementsValue.EnumerateArray())
        {
            if (requirement.ValueKind != JsonValueKind.Object)
            {
                return Invalid("Each required native dependency must be an object.");
            }
            seen.Clear();
            string identifier = null;
            string version = null;
            foreach (var property in requirement.EnumerateObject())
            {
                if (!seen.Add(property.Name))
                {
                    return Invalid("Duplicate member in a required native dependency.");
                }
                if (property.Name.Equals("id", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryReadText(property.Value, ModHost.MaxModIdLength, out identifier))
                    {
                        var issue = "A required native dependency id must be nonblank text of at most 96 characters, without control characters or surrounding whitespace.";
                        return Invalid(issue);
                    }
                }
                else if (property.Name.Equals("version", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryReadText(property.Value, MaxTextLength, out version))
                    {
                        return Invalid($"A required native dependency version must be nonblank text of at most {MaxTextLength} characters, without control characters or surrounding whitespace.");
                    }
                }
                else
                {
                    return Invalid("Unknown member in a required native dependency.");
                }
            }
            // An entry missing either key is rejected, even when its other member was valid.
            if (identifier == null || version == null)
            {
                return Invalid("Each required native dependency must declare id and version.");
            }
            // Ids must be unique case-insensitively, matching the case-insensitive byId lookup in
            // Plan.
            if (!identifiers.Add(identifier))
            {
                return Invalid("Duplicate required native dependency id.");
            }
            // A requirement naming the declaring mod's own id, in any casing, is rejected.
            if (string.Equals(identifier, modId, StringComparison.OrdinalIgnoreCase))
            {
                return Invalid("A native mod cannot require itself.");
            }
            requirements.Add(new ModDependency(identifier, version));
        }

        // Versions are kept as exact text, and Plan compares them ordinally with no range
        // semantics.
        return new ModDependencyDeclaration(requirements, "", declared: true);
    }

    private static bool TryReadText(JsonElement value, int maxLength, out string text)
    {
        text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return IsValidText(text, maxLength);
    }

    /// <summary>
    /// Valid text is nonblank, at most maxLength long, equal to its own Trim (no leading or
    /// trailing whitespace) and free of control characters. Null fails, including the null
    /// TryReadText passes for a non-string JSON value.
    /// </summary>
    private static bool IsValidText(string text, int maxLength)
    {
        return !string.IsNullOrWhiteSpace(text)
            && text.Length <= maxLength
            && text.Equals(text.Trim(), StringComparison.Ordinal)
            && !text.Any(char.IsControl);
    }

    private static ModDependencyDeclaration Invalid(string issue, bool declared = true)
    {
        return new ModDependencyDeclaration([], issue, declared);
    }

    internal static ModDependencyPlan Plan(IReadOnlyList<ModCandidateSnapshot> candidates)
    {
        var failures = new Dictionary<ModCandidateSnapshot, string>();
        var resolved = new Dictionary<ModCandidateSnapshot, IReadOnlyList<ModCandidateSnapshot>>();
        // byId and byAssembly map each key to every executable candidate index that uses it, so a
        // list longer than one marks a collision.
        var byId = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        var byAssembly = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        // edges[i] lists the indexes candidate i requires, and incoming[i] lists the indexes that
        // require candidate i.
        var edges = new List<int>[candidates.Count];
        var incoming = new List<int>[candidates.Count];

        for (var index = 0; index < candidates.Count; index++)
        {
            edges[index] = new List<int>();
            incoming[index] = new List<int>();
            var candidate = candidates[index];
            // Disabled or metadata-only candidates are not indexed and get no failure here, so
            // they can never satisfy a requirement. Their empty edge lists still let them be
            // emitted in the order.
            if (!IsExecutable(candidate))
            {
                continue;
            }
            AddIndex(byId, candidate.ModId, index);
            // A dependency issue wins over the hosting detail. An invalid assembly path or a
            // duplicate found later overwrites either message.
            if (!string.IsNullOrEmpty(candidate.DependencyIssue))
            {
                failures[candidate] = candidate.DependencyIssue;
            }
            else if (!candidate.Hostable)
            {
                failures[candidate] = string.IsNullOrWhiteSpace(candidate.Detail)
                    ? "The native hosting contract is invalid or unsupported."
                    : candidate.Detail;
            }
            if (candidate.HasAssembly)
            {
                try
                {
                    // Full paths make relative and absolute spellings of one file collide, and the
                    // keys compare case-insensitively.
                    AddIndex(byAssembly, Path.GetFullPath(candidate.AssemblyPath), index);
                }
                catch (Exception exception) when (exception is ArgumentException or NotSupportedException or IOException)
                {
                    failures[candidate] = "The native assembly path is invalid.";
                }
            }
        }

        foreach (var duplicates in byId.Values.Concat(byAssembly.Values))
        {
            if (duplicates.Count > 1)
            {
                foreach (var index in duplicates)
                {
                    failures[candidates[index]] = "More than one enabled native manifest identifies this mod ID or assembly.";
                }
            }
        }

        for (var index = 0; index < candidates.Count; index++)
        {
            var candidate = candidates[index];
            var candidateDependencies = new List<ModCandidateSnapshot>();
            // Every candidate gets an entry, even disabled or already failed ones. Failed
            // executable candidates still have their requirements resolved here.
            resolved.Add(candidate, candidateDependencies);
            if (!IsExecutable(candidate))
            {
                continue;
            }
            foreach (var requirement in candidate.Dependencies)
            {
                string issue = null;
                // The lookup is case-insensitive, and only executable candidates are present in
                // byId.
                if (!byId.TryGetValue(requirement.Id, out var indexes))
                {
                    issue = $"Required native mod '{requirement.Id}' has no enabled executable candidate.";
                }
                else if (indexes.Count != 1)
                {
                    issue = $"Required native mod '{requirement.Id}' has duplicate enabled candidates.";
                }
                else
                {
                    var dependencyIndex = indexes[0];
                    var dependency = candidates[dependencyIndex];
                    if (!dependency.DependencyIdentityValid)
                    {
                        issue = $"Required native mod '{requirement.Id}' has an invalid or truncated manifest identity.";
                    }
                    else if (!string.Equals(dependency.Version, requirement.Version, StringComparison.Ordinal))
                    {
                        issue = $"Required native mod '{requirement.Id}' does not have the exact declared version '{requirement.Version}'.";
                    }
                    else
                    {
                        candidateDependencies.Add(dependency);
                        edges[index].Add(dependencyIndex);
                        incoming[dependencyIndex].Add(index);
                    }
                }
                // Only the first message per candidate is kept, so an earlier hosting or duplicate
                // failure is not replaced by a requirement issue.
                if (issue != null && !failures.ContainsKey(candidate))
                {
                    failures[candidate] = issue;
                }
            }
        }

        // Failures spread breadth-first: each failed candidate marks every not-yet-failed
        // dependent and queues it, so each index is queued at most once. With C requiring B and B
        // requiring A, a failed A gives B a message naming A, and then C a message naming B.
        var blocked = new Queue<int>();
        for (var index = 0; index < candidates.Count; index++)
        {
            if (failures.ContainsKey(candidates[index]))
            {
                blocked.Enqueue(index);
            }
        }
        while (blocked.Count > 0)
        {
            var index = blocked.Dequeue();
            foreach (var dependent in incoming[index])
            {
                if (!failures.ContainsKey(candidates[dependent]))
                {
                    failures[candidates[dependent]] = $"Required native mod '{candidates[index].ModId}' is blocked by an invalid or unsatisfied hosting or dependency contract.";
                    blocked.Enqueue(dependent);
                }
            }
        }

        // This is Kahn's algorithm: remaining counts a healthy candidate's resolved dependencies
        // not yet emitted. Failed candidates keep 0 and are ready at once, so they are emitted
        // early in index order. The sorted set always yields the lowest ready index, which makes
        // the order deterministic.
        var remaining = new int[candidates.Count];
        var ready = new SortedSet<int>();
        for (var index = 0; index < candidates.Count; index++)
        {
            if (!failures.ContainsKey(candidates[index]))
            {
                remaining[index] = edges[index].Count;
            }
            if (remaining[index] == 0)
            {
                ready.Add(index);
            }
        }
        var order = new List<ModCandidateSnapshot>(candidates.Count);
        var emitted = new bool[candidates.Count];
        while (ready.Count > 0)
        {
            var index = ready.Min;
            ready.Remove(index);
            emitted[index] = true;
            order.Add(candidates[index]);
            // Suppose A(0) has no requirements and B(1) and C(2) each require A. Ready starts as
            // {0}; emitting 0 drops B and C to 0, so ready becomes {1, 2} and the order is A, B,
            // C. Failed dependents are skipped because they entered ready at the start.
            foreach (var dependent in incoming[index])
            {
                if (!failures.ContainsKey(candidates[dependent]) && --remaining[dependent] == 0)
                {
                    ready.Add(dependent);
                }
            }
        }
        // A candidate left unemitted never reached zero remaining dependencies, so it sits on a
        // cycle or depends on one; these are appended in index order. With B and C requiring each
        // other and D requiring C, all three are appended here.
        for (var index = 0; index < candidates.Count; index++)
        {
            if (!emitted[index])
            {
                failures[candidates[index]] = "The native dependency graph contains a cycle or this mod depends on a cycle.";
                order.Add(candidates[index]);
            }
        }
        return new ModDependencyPlan(order, failures, resolved);
    }

    private static bool IsExecutable(ModCandidateSnapshot candidate)
    {
        return candidate.Enabled && !candidate.MetadataOnly;
    }

    /// <summary>
    /// The list is created on the first use of a key, and later indexes for the same key are
    /// appended to it.
    /// </summary>
    private static void AddIndex(Dictionary<string, List<int>> index, string key, int candidateIndex)
    {
        if (!index.TryGetValue(key, out var values))
        {
            values = [];
            index.Add(key, values);
        }
        values.Add(candidateIndex);
    }
}
