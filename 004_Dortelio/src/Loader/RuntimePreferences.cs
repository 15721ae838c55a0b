/*
 * Keeps two boolean hotkey preferences, for the mods-menu shortcut and the back shortcut, in a key
 * = value settings file and pushes their values into the input bindings. Initialize and Reload
 * read the file into static fields and apply them. Edits arrive through a provider registered with
 * LoaderConfig, which calls TrySetValue; it changes only the lines holding the requested key and
 * saves the result through a temporary file. Field and file access is serialized by one lock, and
 * a missing file or key counts as true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dortelio.Loader
{
    internal static class RuntimePreferences
    {
        private const string ProviderId = "solmerel.loader.runtimePreferences";
        private const string SettingsFileName = "solmerel-loader.settings.cfg";
        private const string ModsMenuHotkeyEnabledKey = "modsMenuHotkeyEnabled";
        private const string BackHotkeyEnabledKey = "backHotkeyEnabled";
        /// <summary>
        /// Guards both fields and every read-modify-write of the settings file; methods ending in
        /// NoLock expect their caller to hold it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Both fields default to true and keep their last value when a load fails.
        /// </summary>
        private static bool _modsMenuHotkeyEnabled = true;
        private static bool _backHotkeyEnabled = true;

        internal static string SettingsPath
        {
            get { return Path.Combine(LoaderPaths.UserDataDirectory, SettingsFileName); }
        }

        /// <summary>
        /// A load error is ignored here, because LoadNoLock has already logged it; the fields keep
        /// their previous values, and those are applied. The provider is registered even after a
        /// failed load.
        /// </summary>
        internal static void Initialize()
        {
            lock (SyncRoot)
            {
                string error;
                LoadNoLock(out error);
                ApplyNoLock();
            }

            LoaderConfig.RegisterOrUpdateProvider(new RuntimePreferencesProvider());
        }

        /// <summary>
        /// On failure, the previous values stay in force and are not reapplied, and detail carries
        /// the error for the caller.
        /// </summary>
        internal static bool Reload(out string detail)
        {
            lock (SyncRoot)
            {
                string error;
                if (!LoadNoLock(out error))
                {
                    detail = "Runtime preferences were not reloaded: " + error;
                    return false;
                }

                ApplyNoLock();
            }

            detail = "Runtime preferences reloaded from " + SettingsPath + ".";
            return true;
        }

        /// <summary>
        /// Built under the lock, so both hotkey values come from the same moment; the version entry
        /// is a fixed text value.
        /// </summary>
        private static IReadOnlyList<ConfigValueSnapshot> SnapshotSettings()
        {
            lock (SyncRoot)
            {
                return new[]
                {
                    new ConfigValueSnapshot(
                        "Input",
                        ModsMenuHotkeyEnabledKey,
                        "Mods Menu Hotkey",
                        "boolean",
                        BoolString(_modsMenuHotkeyEnabled),
                        "true",
                        "Allow the configured shortcut to open or close the Dortelio Mods menu.",
                        true),
                    new ConfigValueSnapshot(
                        "Input",
                        BackHotkeyEnabledKey,
                        "Back Hotkey",
                        "boolean",
                        BoolString(_backHotkeyEnabled),
                        "true",
                        "Allow the configured shortcut to return from Dortelio menu detail views.",
                        true),
                    new ConfigValueSnapshot(
                        "Runtime",
                        "loaderVersion",
                        "Loader Version",
                        "text",
                        "0.4.2-net11-preview",
                        "0.4.2-net11-preview",
                        "Current Dortelio Loader runtime version.",
                        false)
                };
            }
        }

        /// <summary>
        /// Validates the key and the value before touching the file, so an unknown key or a value
        /// TryParseBoolean rejects returns false with nothing read or written.
        /// </summary>
        private static bool TrySetValue(string key, string value, out string status)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                status = "Setting key is required.";
                return false;
            }

            // Keys match case-insensitively, so MODSMENUHOTKEYENABLED selects the mods-menu
            // setting.
            bool isModsMenuSetting = string.Equals(
                key,
                ModsMenuHotkeyEnabledKey,
                StringComparison.OrdinalIgnoreCase);
            bool isBackSetting = string.Equals(
                key,
                BackHotkeyEnabledKey,
                StringComparison.OrdinalIgnoreCase);
            if (!isModsMenuSetting && !isBackSetting)
            {
                status = "Unknown runtime preference: " + key + ".";
                return false;
            }

            string displayName = isModsMenuSetting ? "Mods Menu Hotkey" : "Back Hotkey";
            bool enabled;
            if (!LoaderConfig.TryParseBoolean(value, out enabled))
            {
                status = displayName + " expects true or false.";
                return false;
            }

            lock (SyncRoot)
            {
                string original;
                try
                {
                    original = ReadSettingsText();
                    // A missing file is treated as a default template with both keys true. Because
                    // original stays null, updated always differs from it, and the template, with
                    // the edit applied, is written as a new file.
                    string originalText = original ?? "# Dortelio Loader runtime preferences" + Environment.NewLine +
                                          ModsMenuHotkeyEnabledKey + " = true" + Environment.NewLine +
                                          BackHotkeyEnabledKey + " = true" + Environment.NewLine;
                    ConfigSettingSnapshot[] originalSettings = LoaderConfig.ParseSettings(originalText);
                    bool currentModsMenuEnabled;
                    bool currentBackEnabled;
                    // The setting that is not being edited takes its value from disk rather than
                    // from memory, so a hand edit made since the last load is picked up.
                    ReadValues(originalSettings, out currentModsMenuEnabled, out currentBackEnabled);

                    string requestedKey = isModsMenuSetting
                        ? ModsMenuHotkeyEnabledKey
                        : BackHotkeyEnabledKey;
                    bool keyExists = false;
                    var edits = new List<ConfigSettingEdit>();
                    // Every line holding the requested key is checked, so duplicate lines are all
                    // rewritten. A line is edited when its value differs or cannot be parsed; for
                    // example, setting true over a line reading maybe replaces that value.
                    foreach (ConfigSettingSnapshot setting in originalSettings)
                    {
                        if (!string.Equals(setting.Key, requestedKey, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        keyExists = true;
                        bool currentEnabled;
                        if (!LoaderConfig.TryParseBoolean(setting.Value, out currentEnabled) ||
                            currentEnabled != enabled)
                        {
                            edits.Add(new ConfigSettingEdit(setting.LineIndex, BoolString(enabled)));
                        }
                    }

                    string updated = originalText;
                    // When the key already holds the requested value, no edit is made and the text
                    // stays as read.
                    if (edits.Count > 0)
                    {
                        updated = LoaderConfig.ApplySettings(originalText, edits);
                    }
                    else if (!keyExists)
                    {
                        // A newline is added first only when the text does not already end with
                        // one. For a file containing backHotkeyEnabled = false with no trailing
                        // newline, setting the mods-menu key to true appends a second line,
                        // modsMenuHotkeyEnabled = true.
                        string separator = originalText.Length == 0 ||
                                           originalText.EndsWith("\n", StringComparison.Ordinal) ||
                                           originalText.EndsWith("\r", StringComparison.Ordinal)
                            ? ""
                            : Environment.NewLine;
                        updated = originalText + separator + requestedKey + " = " + BoolString(enabled) +
                                  Environment.NewLine;
                    }

                    // The file is written only when its text actually changes; otherwise it is not
                    // rewritten at all.
                    if (!string.Equals(original, updated, StringComparison.Ordinal))
                    {
                        SaveNoLock(original, updated);
                    }

                    // Fields change only after the save succeeded, so a failed write leaves memory
                    // matching the file.
                    _modsMenuHotkeyEnabled = isModsMenuSetting ? enabled : currentModsMenuEnabled;
                    _backHotkeyEnabled = isBackSetting ? enabled : currentBackEnabled;
                }
                catch (Exception ex)
                {
                    // Any read, parse or save failure, including a concurrent change detected by
                    // SaveNoLock, leaves both fields unchanged.
                    status = displayName + " was not saved: " + ex.Message;
                    Warn(status);
                    return false;
                }

                // Applied while the lock is still held, so no other call can change the fields
                // between their update and the binding update.
                ApplyNoLock();
            }

            status = displayName + " saved as " + BoolString(enabled) + ".";
            return true;
        }

        /// <summary>
        /// A missing file reads as empty text, which yields the defaults true and true. On any
        /// exception, the fields are left as they were.
        /// </summary>
        private static bool LoadNoLock(out string error)
        {
            try
            {
                string text = ReadSettingsText() ?? "";
                bool modsMenuEnabled;
                bool backEnabled;
                ReadValues(LoaderConfig.ParseSettings(text), out modsMenuEnabled, out backEnabled);
                _modsMenuHotkeyEnabled = modsMenuEnabled;
                _backHotkeyEnabled = backEnabled;
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Warn("Dortelio runtime preferences load failed; the file was left unchanged: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Null means the file or its directory does not exist; other read errors propagate to the
        /// caller.
        /// </summary>
        private static string ReadSettingsText()
        {
            try
            {
                return File.ReadAllText(SettingsPath);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Starts both values at true and lets each parseable line override them. Unparseable
        /// values are skipped, and among duplicate keys the last parseable line wins.
        /// </summary>
        private static void ReadValues(
            IEnumerable<ConfigSettingSnapshot> settings,
            out bool modsMenuEnabled,
            out bool backEnabled)
        {
            modsMenuEnabled = true;
            backEnabled = true;
            foreach (ConfigSettingSnapshot setting in settings)
            {
                bool value;
                if (!LoaderConfig.TryParseBoolean(setting.Value, out value))
                {
                    continue;
                }

                if (string.Equals(setting.Key, ModsMenuHotkeyEnabledKey, StringComparison.OrdinalIgnoreCase))
                {
                    modsMenuEnabled = value;
                }
                else if (string.Equals(setting.Key, BackHotkeyEnabledKey, StringComparison.OrdinalIgnoreCase))
                {
                    backEnabled = value;
                }
            }
        }

        /// <summary>
        /// Writes to a uniquely named temp file beside the target and flushes it to disk. It then
        /// re-reads the target and throws if the text no longer matches what was read, so an edit
        /// made in the meantime is not overwritten. The move replaces the target only when one
        /// existed; when none did, a file created in between makes the move fail instead of being
        /// replaced.
        /// </summary>
        private static void SaveNoLock(string original, string updated)
        {
            Directory.CreateDirectory(LoaderPaths.UserDataDirectory);
            string path = SettingsPath;
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // UTF-8 without a byte order mark. leaveOpen keeps the stream open after the
                    // writer empties its buffer, so the stream can then be flushed to disk.
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
                    {
                        writer.Write(updated);
                    }
                    stream.Flush(true);
                }

                if (!string.Equals(ReadSettingsText(), original, StringComparison.Ordinal))
                {
                    throw new IOException("The settings file changed on disk. Retry the edit.");
                }

                File.Move(temp, path, original != null);
            }
            finally
            {
                try
                {
                    // After a successful move the temp path no longer exists, and this delete does
                    // nothing; after a failure it removes the leftover copy. A cleanup error is
                    // only logged, so it cannot replace the exception already propagating.
                    File.Delete(temp);
                }
                catch (Exception cleanupError)
                {
                    Warn("Could not remove the temporary preferences file: " + cleanupError.Message);
                }
            }
        }

        /// <summary>
        /// Logging failures are swallowed, so reporting a handled error cannot raise a new one.
        /// </summary>
        private static void Warn(string message)
        {
            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pushes the current field values to both keybindings; the caller holds the lock.
        /// </summary>
        private static void ApplyNoLock()
        {
            InputBindings.SetEnabled(KeybindIds.ToggleModsMenu, _modsMenuHotkeyEnabled);
            InputBindings.SetEnabled(KeybindIds.Back, _backHotkeyEnabled);
        }

        private static string BoolString(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// Adapter that exposes these preferences to LoaderConfig; reading settings and applying
        /// edits go straight to the static methods above.
        /// </summary>
        private sealed class RuntimePreferencesProvider : IConfigProvider
        {
            public string Id
            {
                get { return ProviderId; }
            }

            public string DisplayName
            {
                get { return "Runtime Preferences"; }
            }

            public string Source
            {
                get { return "Dortelio Loader"; }
            }

            public int Priority
            {
                get { return 310; }
            }

            public bool Enabled
            {
                get { return true; }
            }

            public IReadOnlyList<ConfigValueSnapshot> GetSettings()
            {
                return SnapshotSettings();
            }

            public bool TrySetValue(string key, string value, out string status)
            {
                return RuntimePreferences.TrySetValue(key, value, out status);
            }
        }
    }
}
