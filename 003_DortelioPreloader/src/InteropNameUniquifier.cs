/*
 * Collects short name prefixes, counts how often each recurs and joins the lowest-scoring ones
 * into one string. Callers push names, may stop once CheckFull reports the prefix limit, then read
 * GetTop.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Preloader;

internal sealed class InteropNameUniquifier(InteropGenerationOptions options)
{
    private readonly SortedSet<(string Prefix, float Score)> prefixes = new(new ScoreComparer());
    private readonly Dictionary<string, int> occurrences = new();

    internal bool CheckFull()
    {
        return occurrences.Count >= options.TypeDeobfuscationMaxUniquifiers;
    }

    internal void Push(string name, bool noSubstring = false)
    {
        if (InteropNaming.IsInvalidInSource(name))
        {
            return;
        }

        var prefix = noSubstring ? name : name[..Math.Min(options.TypeDeobfuscationCharsPerUniquifier, name.Length)];
        occurrences.TryGetValue(prefix, out var value);
        var count = occurrences[prefix] = value + 1;

        // Score grows with the number of distinct prefixes and twice this prefix's count, plus a
        // small set-size tiebreak. For example, a first "Alp" scores 1+2+0=3 and a second "Alp"
        // scores 1+4+0.01=5.01, so one prefix can sit in the set twice.
        var score = occurrences.Count + count * 2 + prefixes.Count / 100f;
        prefixes.Add((prefix, score));
    }

    internal void Push(List<string> names, bool noSubstring = false)
    {
        foreach (var n in names)
        {
            Push(n, noSubstring);
        }
    }

    internal string GetTop() =>
        string.Join("", prefixes.Take(options.TypeDeobfuscationMaxUniquifiers).Select(entry => entry.Prefix));

    /// <summary>
    /// Orders only by score, so Add drops an entry whose score equals one already present.
    /// </summary>
    private sealed class ScoreComparer : IComparer<(string Prefix, float Score)>
    {
        public int Compare((string Prefix, float Score) x, (string Prefix, float Score) y)
        {
            return x.Score.CompareTo(y.Score);
        }
    }
}
