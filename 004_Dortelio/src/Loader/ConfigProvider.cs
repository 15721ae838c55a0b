/*
 * Keeps a process-wide registry of config providers, keyed case-insensitively by trimmed id, and
 * mirrors it in two places: an ordered state object handed to Modding.SetService under ServiceKey,
 * and one settings menu entry per provider in MenuRegistry. Registration, removal and value edits
 * change the registry under SyncRoot and republish the service state while still holding the lock.
 * They then queue the provider id for a menu refresh, and the queue is drained and ProviderChanged
 * raised outside the lock, so provider, menu and subscriber callbacks are invoked without SyncRoot
 * held. Provider snapshots are recaptured outside the lock too, and a result is kept only if its
 * registration is still current. The same class parses and rewrites INI-style config text by line
 * index and saves files through a temporary file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Dortelio.Loader;

public static class LoaderConfig
{
    /// <summary>
    /// Key under which the state object from CreateState is published; the same value is echoed
    /// inside that object as serviceKey.
    /// </summary>
    public const string ServiceKey = "solmerel.loader.config";
    internal const string MenuProviderIdPrefix = "solmerel.config.";

    /// <summary>
    /// Pairs a provider with its last good snapshot. A new object is created on every
    /// RegisterOrUpdateProvider call, so reference identity with the dictionary entry tells whether
    /// a held registration is still the live one.
    /// </summary>
    private sealed class ProviderRegistration(IConfigProvider provider, ConfigProviderSnapshot snapshot)
    {
        internal readonly IConfigProvider Provider = provider;
        /// <summary>
        /// Replaced by TryCaptureRegistration after each successful recapture, and read under
        /// SyncRoot by the menu and service publishing code.
        /// </summary>
        internal ConfigProviderSnapshot Snapshot = snapshot;
        /// <summary>
        /// True while TryCaptureRegistration is calling into the provider; concurrent or re-entrant
        /// captures of the same registration then return Snapshot instead of calling the provider
        /// again.
        /// </summary>
        internal bool Capturing;
    }

    /// <summary>
    /// Menu adapter for one provider. Its descriptive properties come from the snapshot it was
    /// built with, while Enabled and CreateContent look the provider up again by id and so follow
    /// the live registration.
    /// </summary>
    private sealed class ConfigMenuProvider : IMenuContentProvider, IMenuProviderPresentation
    {
        private readonly string _providerId;
        private readonly ConfigProviderSnapshot _metadata;

        internal ConfigMenuProvider(ConfigProviderSnapshot metadata)
        {
            _metadata = metadata;
            _providerId = metadata.Id;
        }

        public string Id => MenuProviderId(_providerId);
        public string DisplayName => _metadata.DisplayName;
        public string Kind => "settings";
        public int Priority => _metadata.Priority;
        public string Source => _metadata.Source;
        /// <summary>
        /// Example: Source "Core" gives "Settings from Core."; a blank Source gives "Settings from
        /// this mod."
        /// </summary>
        public string Description => $"Settings from {(string.IsNullOrWhiteSpace(_metadata.Source) ? "this mod" : _metadata.Source)}.";
        public string? OwnerModId => _metadata.OwnerModId;
        public bool RequiresAuthorization => false;

        /// <summary>
        /// Reports false once the provider is unregistered, even if the menu still holds this
        /// adapter.
        /// </summary>
        public bool Enabled
        {
            get
            {
                lock (SyncRoot)
                    return Providers.TryGetValue(_providerId, out ProviderRegistration? registration) && registration.Snapshot.Enabled;
            }
        }

        /// <summary>
        /// Example: provider id " foo " maps to "solmerel.config.foo".
        /// TryGetProviderIdFromMenuProviderId reverses this with a case-insensitive prefix match.
        /// </summary>
        internal static string MenuProviderId(string providerId)
            => MenuProviderIdPrefix + (providerId ?? "").Trim();

        /// <summary>
        /// Goes through TryGetProviderSnapshot, so opening the menu calls the provider's
        /// GetSettings again.
        /// </summary>
        public MenuContentSnapshot CreateContent()
        {
            // The provider may have been removed after its menu entry was published; a single
            // status row is returned rather than failing.
            if (!TryGetProviderSnapshot(_providerId, out ConfigProviderSnapshot? snapshot))
                return new MenuContentSnapshot(
                    _providerId,
                    "Config provider is no longer registered.",
                    [new MenuSectionSnapshot("Status", [new MenuRowSnapshot("Provider", _providerId, "MISSING", "The provider was not found.")])]);

            // Sections appear in the order of their first setting, since GroupBy keeps first-seen
            // order; a blank Section falls back to "Settings", matching ConfigValueSnapshot's own
            // default. Settings with CanEdit false show "READONLY" in place of their kind.
            MenuSectionSnapshot[] sections = [.. snapshot!.Settings
                .GroupBy(setting => string.IsNullOrWhiteSpace(setting.Section) ? "Settings" : setting.Section!)
                .Select(group => new MenuSectionSnapshot(
                    group.Key,
                    group.Select(setting => new MenuRowSnapshot(
                        setting.DisplayName,
                        setting.Value,
                        setting.CanEdit ? setting.Kind : "READONLY",
                        setting.Tooltip))))];
            // Example: Source "Core" with 3 settings gives the subtitle "Core | 3 structured
            // setting(s)".
            return new MenuContentSnapshot(snapshot.DisplayName, $"{snapshot.Source} | {snapshot.SettingCount} structured setting(s)", sections);
        }
    }

    /// <summary>
    /// Guards Providers, PendingMenuUpdates, _publishingMenus, _publishedSnapshots and each
    /// registration's Snapshot and Capturing fields.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Ids are stored trimmed and compared ignoring case, so "Foo" and "foo" name the same provider
    /// and a later registration replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, ProviderRegistration> Providers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids whose menu entry must be created, refreshed or removed; being a set, repeated changes to
    /// one provider before a drain cause a single menu update.
    /// </summary>
    private static readonly HashSet<string> PendingMenuUpdates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True while one thread drains PendingMenuUpdates in SynchronizeMenus; other callers only
    /// enqueue and return.
    /// </summary>
    private static bool _publishingMenus;
    /// <summary>
    /// Ordered cache of the stored snapshots for the service state; set to null whenever a snapshot
    /// changes so PublishServiceNoLock rebuilds it.
    /// </summary>
    private static IReadOnlyList<ConfigProviderSnapshot>? _publishedSnapshots;

    /// <summary>
    /// Raised after a registration, or after a value change the provider reported as applied;
    /// unregistration does not raise it.
    /// </summary>
    public static event Action<ConfigProviderSnapshot>? ProviderChanged;

    /// <summary>
    /// Publishes the service state even when nothing is registered yet, giving a providerCount of
    /// 0.
    /// </summary>
    internal static void Initialize()
    {
        lock (SyncRoot)
            PublishServiceNoLock();
    }

    /// <summary>
    /// The first snapshot is taken before locking because it runs provider code. Returns false when
    /// the provider is null, its id is blank or reading it throws.
    /// </summary>
    public static bool RegisterOrUpdateProvider(IConfigProvider provider)
    {
        ConfigProviderSnapshot? snapshot = ConfigProviderSnapshot.FromProvider(provider);
        if (snapshot == null)
            return false;
        ProviderRegistration registration = new(provider, snapshot);
        Action<ConfigProviderSnapshot>? handlers;
        lock (SyncRoot)
        {
            // Overwrites any registration with the same id, which makes the old registration
            // object fail IsCurrentNoLock for calls still in flight.
            Providers[snapshot.Id] = registration;
            _publishedSnapshots = null;
            PendingMenuUpdates.Add(snapshot.Id);
            PublishServiceNoLock();
            // The handler list is read under the lock and invoked afterwards, so subscribers run
            // without SyncRoot held.
            handlers = ProviderChanged;
        }
        // Menus are refreshed before subscribers are notified.
        SynchronizeMenus();
        DispatchProviderChanged(registration, snapshot, handlers);
        return true;
    }

    /// <summary>
    /// Removes the provider and queues its menu entry for removal; the id is trimmed and matched
    /// ignoring case.
    /// </summary>
    public static bool TryUnregisterProvider(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return false;
        lock (SyncRoot)
        {
            if (!Providers.Remove(id.Trim()))
                return false;
            _publishedSnapshots = null;
            PendingMenuUpdates.Add(id.Trim());
            PublishServiceNoLock();
        }
        SynchronizeMenus();
        return true;
    }

    /// <summary>
    /// Copies the registrations under the lock, recaptures each outside it, then keeps only those
    /// still registered when capture ends. Providers whose capture fails or throws are left out
    /// rather than shown with older data.
    /// </summary>
    public static IReadOnlyList<ConfigProviderSnapshot> SnapshotProviders()
    {
        ProviderRegistration[] registrations;
        lock (SyncRoot)
            registrations = [.. Providers.Values];
        List<(ProviderRegistration Registration, ConfigProviderSnapshot Snapshot)> snapshots = new(registrations.Length);

        foreach (ProviderRegistration registration in registrations)
            if (TryCaptureRegistration(registration, out ConfigProviderSnapshot? snapshot))
                snapshots.Add((registration, snapshot!));

        lock (SyncRoot)
            return OrderSnapshots(snapshots.Where(pair => IsCurrentNoLock(pair.Registration)).Select(pair => pair.Snapshot));
    }

    /// <summary>
    /// Recaptures from the provider rather than returning the stored snapshot, except while a
    /// capture of that registration is already running.
    /// </summary>
    public static bool TryGetProviderSnapshot(string? id, out ConfigProviderSnapshot? snapshot)
    {
        snapshot = null;
        if (string.IsNullOrWhiteSpace(id))
            return false;
        ProviderRegistration? registration;
        lock (SyncRoot)
            Providers.TryGetValue(id.Trim(), out registration);
        return registration != null && TryCaptureRegistration(registration, out snapshot);
    }

    /// <summary>
    /// Returns whether the provider reported the value as changed, with status carrying the
    /// provider's message or an error text. The key is trimmed before it reaches TrySetValue; the
    /// value is passed unchanged.
    /// </summary>
    public static bool TrySetRegisteredValue(string? providerId, string? key, string? value, out string? status)
    {
        status = null;
        if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(key))
        {
            status = "A provider id and setting key are required.";
            return false;
        }
        ProviderRegistration? registration;
        lock (SyncRoot)
            Providers.TryGetValue(providerId.Trim(), out registration);
        if (registration == null)
        {
            status = "Config provider was not registered.";
            return false;
        }
        bool changed;
        try
        {
            // Enabled is provider code, so it is read outside the lock; the check below then
            // rejects a registration that was replaced or removed meanwhile.
            bool enabled = registration.Provider.Enabled;
            lock (SyncRoot)
                if (!enabled || !IsCurrentNoLock(registration))
                {
                    status = "Config provider is no longer available.";
                    return false;
                }
            // Runs outside the lock, so the provider may be replaced while it works; the
            // IsCurrentNoLock check after recapture covers that.
            changed = registration.Provider.TrySetValue(key.Trim(), value, out status);
        }
        catch (Exception exception)
        {
            // Exceptions from Enabled or TrySetValue become a status message and a logged warning,
            // and the call returns false.
            status = "Config setting failed: " + exception.Message;
            ReportProviderFailure("setting", providerId!, exception);
            return false;
        }
        // The snapshot is refreshed even when nothing changed. If the refresh fails, the
        // TrySetValue result is still returned, but menus and the service state are left as they
        // were.
        if (!TryCaptureRegistration(registration, out ConfigProviderSnapshot? snapshot))
            return changed;
        Action<ConfigProviderSnapshot>? handlers;
        lock (SyncRoot)
        {
            if (!IsCurrentNoLock(registration!))
                return changed;
            // Recapture already cleared _publishedSnapshots, so this publish rebuilds the ordered
            // list with the new snapshot.
            PendingMenuUpdates.Add(snapshot!.Id);
            PublishServiceNoLock();
            handlers = ProviderChanged;
        }
        SynchronizeMenus();
        if (changed)
            DispatchProviderChanged(registration!, snapshot!, handlers);
        return changed;
    }

    /// <summary>
    /// Must be called with SyncRoot held. Current means the dictionary still maps the id to this
    /// exact object; re-registering the id in any letter case makes older objects fail.
    /// </summary>
    private static bool IsCurrentNoLock(ProviderRegistration registration)
        => Providers.TryGetValue(registration.Snapshot.Id, out ProviderRegistration? current)
            && ReferenceEquals(current, registration);

    /// <summary>
    /// Stores the provider's result only if the registration is still current and the provider
    /// still reports the same id, ignoring case. A provider whose id changed counts as failed and
    /// the stored snapshot stays untouched.
    /// </summary>
    private static bool TryCaptureRegistration(ProviderRegistration registration, out ConfigProviderSnapshot? snapshot)
    {
        snapshot = null;
        lock (SyncRoot)
        {
            if (!IsCurrentNoLock(registration))
                return false;
            // Another capture of this registration is running, possibly from provider code that
            // called back into this class, so the stored snapshot is returned instead.
            if (registration.Capturing)
            {
                snapshot = registration.Snapshot;
                return true;
            }
            registration.Capturing = true;
        }

        try
        {
            ConfigProviderSnapshot? captured = ConfigProviderSnapshot.FromProvider(registration.Provider);
            lock (SyncRoot)
            {
                if (captured == null || !IsCurrentNoLock(registration)
                        || !string.Equals(captured.Id, registration.Snapshot.Id, StringComparison.OrdinalIgnoreCase))
                    return false;
                registration.Snapshot = captured;
                // Only invalidates the cached ordering; the service state is republished by the
                // caller or by the next change.
                _publishedSnapshots = null;
                snapshot = captured;
                return true;
            }
        }
        finally
        {
            // Cleared on every exit path, including the early returns above, so later captures
            // call the provider again.
            lock (SyncRoot)
                registration.Capturing = false;
        }
    }

    /// <summary>
    /// Only one thread drains at a time; ids queued during a drain, including by calls made from
    /// MenuRegistry callbacks, are picked up by the same loop before the flag is released.
    /// </summary>
    private static void SynchronizeMenus()
    {
        lock (SyncRoot)
        {
            if (_publishingMenus)
                return;
            _publishingMenus = true;
        }

        while (true)
        {
            string id;
            ConfigProviderSnapshot? snapshot;
            lock (SyncRoot)
            {
                if (PendingMenuUpdates.Count == 0)
                {
                    _publishingMenus = false;
                    break;
                }
                id = PendingMenuUpdates.First();
                PendingMenuUpdates.Remove(id);
                // The snapshot is read at drain time, so several queued changes collapse into the
                // latest stored one; a missing id means the provider was removed.
                snapshot = Providers.TryGetValue(id, out ProviderRegistration? registration) ? registration.Snapshot : null;
            }

            try
            {
                if (snapshot == null)
                    MenuRegistry.TryUnregisterProvider(ConfigMenuProvider.MenuProviderId(id));
                else
                    MenuRegistry.RegisterOrUpdateProvider(new ConfigMenuProvider(snapshot));
            }
            catch (Exception exception)
            {
                // A failing menu update is logged and the loop carries on with the remaining ids.
                ReportProviderFailure("menu update", id, exception);
            }
        }
    }

    internal static bool TryGetProviderSnapshotFromMenuProvider(string? menuProviderId, out ConfigProviderSnapshot? snapshot)
    {
        snapshot = null;
        return TryGetProviderIdFromMenuProviderId(menuProviderId, out string? providerId)
            && TryGetProviderSnapshot(providerId, out snapshot);
    }

    internal static bool TrySetRegisteredValueFromMenuProvider(string? menuProviderId, string? key, string? value, out string? status)
    {
        if (!TryGetProviderIdFromMenuProviderId(menuProviderId, out string? providerId))
        {
            status = "Menu provider is not backed by a Dortelio config provider.";
            return false;
        }
        return TrySetRegisteredValue(providerId, key, value, out status);
    }

    /// <summary>
    /// Example: " Solmerel.Config. foo " yields "foo"; "solmerel.config." with nothing after it
    /// yields false.
    /// </summary>
    internal static bool TryGetProviderIdFromMenuProviderId(string? menuProviderId, out string? providerId)
    {
        providerId = null;
        if (string.IsNullOrWhiteSpace(menuProviderId))
            return false;
        string normalized = menuProviderId.Trim();
        if (!normalized.StartsWith(MenuProviderIdPrefix, StringComparison.OrdinalIgnoreCase))
            return false;
        providerId = normalized[MenuProviderIdPrefix.Length..].Trim();
        return !string.IsNullOrWhiteSpace(providerId);
    }

    /// <summary>
    /// Accepts true, enabled, on, yes, 1 and false, disabled, off, no, 0 in any letter case after
    /// trimming; any other text returns false with result false.
    /// </summary>
    internal static bool TryParseBoolean(string? value, out bool result)
    {
        result = false;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        string text = value!.Trim();
        if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "enabled", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "on", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "1", StringComparison.OrdinalIgnoreCase))
        {
            result = true;
            return true;
        }
        if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "disabled", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "off", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "no", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "0", StringComparison.OrdinalIgnoreCase))
        {
            result = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns either a loaded document with parsed settings or a status document saying why no
    /// text is shown; read errors become status documents rather than exceptions.
    /// </summary>
    internal static ConfigDocument OpenDocument(ModInventoryEntry? entry, int maxEditorBytes)
    {
        // Only called after the null check below, so entry is non-null here.
        ConfigDocument CreateFailure(string detail) =>
            ConfigDocument.CreateStatus(
                detail,
                entry!.DisplayName,
                entry.ConfigPath,
                entry.ConfigFormat,
                true,
                entry.LiveSettingsAvailable);

        if (entry == null)
            return ConfigDocument.CreateStatus("No mod selected.", null, null, null, false);

        string? liveNote = entry.LiveSettingsAvailable
            ? "Live RedLoader settings are registered. File-backed settings are shown when available."
            : (string?)null;
        // With no config path, the live-settings note, when present, replaces the "no config file"
        // message.
        if (!entry.HasConfig || string.IsNullOrWhiteSpace(entry.ConfigPath))
            return ConfigDocument.CreateStatus(
                string.IsNullOrWhiteSpace(liveNote)
                    ? $"No config file detected for {entry.DisplayName}."
                    : liveNote,
                entry.DisplayName,
                entry.ConfigPath,
                entry.ConfigFormat,
                entry.HasConfig,
                entry.LiveSettingsAvailable);

        try
        {
            var info = new FileInfo(entry.ConfigPath!);
            if (!info.Exists)
                return CreateFailure("Config file no longer exists.");
            // The limit is compared with the file length in bytes, so a limit of 0 rejects every
            // non-empty file.
            if (info.Length > maxEditorBytes)
                return CreateFailure($"Config file is too large for the in-game editor: {info.Length} bytes.");
            string text = File.ReadAllText(entry.ConfigPath!);
            return ConfigDocument.CreateLoaded(
                entry.DisplayName,
                entry.ConfigPath!,
                entry.ConfigFormat,
                entry.ConfigSource,
                entry.LiveSettingsAvailable,
                text,
                liveNote,
                ParseSettings(text));
        }
        catch (Exception exception)
        {
            return CreateFailure("Failed to read config: " + exception.Message);
        }
    }

    /// <summary>
    /// Each setting carries its zero-based line index, which ApplySettings uses to find the line
    /// again. Example: "[Audio]\n# Master volume\nvolume = 0.8" yields one setting at index 2,
    /// section "Audio", key "volume", value "0.8", comment "Master volume".
    /// </summary>
    public static ConfigSettingSnapshot[] ParseSettings(string? text)
    {
        string[] lines = SplitLines(text);
        List<ConfigSettingSnapshot> settings = [];
        List<string> comments = [];
        // Settings before any section header get this section name.
        string section = "GENERAL";
        for (int i = 0; i < lines.Length; i++)
        {
            string raw = lines[i] ?? "";
            string line = raw.Trim();
            if (line.Length == 0)
            {
                // A blank line detaches earlier comment lines from the next setting.
                comments.Clear();
                continue;
            }
            if (line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal))
            {
                // Strips all leading '#', ';' and spaces, so "## Volume" is kept as "Volume".
                comments.Add(line.TrimStart('#', ';', ' '));
                continue;
            }
            if (line.StartsWith("[", StringComparison.Ordinal))
            {
                int end = line.IndexOf(']');
                // A header counts only when ']' is present and nothing but whitespace or a comment
                // follows it; "[]" gives an empty section name. Other lines starting with '[' fall
                // through to key=value parsing.
                if (end > 0
                    && line.AsSpan(end + 1).TrimStart() is { IsEmpty: true } or ['#' or ';', ..])
                {
                    section = line.Substring(1, end - 1).Trim();
                    comments.Clear();
                    continue;
                }
            }
            // The index is taken on the untrimmed line, so an '=' after leading spaces still
            // counts and gives an empty key, which is skipped below without clearing comments.
            int equal = raw.IndexOf('=');
            if (equal <= 0)
            {
                comments.Clear();
                continue;
            }
            string key = raw.Substring(0, equal).Trim();
            // Everything after the first '=' is the value, including any trailing '#' or ';' text.
            string value = raw.Substring(equal + 1).Trim();
            if (key.Length == 0)
                continue;
            // Blank comment entries are dropped from the joined text, but when every collected
            // entry is blank the result is an empty string rather than null.
            settings.Add(ConfigSettingSnapshot.Create(
                i,
                section,
                key,
                value,
                comments.Count == 0 ? null : string.Join(" ", comments.Where(comment => !string.IsNullOrWhiteSpace(comment)))));
            comments.Clear();
        }
        return settings.ToArray();
    }

    /// <summary>
    /// Counts '\r\n', '\r' and '\n' each as one break, as SplitLines does for ParseSettings, so
    /// indexes from ParseSettings line up. Indexes past the end and lines that are not key=value
    /// lines are ignored.
    /// </summary>
    public static string ApplySettings(string? text, IEnumerable<ConfigSettingEdit>? edits)
    {
        if (text == null)
            text = "";
        Dictionary<int, string> replacements = [];
        foreach (ConfigSettingEdit? edit in edits ?? [])
        {
            if (edit == null || edit.LineIndex < 0)
                continue;
            string replacement = edit.Value ?? "";
            // Multi-line values are rejected before any output is built, so one bad edit leaves
            // the whole text unapplied.
            if (replacement.AsSpan().IndexOfAny('\r', '\n') >= 0)
                throw new ArgumentException("A friendly setting must fit on one line.", nameof(edits));
            // A later edit for the same line index replaces an earlier one; a null Value writes an
            // empty value.
            replacements[edit.LineIndex] = replacement;
        }
        if (replacements.Count == 0)
            return text;

        // Created only when a line actually changes, so an unchanged document returns the original
        // string instance.
        StringBuilder? result = null;
        int copiedStart = 0, index = 0, line = 0;
        while (index < text.Length)
        {
            int contentEnd = index;
            while (contentEnd < text.Length && text[contentEnd] != '\r' && text[contentEnd] != '\n')
                contentEnd++;
            if (replacements.TryGetValue(line, out string? replacement))
            {
                ReadOnlySpan<char> candidate = text.AsSpan(index, contentEnd - index);
                ReadOnlySpan<char> trimmed = candidate.TrimStart();
                int equal = candidate.IndexOf('=');
                // Comment, header and blank lines, lines with no key before '=', and lines whose
                // trimmed value already equals the replacement are left untouched.
                bool editable = !trimmed.IsEmpty
                    && trimmed[0] is not '#' and not ';' and not '['
                    && equal > 0
                    && !candidate[..equal].Trim().IsEmpty
                    && !candidate[(equal + 1)..].Trim().SequenceEqual(replacement.AsSpan());
                if (editable)
                {
                    // Only the trimmed value span is replaced, keeping indentation, spacing around
                    // '=' and trailing whitespace. Example: "volume = 0.8  " with "1" gives
                    // valueStart 9 and valueEnd 12, producing "volume = 1  ".
                    int valueStart = equal + 1;
                    while (valueStart < candidate.Length && char.IsWhiteSpace(candidate[valueStart]))
                        valueStart++;
                    int valueEnd = candidate.Length;
                    while (valueEnd > valueStart && char.IsWhiteSpace(candidate[valueEnd - 1]))
                        valueEnd--;
                    result ??= new StringBuilder(text.Length);
                    // Copies everything from the end of the previous replacement up to this
                    // value's start, then the new value; moving copiedStart past valueEnd skips
                    // the old value.
                    result.Append(text.AsSpan(copiedStart, index + valueStart - copiedStart));
                    result.Append(replacement);
                    copiedStart = index + valueEnd;
                }
            }
            index = contentEnd;
            // Consumes one break character, plus a following '\n' only when that character was
            // '\r', so "\r\n" counts once and all line endings are copied unchanged.
            if (index < text.Length && text[index++] == '\r' && index < text.Length && text[index] == '\n')
                index++;
            line++;
        }
        return result?.Append(text.AsSpan(copiedStart)).ToString() ?? text;
    }

    /// <summary>
    /// Writes the text as UTF-8 without a byte order mark through a temporary file in the same
    /// directory, which then replaces or becomes the target.
    /// </summary>
    public static void SaveText(string? configPath, string? text)
    {
        if (string.IsNullOrWhiteSpace(configPath))
            throw new InvalidOperationException("No config file is selected.");
        string path = Path.GetFullPath(configPath!);
        var info = new FileInfo(path);
        // When the path is a link, the final link target is written instead, so the link itself
        // stays in place.
        if (info.LinkTarget != null)
        {
            string? target = info.ResolveLinkTarget(returnFinalTarget: true)?.FullName;
            if (target == null)
                throw new IOException("The config link target could not be resolved.");
            path = target;
        }
        string content = text ?? "";
        // Identical content skips the write entirely, leaving the file untouched.
        if (File.Exists(path) && string.Equals(File.ReadAllText(path), content, StringComparison.Ordinal))
            return;

        // A new random name per call plus FileMode.CreateNew keeps concurrent saves from sharing a
        // temp file.
        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(content);
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // No backup path is given to File.Replace, so no copy of the previous file is kept.
            if (File.Exists(path))
                File.Replace(tempPath, path, null);
            else
                File.Move(tempPath, path);
        }
        finally
        {
            // Removes the temp file when the swap did not happen; cleanup errors are ignored so
            // they cannot replace the exception that is already propagating.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Recaptures every provider, so unlike the published service state this reflects values as the
    /// providers report them now.
    /// </summary>
    internal static object CreateState()
    {
        IReadOnlyList<ConfigProviderSnapshot> providerSnapshots = SnapshotProviders();
        return CreateState(providerSnapshots);
    }

    /// <summary>
    /// Used both for SnapshotProviders results and for the cached list in PublishServiceNoLock;
    /// providerCount always equals the length of providers.
    /// </summary>
    private static object CreateState(IReadOnlyList<ConfigProviderSnapshot> providerSnapshots)
        => new
        {
            schemaVersion = 1,
            configPersistence = true,
            settingsWindow = true,
            structuredSettings = true,
            openLogFile = true,
            serviceKey = ServiceKey,
            providerCount = providerSnapshots.Count,
            providers = providerSnapshots
        };

    /// <summary>
    /// Lower Priority comes first, then DisplayName, then Id, both ignoring case. Example: (10,
    /// "Beta"), (0, "alpha"), (0, "Alpha2") order as "alpha", "Alpha2", "Beta".
    /// </summary>
    private static IReadOnlyList<ConfigProviderSnapshot> OrderSnapshots(IEnumerable<ConfigProviderSnapshot> snapshots)
        => Array.AsReadOnly(snapshots
            .OrderBy(snapshot => snapshot.Priority)
            .ThenBy(snapshot => snapshot.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(snapshot => snapshot.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray());

    /// <summary>
    /// Must be called with SyncRoot held. Uses the stored snapshots without calling providers, and
    /// reuses the cached ordering until a change sets it to null.
    /// </summary>
    private static void PublishServiceNoLock()
    {
        _publishedSnapshots ??= OrderSnapshots(Providers.Values.Select(registration => registration.Snapshot));
        Modding.SetService(ServiceKey, CreateState(_publishedSnapshots));
    }

    private static void DispatchProviderChanged(
        ProviderRegistration registration,
        ConfigProviderSnapshot snapshot,
        Action<ConfigProviderSnapshot>? handlers)
    {
        // Stops once the registration is no longer current, for example after an earlier
        // subscriber replaced or removed the provider, so later subscribers do not receive an
        // outdated snapshot.
        foreach (Action<ConfigProviderSnapshot> handler in Delegate.EnumerateInvocationList(handlers))
        {
            lock (SyncRoot)
                if (!IsCurrentNoLock(registration))
                    break;
            try
            {
                handler(snapshot);
            }
            catch (Exception exception)
            {
                // A throwing subscriber is logged and the remaining subscribers are still called.
                ReportProviderFailure("event subscriber", snapshot.Id, exception);
            }
        }
    }

    /// <summary>
    /// A null id shows up as an empty name in the warning, since string concatenation treats null
    /// as empty.
    /// </summary>
    internal static void ReportProviderFailure(string operation, string? id, Exception exception)
    {
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Dortelio config provider " + operation + " failed for '" + id + "': " + exception.Message);
        }
        catch
        {
            // Provider and logging failures must never affect a caller's primary operation.
        }
    }

    /// <summary>
    /// Normalizes '\r\n' first and then lone '\r', so each break style counts once; a trailing
    /// break yields a final empty line, which ParseSettings treats as blank.
    /// </summary>
    private static string[] SplitLines(string? text)
        => (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
}

/// <summary>
/// Members may be read repeatedly, outside SyncRoot, whenever a snapshot is taken or a value is
/// set; thrown exceptions are caught and logged by the callers.
/// </summary>
public interface IConfigProvider
{
    string Id { get; }
    string DisplayName { get; }
    string Source { get; }
    int Priority { get; }
    bool Enabled { get; }
    /// <summary>
    /// Default implementation, so providers without an owning mod need not implement it.
    /// </summary>
    string? OwnerModId => null;
    IReadOnlyList<ConfigValueSnapshot> GetSettings();
    /// <summary>
    /// Its return value decides whether ProviderChanged is raised, and status is handed back to the
    /// caller as given.
    /// </summary>
    bool TrySetValue(string key, string? value, out string? status);
}

/// <summary>
/// Immutable copy of one provider's state at capture time.
/// </summary>
public sealed class ConfigProviderSnapshot
{
    private ConfigProviderSnapshot(
        string id,
        string displayName,
        string source,
        int priority,
        bool enabled,
        string? ownerModId,
        IReadOnlyList<ConfigValueSnapshot> settings,
        string updatedUtc)
    {
        Id = id;
        DisplayName = displayName;
        Source = source;
        Priority = priority;
        Enabled = enabled;
        OwnerModId = ownerModId;
        Settings = settings;
        // Guards the count against a null list, which FromProvider itself never passes.
        SettingCount = settings?.Count ?? 0;
        UpdatedUtc = updatedUtc;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Source { get; }
    public int Priority { get; }
    public bool Enabled { get; }
    public string? OwnerModId { get; }
    public int SettingCount { get; }
    public IReadOnlyList<ConfigValueSnapshot> Settings { get; }
    public string UpdatedUtc { get; }

    /// <summary>
    /// Reads each provider member once inside a try and normalizes it: blank DisplayName falls back
    /// to the id, blank Source to "Unknown", blank OwnerModId to null, and null settings are
    /// dropped. Any exception is logged with whatever id was read so far and yields null.
    /// </summary>
    internal static ConfigProviderSnapshot? FromProvider(IConfigProvider? provider)
    {
        if (provider == null)
            return null;
        string? id = null;
        try
        {
            id = provider.Id?.Trim();
            if (string.IsNullOrEmpty(id))
                return null;
            string? displayName = provider.DisplayName;
            string source = provider.Source;
            int priority = provider.Priority;
            bool enabled = provider.Enabled;
            string? owner = provider.OwnerModId;
            ConfigValueSnapshot[] settings = [.. (provider.GetSettings() ?? [])
                .Where(setting => setting != null)];
            // UpdatedUtc records the capture time as a round-trip UTC string, so each recapture
            // gets a new stamp even when values are unchanged.
            return new ConfigProviderSnapshot(
                id!,
                string.IsNullOrWhiteSpace(displayName) ? id! : displayName!.Trim(),
                string.IsNullOrWhiteSpace(source) ? "Unknown" : source.Trim(),
                priority,
                enabled,
                string.IsNullOrWhiteSpace(owner) ? null : owner!.Trim(),
                Array.AsReadOnly(settings),
                DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception exception)
        {
            LoaderConfig.ReportProviderFailure("snapshot", id, exception);
            return null;
        }
    }
}

/// <summary>
/// Immutable description of one setting as a provider supplies it, with blank or null text replaced
/// by defaults in the constructor.
/// </summary>
public sealed class ConfigValueSnapshot
{
    public ConfigValueSnapshot(
        string section,
        string key,
        string displayName,
        string kind,
        string value,
        string defaultValue,
        string tooltip,
        bool canEdit,
        bool requiresRestart = false,
        double? minimum = null,
        double? maximum = null,
        double? step = null,
        IEnumerable<string>? options = null)
    {
        // Blank section becomes "Settings", blank display name falls back to the key, blank kind
        // to "text", and other null strings to empty strings.
        Section = string.IsNullOrWhiteSpace(section) ? "Settings" : section;
        Key = key ?? "";
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? Key : displayName;
        Kind = string.IsNullOrWhiteSpace(kind) ? "text" : kind;
        Value = value ?? "";
        DefaultValue = defaultValue ?? "";
        Tooltip = tooltip ?? "";
        CanEdit = canEdit;
        RequiresRestart = requiresRestart;
        Minimum = minimum;
        Maximum = maximum;
        Step = step;
        // Null options are dropped and the rest copied into a read-only array, so later changes to
        // the caller's sequence do not show here.
        Options = Array.AsReadOnly((options ?? [])
            .Where(option => option != null)
            .ToArray());
    }

    public string Section { get; }
    public string Key { get; }
    public string DisplayName { get; }
    public string Kind { get; }
    public string Value { get; }
    public string DefaultValue { get; }
    public string Tooltip { get; }
    public bool CanEdit { get; }
    public bool RequiresRestart { get; }
    public double? Minimum { get; }
    public double? Maximum { get; }
    public double? Step { get; }
    public IReadOnlyList<string> Options { get; }
}
