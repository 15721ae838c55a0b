/*
 * Keeps a case-insensitive registry of menu providers. Each trimmed id maps to the live provider
 * instance and to an immutable metadata snapshot captured from it. Every change to the registry
 * happens under SyncRoot, clears the cached sorted list and republishes a state object through
 * Modding.SetService. Content, command, settings and input requests look up the instance and
 * snapshot together, run provider code outside the lock, then use IsCurrentRegistration to confirm
 * that the same pair is still registered before returning anything, so results from a replaced or
 * removed provider are thrown away. The snapshot and result classes at the end turn blank or null
 * text into fixed defaults.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RedLoader;

namespace Dortelio.Loader;

public static class MenuRegistry
{
    /// <summary>
    /// Key for the published registry state in Modding.SetService; it is also copied into that
    /// state object.
    /// </summary>
    public const string ServiceKey = "solmerel.loader.menu";
    /// <summary>
    /// Guards Providers, ProviderInstances, ContentRevisions, _snapshot and _contentRevision.
    /// ReportedSettingFailures is guarded separately by locking on itself.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Metadata snapshot per trimmed provider id. Keys compare ignoring case, so "Demo" and "demo"
    /// are the same registration.
    /// </summary>
    private static readonly Dictionary<string, MenuProviderSnapshot> Providers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Live provider instance per id, kept in step with Providers. Both dictionaries are always
    /// written and removed together.
    /// </summary>
    private static readonly Dictionary<string, IMenuProvider> ProviderInstances = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last revision stamped by NotifyContentChanged for each id; an id with no entry reads as
    /// revision 0.
    /// </summary>
    private static readonly Dictionary<string, long> ContentRevisions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Provider ids whose settings failure has already been logged. Entries are only ever added, so
    /// each id is warned about at most once.
    /// </summary>
    private static readonly HashSet<string> ReportedSettingFailures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cached sorted provider list; null means stale. Every mutation sets it to null, and
    /// SnapshotNoLock rebuilds it on the next read.
    /// </summary>
    private static IReadOnlyList<MenuProviderSnapshot>? _snapshot;
    /// <summary>
    /// One counter shared by all providers, so revisions are unique and increasing across ids. For
    /// example, notifying A, then B, then A stamps 1, 2 and 3.
    /// </summary>
    private static long _contentRevision;

    /// <summary>
    /// Raised after a successful register or update. It is not raised by unregister,
    /// InitializeDefaults or RefreshAfterCommand.
    /// </summary>
    public static event Action<MenuProviderSnapshot>? ProviderChanged;

    /// <summary>
    /// Resets the registry to the built-in tabs only, dropping every mod-registered provider and
    /// content revision. No ProviderChanged event is raised.
    /// </summary>
    internal static void InitializeDefaults()
    {
        lock (SyncRoot)
        {
            Providers.Clear();
            ProviderInstances.Clear();
            ContentRevisions.Clear();
            _snapshot = null;
            // Priority sets display order, lowest first: All Mods (100) comes before Mod Config
            // (300), which comes before Credits (900).
            RegisterBuiltInNoLock("solmerel.menu.mods.all", "All Mods", "tab", 100, "Show detected Dortelio-native and compatibility mods. Libraries are shown in their own tab.");
            RegisterBuiltInNoLock("solmerel.menu.mods.solmerel", "Dortelio", "tab", 110, "Show Dortelio-native mod packages from the Dortelio/Mods folder.");
            RegisterBuiltInNoLock("solmerel.menu.mods.redloader", "RedLoader", "tab", 120, "Show legacy RedLoader-style mods hosted through the Dortelio compatibility shim.");
            RegisterBuiltInNoLock("solmerel.menu.mods.libraries", "Libraries", "tab", 130, "Show SDK/runtime helper libraries and dependency assemblies.");
            RegisterBuiltInNoLock("solmerel.menu.mods.bepinex", "BepInEx", "tab", 150, "Show legacy BepInEx plugin assemblies visible to the Dortelio compatibility shim.");
            RegisterBuiltInNoLock("solmerel.menu.mods.issues", "Issues", "tab", 170, "Show mods and libraries with warnings, missing files, or duplicate identifiers.");
            RegisterBuiltInNoLock("solmerel.menu.mods.extensions", "Ext", "tab", 190, "Show menu, settings, status, and action providers registered by mods and tools.");
            RegisterBuiltInNoLock("solmerel.menu.mods.credits", "Credits", "credits", 900, "Show Dortelio Loader, upstream runtime, and mod author credits.");
            RegisterBuiltInNoLock("solmerel.menu.mods.config", "Mod Config", "settings", 300, "Edit detected mod configuration files through friendly or raw text modes.");
            RegisterBuiltInNoLock("solmerel.menu.runtime.chainloader", "Chainloader", "status", 690, "Show Dortelio bootstrap, preloader, and chainloader ownership state.");
            RegisterBuiltInNoLock("solmerel.menu.protectedRuntime", "Protected Runtime", "status", 700, "Show disclosed protected-server and loader capability status when available.");
            PublishServiceNoLock();
        }
    }

    /// <summary>
    /// Returns the cached read-only list. The same instance is returned until the next mutation
    /// invalidates it.
    /// </summary>
    public static IReadOnlyList<MenuProviderSnapshot> Snapshot()
    {
        lock (SyncRoot) return SnapshotNoLock();
    }

    /// <summary>
    /// Adds a new provider only. Metadata is captured before taking the lock so provider getters
    /// never run while SyncRoot is held. Fails if capture throws or the id is blank.
    /// </summary>
    public static bool TryRegisterProvider(IMenuProvider provider)
    {
        var snapshot = CaptureProvider(provider, builtIn: false);
        if (snapshot is null) return false;
        Action<MenuProviderSnapshot>? changed;
        lock (SyncRoot)
        {
            // Any existing id blocks registration, built-in or not; use RegisterOrUpdateProvider
            // to replace one.
            if (Providers.ContainsKey(snapshot.Id)) return false;
            Providers[snapshot.Id] = snapshot;
            ProviderInstances[snapshot.Id] = provider;
            _snapshot = null;
            PublishServiceNoLock();
            // Copies the subscriber list inside the lock, so dispatch uses the handlers present at
            // the moment of registration.
            changed = ProviderChanged;
        }
        // Handlers run after the lock is released, so subscriber code does not block other
        // registry callers.
        DispatchProviderChanged(snapshot, provider, changed);
        return true;
    }

    /// <summary>
    /// Adds the provider or replaces a non-built-in provider with the same id. Built-in entries are
    /// refused.
    /// </summary>
    public static bool RegisterOrUpdateProvider(IMenuProvider provider)
    {
        return RegisterOrUpdateProvider(provider, allowBuiltInReplacement: false, builtIn: false);
    }

    /// <summary>
    /// May replace built-in entries. The new snapshot is marked built-in, so TryUnregisterProvider
    /// cannot remove it afterwards.
    /// </summary>
    internal static bool RegisterOrUpdateBuiltInProvider(IMenuProvider provider)
    {
        return RegisterOrUpdateProvider(provider, allowBuiltInReplacement: true, builtIn: true);
    }

    private static bool RegisterOrUpdateProvider(IMenuProvider provider, bool allowBuiltInReplacement, bool builtIn)
    {
        var snapshot = CaptureProvider(provider, builtIn);
        if (snapshot is null) return false;
        Action<MenuProviderSnapshot>? changed;
        lock (SyncRoot)
        {
            // Replacing a built-in entry requires allowBuiltInReplacement; a new id or a
            // non-built-in entry is always overwritten.
            if (Providers.TryGetValue(snapshot.Id, out var existing)
                && existing.BuiltIn && !allowBuiltInReplacement) return false;
            // ContentRevisions is left untouched, so an updated provider keeps its previous
            // revision number.
            Providers[snapshot.Id] = snapshot;
            ProviderInstances[snapshot.Id] = provider;
            _snapshot = null;
            PublishServiceNoLock();
            changed = ProviderChanged;
        }
        DispatchProviderChanged(snapshot, provider, changed);
        return true;
    }

    /// <summary>
    /// Removes whatever non-built-in provider currently holds the id, regardless of which instance
    /// it is.
    /// </summary>
    public static bool TryUnregisterProvider(string id)
    {
        return TryUnregisterProviderCore(id, null);
    }

    /// <summary>
    /// Removes the provider only if the registered instance is exactly this object. A null
    /// expectedProvider returns false instead of falling through to the unconditional removal.
    /// </summary>
    public static bool TryUnregisterProvider(string id, IMenuProvider expectedProvider)
    {
        return expectedProvider is not null && TryUnregisterProviderCore(id, expectedProvider);
    }

    private static bool TryUnregisterProviderCore(string id, IMenuProvider? expectedProvider)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        id = id.Trim();
        lock (SyncRoot)
        {
            // Unknown ids and built-in entries cannot be removed.
            if (!Providers.TryGetValue(id, out var existing) || existing.BuiltIn) return false;
            if (expectedProvider is not null
                && (!ProviderInstances.TryGetValue(id, out var current) || !ReferenceEquals(current, expectedProvider)))
                return false;
            Providers.Remove(id);
            ProviderInstances.Remove(id);
            // Dropping the revision makes GetContentRevision return 0 for this id until it is
            // notified again.
            ContentRevisions.Remove(id);
            _snapshot = null;
            PublishServiceNoLock();
            return true;
        }
    }

    /// <summary>
    /// Stamps a new global revision on a registered provider. Unknown or blank ids return false and
    /// leave the counter unchanged.
    /// </summary>
    public static bool NotifyContentChanged(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId)) return false;
        var id = providerId.Trim();
        lock (SyncRoot)
        {
            if (!Providers.ContainsKey(id)) return false;
            // Pre-increment means the first stamp is 1, so 0 stays reserved for "never notified".
            ContentRevisions[id] = ++_contentRevision;
            return true;
        }
    }

    /// <summary>
    /// Returns 0 for a blank id, an unknown id, or an id that has never been notified.
    /// </summary>
    internal static long GetContentRevision(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId)) return 0;
        lock (SyncRoot)
        {
            return ContentRevisions.TryGetValue(providerId.Trim(), out var revision) ? revision : 0;
        }
    }

    /// <summary>
    /// Calls CreateContent outside the lock, then discards the result if the provider was replaced
    /// or removed while it ran. Exceptions are logged and reported as false.
    /// </summary>
    public static bool TryGetProviderContent(string id, out MenuContentSnapshot? content)
    {
        content = null;
        if (string.IsNullOrWhiteSpace(id)) return false;
        if (!TryGetRegistration(id, out var provider, out var registered)
            || provider is not IMenuContentProvider contentProvider)
            return false;
        try
        {
            var snapshot = contentProvider.CreateContent();
            if (!IsCurrentRegistration(registered, provider)) return false;
            content = snapshot;
            return snapshot is not null;
        }
        catch (Exception error)
        {
            ReportProviderFailure("content", id, error);
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the command list from live provider metadata instead of the stored snapshot, so the
    /// title and subtitle reflect the provider's current values.
    /// </summary>
    public static bool TryGetProviderCommands(string id, out CommandProviderSnapshot? commands)
    {
        commands = null;
        if (string.IsNullOrWhiteSpace(id)) return false;
        if (!TryGetRegistration(id, out var provider, out var registered)
            || provider is not ICommandProvider commandProvider)
            return false;
        try
        {
            // TryGetRegistration returned true, so both registered and provider are non-null here.
            var metadata = CaptureProvider(provider, registered!.BuiltIn);
            // Keep downstream command ownership constrained to the executable provider's id.
            if (metadata is null
                || !string.Equals(metadata.Id, registered.Id, StringComparison.OrdinalIgnoreCase)
                || !IsCurrentRegistration(registered, provider))
                return false;
            // FromProvider catches GetCommands failures itself and returns null, which makes this
            // method return false.
            var snapshot = CommandProviderSnapshot.FromProvider(metadata, commandProvider);
            // Checked again because GetCommands ran provider code that could have replaced or
            // removed the registration.
            if (!IsCurrentRegistration(registered, provider)) return false;
            commands = snapshot;
            return snapshot is not null;
        }
        catch (Exception error)
        {
            ReportProviderFailure("commands", id, error);
            return false;
        }
    }

    /// <summary>
    /// True only for registered providers implementing IConsoleCommandProvider; plain command
    /// providers reject arguments.
    /// </summary>
    internal static bool AcceptsArguments(string providerId)
    {
        return TryGetRegistration(providerId, out var provider, out _)
            && provider is IConsoleCommandProvider;
    }

    /// <summary>
    /// Public entry point that builds a CommandInvocation with origin OtherMod, an empty string and
    /// false.
    /// </summary>
    public static bool TryInvokeProviderCommand(string providerId, string commandId, out CommandResultSnapshot? result)
    {
        return TryInvokeProviderCommand(providerId, commandId,
            new CommandInvocation(CommandOrigin.OtherMod, "", false), out result);
    }

    internal static bool TryInvokeProviderCommand(string providerId,
        string commandId, CommandInvocation invocation, out CommandResultSnapshot? result)
    {
        result = null;
        // Both ids are required; a failure result is always set on this path.
        if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(commandId))
        {
            result = CommandResultSnapshot.Failure("Command provider id and command id are required.");
            return false;
        }
        // The return value is not needed: when the id is not found, provider is null and the type
        // check below fails.
        TryGetRegistration(providerId, out var provider, out var registered);
        if (provider is not ICommandProvider commandProvider)
        {
            result = CommandResultSnapshot.Failure("Provider does not expose commands.");
            return false;
        }
        try
        {
            // Enabled is read from the live instance, so a provider that has disabled itself since
            // registration cannot run commands.
            if (!provider!.Enabled || !IsCurrentRegistration(registered, provider))
            {
                result = CommandResultSnapshot.Failure("Provider is no longer available.");
                return false;
            }
            IConsoleCommandProvider? consoleProvider = commandProvider as IConsoleCommandProvider;
            // Providers without console support accept only invocations with no arguments.
            if (consoleProvider is null && invocation.Arguments.Length > 0)
            {
                result = CommandResultSnapshot.Failure(
                    "This command does not take arguments.");
                return false;
            }
            // Looks up the confirmation flag from a fresh GetCommands call, matching the trimmed
            // command id ignoring case.
            if (!invocation.Confirmed && RequiresConfirmation(commandProvider, commandId.Trim()))
            {
                result = CommandResultSnapshot.Failure("This command requires explicit confirmation.");
                return false;
            }
            // Console providers receive the full invocation; plain command providers receive only
            // the command id.
            var invoked = consoleProvider is null
                ? commandProvider.TryInvokeCommand(commandId.Trim(), out result)
                : consoleProvider.TryInvokeCommand(commandId.Trim(), invocation, out result);
            if (!invoked)
            {
                // A false return never carries a success result. For example, false with
                // Success("done") becomes Failure("done"), and false with null becomes
                // Failure("Command was not invoked.").
                if (result is null || result.Succeeded)
                    result = CommandResultSnapshot.Failure(result?.Detail ?? "Command was not invoked.");
                return false;
            }
            // A true return with no result counts as success.
            result ??= CommandResultSnapshot.Success("Command invoked.");
            // Metadata is refreshed because a command may have changed the provider's name, state
            // or enabled flag.
            RefreshAfterCommand(provider, registered);
            // The provider's own result decides: a true return with a Failure result still returns
            // false, after the refresh above.
            return result.Succeeded;
        }
        catch (Exception error)
        {
            // The exception message goes into the result, and the full exception is logged under
            // "providerId/commandId".
            result = CommandResultSnapshot.Failure("Command failed: " + error.Message);
            ReportProviderFailure("command", providerId + "/" + commandId, error);
            return false;
        }
    }

    /// <summary>
    /// Tolerates a null command list and null entries; a command id that is not found does not
    /// require confirmation.
    /// </summary>
    private static bool RequiresConfirmation(ICommandProvider provider, string commandId)
    {
        var commands = provider.GetCommands();
        return commands is not null && commands.Any(command =>
            command is not null && command.RequiresConfirmation
            && string.Equals(command.Id, commandId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the same state object that PublishServiceNoLock publishes, under the lock.
    /// </summary>
    internal static object? CreateState()
    {
        lock (SyncRoot) return CreateStateNoLock();
    }

    /// <summary>
    /// Metadata getters are provider code and may throw. The failure is logged under "registration"
    /// because the id itself may be what failed to read.
    /// </summary>
    private static MenuProviderSnapshot? CaptureProvider(IMenuProvider provider, bool builtIn)
    {
        try { return MenuProviderSnapshot.FromProvider(provider, builtIn); }
        catch (Exception error)
        {
            ReportProviderFailure("metadata", "registration", error);
            return null;
        }
    }

    /// <summary>
    /// Reads the instance and the snapshot under one lock so the pair is consistent. Returns true
    /// only when both exist.
    /// </summary>
    private static bool TryGetRegistration(
        string id,
        out IMenuProvider? provider,
        out MenuProviderSnapshot? registered)
    {
        lock (SyncRoot)
        {
            var key = id.Trim();
            ProviderInstances.TryGetValue(key, out provider);
            Providers.TryGetValue(key, out registered);
            return provider is not null && registered is not null;
        }
    }

    /// <summary>
    /// Requires both the snapshot and the instance to still be the exact registered objects. A
    /// snapshot taken before RefreshAfterCommand replaced it therefore counts as stale, even for
    /// the same provider.
    /// </summary>
    private static bool IsCurrentRegistration(MenuProviderSnapshot? registered, IMenuProvider provider)
    {
        lock (SyncRoot)
        {
            return registered is not null
                && Providers.TryGetValue(registered.Id, out var current)
                && ReferenceEquals(current, registered)
                && ProviderInstances.TryGetValue(registered.Id, out var currentProvider)
                && ReferenceEquals(currentProvider, provider);
        }
    }

    /// <summary>
    /// Re-captures metadata after a command. Capture runs outside the lock, and the registration is
    /// checked both before and after it. No ProviderChanged event is raised.
    /// </summary>
    private static void RefreshAfterCommand(IMenuProvider provider, MenuProviderSnapshot? registered)
    {
        if (!IsCurrentRegistration(registered, provider)) return;
        var refreshed = CaptureProvider(provider, registered!.BuiltIn);
        // Refreshed metadata must preserve the registry owner contract.
        if (refreshed is null
            || !string.Equals(refreshed.Id, registered.Id, StringComparison.OrdinalIgnoreCase)) return;
        lock (SyncRoot)
        {
            if (!IsCurrentRegistration(registered, provider)) return;
            // Only the snapshot changes; ProviderInstances already holds this same instance.
            Providers[registered.Id] = refreshed;
            _snapshot = null;
            PublishServiceNoLock();
        }
    }

    /// <summary>
    /// Logging failures are swallowed so that error reporting never throws into callers. A null
    /// LogSource skips logging.
    /// </summary>
    internal static void ReportProviderFailure(string operation, string id, Exception error)
    {
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning($"Dortelio menu provider {operation} failed for '{id}': {error}");
        }
        catch { }
    }

    /// <summary>
    /// The caller must hold SyncRoot. The descriptor serves both as the metadata source and as the
    /// stored instance.
    /// </summary>
    private static void RegisterBuiltInNoLock(
        string id,
        string displayName,
        string kind,
        int priority,
        string description)
    {
        var descriptor = new MenuProviderDescriptor(
            id, displayName, kind, priority, "Dortelio Loader", description,
            requiresAuthorization: false, enabled: true);
        var snapshot = MenuProviderSnapshot.FromProvider(descriptor, builtIn: true);
        // FromProvider returns null only for a blank id, which none of the built-in ids are.
        if (snapshot is not null)
        {
            Providers[snapshot.Id] = snapshot;
            ProviderInstances[snapshot.Id] = descriptor;
        }
    }

    /// <summary>
    /// The published state is SchemaVersion 1 with provider counts and the sorted list. Caller must
    /// hold SyncRoot.
    /// </summary>
    private static object CreateStateNoLock()
    {
        return new
        {
            SchemaVersion = 1,
            ServiceKey,
            ProviderCount = Providers.Count,
            CommandProviderCount = Providers.Values.Count(provider => provider.HasCommands),
            Providers = SnapshotNoLock()
        };
    }

    /// <summary>
    /// Sorts by priority ascending, then display name ignoring case, then id. For example, two
    /// providers at priority 100 named "beta" and "Alpha" list Alpha first.
    /// </summary>
    private static IReadOnlyList<MenuProviderSnapshot> SnapshotNoLock()
    {
        _snapshot ??= Array.AsReadOnly(Providers.Values
            .OrderBy(provider => provider.Priority)
            .ThenBy(provider => provider.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(provider => provider.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray());
        return _snapshot;
    }

    /// <summary>
    /// Called after every mutation while still inside the lock, so the published state matches the
    /// dictionaries.
    /// </summary>
    private static void PublishServiceNoLock()
    {
        Modding.SetService(ServiceKey, CreateStateNoLock()!);
    }

    /// <summary>
    /// Invokes each handler separately so that one throwing subscriber does not stop the rest; each
    /// exception is logged under the provider id.
    /// </summary>
    private static void DispatchProviderChanged(
        MenuProviderSnapshot snapshot,
        IMenuProvider provider,
        Action<MenuProviderSnapshot>? handlers)
    {
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Action<MenuProviderSnapshot>>())
        {
            // Stops the remaining handlers once the registration has been replaced or removed, so
            // they never see a superseded snapshot.
            if (!IsCurrentRegistration(snapshot, provider)) return;
            try { handler(snapshot); }
            catch (Exception error) { ReportProviderFailure("event subscriber", snapshot.Id, error); }
        }
    }

    /// <summary>
    /// Like TryGetProviderContent, but provider exceptions are swallowed without logging.
    /// </summary>
    public static bool TryGetProviderInputs(string providerId, out MenuInputSnapshot? inputs)
    {
        inputs = null;
        if (string.IsNullOrWhiteSpace(providerId)) return false;
        if (!TryGetRegistration(providerId, out var provider, out var registered)
            || provider is not IMenuInputProvider inputProvider) return false;
        try
        {
            var snapshot = inputProvider.GetInputs();
            if (!IsCurrentRegistration(registered, provider)) return false;
            inputs = snapshot;
            return snapshot is not null;
        }
        catch { return false; }
    }

    /// <summary>
    /// The result starts as a failure, so every early false return carries a message.
    /// </summary>
    public static bool TrySetProviderInput(string providerId, Guid scope, string fieldId,
        string value, out CommandResultSnapshot? result)
    {
        result = CommandResultSnapshot.Failure("This form is no longer available.");
        if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(fieldId)
            || value is null || scope == Guid.Empty) return false;
        if (!TryGetRegistration(providerId, out var provider, out var registered)
            || provider is not IMenuInputProvider inputProvider) return false;
        try
        {
            var current = inputProvider.GetInputs();
            // The scope must match the provider's current form, so edits aimed at an older form
            // are rejected.
            if (!provider.Enabled || current is null || current.Scope != scope
                || !IsCurrentRegistration(registered, provider)) return false;
            // Field ids match ordinally (case-sensitively), unlike provider ids.
            var field = current.Fields.FirstOrDefault(item =>
                string.Equals(item.Id, fieldId, StringComparison.Ordinal));
            // Length is checked before the provider sees the value. With MaximumLength 10, an
            // 11-character value is rejected.
            if (field is null || !field.Enabled || value.Length > field.MaximumLength) return false;
            var changed = inputProvider.TrySetInput(scope, fieldId, value, out result);
            // The same normalization as for commands: no result, or a success result alongside a
            // false return, is replaced with a consistent message.
            if (result is null || (!changed && result.Succeeded))
                result = changed ? CommandResultSnapshot.Success("Draft updated.")
                    : CommandResultSnapshot.Failure("The draft was not changed.");
            return changed && result.Succeeded;
        }
        catch
        {
            result = CommandResultSnapshot.Failure("The draft could not be updated.");
            return false;
        }
    }

    /// <summary>
    /// The provider's console prefix, or null when the provider is missing or
    /// does not expose a valid one. Exceptions are contained because the prefix
    /// is provider-implemented.
    /// </summary>
    internal static string? GetConsolePrefix(string providerId)
    {
        if (!TryGetRegistration(providerId, out var provider, out _)
            || provider is not IConsoleCommandProvider consoleProvider)
            return null;
        try
        {
            var prefix = consoleProvider.ConsolePrefix;
            const string PrefixCharacters =
                "abcdefghijklmnopqrstuvwxyz0123456789_-";
            // Only 1 to 32 characters from lowercase a–z, digits, underscore and hyphen are
            // accepted. "my_mod" is returned, while "MyMod" or a 33-character prefix gives null.
            return prefix is not null
                && prefix.Length is > 0 and <= 32
                && prefix.All(character => PrefixCharacters.IndexOf(character) >= 0)
                    ? prefix
                    : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the provider's settings snapshot, discarded if the registration changed while
    /// GetSettings ran.
    /// </summary>
    public static bool TryGetProviderSettings(string id, out MenuSettingsSnapshot? snapshot)
    {
        snapshot = null;
        if (string.IsNullOrWhiteSpace(id)) return false;
        if (!TryGetRegistration(id, out var provider, out var registered)
            || provider is not IMenuSettingsProvider settingsProvider) return false;
        try
        {
            var current = settingsProvider.GetSettings();
            if (!IsCurrentRegistration(registered, provider)) return false;
            snapshot = current;
            return current is not null;
        }
        catch (Exception error)
        {
            // Report once per provider id so repeated reads do not spam the log.
            bool firstFailure;
            // Locks the set itself rather than SyncRoot; Add returns false for an id that was
            // already reported.
            lock (ReportedSettingFailures) firstFailure = ReportedSettingFailures.Add(id);
            if (firstFailure)
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Menu provider '" + id + "' could not build its settings (" + error.GetType().Name + "); its settings section is hidden.");
            return false;
        }
    }

    public static bool TrySetProviderSetting(string providerId, Guid scope, string key, string value, out CommandResultSnapshot? result)
    {
        return TrySetProviderSetting(providerId, scope, key, value,
            CommandOrigin.OtherMod, out result);
    }

    /// <summary>
    /// Internal overload that passes the caller's origin through to the provider; the public
    /// overload uses OtherMod.
    /// </summary>
    internal static bool TrySetProviderSetting(string providerId,
        Guid scope, string key, string value, CommandOrigin origin,
        out CommandResultSnapshot? result)
    {
        result = CommandResultSnapshot.Failure("This setting is no longer available.");
        if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(key)
            || value is null || scope == Guid.Empty) return false;
        if (!TryGetRegistration(providerId, out var provider, out var registered)
            || provider is not IMenuSettingsProvider settingsProvider) return false;
        try
        {
            var current = settingsProvider.GetSettings();
            // The scope must match the current settings snapshot, and the provider must still be
            // enabled and registered.
            if (!provider.Enabled || current is null || current.Scope != scope
                || !IsCurrentRegistration(registered, provider)) return false;
            // Setting keys match ordinally (case-sensitively).
            var setting = current.Settings.FirstOrDefault(item =>
                string.Equals(item.Key, key, StringComparison.Ordinal));
            // Missing or read-only settings fail with the preset "no longer available" result.
            if (setting is null || !setting.CanEdit) return false;
            // The value is validated against a freshly read snapshot of the
            // provider before the provider's own TrySetSetting callback runs.
            if (!setting.Accepts(value))
            {
                result = CommandResultSnapshot.Failure("That value is not valid for this setting.");
                return false;
            }
            // The provider may overwrite result; the normalization below fills in or corrects it.
            var changed = settingsProvider.TrySetSetting(scope, key, value, origin, out result);
            if (result is null || (!changed && result.Succeeded))
                result = changed ? CommandResultSnapshot.Success("Setting applied.")
                    : CommandResultSnapshot.Failure("The setting was not changed.");
            return changed && result.Succeeded;
        }
        catch
        {
            result = CommandResultSnapshot.Failure("The setting could not be updated.");
            return false;
        }
    }
}

/// <summary>
/// Optional presentation data for providers. The default members return null, and FromProvider
/// turns blank values into null.
/// </summary>
public interface IMenuProviderPresentation : IMenuProvider
{
    string? OwnerModId { get => null; }
    string? Group { get => null; }
}

/// <summary>
/// Fixed-value provider used for the built-in tabs; OwnerModId and Group can be set through init.
/// </summary>
public sealed class MenuProviderDescriptor : IMenuProviderPresentation
{
    public MenuProviderDescriptor(string id, string displayName, string kind, int priority,
        string source, string description, bool requiresAuthorization, bool enabled)
    {
        Id = id; DisplayName = displayName; Kind = kind; Priority = priority;
        Source = source; Description = description;
        RequiresAuthorization = requiresAuthorization; Enabled = enabled;
    }
    public string Id { get; }
    public string DisplayName { get; }
    public string Kind { get; }
    public int Priority { get; }
    public string Source { get; }
    public string Description { get; }
    public bool RequiresAuthorization { get; }
    public bool Enabled { get; }
    public string? OwnerModId { get; init; }
    public string? Group { get; init; }
}

/// <summary>
/// Immutable capture of a provider's metadata and capability flags, created only through
/// FromProvider.
/// </summary>
public sealed class MenuProviderSnapshot
{
    private MenuProviderSnapshot(
        string id,
        string displayName,
        string kind,
        int priority,
        string source,
        string description,
        bool requiresAuthorization,
        bool enabled,
        bool hasContent,
        bool hasCommands,
        bool hasSettings,
        bool hasInputs,
        bool builtIn,
        string? ownerModId,
        string? group,
        string updatedUtc)
    {
        Id = id;
        DisplayName = displayName;
        Kind = kind;
        Priority = priority;
        Source = source;
        Description = description;
        RequiresAuthorization = requiresAuthorization;
        Enabled = enabled;
        HasContent = hasContent;
        HasCommands = hasCommands;
        HasSettings = hasSettings;
        HasInputs = hasInputs;
        BuiltIn = builtIn;
        OwnerModId = ownerModId;
        Group = group;
        UpdatedUtc = updatedUtc;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Kind { get; }
    public int Priority { get; }
    public string Source { get; }
    public string Description { get; }
    public bool RequiresAuthorization { get; }
    public bool Enabled { get; }
    public bool HasContent { get; }
    public bool HasCommands { get; }
    public bool HasSettings { get; }
    public bool HasInputs { get; }
    public bool BuiltIn { get; }
    public string? OwnerModId { get; }
    public string? Group { get; }
    public string UpdatedUtc { get; }

    /// <summary>
    /// Reads each provider getter once. For example, an id of " demo " with a blank name, kind and
    /// source gives Id "demo", DisplayName "demo", Kind "tab" and Source "Unknown". Description is
    /// kept untrimmed, with null turned into "".
    /// </summary>
    internal static MenuProviderSnapshot? FromProvider(IMenuProvider? provider, bool builtIn)
    {
        if (provider is null) return null;
        var id = provider.Id;
        if (string.IsNullOrWhiteSpace(id)) return null;
        id = id.Trim();
        var displayName = provider.DisplayName;
        var kind = provider.Kind;
        var source = provider.Source;
        var presentation = provider as IMenuProviderPresentation;
        return new MenuProviderSnapshot(
            id,
            string.IsNullOrWhiteSpace(displayName) ? id : displayName.Trim(),
            string.IsNullOrWhiteSpace(kind) ? "tab" : kind.Trim(),
            provider.Priority,
            string.IsNullOrWhiteSpace(source) ? "Unknown" : source.Trim(),
            provider.Description ?? "",
            provider.RequiresAuthorization,
            provider.Enabled,
            provider is IMenuContentProvider,
            provider is ICommandProvider,
            provider is IMenuSettingsProvider,
            provider is IMenuInputProvider,
            builtIn,
            OptionalText(presentation?.OwnerModId),
            OptionalText(presentation?.Group),
            DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Trims text, turning null or whitespace-only values into null.
    /// </summary>
    private static string? OptionalText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

/// <summary>
/// The command list for one provider, headed by the provider's display name and description.
/// </summary>
public sealed class CommandProviderSnapshot
{
    private CommandProviderSnapshot(
        string providerId,
        string title,
        string subtitle,
        CommandSnapshot[] commands,
        string updatedUtc)
    {
        ProviderId = providerId;
        // A blank title falls back to the provider id.
        Title = string.IsNullOrWhiteSpace(title) ? providerId : title;
        Subtitle = subtitle ?? "";
        Commands = Array.AsReadOnly(commands ?? Array.Empty<CommandSnapshot>());
        UpdatedUtc = updatedUtc;
    }

    public string ProviderId { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public IReadOnlyList<CommandSnapshot> Commands { get; }
    public string UpdatedUtc { get; }

    /// <summary>
    /// Null command entries are dropped, and a null list becomes an empty one.
    /// </summary>
    internal static CommandProviderSnapshot? FromProvider(
        MenuProviderSnapshot? provider,
        ICommandProvider? commandProvider)
    {
        if (provider is null || commandProvider is null) return null;
        CommandSnapshot[] commands;
        try
        {
            commands = (commandProvider.GetCommands() ?? Array.Empty<CommandSnapshot>())
                .Where(command => command is not null)
                .ToArray();
        }
        catch (Exception error)
        {
            // Surface provider faults through RuntimeEntryPoint.LogSource (a null
            // source is a no-op), matching the reporting policy of the methods above.
            MenuRegistry.ReportProviderFailure("command snapshot", provider.Id, error);
            return null;
        }
        return new CommandProviderSnapshot(
            provider.Id,
            provider.DisplayName,
            provider.Description,
            commands,
            DateTimeOffset.UtcNow.ToString("O"));
    }
}

/// <summary>
/// A blank id becomes "command", and a blank display name falls back to the id.
/// </summary>
public sealed class CommandSnapshot
{
    public CommandSnapshot(
        string id,
        string displayName,
        string description,
        string status,
        bool enabled,
        bool requiresConfirmation)
    {
        Id = string.IsNullOrWhiteSpace(id) ? "command" : id.Trim();
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? Id : displayName.Trim();
        Description = description ?? "";
        Status = status ?? "";
        Enabled = enabled;
        RequiresConfirmation = requiresConfirmation;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public string Status { get; }
    public bool Enabled { get; }
    public bool RequiresConfirmation { get; }
}

/// <summary>
/// Result of a command, input or setting change. It is created only through Success and Failure,
/// which pass READY or FAILED as the status.
/// </summary>
public sealed class CommandResultSnapshot
{
    private CommandResultSnapshot(bool succeeded, string status, string detail, string updatedUtc)
    {
        Succeeded = succeeded;
        Status = string.IsNullOrWhiteSpace(status) ? (succeeded ? "READY" : "FAILED") : status;
        Detail = detail ?? "";
        UpdatedUtc = updatedUtc;
    }

    public bool Succeeded { get; }
    public string Status { get; }
    public string Detail { get; }
    public string UpdatedUtc { get; }

    public static CommandResultSnapshot Success(string detail)
    {
        return new CommandResultSnapshot(true, "READY", detail, DateTimeOffset.UtcNow.ToString("O"));
    }

    public static CommandResultSnapshot Failure(string detail)
    {
        return new CommandResultSnapshot(false, "FAILED", detail, DateTimeOffset.UtcNow.ToString("O"));
    }
}

/// <summary>
/// A blank title becomes "Provider", a null section list becomes empty, and null sections are
/// dropped.
/// </summary>
public sealed class MenuContentSnapshot
{
    public MenuContentSnapshot(
        string title,
        string subtitle,
        IEnumerable<MenuSectionSnapshot> sections)
    {
        Title = string.IsNullOrWhiteSpace(title) ? "Provider" : title;
        Subtitle = subtitle ?? "";
        Sections = Array.AsReadOnly((sections ?? Array.Empty<MenuSectionSnapshot>())
            .Where(section => section is not null)
            .ToArray());
    }

    public string Title { get; }
    public string Subtitle { get; }
    public IReadOnlyList<MenuSectionSnapshot> Sections { get; }
}
