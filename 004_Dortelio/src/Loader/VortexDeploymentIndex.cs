using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Dortelio.Loader;

/// <summary>
/// The files a Vortex deployment placed in the game folder, read from its
/// "vortex.deployment*.json" manifests: each deployed relative path with the package it came from.
/// </summary>
internal sealed class VortexDeploymentIndex
{
    private readonly string _gameRoot;
    private readonly Dictionary<string, string> _packagesByPath;

    private VortexDeploymentIndex(string gameRoot, string stagingPath, Dictionary<string, string> packagesByPath, bool detected)
    {
        _gameRoot = gameRoot;
        StagingPath = stagingPath;
        _packagesByPath = packagesByPath;
        IsDetected = detected;
    }

    internal bool IsDetected { get; }

    internal string StagingPath { get; }

    /// <summary>
    /// A manifest that cannot be read is reported and skipped.
    /// </summary>
    internal static VortexDeploymentIndex Load(string gameRoot, Action<string, Exception> reportError)
    {
        var packages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string stagingPath = null;
        bool detected = false;
        if (string.IsNullOrWhiteSpace(gameRoot) || !Directory.Exists(gameRoot))
        {
            return new VortexDeploymentIndex(gameRoot, null, packages, false);
        }

        foreach (string manifestPath in DiscoveryFiles.EnumerateFiles(gameRoot, "vortex.deployment*.json", SearchOption.TopDirectoryOnly, reportError))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifestPath));
                JsonElement root = document.RootElement;
                detected = true;
                if (stagingPath == null && root.TryGetProperty("stagingPath", out JsonElement staging) && staging.ValueKind == JsonValueKind.String)
                {
                    stagingPath = staging.GetString();
                }

                if (!root.TryGetProperty("files", out JsonElement files) || files.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (JsonElement file in files.EnumerateArray())
                {
                    if (file.ValueKind == JsonValueKind.Object &&
                        file.TryGetProperty("relPath", out JsonElement relPath) && relPath.ValueKind == JsonValueKind.String &&
                        file.TryGetProperty("source", out JsonElement source) && source.ValueKind == JsonValueKind.String)
                    {
                        packages[Normalize(relPath.GetString())] = source.GetString();
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                reportError(manifestPath, error);
            }
        }

        return new VortexDeploymentIndex(gameRoot, stagingPath, packages, detected);
    }

    /// <summary>
    /// A file matches its own deployed path; a directory matches the first file deployed under it.
    /// </summary>
    internal string FindPackage(string path, bool isDirectory)
    {
        if (string.IsNullOrWhiteSpace(path) || _packagesByPath.Count == 0)
        {
            return null;
        }

        string relative = Normalize(Path.GetRelativePath(_gameRoot, path));
        if (_packagesByPath.TryGetValue(relative, out string package))
        {
            return package;
        }

        return isDirectory
            ? _packagesByPath.Where(pair => pair.Key.StartsWith(relative + "/", StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Value).FirstOrDefault()
            : null;
    }

    private static string Normalize(string path) => (path ?? string.Empty).Replace('\\', '/').Trim('/');
}
