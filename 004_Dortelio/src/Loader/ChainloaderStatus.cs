using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Dortelio.Loader;

/// <summary>
/// The chainloader page and state: the three state files the bootstrap writes (its chainloader
/// boundary, the IL2CPP preloader run and the IL2CPP chainloader adapter), read the way
/// IL2CPPHookState reads its own file.
/// </summary>
internal static class ChainloaderStatus
{
    internal static void Initialize()
    {
        // A failed registration is only logged, and startup continues without this page.
        if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Dortelio chainloader status provider could not be registered.");
        }
    }

    /// <summary>
    /// Each of these returns an object with path and found, plus either state or error.
    /// </summary>
    internal static object CreateState() => Read(LoaderPaths.ChainloaderStatePath);

    internal static object CreateIl2CppPreloaderState() => Read(LoaderPaths.Il2CppPreloaderStatePath);

    internal static object CreateIl2CppChainloaderState() => Read(LoaderPaths.Il2CppChainloaderStatePath);

    /// <summary>
    /// A missing file gives found false; an unreadable one gives found true with the error. The
    /// file's own JSON is kept as it is.
    /// </summary>
    private static object Read(string path)
    {
        // FileShare.ReadWrite and FileShare.Delete let the bootstrap keep writing or replacing the
        // file while it is being read.
        try
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using JsonDocument document = JsonDocument.Parse(stream);
            // Clone is required because the JsonDocument is disposed on return, and its elements
            // would no longer be valid.
            return new { path, found = true, state = document.RootElement.Clone() };
        }
        catch (FileNotFoundException)
        {
            return new { path, found = false };
        }
        catch (DirectoryNotFoundException)
        {
            return new { path, found = false };
        }
        catch (Exception exception)
        {
            // The missing-file catches come before this one, so an absent file is never reported
            // as an error.
            return new { path, found = true, error = exception.Message };
        }
    }

    private static MenuContentSnapshot CreateContent()
    {
        var rows = new List<MenuRowSnapshot>
        {
            Row("Chainloader Boundary", LoaderPaths.ChainloaderStatePath),
            Row("IL2CPP Preloader", LoaderPaths.Il2CppPreloaderStatePath),
            Row("IL2CPP Chainloader Adapter", LoaderPaths.Il2CppChainloaderStatePath)
        };
        return new MenuContentSnapshot(
            "Chainloader",
            "State files written by the Dortelio bootstrap while it started the loader.",
            new[] { new MenuSectionSnapshot("State Files", rows) });
    }

    private static MenuRowSnapshot Row(string label, string path)
    {
        try
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using JsonDocument document = JsonDocument.Parse(stream);
            JsonElement root = document.RootElement;
            // The status text is shown only when the root is an object with a string "status".
            // Every other shape shows "found".
            string status = root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("status", out JsonElement value) &&
                value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? "found"
                    : "found";
            return new MenuRowSnapshot(label, status, "READY", path);
        }
        catch (FileNotFoundException)
        {
            return new MenuRowSnapshot(label, "Missing", "INFO", path);
        }
        catch (DirectoryNotFoundException)
        {
            return new MenuRowSnapshot(label, "Missing", "INFO", path);
        }
        catch (Exception exception)
        {
            // An unreadable file puts the error message where the path normally goes.
            return new MenuRowSnapshot(label, "Unreadable", "CHECK", exception.Message);
        }
    }

    private sealed class Provider : IMenuContentProvider, IMenuProvider
    {
        public string Id => MenuProviderIds.ChainloaderStatus;
        public string DisplayName => "Chainloader";
        public string Kind => "status";
        public int Priority => 710;
        public string Source => "Dortelio Loader";
        public string Description => "Show how the Dortelio bootstrap started the loader.";
        public bool RequiresAuthorization => false;
        public bool Enabled => true;

        public MenuContentSnapshot CreateContent()
        {
            return ChainloaderStatus.CreateContent();
        }
    }
}
