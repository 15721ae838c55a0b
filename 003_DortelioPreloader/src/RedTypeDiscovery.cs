/*
 * Scans every DLL under a directory with Mono.Cecil and converts each top-level type into a
 * cacheable item through selectType, returning the items keyed by file path. When a cache name is
 * given and caching is enabled, each file's bytes are hashed. A file whose path and hash match the
 * cache loaded by LoadCache reuses the stored items without a Cecil read. After the scan,
 * SaveCache writes every entry and its hash to a temporary file and moves it into place. A file
 * whose scan failed has its hash dropped, so it is saved with an empty hash. ResolveFailure
 * searches loader directories for a missing assembly before deferring to a fallback.
 */
namespace Dortelio.Preloader;

using System.Diagnostics;
using Mono.Cecil;
using RedLoader;
using RedLoader.Bootstrap;
using RedLoader.Utils;

    // Shared type discovery and cache primitives for BepInEx and RedLoader preload.
    internal static class RedTypeDiscovery {
        internal static Dictionary<string, List<T>> Find<T>(string directory, Func<TypeDefinition, string, T?> selectType, Func<AssemblyDefinition, bool>? acceptAssembly, string? cacheName, ReaderParameters readerParameters, Func<bool> cacheEnabled) where T : ICacheable, new() {
            Dictionary<string, List<T>> entries = new();
            Dictionary<string, string> hashes = new();
            bool cacheRequested = cacheName != null && cacheEnabled();
            // cacheEnabled was already checked, so LoadCache receives an always-true check. It may
            // return null (no file), or a partial dictionary if reading stopped on bad data.
            Dictionary<string, CachedAssembly<T>>? cache = cacheRequested ? LoadCache<T>(cacheName!, () => true) : null;

            // Keys are absolute paths found recursively, and cache lookups compare against those
            // same strings.
            string[] files = Directory.GetFiles(Path.GetFullPath(directory), "*.dll", SearchOption.AllDirectories);
            foreach (string path in files) {
                try {
                    // Read the complete image once. The cache key then avoids scanning
                    // unchanged assemblies; assemblies without a fresh cache still use
                    // Cecil's ordinary readable type model.
                    using MemoryStream stream = new(File.ReadAllBytes(path));
                    // The stream is rewound after hashing so Cecil reads the same bytes from the
                    // start.
                    string? hash = cacheRequested ? Utility.HashStream(stream) : null;
                    if (cacheRequested) {
                        hashes[path] = hash;
                        stream.Position = 0;
                    }
                    // A hit needs both the same path and the same hash; any change in the file's
                    // bytes forces a rescan.
                    if (cache != null && cache.TryGetValue(path, out var cached) && hash == cached.Hash) {
                        entries[path] = cached.CacheItems;
                        continue;
                    }

                    using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(stream, readerParameters);
                    // The rejected assembly is stored as an empty list. A later cache hit
                    // therefore returns that empty list without calling acceptAssembly again.
                    if (acceptAssembly != null && !acceptAssembly(assembly)) {
                        // Record the negative result so a later cache save remains
                        // complete even though this process will not use the entry.
                        entries[path] = new();
                        continue;
                    }

                    List<T> values = new();
                    entries[path] = values;
                    // Module.Types lists only top-level types, so selectType decides whether
                    // nested types are reached.
                    foreach (TypeDefinition type in assembly.MainModule.Types) {
                        try {
                            T? item = selectType(type, path);
                            if (item != null)
                                values.Add(item);
                        } catch (Exception error) {
                            // One failing type drops the file's hash but keeps collecting the
                            // remaining types.
                            hashes.Remove(path);
                            Log(RLog.Error, () => $"Failed to examine type '{type.FullName}' in '{path}': {error}");
                        }
                    }
                } catch (BadImageFormatException) {
                    hashes.Remove(path);
                    continue;
                } catch (Exception error) {
                    hashes.Remove(path);
                    Log(RLog.Error, () => error.ToString());
                }
            }

            // The cache file is rewritten from this scan alone, so paths no longer present under
            // the directory drop out of it.
            if (cacheRequested)
                SaveCache(cacheName!, entries, hashes, cacheEnabled);
            return entries;
        }

        internal static Dictionary<string, CachedAssembly<T>>? LoadCache<T>(string cacheName, Func<bool> cacheEnabled) where T : ICacheable, new() {
            if (!cacheEnabled()) return null;

            Dictionary<string, CachedAssembly<T>> cache = new();
            try {
                string path = Path.Combine(LoaderEnvironment.CachePath, cacheName + "_typeloader.dat");
                if (!File.Exists(path)) return null;

                using BinaryReader reader = new(File.OpenRead(path));
                // Layout: an Int32 assembly count, then per assembly a file string, a hash string,
                // an Int32 item count and each item's own Load data. This matches what SaveCache
                // writes.
                int pluginCount = reader.ReadInt32();
                if (pluginCount < 0)
                    throw new InvalidDataException("Negative assembly count in type cache.");

                for (int pluginIndex = 0; pluginIndex < pluginCount; pluginIndex++) {
                    string file = reader.ReadString();
                    string hash = reader.ReadString();
                    int entryCount = reader.ReadInt32();
                    if (entryCount < 0)
                        throw new InvalidDataException("Negative item count in type cache.");

                    List<T> values = new();
                    for (int entryIndex = 0; entryIndex < entryCount; entryIndex++) {
                        T value = new();
                        value.Load(reader);
                        values.Add(value);
                    }
                    // A repeated file name replaces the earlier record.
                    cache[file] = new() { Hash = hash, CacheItems = values };
                }
            } catch (Exception error) {
                Log(RLog.Warning, () => $"Failed to load cache \"{cacheName}\"; skipping loading cache. Reason: {error.Message}.");
            }

            return cache;
        }

        internal static void SaveCache<T>(string cacheName, Dictionary<string, List<T>> entries, Dictionary<string, string> hashes, Func<bool> cacheEnabled) where T : ICacheable {
            if (!cacheEnabled()) return;

            string? temporaryPath = null;
            try {
                // A second run must never treat a crashed, partly written cache as
                // valid. Replace the completed file atomically.
                if (!Directory.Exists(LoaderEnvironment.CachePath))
                    Directory.CreateDirectory(LoaderEnvironment.CachePath);
                string cachePath = Path.Combine(LoaderEnvironment.CachePath, cacheName + "_typeloader.dat");
                // A fresh GUID name in the cache directory, with CreateNew, keeps concurrent
                // writers from sharing a temporary file.
                string newTemporaryPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (FileStream file = new(newTemporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    // Assigned only after the file exists, so the finally block deletes only a
                    // file this call created.
                    temporaryPath = newTemporaryPath;
                    using BinaryWriter writer = new(file);
                    writer.Write(entries.Count);
                    foreach (var entry in entries) {
                        writer.Write(entry.Key);
                        // An assembly without a recorded hash is written with an empty hash.
                        writer.Write(hashes.TryGetValue(entry.Key, out string? hash) ? hash : "");
                        writer.Write(entry.Value.Count);
                        foreach (T value in entry.Value)
                            value.Save(writer);
                    }
                }
                // Overwrite replaces an existing cache. Clearing temporaryPath afterwards stops
                // the finally block from deleting the moved file.
                File.Move(temporaryPath, cachePath, true);
                temporaryPath = null;
            } catch (Exception error) {
                Log(RLog.Warning, () => $"Failed to save cache \"{cacheName}\"; skipping saving cache. Reason: {error.Message}.");
            } finally {
                if (temporaryPath != null) {
                    try {
                        File.Delete(temporaryPath);
                    } catch (Exception error) {
                        Log(RLog.Warning, () => "Failed to remove incomplete type cache '" + temporaryPath + "': " + error.Message);
                    }
                }
            }
        }

        internal static AssemblyDefinition? ResolveFailure(object sender, AssemblyNameReference reference, ReaderParameters readerParameters, IEnumerable<string> additionalDirectories, Func<object, AssemblyNameReference, AssemblyDefinition?> fallback) {
            // An unparsable reference name returns null without consulting the fallback.
            if (!Utility.TryParseAssemblyName(reference.FullName, out var referenceName))
                return null;

            // Standard loader directories are searched before the caller's additional ones, and
            // the first successful resolution wins.
            foreach (string directory in new[] { LoaderEnvironment.LoaderAssemblyDirectory, LoaderEnvironment.ModsDirectory, LoaderEnvironment.PatcherPluginPath, LoaderEnvironment.LibsDirectory }.Concat(additionalDirectories)) {
                // A missing or partially populated optional directory must not turn
                // an ordinary assembly-definition miss into a second exception.
                if (!Directory.Exists(directory))
                    continue;
                if (Utility.TryResolveDllAssembly(referenceName, directory, readerParameters, out var assembly))
                    return assembly;
            }
            // The fallback runs only after every directory has missed.
            return fallback(sender, reference);
        }

        [Conditional("DEBUG")]
        private static void LogDebug(Func<string> message) {
            try { } catch { }
        }

        private static void Log(Action<string> write, Func<string> message) {
            // The message is built inside the try, so a failure while formatting or writing is
            // swallowed and cannot interrupt discovery.
            try { write(message()); } catch { }
        }
    }
