/*
 * Makes sure a complete interop output directory exists before it is used. Cached output is reused
 * when its manifest's input hash matches the current inputs; otherwise output is generated into a
 * staging directory and then promoted. A lock file beside the output, held for the whole run,
 * stops a second generator from running at the same time. Inputs are hashed before and after
 * conversion, so a change during the run blocks installation. Every step writes progress, timings
 * and errors into State. When generation fails, output that was usable beforehand is kept if it
 * still validates.
 */
using BepInEx.Logging;
using System.Diagnostics;
using System.Text.Json;

namespace Dortelio.Preloader;

internal sealed class InteropGeneration
{
    private readonly InteropSettings _settings;
    internal InteropGenerationState State { get; } = new();

    internal InteropGeneration(InteropSettings settings) => _settings = settings;

    internal void EnsureReady()
    {
        var total = Stopwatch.StartNew();
        // Any failure is recorded as "failed" with its description and message, then rethrown
        // unchanged.
        try { EnsureReadyCore(); }
        catch (Exception error)
        {
            State.Status = "failed";
            State.Error = InteropGenerationDiagnostics.Describe(error);
            State.Detail = InteropGenerationDiagnostics.Message(error);
            throw;
        }
        finally
        {
            // Runs on both success and failure, so the summary log always reports the timings that
            // were collected.
            State.ElapsedMilliseconds = total.ElapsedMilliseconds;
            InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Debug, $"Interop cache {State.Status}: {State.ElapsedMilliseconds}ms total, {State.CacheValidationMilliseconds}ms validation, {State.InputHashMilliseconds}ms input hashing, {State.ConversionMilliseconds}ms conversion, {State.OutputValidationMilliseconds}ms output validation.");
        }
    }

    private void EnsureReadyCore()
    {
        State.Status = "checking-cache";
        var directory = _settings.InteropDirectory;
        // The lock file sits next to the output directory, so the parent directory has to exist
        // before it is opened.
        Directory.CreateDirectory(Path.GetDirectoryName(directory)!);
        // FileShare.None makes a second opener fail while this handle is held; the using
        // declaration releases it when the method returns.
        using var generationLock = new FileStream(directory + ".openacai-generation.lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        State.InteropDirectory = directory;
        // Leftover staging from an interrupted run is recovered before checking whether output
        // exists.
        State.InteropRecovery = StagedDirectory.Recover(directory);
        var hasOutput = Directory.Exists(directory);
        var hasUsable = TryReadExisting(directory, out var existingManifest, out var cacheIssue);
        State.CacheIssue = cacheIssue;
        // With updates disabled, existing output is used without hashing the inputs. If there is
        // no output at all, the code falls through and generates anyway.
        if (!_settings.UpdateEnabled && hasOutput)
        {
            if (!hasUsable)
            {
                State.Status = "failed";
                State.Detail = $"Existing interop output is invalid and UpdateInteropAssemblies is disabled: {cacheIssue}";
                throw new InvalidDataException(State.Detail);
            }
            State.Status = "updates-disabled";
            State.Detail = "Using validated existing files. Automatic updates are disabled; input freshness was not checked.";
            InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Info, State.Detail);
            return;
        }

        try
        {
            State.BaseLibraryRecovery = StagedDirectory.Recover(_settings.BaseLibraryDirectory);
            // The hash is computed only for output that has a manifest. Legacy output, which has a
            // null manifest, always goes on to regeneration.
            var inputHash = hasUsable && existingManifest != null ? ComputeInputHash() : null;
            if (inputHash != null && existingManifest!.InputHash == inputHash)
            {
                State.Status = "cache-current";
                State.Detail = "Interop inputs and the complete recorded DLL/database set match the cache.";
                State.InputHash = inputHash;
                return;
            }

            State.Status = "generating";
            State.Detail = hasUsable
                ? "Interop inputs changed or no Dortelio cache manifest exists; generating a new output set."
                : "No complete usable interop output is available; generating a new output set.";
            InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Info, State.Detail);

            UnityBaseLibraries.EnsureAvailable(_settings.BaseLibraryDirectory, _settings.BaseLibrarySource,
                PreloaderLog.Log);

            // Compute the definitive input manifest before conversion, then require it to be unchanged afterward.
            inputHash = ComputeInputHash();
            // The staging directory is disposed when this try block exits, whether promotion
            // succeeds or not.
            using var staged = new StagedDirectory(directory);
            State.StagingDirectory = staged.StagingPath;
            State.ConversionEnginesInvoked = true;
            var conversion = Stopwatch.StartNew();
            try { InteropConversion.Generate(_settings, staged.StagingPath, inputHash); }
            finally { State.ConversionMilliseconds = conversion.ElapsedMilliseconds; }
            // Example: if a file in the hashed inputs is replaced during conversion, the two
            // hashes differ and the staged output is discarded.
            if (ComputeInputHash() != inputHash)
                throw new IOException("Interop inputs changed during generation; the staged output will not be installed.");
            var compatibilityHash = InteropCache.ComputeCompatibilityHash(_settings);
            // The compatibility file is written only when a compatibility hash is available.
            if (compatibilityHash != null)
                File.WriteAllText(Path.Combine(staged.StagingPath, "assembly-hash.txt"), compatibilityHash);

            var validation = Stopwatch.StartNew();
            // The cache manifest is written into staging before promotion, so installed output
            // always carries its input hash.
            try { InteropCache.Write(staged.StagingPath, inputHash); }
            finally { State.OutputValidationMilliseconds = validation.ElapsedMilliseconds; }
            // Recorded before Promote, so State shows the backup location if promotion throws.
            State.BackupDirectory = staged.BackupPath;
            staged.Promote();
            staged.DeleteBackup();
            // Cleared to empty once DeleteBackup has actually removed the backup.
            State.BackupDirectory = Directory.Exists(staged.BackupPath) ? staged.BackupPath : "";
            State.InputHash = inputHash;
            State.Status = "generated";
            State.Detail = "Validated and installed a complete interop output set.";
            InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Info, State.Detail);
        }
        catch (Exception generationError)
        {
            State.Error = InteropGenerationDiagnostics.Describe(generationError);
            // The directory is validated again because the failed attempt may have changed it;
            // this fallback applies only if it was usable at the start.
            if (hasUsable && TryReadExisting(directory, out _, out _))
            {
                State.Status = "generation-failed-using-existing";
                State.Detail = "Generation failed. Continuing with validated output at the configured path; it may be stale.";
                InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Warning, State.Detail, generationError);
                return;
            }
            State.Status = "failed";
            State.Detail = "Generation failed and no validated output is available at the configured interop path.";
            throw;
        }
    }

    /// <summary>
    /// Timings accumulate, because one run can hash up to three times.
    /// </summary>
    private string ComputeInputHash()
    {
        var sw = Stopwatch.StartNew();
        try { return InteropCache.ComputeInputHash(_settings); }
        finally { State.InputHashMilliseconds += sw.ElapsedMilliseconds; }
    }

    /// <summary>
    /// Returns true for legacy output too, with a null manifest and an issue text. Only the listed
    /// exception types count as invalid output; any other exception propagates.
    /// </summary>
    private bool TryReadExisting(string directory, out InteropCacheManifest? manifest, out string issue)
    {
        var sw = Stopwatch.StartNew();
        manifest = null;
        try
        {
            manifest = InteropCache.ReadAndValidate(directory);
            issue = manifest == null ? "Legacy output has no Dortelio cache manifest." : "";
            return true;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or BadImageFormatException or JsonException or ArgumentException)
        {
            issue = InteropGenerationDiagnostics.Message(error);
            return false;
        }
        finally { State.CacheValidationMilliseconds += sw.ElapsedMilliseconds; }
    }
}
