/*
 * Lists files and subfolders for loader discovery one directory level at a time, catching each
 * failure and passing it to an optional callback so the walk continues with the rest.
 * EnumerateFiles walks breadth-first with a queue and reads each directory's matching files at top
 * level only. For AllDirectories it first resolves directory links and skips any that point back
 * to an ancestor. GetPluginFiles combines both modes for a plugin root, and each directory's
 * results are sorted so order does not depend on the file system.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Dortelio.Loader
{
    // Keeps slot discovery away from .NET's recursive enumerator so a single
    // protected or malformed subtree cannot abort the remaining loader slots.
    internal static class DiscoveryFiles
    {
        /// <summary>
        /// A lazy iterator: nothing, including the option check, runs until enumeration starts. An
        /// unsupported option is reported and yields nothing. The root starts with its own path as
        /// Identity and no parent.
        /// </summary>
        internal static IEnumerable<string> EnumerateFiles(
            string directory,
            string pattern,
            SearchOption option,
            Action<string, Exception> report)
        {
            if (option != SearchOption.TopDirectoryOnly && option != SearchOption.AllDirectories)
            {
                Report(directory, new ArgumentOutOfRangeException(nameof(option)), report);
                yield break;
            }

            var pending = new Queue<DiscoveryDirectory>();
            pending.Enqueue(new DiscoveryDirectory(directory, directory, null));
            while (pending.Count > 0)
            {
                var current = pending.Dequeue();
                // Only recursive walks resolve links. A directory that fails to resolve or loops
                // back is skipped together with its subtree.
                if (option == SearchOption.AllDirectories && !TryResolveDirectory(current, report))
                    continue;

                foreach (var file in ReadEntries(current.Path, pattern, false, report))
                    yield return file;

                if (option != SearchOption.AllDirectories)
                    continue;

                // A child's Identity is its parent's resolved identity plus its own name, so a
                // folder under a linked folder is compared by where it actually lives.
                foreach (var child in GetDirectories(current.Path, report))
                    pending.Enqueue(new DiscoveryDirectory(
                        child,
                        Path.Combine(current.Identity, Path.GetFileName(child)),
                        current));
            }
        }

        /// <summary>
        /// Collects entries through an explicit enumerator so that entries read before an error are
        /// kept and returned. Errors from reading or disposing are reported, not thrown. Sorting is
        /// case-insensitive with an ordinal tie-break, so "A.dll" and "a.dll" always come out as
        /// A.dll, then a.dll.
        /// </summary>
        private static string[] ReadEntries(string directory, string pattern, bool directories, Action<string, Exception> report)
        {
            var values = new List<string>();
            IEnumerator<string> enumerator = null;
            try
            {
                enumerator = (directories
                    ? Directory.EnumerateDirectories(directory, pattern, SearchOption.TopDirectoryOnly)
                    : Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly)).GetEnumerator();
                while (enumerator.MoveNext())
                    values.Add(enumerator.Current);
            }
            catch (Exception error)
            {
                Report(directory, error, report);
            }
            finally
            {
                try
                {
                    enumerator?.Dispose();
                }
                catch (Exception error)
                {
                    Report(directory, error, report);
                }
            }

            values.Sort((left, right) =>
            {
                var folded = StringComparer.OrdinalIgnoreCase.Compare(left, right);
                return folded != 0 ? folded : StringComparer.Ordinal.Compare(left, right);
            });
            return values.ToArray();
        }

        internal static string[] GetDirectories(string directory, Action<string, Exception> report)
        {
            return ReadEntries(directory, "*", true, report);
        }

        /// <summary>
        /// If the directory is a reparse point, ResolveLinkTarget(true) follows links to the final
        /// target, and that target becomes Identity; otherwise the full path does. Any ancestor
        /// with the same Identity, ignoring case, means a cycle. For example, Pkg\loop linking to
        /// Pkg gets Identity Pkg, equal to its parent's, and is reported and skipped.
        /// </summary>
        private static bool TryResolveDirectory(DiscoveryDirectory directory, Action<string, Exception> report)
        {
            try
            {
                var info = new DirectoryInfo(directory.Identity);
                var target = (info.Attributes & FileAttributes.ReparsePoint) != 0
                    ? info.ResolveLinkTarget(true)
                    : null;
                directory.Identity = Path.TrimEndingDirectorySeparator((target?.FullName) ?? info.FullName);
                for (var ancestor = directory.Parent; ancestor != null; ancestor = ancestor.Parent)
                {
                    if (string.Equals(ancestor.Identity, directory.Identity, StringComparison.OrdinalIgnoreCase))
                    {
                        Report(directory.Path, new IOException("A directory link points to an ancestor of this discovery path."), report);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception error)
            {
                Report(directory.Path, error, report);
                return false;
            }
        }

        /// <summary>
        /// Yields the root's own DLLs, then every DLL at any depth in each immediate subfolder, in
        /// sorted folder order.
        /// </summary>
        internal static IEnumerable<string> GetPluginFiles(string root, Action<string, Exception> report)
        {
            foreach (var file in EnumerateFiles(root, "*.dll", SearchOption.TopDirectoryOnly, report))
                yield return file;

            foreach (var package in GetDirectories(root, report))
            {
                foreach (var file in EnumerateFiles(package, "*.dll", SearchOption.AllDirectories, report))
                    yield return file;
            }
        }

        /// <summary>
        /// Calls the optional callback and swallows anything it throws.
        /// </summary>
        private static void Report(string path, Exception error, Action<string, Exception> report)
        {
            try
            {
                if (report != null)
                    report(path, error);
            }
            catch
            {
                // Diagnostics must not weaken fail-soft discovery.
            }
        }

        /// <summary>
        /// A queue entry. Path is where the walk reads, Identity is the link-resolved location that
        /// TryResolveDirectory sets for cycle checks, and Parent links to the ancestors walked in
        /// that check.
        /// </summary>
        private sealed class DiscoveryDirectory
        {
            internal DiscoveryDirectory(string path, string identity, DiscoveryDirectory parent)
            {
                Path = path;
                Identity = identity;
                Parent = parent;
            }

            internal string Path { get; }
            internal string Identity { get; set; }
            internal DiscoveryDirectory Parent { get; }
        }
    }
}
