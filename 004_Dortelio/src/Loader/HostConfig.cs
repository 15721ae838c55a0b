using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace Dortelio.Loader
{
    /// <summary>
    /// The config files the server host knows: BepInEx's config folder and the loader's user data.
    /// Each file's write time is taken at Initialize; a file changed on disk since then is a pending
    /// change, which the game picks up only at the next start.
    /// </summary>
    internal static class HostConfig
    {
        private const string RestartReload = "restart";

        private static readonly object Sync = new();
        private static readonly List<ConfigFileInfo> KnownFiles = new();
        private static readonly Dictionary<string, DateTime> Baseline = new(StringComparer.OrdinalIgnoreCase);

        internal sealed record ConfigFileInfo(string Id, string Path, string Format, string Reload);

        internal sealed record PendingChange(string Id, string Path, DateTimeOffset ChangedAt, string Reload);

        internal static IReadOnlyList<ConfigFileInfo> Known
        {
            get
            {
                lock (Sync)
                {
                    return KnownFiles.ToArray();
                }
            }
        }

        internal static void Initialize()
        {
            lock (Sync)
            {
                KnownFiles.Clear();
                Baseline.Clear();
                foreach (string directory in new[] { Paths.ConfigPath, LoaderPaths.UserDataDirectory })
                {
                    if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                    {
                        continue;
                    }

                    foreach (string path in Directory.EnumerateFiles(directory))
                    {
                        string format = FormatOf(path);
                        if (format == null || Baseline.ContainsKey(path))
                        {
                            continue;
                        }

                        KnownFiles.Add(new ConfigFileInfo(System.IO.Path.GetFileNameWithoutExtension(path), path, format, RestartReload));
                        Baseline[path] = File.GetLastWriteTimeUtc(path);
                    }
                }
            }
        }

        /// <summary>The known files whose write time moved since Initialize, or that are gone.</summary>
        internal static IReadOnlyList<PendingChange> PendingChanges()
        {
            var changes = new List<PendingChange>();
            lock (Sync)
            {
                foreach (ConfigFileInfo info in KnownFiles)
                {
                    DateTime written = File.Exists(info.Path) ? File.GetLastWriteTimeUtc(info.Path) : DateTime.MinValue;
                    if (written != Baseline[info.Path])
                    {
                        changes.Add(new PendingChange(info.Id, info.Path,
                            written == DateTime.MinValue ? DateTimeOffset.UtcNow : new DateTimeOffset(written), info.Reload));
                    }
                }
            }

            return changes;
        }

        /// <summary>The three formats the config editor reads.</summary>
        private static string FormatOf(string path)
        {
            switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".cfg":
                    return "cfg";
                case ".json":
                    return "json";
                case ".toml":
                    return "toml";
                default:
                    return null;
            }
        }
    }
}
