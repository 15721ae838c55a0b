/*
 * Tracks FMOD Studio banks that mods load into the game's existing Studio system, together with
 * the event instances started from those banks, and publishes an immutable summary after each
 * operation. Public calls go through TryBegin and End. Those two pin work to the thread that ran
 * Initialize, refuse re-entrant or post-shutdown calls, and republish state afterwards. Bank files
 * are shared Resource objects counted by path, so several Registrations (one per content bank) can
 * point at the same strings bank. Playbacks belong to a Registration, and releasing a bank stops
 * its playbacks before it drops sample data and unloads the content and strings resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dortelio.Loader;
using UnityEngine;

namespace Dortelio.Sons;

public static class AudioBanks
{
    /// <summary>
    /// Key under which Publish registers each new AudioBankState with Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.audioBanks";

    /// <summary>
    /// Zero until Initialize runs. After that it holds the managed thread id that every operation
    /// and Shutdown must run on.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Set by TryBegin or Shutdown and cleared by End. A call made while another operation is still
    /// on the stack is refused instead of interleaving with it.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// Once Shutdown sets this it is never cleared, so TryBegin refuses every later operation.
    /// </summary>
    private static bool _stopping;
    /// <summary>
    /// Incremented before use, so the first playback id is 1 and 0 can stand for no retained
    /// playback.
    /// </summary>
    private static long _nextPlaybackId;

    /// <summary>
    /// Registrations keyed by the resolved content bank path, compared case-insensitively. An entry
    /// stays here until both of its resources are released.
    /// </summary>
    private static readonly Dictionary<string, Registration> Banks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Loaded bank files keyed by path. A Resource may be referenced by several registrations, for
    /// example a shared strings bank, and it is unloaded only when its last reference goes.
    /// </summary>
    private static readonly Dictionary<string, Resource> Resources = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The initial state reports not initialized, so the first Publish from Initialize always sees
    /// a difference and writes a new state.
    /// </summary>
    private static AudioBankState _state = new(false, false, "initialize", "", Array.AsReadOnly(Array.Empty<AudioBankSnapshot>()), Array.AsReadOnly(Array.Empty<AudioPlaybackSnapshot>()));
    /// <summary>
    /// Copied into each published state. TryBegin clears the error at the start of each operation,
    /// so the state reports only the latest outcome.
    /// </summary>
    private static string _lastOperation = "initialize";
    private static string _lastError = "";
    /// <summary>
    /// Retained event instances keyed by playback id. One-shots leave this table as soon as their
    /// release is submitted. Instances whose cleanup failed stay here with an Error, so a later
    /// stop can retry.
    /// </summary>
    private static readonly Dictionary<long, Playback> Playbacks = new();

    /// <summary>
    /// Upper bound on a bank's event count for metadata reads. A larger bank makes
    /// TryGetEventMetadata fail instead of being inspected.
    /// </summary>
    public const int MaximumMetadataBankEvents = 4096;
    /// <summary>
    /// Largest parameter page ReadEventMetadata builds in one call. ValidateMetadataPage enforces
    /// the range 1 to this value.
    /// </summary>
    public const int MaximumMetadataParametersPerRead = 128;

    /// <summary>
    /// Readable from any thread: Publish replaces the whole object with Volatile.Write and never
    /// mutates one it has already published.
    /// </summary>
    public static AudioBankState State => Volatile.Read(in _state);

    /// <summary>
    /// Only the first call takes effect. Its thread becomes the owner for all later calls, and
    /// Publish announces the initialized state.
    /// </summary>
    internal static void Initialize()
    {
        if (_ownerThreadId != 0) return;
        _ownerThreadId = Environment.CurrentManagedThreadId;
        Publish();
    }

    /// <summary>
    /// Registers a content bank and an optional strings bank for a mod and loads their metadata. On
    /// success the snapshot describes the registration. If the registration was created and a later
    /// step failed, the snapshot describes the failed registration, including any cleanup errors.
    /// </summary>
    public static bool TryLoadBank(
        string modId,
        string relativePath,
        string stringsRelativePath,
        out AudioBankSnapshot? snapshot,
        out string status)
    {
        snapshot = null;
        if (!TryBegin("load-bank", out status)) return false;
        Registration? createdRegistration = null;
        bool createdNew = false;
        FMOD.Studio.System fmodSystem = default;

        try
        {
            // Both paths go through ResolveBankPath, so each must carry the .bank extension. A
            // blank strings path means the bank has no strings bank.
            string contentPath = ResolveBankPath(modId, relativePath);
            string stringsPath = string.IsNullOrWhiteSpace(stringsRelativePath)
                ? ""
                : ResolveBankPath(modId, stringsRelativePath);

            // Compared case-insensitively like the dictionary keys. Accepting one file as both
            // banks would take two references on a single Resource.
            if (string.Equals(contentPath, stringsPath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The content and strings bank paths must be different.");

            fmodSystem = GetSystem();
            // A repeat load of the same content path reuses the registration without taking new
            // references, so one TryUnloadBank still releases it.
            if (Banks.TryGetValue(contentPath, out Registration? existing))
            {
                if (!string.Equals(existing.StringsPath, stringsPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("This bank is registered with a different strings bank. Unload it before changing that association.");
                // Loaded is false after a failed validation or a partial release. The entry must
                // be unloaded, so its leftover resources are released, before a fresh load.
                if (!existing.Loaded)
                    throw new InvalidOperationException("This bank has unfinished cleanup. Unload it before retrying the load.");

                ValidateRegistration(existing, fmodSystem);
                snapshot = existing.Snapshot();
                status = "Bank is already loaded by Dortelio.";
                return true;
            }

            // The file checks run before the registration is added, so a missing file leaves no
            // entry behind.
            if (!File.Exists(contentPath))
                throw new FileNotFoundException("Content bank was not found.", contentPath);
            if (stringsPath.Length > 0 && !File.Exists(stringsPath))
                throw new FileNotFoundException("Strings bank was not found.", stringsPath);

            createdRegistration = new Registration(Assets.NormalizeModId(modId), contentPath, stringsPath);
            // Added before any FMOD call so the catch block can hand this entry to Release if a
            // later step throws.
            Banks.Add(contentPath, createdRegistration);
            createdNew = true;

            if (stringsPath.Length > 0)
            {
                // The strings bank is acquired before the content bank, and Release drops the
                // content bank first.
                createdRegistration.Strings = Acquire(stringsPath, fmodSystem);
                Validate(createdRegistration.Strings, fmodSystem);
            }

            createdRegistration.Content = Acquire(contentPath, fmodSystem);
            Validate(createdRegistration.Content, fmodSystem);

            // Set only after both banks validate. Until then the entry counts as not loaded.
            createdRegistration.Loaded = true;
            snapshot = createdRegistration.Snapshot();
            status = "Bank metadata loaded through Dortelio.";
            return true;
        }
        catch (Exception exception)
        {
            status = exception.Message;
            // Only a registration created by this call is rolled back. A failure on an existing
            // registration leaves it for the caller to unload. If Release finishes, the entry is
            // gone from Banks, but the returned snapshot still carries the error.
            if (createdNew)
            {
                string cleanup = Release(createdRegistration!, fmodSystem);
                if (cleanup.Length > 0) status += " Cleanup: " + cleanup;
                createdRegistration!.Error = status;
                snapshot = createdRegistration.Snapshot();
            }
            _lastError = status;
            return false;
        }
        finally
        {
            End();
        }
    }

    public static bool TryUnloadBank(string modId, string relativePath, out string status)
    {
        if (!TryBegin("unload-bank", out status)) return false;
        try
        {
            Registration registration = GetBankRegistration(modId, relativePath);
            // Release returns an empty string on success. That empty value also clears the
            // registration's previous Error and _lastError.
            status = Release(registration, GetSystem());
            registration.Error = status;
            _lastError = status;
            // On partial failure the registration stays in Banks with its remaining resources, so
            // a later unload can retry them.
            if (status.Length > 0) return false;
            status = "Owned bank references released.";
            return true;
        }
        catch (Exception exception)
        {
            _lastError = status = exception.Message;
            return false;
        }
        finally
        {
            End();
        }
    }

    /// <summary>
    /// Unlike the Try methods, a refused call throws here. Other failures return 0 and show only
    /// through _lastError in the published state. The result counts registrations released without
    /// error.
    /// </summary>
    public static int UnloadModBanks(string modId)
    {
        if (!TryBegin("unload-mod-banks", out string unavailable))
            throw new InvalidOperationException(unavailable);
        try
            {
            string normalizedId = Assets.NormalizeModId(modId);
            // Filters on the normalized mod id and walks the matching entries in reverse of the
            // dictionary's enumeration order.
            Registration[] owned = Banks.Values
                .Where(bank => string.Equals(bank.ModId, normalizedId, StringComparison.OrdinalIgnoreCase))
                .Reverse()
                .ToArray();
            if (owned.Length == 0) return 0;
            return ReleaseAll(owned, GetSystem());
        }
        catch (Exception exception)
        {
            _lastError = exception.Message;
            return 0;
        }
        finally
        {
            End();
        }
    }

    /// <summary>
    /// Lists every event in a loaded content bank, ordered by the ordinal string form of each GUID.
    /// A path lookup that fails with ERR_EVENT_NOTFOUND gives an empty path and that result name as
    /// the status instead of failing the call. Any other failing result aborts.
    /// </summary>
    public static bool TryGetEvents(
        string modId,
        string relativePath,
        out IReadOnlyList<AudioEventSnapshot> events,
        out string status)
    {
        events = Array.Empty<AudioEventSnapshot>();
        if (!TryBegin("get-bank-events", out status)) return false;

        try
        {
            string path = ResolveBankPath(modId, relativePath);
            if (!Banks.TryGetValue(path, out Registration? registration) || !registration.Loaded)
                throw new InvalidOperationException("Bank metadata is not loaded by Dortelio.");

            FMOD.Studio.System fmodSystem = GetSystem();
            ValidateRegistration(registration, fmodSystem);
            Check(
                registration.Content!.Bank.getEventList(out Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<FMOD.Studio.EventDescription> descriptions),
                "Enumerating bank events");

            // One buffer is reused for every description. Its ToString result is captured before
            // the next getID overwrites it.
            Il2CppSystem.Guid il2cppGuid = default;
            List<AudioEventSnapshot> snapshots = new();
            if (descriptions is not null)
            {
                foreach (FMOD.Studio.EventDescription description in descriptions)
                {
                    Check(description.getID(ref il2cppGuid), "Reading event ID");
                    var pathResult = description.getPath(out string eventPath);
                    if (pathResult != FMOD.RESULT.OK && pathResult != FMOD.RESULT.ERR_EVENT_NOTFOUND)
                        Check(pathResult, "Reading event path");
                    snapshots.Add(new AudioEventSnapshot(
                        il2cppGuid.ToString(),
                        pathResult == FMOD.RESULT.OK ? eventPath : "",
                        pathResult.ToString()));
                }
            }

            events = Array.AsReadOnly(snapshots
                .OrderBy(item => item.Id, StringComparer.Ordinal)
                .ToArray());
            status = "Bank event metadata retrieved.";
            return true;
        }
        catch (Exception exception)
        {
            _lastError = status = exception.Message;
            return false;
        }
        finally
        {
            End();
        }
    }

    /// <summary>
    /// A second request on one registration is a no-op, so a registration holds at most one
    /// sample-data request for ReleaseBankSamples to undo. The call only submits the request;
    /// readiness comes from TryGetBankSampleState.
    /// </summary>
    public static bool TryLoadBankSamples(string modId, string relativePath, out string status)
    {
        if (!TryBegin("load-bank-samples", out status)) return false;
        try
        {
            Registration registration = GetBankRegistration(modId, relativePath);
            if (!registration.Loaded)
                throw new InvalidOperationException("Bank metadata is not loaded by Dortelio.");
            ValidateRegistration(registration, GetSystem());
            if (registration.SamplesRequested)
            {
                status = "Sample preloading is already requested for this bank registration.";
                return true;
            }

            // Reset before the FMOD call so a failure does not leave an earlier loading state in
            // the published snapshot.
            registration.LastSampleLoadingState = "UNKNOWN";
            Check(registration.Content!.Bank.loadSampleData(), "Requesting bank sample data");
            registration.SamplesRequested = true;
            status = "Sample preload requested. Query the sample state separately to check readiness.";
            return true;
        }
        catch (Exception exception)
        {
            _lastError = status = exception.Message;
            return false;
        }
        finally { End(); }
    }

    /// <summary>
    /// Works even when the registration is no longer Loaded, so a broken registration can still
    /// drop its sample request. The status is the same whether or not a request existed.
    /// </summary>
    public static bool TryUnloadBankSamples(string modId, string relativePath, out string status)
    {
        if (!TryBegin("unload-bank-samples", out status)) return false;
        try
        {
            Registration registration = GetBankRegistration(modId, relativePath);
            if (registration.SamplesRequested)
                ReleaseBankSamples(registration, GetSystem());
            status = "No owned sample preload reference remains for this bank registration.";
            return true;
        }
        catch (Exception exception) { _lastError = status = exception.Message; return false; }
        finally { End(); }
    }

    public static bool TryGetBankSampleState(
        string modId,
        string relativePath,
        out AudioBankSnapshot? snapshot,
        out string status)
    {
        snapshot = null;
        if (!TryBegin("get-bank-sample-state", out status)) return false;
        try
        {
            Registration registration = GetBankRegistration(modId, relativePath);
            // Reset first so any failure below publishes UNKNOWN rather than a stale state.
            registration.LastSampleLoadingState = "UNKNOWN";
            if (!registration.Loaded)
                throw new InvalidOperationException("Bank metadata is not loaded by Dortelio.");
            ValidateRegistration(registration, GetSystem());
            FMOD.Studio.LOADING_STATE state = default;
            Check(registration.Content!.Bank.getSampleLoadingState(ref state), "Reading bank sample state");
            registration.LastSampleLoadingState = state.ToString();
            snapshot = registration.Snapshot();
            status = "Bank sample state: " + registration.LastSampleLoadingState + ".";
            return true;
        }
        catch (Exception exception) { _lastError = status = exception.Message; return false; }
        finally { End(); }
    }

    /// <summary>
    /// Finds a registration by resolved path whether or not it is Loaded. Callers that need live
    /// banks check Loaded themselves.
    /// </summary>
    private static Registration GetBankRegistration(string modId, string relativePath)
    {
        string path = ResolveBankPath(modId, relativePath);
        return Banks.TryGetValue(path, out Registration? registration)
            ? registration
            : throw new InvalidOperationException("Bank is not registered with Dortelio.");
    }

    /// <summary>
    /// Throws rather than touch a bank from a different FMOD system, and Release turns that into an
    /// error while keeping the registration's resources. If the bank handle is already invalid, the
    /// request flag is cleared without an FMOD call.
    /// </summary>
    private static void ReleaseBankSamples(Registration registration, FMOD.Studio.System fmodSystem)
    {
        if (!registration.SamplesRequested) return;
        Resource? resource = registration.Content;
        if (resource is null || resource.SystemHandle != fmodSystem.handle)
            throw new InvalidOperationException("FMOD system changed; refusing to release samples through a stale handle.");

        registration.LastSampleLoadingState = "UNKNOWN";
        if (resource.Bank.isValid())
            Check(resource.Bank.unloadSampleData(), "Releasing bank sample data");
        registration.SamplesRequested = false;
    }

    internal static void Shutdown()
    {
        // Returns at once if the service was never initialized, or if an earlier shutdown left no
        // banks. A shutdown that left banks behind can be run again.
        if (_ownerThreadId == 0 || (_stopping && Banks.Count == 0)) return;
        if (Environment.CurrentManagedThreadId != _ownerThreadId || _busy)
            throw new InvalidOperationException("Audio bank shutdown requires the idle Unity lifecycle thread.");

        // Both flags are set directly because TryBegin refuses every call once stopping. _stopping
        // stays set, so no operation can run afterwards.
        _stopping = true;
        _busy = true;
        _lastOperation = "shutdown";
        _lastError = "";
        try
        {
            // ReleaseAll collects per-bank errors into _lastError. Only exceptions outside it,
            // such as GetSystem failing, reach the catch.
            if (Banks.Count > 0)
                ReleaseAll(Banks.Values.Reverse().ToArray(), GetSystem());
        }
        catch (Exception exception)
        {
            _lastError = exception.Message;
        }
        finally
        {
            End();
        }
    }

    /// <summary>
    /// Releases each registration independently, so one failure does not stop the rest. For
    /// example, three registrations where the second fails return 2, and _lastError holds that
    /// bank's path and message.
    /// </summary>
    private static int ReleaseAll(IEnumerable<Registration> registrations, FMOD.Studio.System fmodSystem)
    {
        var resourceCount = 0;
        var errors = new List<string>();
        foreach (Registration registration in registrations)
        {
            string error = Release(registration, fmodSystem);
            registration.Error = error;
            if (error.Length == 0) resourceCount++;
            else errors.Add(registration.Path + ": " + error);
        }
        _lastError = string.Join(" ", errors);
        return resourceCount;
    }

    /// <summary>
    /// Returns the shared Resource for a path. An existing resource is validated and gains a
    /// reference; otherwise the file is loaded and its count starts at 1. A failed load throws
    /// before anything is stored.
    /// </summary>
    private static Resource Acquire(string path, FMOD.Studio.System system)
    {
        if (Resources.TryGetValue(path, out Resource? existing))
        {
            Validate(existing, system);
            existing.References++;
            return existing;
        }

        Check(system.loadBankFile(path, FMOD.Studio.LOAD_BANK_FLAGS.NORMAL, out FMOD.Studio.Bank bank), "Loading " + path);
        var resource = new Resource(path, system.handle, bank);
        Resources.Add(path, resource);
        return resource;
    }

    /// <summary>
    /// Throws unless the resource exists, came from this same FMOD system handle, still has a valid
    /// bank handle and reports LOADED metadata.
    /// </summary>
    private static void Validate(Resource? resource, FMOD.Studio.System system)
    {
        if (resource is null || resource.SystemHandle != system.handle)
            throw new InvalidOperationException("The bank belongs to a different or unavailable FMOD system.");
        if (!resource.Bank.isValid())
            throw new InvalidOperationException("The owned bank handle is no longer valid: " + resource.Path);
        FMOD.Studio.LOADING_STATE state = default;
        Check(resource.Bank.getLoadingState(ref state), "Reading bank loading state");
        if (state != FMOD.Studio.LOADING_STATE.LOADED)
            throw new InvalidOperationException("Bank metadata is not loaded: " + state + " (" + resource.Path + ").");
    }

    /// <summary>
    /// On any validation failure the registration is marked not loaded before the exception is
    /// rethrown, so later operations demand an unload first.
    /// </summary>
    private static void ValidateRegistration(Registration registration, FMOD.Studio.System system)
    {
        try
        {
            Validate(registration.Content, system);
            if (registration.Strings is not null)
                Validate(registration.Strings, system);
        }
        catch (Exception exception)
        {
            registration.Loaded = false;
            registration.LastSampleLoadingState = "UNKNOWN";
            registration.Error = exception.Message;
            throw;
        }
    }

    /// <summary>
    /// Loaded is cleared first, so the registration is unusable even if release stops partway.
    /// Playbacks are stopped before sample data and banks go, and any playback that cannot be
    /// stopped aborts the release with both banks and the sample request still held. Returns an
    /// empty string when every step succeeded.
    /// </summary>
    private static string Release(Registration registration, FMOD.Studio.System system)
    {
        registration.Loaded = false;
        var errors = new List<string>();
        StopRegistrationPlaybacks(registration, system, errors);
        if (errors.Count > 0)
            return string.Join(" ", errors);
        try
        {
            ReleaseBankSamples(registration, system);
        }
        catch (Exception exception)
        {
            return "Releasing samples for " + registration.Path + ": " + exception.Message;
        }
        ReleaseResource(ref registration.Content, system, errors);
        ReleaseResource(ref registration.Strings, system, errors);
        // The registration leaves Banks only when neither resource remains. Otherwise it stays
        // with its leftovers, so a later release retries them.
        if (registration.Content is null && registration.Strings is null) Banks.Remove(registration.Path);
        return string.Join(" ", errors);
    }

    /// <summary>
    /// Takes the registration's field by reference, so clearing it here clears the registration. A
    /// shared resource just loses one reference. The last reference unloads the bank, skipping the
    /// unload if the handle is already invalid, and removes the entry from Resources. On failure
    /// the field keeps its value and the error is appended.
    /// </summary>
    private static void ReleaseResource(ref Resource? resource, FMOD.Studio.System system, List<string> errors)
    {
        if (resource is null) return;
        try
        {
            if (resource.References > 1)
            {
                resource.References--;
                resource = null;
                return;
            }
            if (resource.SystemHandle != system.handle)
                throw new InvalidOperationException("FMOD system changed; refusing to unload a stale handle.");
            if (resource.Bank.isValid())
                Check(resource.Bank.unload(), "Unloading " + resource.Path);
            Resources.Remove(resource.Path);
            resource = null;
        }
        catch (Exception exception)
        {
            errors.Add(resource.Path + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Fetches the game's Studio system on every call and throws if it is missing, uninitialized or
    /// invalid. Stored resources and playbacks compare their saved handle against this one to
    /// detect a replaced system.
    /// </summary>
    private static FMOD.Studio.System GetSystem()
    {
        if (!FMOD_StudioSystem.TryGetInstance(out FMOD_StudioSystem system, false) ||
            system == null ||
            system.isInitialized is false)
            throw new InvalidOperationException("The game's FMOD Studio system is not initialized.");
        FMOD.Studio.System fmodSystem = system.System;
        if (!fmodSystem.isValid())
            throw new InvalidOperationException("The game's FMOD Studio system is not valid.");
        return fmodSystem;
    }

    /// <summary>
    /// The mod id must be non-blank. The path returned by Assets.GetModAudioFilePath must end in
    /// .bank, compared case-insensitively, and it serves unchanged as the Banks and Resources key.
    /// </summary>
    private static string ResolveBankPath(string modId, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(modId))
            throw new ArgumentException("A mod ID is required.", nameof(modId));
        string result = Assets.GetModAudioFilePath(modId, relativePath);
        if (!string.Equals(Path.GetExtension(result), ".bank", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Audio banks must use the .bank extension.", nameof(relativePath));
        return result;
    }

    /// <summary>
    /// Every successful call must be matched by End in a finally block, or _busy stays set and
    /// every later operation is refused. The thread check comes before the shutdown and busy
    /// checks.
    /// </summary>
    private static bool TryBegin(string operation, out string status)
    {
        if (_ownerThreadId == 0 || Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            status = "Audio bank operations require the initialized Unity lifecycle thread.";
            return false;
        }
        if (_stopping || _busy)
        {
            status = _stopping
                ? "Audio bank service is shutting down."
                : "An audio bank operation is already in progress.";
            return false;
        }
        _busy = true;
        _lastOperation = operation;
        _lastError = "";
        status = "";
        return true;
    }

    /// <summary>
    /// Turns any non-OK FMOD result into an exception named after the step. For example, "Reading
    /// bank loading state" with ERR_INVALID_HANDLE yields "Reading bank loading state failed:
    /// ERR_INVALID_HANDLE."
    /// </summary>
    private static void Check(FMOD.RESULT result, string operation)
    {
        if (result != FMOD.RESULT.OK)
            throw new InvalidOperationException(operation + " failed: " + result + ".");
    }

    private static void End()
    {
        // The busy flag is cleared before publishing, so the state reflects the finished
        // operation.
        _busy = false;
        Publish();
    }

    /// <summary>
    /// Builds the next state and reuses the previous bank and playback lists when no snapshot
    /// changed. It returns without writing if every field matches. Only a real change replaces
    /// State, updates the service under ServiceKey and asks the loader to refresh, so read-only
    /// calls with unchanged results cause no refresh.
    /// </summary>
    private static void Publish()
    {
        AudioBankState previous = State;
        IReadOnlyList<AudioBankSnapshot> banks = GetBankSnapshots(previous.Banks);
        IReadOnlyList<AudioPlaybackSnapshot> playbacks = GetPlaybackSnapshots(previous.Playbacks);
        bool initialized = _ownerThreadId != 0;
        if (ReferenceEquals(banks, previous.Banks) &&
            ReferenceEquals(playbacks, previous.Playbacks) &&
            previous.Initialized == initialized &&
            previous.Stopping == _stopping &&
            previous.LastOperation == _lastOperation &&
            previous.LastError == _lastError)
            return;

        var next = new AudioBankState(initialized, _stopping, _lastOperation, _lastError, banks, playbacks);
        Volatile.Write(ref _state, next);
        Modding.SetService(ServiceKey, next);
        RuntimeEntryPoint.RequestLoaderStateRefresh("audio-banks-changed", false);
    }

    /// <summary>
    /// Snapshots are cached per registration and rebuilt only on change, so comparing references
    /// detects any change. With equal counts, if every previous entry is still present and
    /// identical, the old list is reused. Otherwise a new list is built, ordered by path
    /// case-insensitively.
    /// </summary>
    private static IReadOnlyList<AudioBankSnapshot> GetBankSnapshots(IReadOnlyList<AudioBankSnapshot> previous)
    {
        if (previous.Count == Banks.Count)
        {
            bool same = true;
            for (int index = 0; index < previous.Count; index++)
            {
                AudioBankSnapshot snapshot = previous[index];
                if (!Banks.TryGetValue(snapshot.FullPath, out Registration? registration) ||
                    !ReferenceEquals(snapshot, registration.Snapshot()))
                {
                    same = false;
                    break;
                }
            }
            if (same) return previous;
        }

        return Array.AsReadOnly(Banks.Values
            .OrderBy(bank => bank.Path, StringComparer.OrdinalIgnoreCase)
            .Select(bank => bank.Snapshot())
            .ToArray());
    }

    /// <summary>
    /// One loaded bank file. SystemHandle records which FMOD system loaded it, References counts
    /// the registrations sharing it, and Events is filled lazily by FindEvent.
    /// </summary>
    private sealed class Resource
    {
        internal readonly string Path;
        internal readonly nint SystemHandle;
        internal readonly FMOD.Studio.Bank Bank;
        /// <summary>
        /// Built once by FindEvent and kept for the life of the resource. It keys descriptions by
        /// System.Guid.
        /// </summary>
        internal Dictionary<Guid, FMOD.Studio.EventDescription>? Events;
        internal int References = 1;
        internal Resource(string path, nint systemHandle, FMOD.Studio.Bank bank)
        {
            Path = path; SystemHandle = systemHandle; Bank = bank;
        }
    }

    /// <summary>
    /// One content bank registered by a mod, plus its optional strings bank. Content and Strings
    /// become null as their resources are released. Loaded says whether both passed validation and
    /// the entry is usable.
    /// </summary>
    private sealed class Registration
    {
        internal readonly string ModId;
        internal readonly string Path;
        internal readonly string StringsPath;
        internal Resource? Content;
        internal Resource? Strings;
        internal bool Loaded;
        internal bool SamplesRequested;
        private AudioBankSnapshot? _snapshot;
        internal string LastSampleLoadingState = "UNKNOWN";
        internal string Error = "";
        internal Registration(string modId, string path, string stringsPath)
        {
            ModId = modId; Path = path; StringsPath = stringsPath;
        }
        /// <summary>
        /// Returns the cached snapshot while every mirrored field matches, and builds a new one
        /// otherwise. GetBankSnapshots relies on this reference stability to detect change.
        /// </summary>
        internal AudioBankSnapshot Snapshot()
        {
            if (_snapshot is null || _snapshot.Loaded != Loaded ||
                _snapshot.OwnsContent != (Content is not null) ||
                _snapshot.OwnsStrings != (Strings is not null) ||
                _snapshot.SamplesRequested != SamplesRequested ||
                _snapshot.LastSampleLoadingState != LastSampleLoadingState ||
                _snapshot.Error != Error)
                _snapshot = new AudioBankSnapshot(ModId, Path, StringsPath, Loaded, Content is not null,
                    Strings is not null, SamplesRequested, LastSampleLoadingState, Error);
            return _snapshot;
        }
    }

    /// <summary>
    /// Starts an instance of an event that ends by itself and releases it at once. Nothing is
    /// retained and no playback id is returned.
    /// </summary>
    public static bool TryPlayOneShot(
        string modId,
        string relativePath,
        string eventId,
        AudioPlaybackOptions? options,
        out string status)
    {
        return TryPlay(modId, relativePath, eventId, options, oneShot: true, out _, out status);
    }

    /// <summary>
    /// Starts an instance the caller must later stop with TryStopEvent, using the returned id.
    /// </summary>
    public static bool TryStartEvent(
        string modId,
        string relativePath,
        string eventId,
        AudioPlaybackOptions? options,
        out long playbackId,
        out string status)
    {
        return TryPlay(modId, relativePath, eventId, options, oneShot: false, out playbackId, out status);
    }

    private static bool TryPlay(
        string modId,
        string relativePath,
        string eventId,
        AudioPlaybackOptions? options,
        bool oneShot,
        out long playbackId,
        out string status)
    {
        playbackId = 0;
        if (!TryBegin(oneShot ? "play-one-shot" : "start-event", out status)) return false;
        Playback? playback = null;
        FMOD.Studio.System fmodSystem = default;

        try
        {
            string bankPath = ResolveBankPath(modId, relativePath);
            if (!Banks.TryGetValue(bankPath, out Registration? registration) || !registration.Loaded)
                throw new InvalidOperationException("Bank metadata is not loaded by Dortelio.");
            if (!Guid.TryParse(eventId, out Guid requestedEventId))
                throw new ArgumentException("A valid event GUID is required.", nameof(eventId));

            // With no options, volume and pitch default to 1 and no attributes are used. All
            // argument checks run before GetSystem, so invalid input fails without touching FMOD.
            float volume = options?.Volume ?? 1f;
            float pitch = options?.Pitch ?? 1f;
            AudioAttributes? attributes = options?.Attributes;
            ValidateVolume(volume);
            ValidatePitch(pitch);
            // Supplied attributes are converted and checked even for 2D events, though only 3D
            // events apply them.
            FMOD.ATTRIBUTES_3D attributes3d = attributes is null
                ? default
                : ConvertAttributes(attributes);

            fmodSystem = GetSystem();
            ValidateRegistration(registration, fmodSystem);
            FMOD.Studio.EventDescription description = FindEvent(registration, requestedEventId);
            Check(description.is3D(out bool is3D), "Reading event spatial mode");
            // A 3D event without attributes is rejected. A 2D event with attributes is accepted,
            // and the attributes are ignored.
            if (is3D && attributes is null)
                throw new ArgumentException("A 3D event requires explicit spatial attributes.", nameof(options));
            if (oneShot)
            {
                // One-shot playback releases the instance right after start, so it is allowed only
                // for events FMOD reports as ending on their own.
                Check(description.isOneshot(out bool automaticEnd), "Reading event duration mode");
                if (!automaticEnd)
                    throw new InvalidOperationException("This event does not automatically end. Use TryStartEvent and explicitly stop it.");
            }

            // checked makes an overflowing counter throw instead of wrapping to a negative or
            // reused id. The id is consumed even if instance creation below fails.
            long id = checked(++_nextPlaybackId);
            FMOD.Studio.EventInstance instance = default;
            Check(description.createInstance(ref instance), "Creating event instance");
            playback = new Playback(id, registration, requestedEventId.ToString(), fmodSystem.handle, instance, is3D);
            // Registered before any setter runs, so a failing setter or start can be undone
            // through StopPlayback in the catch.
            Playbacks.Add(id, playback);
            Check(instance.setVolume(volume), "Setting event volume");
            Check(instance.setPitch(pitch), "Setting event pitch");
            if (is3D) Check(instance.set3DAttributes(attributes3d), "Setting event spatial attributes");
            Check(instance.start(), "Starting event instance");
            playback.StartSubmitted = true;

            if (oneShot)
            {
                // Once release succeeds, the instance belongs to FMOD: the entry is dropped and
                // playbackId stays 0.
                Check(instance.release(), "Releasing one-shot instance");
                playback.ReleaseSubmitted = true;
                Playbacks.Remove(id);
            }
            else playbackId = id;

            status = oneShot ? "One-shot start and release submitted to FMOD." : "Event start submitted to FMOD; the instance remains caller-owned.";
            return true;
        }
        catch (Exception exception)
        {
            status = exception.Message;
            if (playback is not null)
            {
                // Cleanup stops the instance immediately. If that fails, the id is returned and
                // the entry keeps its Error, so the caller can retry with TryStopEvent.
                string cleanup = StopPlayback(playback, fmodSystem, false);
                if (cleanup.Length > 0)
                {
                    playbackId = playback.Id;
                    status += " Cleanup pending for playback " + playback.Id + ": " + cleanup;
                    playback.Error = status;
                }
            }
            _lastError = status;
            return false;
        }
        finally
        {
            End();
        }
    }

    public static bool TryStopEvent(string modId, long playbackId, bool allowFadeout, out string status)
    {
        if (!TryBegin("stop-event", out status)) return false;
        try
        {
            Playback playback = GetPlayback(modId, playbackId);
            // Ownership is checked by GetPlayback. An empty cleanup result means the instance was
            // stopped, released and removed from Playbacks.
            status = StopPlayback(playback, GetSystem(), allowFadeout);
            _lastError = status;
            if (status.Length > 0) return false;
            status = "Event stop and release submitted to FMOD.";
            return true;
        }
        catch (Exception exception)
        {
            _lastError = status = exception.Message;
            return false;
        }
        finally
        {
            End();
        }
    }

    public static bool TrySetEventVolume(string modId, long playbackId, float volume, out string status)
    {
        // ValidateVolume runs inside the callback, after the ownership and handle checks. A bad
        // value throws there, and TryEditPlayback's catch turns it into a false result.
        return TryEditPlayback(modId, playbackId, "set-event-volume", volume, (playback, value) =>
        {
            ValidateVolume(value);
            return playback.Instance.setVolume(value);
        }, out status);
    }

    public static bool TrySetEventPitch(string modId, long playbackId, float pitch, out string status)
    {
        // Same pattern as volume. Zero and negative pitch are rejected.
        return TryEditPlayback(modId, playbackId, "set-event-pitch", pitch, (playback, value) =>
        {
            ValidatePitch(value);
            return playback.Instance.setPitch(value);
        }, out status);
    }

    public static bool TrySetEventParameter(
        string modId,
        long playbackId,
        string name,
        float value,
        bool ignoreSeekSpeed,
        out string status)
    {
        // The name, value and flag travel as one tuple so the single-value TryEditPlayback can
        // carry them.
        return TryEditPlayback(modId, playbackId, "set-event-parameter", (name, value, ignoreSeekSpeed), (playback, parameter) =>
        {
            if (string.IsNullOrWhiteSpace(parameter.name) || !float.IsFinite(parameter.value))
                throw new ArgumentException("A parameter name and finite value are required.");
            return playback.Instance.setParameterByName(parameter.name, parameter.value, parameter.ignoreSeekSpeed);
        }, out status);
    }

    public static bool TrySetEventAttributes(
        string modId,
        long playbackId,
        AudioAttributes attributes,
        out string status)
    {
        // Refused for instances whose event was not 3D when started. The attributes go through the
        // same unit-vector checks as at start.
        return TryEditPlayback(modId, playbackId, "set-event-attributes", attributes, (playback, value) =>
        {
            if (!playback.Is3D)
                throw new InvalidOperationException("This event is not spatial.");
            return playback.Instance.set3DAttributes(ConvertAttributes(value));
        }, out status);
    }

    public static bool TryGetPlayback(string modId, long playbackId, out AudioPlaybackSnapshot? snapshot, out string status)
    {
        snapshot = null;
        if (!TryBegin("get-event-playback", out status)) return false;
        try
        {
            Playback playback = GetPlayback(modId, playbackId);
            // Reset first so a failed read publishes UNKNOWN. On success the read state is stored
            // and the updated snapshot is returned.
            playback.LastPlaybackState = "UNKNOWN";
            ValidatePlayback(playback, GetSystem());
            Check(playback.Instance.getPlaybackState(out FMOD.Studio.PLAYBACK_STATE state), "Reading event playback state");
            playback.LastPlaybackState = state.ToString();
            snapshot = playback.Snapshot();
            status = "Event playback state retrieved.";
            return true;
        }
        catch (Exception exception)
        {
            _lastError = status = exception.Message;
            return false;
        }
        finally { End(); }
    }

    /// <summary>
    /// Shared path for every change to a live instance: ownership lookup, refusal when release was
    /// submitted or cleanup is pending, handle validation, then the callback's FMOD result through
    /// Check. A failing result reads as the operation name followed by "failed".
    /// </summary>
    private static bool TryEditPlayback<T>(
        string modId,
        long playbackId,
        string operation,
        T value,
        Func<Playback, T, FMOD.RESULT> edit,
        out string status)
    {
        if (!TryBegin(operation, out status)) return false;
        try
        {
            Playback playback = GetPlayback(modId, playbackId);
            if (playback.ReleaseSubmitted || playback.Error.Length > 0)
                throw new InvalidOperationException("This instance needs cleanup. Stop it before starting another instance.");
            ValidatePlayback(playback, GetSystem());
            Check(edit(playback, value), operation);
            status = "Event change submitted to FMOD.";
            return true;
        }
        catch (Exception exception)
        {
            _lastError = status = exception.Message;
            return false;
        }
        finally { End(); }
    }

    /// <summary>
    /// Looks up an event description by GUID in the registration's content bank and builds the
    /// cache on first use. The interop GUID is converted through its string form. TryAdd keeps the
    /// first description if a GUID repeats, and a missing GUID throws.
    /// </summary>
    private static FMOD.Studio.EventDescription FindEvent(Registration registration, Guid requestedId)
    {
        Resource resource = registration.Content!;
        if (resource.Events is null)
        {
            Check(resource.Bank.getEventList(out Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<FMOD.Studio.EventDescription> descriptions), "Enumerating bank events");
            var cache = new Dictionary<Guid, FMOD.Studio.EventDescription>();
            Il2CppSystem.Guid il2cppGuid = default;
            if (descriptions is not null)
                foreach (FMOD.Studio.EventDescription description in descriptions)
                {
                    Check(description.getID(ref il2cppGuid), "Reading event ID");
                    cache.TryAdd(Guid.Parse(il2cppGuid.ToString()), description);
                }
            resource.Events = cache;
        }
        return resource.Events.TryGetValue(requestedId, out FMOD.Studio.EventDescription value)
            ? value
            : throw new InvalidOperationException("The event GUID is not present in this owned bank.");
    }

    /// <summary>
    /// Requires a non-blank mod id, a retained playback with that id and a matching normalized mod
    /// id. All three failures give the same message.
    /// </summary>
    private static Playback GetPlayback(string modId, long id)
    {
        return !string.IsNullOrWhiteSpace(modId) &&
            Playbacks.TryGetValue(id, out Playback? playback) &&
            string.Equals(playback.Registration.ModId, Assets.NormalizeModId(modId), StringComparison.OrdinalIgnoreCase)
            ? playback
            : throw new InvalidOperationException("Playback is not owned by this mod registration.");
    }

    /// <summary>
    /// Sets the playback state to UNKNOWN before throwing when the instance came from another FMOD
    /// system or its handle is gone.
    /// </summary>
    private static void ValidatePlayback(Playback playback, FMOD.Studio.System system)
    {
        if (playback.SystemHandle != system.handle)
        {
            playback.LastPlaybackState = "UNKNOWN";
            throw new InvalidOperationException("The playback belongs to a different FMOD system.");
        }
        if (!playback.Instance.isValid())
        {
            playback.LastPlaybackState = "UNKNOWN";
            throw new InvalidOperationException("The event instance is no longer valid. Stop it to discard the stale registration.");
        }
    }

    private static void StopRegistrationPlaybacks(
        Registration registration,
        FMOD.Studio.System system,
        List<string> errors)
    {
        if (Playbacks.Count == 0) return;
        // ToArray copies the matches because StopPlayback removes entries from Playbacks during
        // the loop. Failures are collected, not thrown.
        foreach (Playback playback in Playbacks.Values.Where(item => ReferenceEquals(item.Registration, registration)).ToArray())
        {
            string cleanup = StopPlayback(playback, system, false);
            if (cleanup.Length > 0) errors.Add("Playback " + playback.Id + ": " + cleanup);
        }
    }

    /// <summary>
    /// Returns an empty string once the playback is gone from Playbacks. A system mismatch returns
    /// an error without calling FMOD, and an already-invalid handle counts as stopped. Stop and
    /// release are tried independently, with release only if not yet submitted, so a retry after a
    /// failed stop does not release twice.
    /// </summary>
    private static string StopPlayback(Playback playback, FMOD.Studio.System system, bool allowFadeout)
    {
        playback.LastPlaybackState = "UNKNOWN";
        try
        {
            if (playback.SystemHandle != system.handle)
                throw new InvalidOperationException("FMOD system changed; refusing to stop a stale instance.");
            if (!playback.Instance.isValid()) { Playbacks.Remove(playback.Id); return ""; }
        }
        catch (Exception exception)
        {
            return playback.Error = exception.Message;
        }
        var errors = new List<string>();
        try
        {
            Check(playback.Instance.stop(allowFadeout ? FMOD.Studio.STOP_MODE.ALLOWFADEOUT : FMOD.Studio.STOP_MODE.IMMEDIATE), "Stopping event instance");
        }
        catch (Exception exception) { errors.Add(exception.Message); }
        if (!playback.ReleaseSubmitted)
        {
            try
            {
                Check(playback.Instance.release(), "Releasing event instance");
                playback.ReleaseSubmitted = true;
            }
            catch (Exception exception) { errors.Add(exception.Message); }
        }
        // Any error keeps the entry with its Error set. That blocks edits and state reads until a
        // later stop succeeds.
        playback.Error = string.Join(" ", errors);
        if (errors.Count == 0) Playbacks.Remove(playback.Id);
        return playback.Error;
    }

    /// <summary>
    /// Same reuse test as GetBankSnapshots, matched by playback id. A rebuilt list is ordered by
    /// id.
    /// </summary>
    private static IReadOnlyList<AudioPlaybackSnapshot> GetPlaybackSnapshots(IReadOnlyList<AudioPlaybackSnapshot> previous)
    {
        if (previous.Count == Playbacks.Count)
        {
            bool same = true;
            for (int index = 0; index < previous.Count; index++)
            {
                AudioPlaybackSnapshot snapshot = previous[index];
                if (!Playbacks.TryGetValue(snapshot.Id, out Playback? playback) ||
                    !ReferenceEquals(snapshot, playback.Snapshot()))
                {
                    same = false;
                    break;
                }
            }
            if (same) return previous;
        }

        return Array.AsReadOnly(Playbacks.Values
            .OrderBy(playback => playback.Id)
            .Select(playback => playback.Snapshot())
            .ToArray());
    }

    /// <summary>
    /// One retained event instance. SystemHandle and Registration tie it to the FMOD system and
    /// bank that created it. StartSubmitted and ReleaseSubmitted record which requests FMOD
    /// accepted.
    /// </summary>
    private sealed class Playback
    {
        internal readonly long Id;
        internal readonly Registration Registration;
        internal readonly string EventId;
        internal readonly nint SystemHandle;
        internal readonly FMOD.Studio.EventInstance Instance;
        internal readonly bool Is3D;
        internal bool StartSubmitted;
        internal bool ReleaseSubmitted;
        private AudioPlaybackSnapshot? _snapshot;
        internal string LastPlaybackState = "UNKNOWN";
        internal string Error = "";
        internal Playback(
            long id,
            Registration registration,
            string eventId,
            nint systemHandle,
            FMOD.Studio.EventInstance instance,
            bool is3D)
        {
            Id = id;
            Registration = registration;
            EventId = eventId;
            SystemHandle = systemHandle;
            Instance = instance;
            Is3D = is3D;
        }

        /// <summary>
        /// Cached like Registration.Snapshot. Only the mutable fields are compared, because the
        /// readonly ones never change.
        /// </summary>
        internal AudioPlaybackSnapshot Snapshot()
        {
            if (_snapshot is null ||
                _snapshot.StartSubmitted != StartSubmitted ||
                _snapshot.ReleaseSubmitted != ReleaseSubmitted ||
                _snapshot.LastPlaybackState != LastPlaybackState ||
                _snapshot.Error != Error)
            {
                _snapshot = new AudioPlaybackSnapshot(
                    Id,
                    Registration.ModId,
                    Registration.Path,
                    EventId,
                    Is3D,
                    StartSubmitted,
                    ReleaseSubmitted,
                    LastPlaybackState,
                    Error);
            }

            return _snapshot;
        }
    }

    /// <summary>
    /// Every component must be finite. Forward and up must be perpendicular unit vectors, within
    /// 0.001 on their squared lengths and their dot product. For example, forward (0,0,1) with up
    /// (0,1,0) gives 1, 1 and 0 and passes, while forward (0,0,2) has a squared length of 4 and is
    /// rejected. Position and velocity only need to be finite.
    /// </summary>
    private static FMOD.ATTRIBUTES_3D ConvertAttributes(AudioAttributes attributes)
    {
        if (attributes is null) throw new ArgumentNullException(nameof(attributes));
        FMOD.VECTOR position = ConvertVector(attributes.Position);
        FMOD.VECTOR velocity = ConvertVector(attributes.Velocity);
        FMOD.VECTOR forward = ConvertVector(attributes.Forward);
        FMOD.VECTOR up = ConvertVector(attributes.Up);
        if (MathF.Abs(Dot(forward, forward) - 1f) > 0.001f ||
            MathF.Abs(Dot(up, up) - 1f) > 0.001f ||
            MathF.Abs(Dot(forward, up)) > 0.001f)
            throw new ArgumentException("Forward and up must be perpendicular unit vectors.", nameof(attributes));
        return new FMOD.ATTRIBUTES_3D { position = position, velocity = velocity, forward = forward, up = up };
    }

    private static FMOD.VECTOR ConvertVector(Vector3 vector)
    {
        if (!float.IsFinite(vector.x) || !float.IsFinite(vector.y) || !float.IsFinite(vector.z))
            throw new ArgumentException("Spatial coordinates must be finite.");
        return new FMOD.VECTOR { x = vector.x, y = vector.y, z = vector.z };
    }

    private static float Dot(FMOD.VECTOR left, FMOD.VECTOR right)
    {
        return left.x * right.x + left.y * right.y + left.z * right.z;
    }

    private static void ValidateVolume(float volume)
    {
        // Zero volume is allowed; NaN, infinities and negatives are not.
        if (!float.IsFinite(volume) || volume < 0f)
            throw new ArgumentOutOfRangeException(nameof(volume), "Volume must be finite and nonnegative.");
    }

    private static void ValidatePitch(float pitch)
    {
        // Unlike volume, zero pitch is rejected.
        if (!float.IsFinite(pitch) || pitch <= 0f)
            throw new ArgumentOutOfRangeException(nameof(pitch), "Pitch must be finite and positive.");
    }

    /// <summary>
    /// Reads one page of an event's static metadata from a loaded bank, without parameter values.
    /// The bank must hold at most MaximumMetadataBankEvents events. The registration is validated
    /// again after the read against a freshly fetched system, so a result is returned only if the
    /// bank is still intact.
    /// </summary>
    public static bool TryGetEventMetadata(
        string modId,
        string relativePath,
        string eventId,
        int parameterOffset,
        int maximumParameters,
        out AudioEventMetadata? snapshot,
        out string status)
    {
        snapshot = null;
        if (!TryBegin("get-event-metadata", out status)) return false;
        try
        {
            ValidateMetadataPage(parameterOffset, maximumParameters);
            if (!Guid.TryParse(eventId, out Guid requestedId))
                throw new ArgumentException("A valid event GUID is required.", nameof(eventId));
            Registration registration = GetBankRegistration(modId, relativePath);
            if (!registration.Loaded)
                throw new InvalidOperationException("Bank metadata is not loaded by Dortelio.");
            FMOD.Studio.System fmodSystem = GetSystem();
            ValidateRegistration(registration, fmodSystem);
            Check(registration.Content!.Bank.getEventCount(out int count), "Reading bank event count");
            if (count < 0 || count > MaximumMetadataBankEvents)
                throw new InvalidOperationException(
                    "Event metadata inspection is unavailable: bank event count " +
                    count + " is outside the supported range 0.." + MaximumMetadataBankEvents + ".");
            FMOD.Studio.EventDescription description = FindEvent(registration, requestedId);
            AudioEventMetadata result = ReadEventMetadata(registration, description, requestedId, null, parameterOffset, maximumParameters);
            ValidateRegistration(registration, GetSystem());
            snapshot = result;
            status = MetadataStatus(result);
            return true;
        }
        catch (Exception exception) { _lastError = status = exception.Message; return false; }
        finally { End(); }
    }

    /// <summary>
    /// Like TryGetEventMetadata, but takes the description from a live instance and includes
    /// current parameter values. Both the registration and the instance are checked before and
    /// after the read, the second time with a fresh system.
    /// </summary>
    public static bool TryGetPlaybackMetadata(
        string modId,
        long playbackId,
        int parameterOffset,
        int maximumParameters,
        out AudioEventMetadata? snapshot,
        out string status)
    {
        snapshot = null;
        if (!TryBegin("get-playback-metadata", out status)) return false;
        try
        {
            ValidateMetadataPage(parameterOffset, maximumParameters);
            Playback playback = GetPlayback(modId, playbackId);
            if (playback.ReleaseSubmitted || playback.Error.Length > 0)
                throw new InvalidOperationException("This instance needs cleanup; parameter values are unavailable.");
            if (!playback.Registration.Loaded)
                throw new InvalidOperationException("Bank metadata is not loaded by Dortelio.");

            FMOD.Studio.System fmodSystem = GetSystem();
            ValidateRegistration(playback.Registration, fmodSystem);
            ValidatePlayback(playback, fmodSystem);
            FMOD.Studio.EventDescription description = default;
            Check(playback.Instance.getDescription(ref description), "Reading playback event description");
            AudioEventMetadata result = ReadEventMetadata(
                playback.Registration,
                description,
                Guid.Parse(playback.EventId),
                playback,
                parameterOffset,
                maximumParameters);
            fmodSystem = GetSystem();
            ValidateRegistration(playback.Registration, fmodSystem);
            ValidatePlayback(playback, fmodSystem);
            snapshot = result;
            status = MetadataStatus(result);
            return true;
        }
        catch (Exception exception) { _lastError = status = exception.Message; return false; }
        finally { End(); }
    }

    /// <summary>
    /// Checks only the caller's numbers. Whether the offset fits the event's parameter count is
    /// checked in ReadEventMetadata.
    /// </summary>
    private static void ValidateMetadataPage(int parameterOffset, int maximumParameters)
    {
        if (parameterOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(parameterOffset), "Parameter offset must be nonnegative.");
        if (maximumParameters < 1 || maximumParameters > MaximumMetadataParametersPerRead)
            throw new ArgumentOutOfRangeException(nameof(maximumParameters),
                "Parameter page size must be between 1 and " +
                MaximumMetadataParametersPerRead + ".");
    }

    /// <summary>
    /// Confirms the description is valid and still has the expected GUID. It then reads the path,
    /// length, spatial and one-shot flags, and one page of parameters. Values are read only when a
    /// playback is given; otherwise each ValueStatus is NOT_REQUESTED.
    /// </summary>
    private static AudioEventMetadata ReadEventMetadata(
        Registration registration,
        FMOD.Studio.EventDescription description,
        Guid expectedId,
        Playback? playback,
        int parameterOffset,
        int maximumParameters)
    {
        if (!description.isValid()) throw new InvalidOperationException("The owned event description is no longer valid.");
        Il2CppSystem.Guid il2cppGuid = default;
        Check(description.getID(ref il2cppGuid), "Reading event ID");
        if (Guid.Parse(il2cppGuid.ToString()) != expectedId)
            throw new InvalidOperationException("The event description no longer matches the owned event.");
        var pathResult = description.getPath(out string path);
        if (pathResult != FMOD.RESULT.OK && pathResult != FMOD.RESULT.ERR_EVENT_NOTFOUND)
            Check(pathResult, "Reading event path");
        Check(description.getLength(out int timelineLength), "Reading event timeline length");
        Check(description.is3D(out bool is3D), "Reading event spatial mode");
        Check(description.isOneshot(out bool isOneShot), "Reading event duration mode");
        Check(description.getParameterDescriptionCount(out int totalParameters), "Reading event parameter count");
        if (totalParameters < 0) throw new InvalidOperationException("FMOD returned a negative event parameter count.");
        // An offset equal to the count is allowed and yields an empty page. Example: 10
        // parameters, offset 8 and page size 5 give min(5, 2) = 2 entries, for indices 8 and 9.
        if (parameterOffset > totalParameters)
            throw new ArgumentOutOfRangeException(nameof(parameterOffset), "Parameter offset exceeds the event parameter count.");
        var parameters = new AudioParameterSnapshot[Math.Min(maximumParameters, totalParameters - parameterOffset)];
        int unavailable = 0;
        // These buffers are reused for every slot. Each value is copied out before the next call
        // overwrites it.
        FMOD.Studio.PARAMETER_DESCRIPTION raw = default;
        float current = default;
        float final = default;
        for (int slot = 0; slot < parameters.Length; slot++)
        {
            int index = parameterOffset + slot;
            Check(description.getParameterDescriptionByIndex(index, ref raw), "Reading event parameter " + index);
            string name = raw.name;
            float? value = null;
            float? finalValue = null;
            string valueStatus = "NOT_REQUESTED";
            if (playback is not null)
            {
                // An invalid handle aborts the whole read. Any other failing result is recorded in
                // ValueStatus and counted as unavailable. An OK result with a non-finite value is
                // counted the same way and reported as NON_FINITE_VALUE.
                var valueResult = playback.Instance.getParameterByID(raw.id, ref current, ref final);
                if (valueResult == FMOD.RESULT.ERR_INVALID_HANDLE)
                    Check(valueResult, "Reading event parameter " + index + " value");
                valueStatus = valueResult.ToString();
                if (valueResult == FMOD.RESULT.OK && float.IsFinite(current) && float.IsFinite(final))
                {
                    value = current;
                    finalValue = final;
                }
                else
                {
                    if (valueResult == FMOD.RESULT.OK) valueStatus = "NON_FINITE_VALUE";
                    unavailable++;
                }
            }
            // The three booleans are decoded from the same flag bits that are also passed through
            // raw.
            parameters[slot] = new AudioParameterSnapshot(index, name, raw.id.data1, raw.id.data2,
                raw.minimum, raw.maximum, raw.defaultvalue, raw.type.ToString(), (uint)raw.flags,
                (raw.flags & FMOD.Studio.PARAMETER_FLAGS.READONLY) != 0,
                (raw.flags & FMOD.Studio.PARAMETER_FLAGS.AUTOMATIC) != 0,
                (raw.flags & FMOD.Studio.PARAMETER_FLAGS.GLOBAL) != 0,
                value,
                finalValue,
                valueStatus);
        }
        // Rechecked after the loop, so a description that became invalid during the reads is not
        // reported.
        if (!description.isValid())
            throw new InvalidOperationException("The owned event description became unavailable during inspection.");
        return new AudioEventMetadata(registration.ModId, registration.Path, expectedId.ToString(),
            pathResult == FMOD.RESULT.OK ? path : "", pathResult.ToString(), playback?.Id ?? 0, timelineLength, is3D, isOneShot,
            parameterOffset, totalParameters, Array.AsReadOnly(parameters), unavailable);
    }

    /// <summary>
    /// Adds notes for a truncated page, a failed path lookup and any unavailable values. PathStatus
    /// holds a result name, so it is compared against the text of OK.
    /// </summary>
    private static string MetadataStatus(AudioEventMetadata snapshot)
    {
        string result = snapshot.Truncated ? "Event metadata retrieved; parameter page is truncated." : "Event metadata retrieved.";
        if (snapshot.PathStatus != FMOD.RESULT.OK.ToString())
            result += " Event path unavailable: " + snapshot.PathStatus + ".";
        if (snapshot.UnavailableValueCount > 0)
            result += " " + snapshot.UnavailableValueCount + " parameter values unavailable; inspect ValueStatus.";
        return result;
    }

    /// <summary>
    /// Reads the playback state and timeline position of a retained instance and classifies the
    /// outcome in readStatus as well as the bool. When TryBegin refuses, readStatus follows its
    /// checks in the same order: not initialized, wrong thread, stopping, then busy.
    /// </summary>
    public static bool TryGetPlaybackState(
        string modId,
        long playbackId,
        out AudioPlaybackStateSnapshot? snapshot,
        out AudioPlaybackReadStatus readStatus,
        out string status)
    {
        snapshot = null;
        if (!TryBegin("get-event-playback-state", out status))
        {
            readStatus = _ownerThreadId == 0
                ? AudioPlaybackReadStatus.NotReady
                : Environment.CurrentManagedThreadId != _ownerThreadId
                    ? AudioPlaybackReadStatus.WrongThread
                    : _stopping
                        ? AudioPlaybackReadStatus.NotReady
                        : AudioPlaybackReadStatus.Busy;
            return false;
        }

        // readStatus is set before each step, so if the step throws the catch keeps that step's
        // category. Lookup gives NotRetained, system and bank checks give NotReady, instance
        // checks give StaleHandle, and the FMOD reads give their mapped result.
        readStatus = AudioPlaybackReadStatus.NotRetained;
        try
        {
            Playback playback = GetPlayback(modId, playbackId);
            playback.LastPlaybackState = "UNKNOWN";
            // A released or failed instance returns false without calling FMOD and gets its own
            // readStatus.
            if (playback.ReleaseSubmitted)
            {
                readStatus = AudioPlaybackReadStatus.ReleaseSubmitted;
                status = "Release was submitted for this playback; live state is unavailable.";
                _lastError = status;
                return false;
            }

            if (playback.Error.Length > 0)
            {
                readStatus = AudioPlaybackReadStatus.CleanupPending;
                status = "This playback needs cleanup; live state is unavailable. " + playback.Error;
                _lastError = status;
                return false;
            }

            readStatus = AudioPlaybackReadStatus.NotReady;
            FMOD.Studio.System fmodSystem = GetSystem();
            readStatus = AudioPlaybackReadStatus.StaleHandle;
            ValidatePlayback(playback, fmodSystem);
            readStatus = AudioPlaybackReadStatus.NotReady;
            if (!playback.Registration.Loaded)
                throw new InvalidOperationException("Bank metadata is not loaded by Dortelio.");
            ValidateRegistration(playback.Registration, fmodSystem);

            readStatus = AudioPlaybackReadStatus.Failed;
            FMOD.RESULT stateResult = playback.Instance.getPlaybackState(out FMOD.Studio.PLAYBACK_STATE state);
            if (stateResult != FMOD.RESULT.OK) readStatus = PlaybackReadFailure(stateResult);
            Check(stateResult, "Reading event playback state");

            // Only handle and initialization failures abort. Any other result from the timeline
            // read is kept as the status, and the position becomes null.
            FMOD.RESULT timelineResult = playback.Instance.getTimelinePosition(out int position);
            if (timelineResult is FMOD.RESULT.ERR_INVALID_HANDLE
                or FMOD.RESULT.ERR_UNINITIALIZED
                or FMOD.RESULT.ERR_STUDIO_UNINITIALIZED)
            {
                readStatus = PlaybackReadFailure(timelineResult);
                Check(timelineResult, "Reading event timeline position");
            }

            readStatus = AudioPlaybackReadStatus.NotReady;
            // Validated again after the reads with a freshly fetched system, so results from a
            // system or bank that changed in the meantime are discarded.
            fmodSystem = GetSystem();
            readStatus = AudioPlaybackReadStatus.StaleHandle;
            ValidatePlayback(playback, fmodSystem);
            readStatus = AudioPlaybackReadStatus.NotReady;
            ValidateRegistration(playback.Registration, fmodSystem);

            readStatus = AudioPlaybackReadStatus.Failed;
            // A successful read with a negative position is reported as NEGATIVE_POSITION and
            // treated as unavailable.
            string timelineStatus = timelineResult == FMOD.RESULT.OK && position < 0
                ? "NEGATIVE_POSITION"
                : timelineResult.ToString();
            int? nullablePosition = timelineResult != FMOD.RESULT.OK || position < 0
                ? null
                : position;
            playback.LastPlaybackState = state.ToString();
            AudioPlaybackStateSnapshot result = new(
                playback.Snapshot(),
                (int)state,
                nullablePosition,
                timelineStatus);
            bool recognized = result.PlaybackState != AudioPlaybackState.Unknown;
            status = "Event playback state retrieved.";
            if (!recognized) status += " Playback state is unrecognized; inspect RawPlaybackState.";
            if (nullablePosition is null) status += " Timeline position unavailable: " + timelineStatus + ".";
            // Partial means the call succeeded but the state was unrecognized or the position is
            // missing. Success requires both to be present.
            readStatus = recognized && nullablePosition is not null
                ? AudioPlaybackReadStatus.Success
                : AudioPlaybackReadStatus.Partial;
            snapshot = result;
            return true;
        }
        catch (Exception exception)
        {
            status = _lastError = exception.Message;
            return false;
        }
        finally { End(); }
    }

    /// <summary>
    /// Maps a failing FMOD result to a read status. An invalid handle gives StaleHandle, the
    /// not-ready and uninitialized results give NotReady, and anything else gives Failed.
    /// </summary>
    private static AudioPlaybackReadStatus PlaybackReadFailure(FMOD.RESULT result)
    {
        return result switch
        {
            FMOD.RESULT.ERR_INVALID_HANDLE => AudioPlaybackReadStatus.StaleHandle,
            FMOD.RESULT.ERR_NOTREADY or
            FMOD.RESULT.ERR_UNINITIALIZED or
            FMOD.RESULT.ERR_STUDIO_UNINITIALIZED => AudioPlaybackReadStatus.NotReady,
            _ => AudioPlaybackReadStatus.Failed
        };
    }
}
