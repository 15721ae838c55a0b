/*
 * Loads and saves RedLoader preference files, which are TOML documents, for the registered plain
 * and reflective categories while keeping failures confined to one file. A file's WasError flag
 * marks it failed, so the load, save and write steps skip it. This stops a file that could not be
 * read from being overwritten with defaults. Load reads the files first, then fills categories
 * from them, and Save writes category values into each document before saving the files.
 * ReadLegacyFile brings key=value text into the document, ReadFile parses TOML, and WriteFile
 * replaces the file through a temporary copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RedLoader;
using RedLoader.Preferences;
using Tomlet;
using Tomlet.Models;
using PrefFiles = RedLoader.Preferences.IO.File;

namespace Dortelio.Loader
{
    internal static class RedLoaderPreferences
    {
        internal static void Load()
        {
            // Take a snapshot of every registered file. A failed root or category file must still allow configuration
            // files from other mods to load, instead of aborting the entire preference pass.
            PrefFiles[] files = ConfigSystem.PrefFiles.ToArray();
            // Snapshots are taken so that event handlers run during the pass cannot change the
            // collections being iterated.
            ConfigCategory[] categories = ConfigSystem.Categories.ToArray();
            ReflectiveConfigCategory[] reflectiveCategories =
                ConfigSystem.ReflectiveCategories.ToArray();

            try { ConfigSystem.DefaultFile.LegacyLoad(); }
            catch (Exception e)
            {
                RLog.Error($"Error while Loading Legacy Preferences from {ConfigSystem.DefaultFile.LegacyFilePath}: {e}");
                // Marks the default file failed; the category loops below skip any file whose flag
                // is set.
                ConfigSystem.DefaultFile.WasError = true;
            }

            TryLoadFile(ConfigSystem.DefaultFile);
            foreach (PrefFiles file in files) TryLoadFile(file);

            foreach (ConfigCategory category in categories)
            {
                // Categories without entries are skipped, so they neither read a file nor report a
                // failure.
                if (category.Entries.Count == 0) continue;
                PrefFiles file = category.File ?? ConfigSystem.DefaultFile;
                if (!file.WasError) LoadEntries(category, file);
            }
            foreach (ReflectiveConfigCategory category in reflectiveCategories)
            {
                PrefFiles file = category.File ?? ConfigSystem.DefaultFile;
                // The event fires once for each reflective category found in the file. A file
                // holding two such tables raises it twice, and categories that fell back to
                // defaults raise nothing.
                if (!file.WasError && LoadReflectiveCategory(category, file, out bool hadTable) && hadTable)
                    ConfigSystem.OnPreferencesLoaded.Invoke(file.FilePath);
            }
            RLog.Msg("Preferences Loaded!");
        }

        internal static void Save()
        {
            // A failed file must neither stop other mods nor overwrite the user's unread settings with defaults.
            // Track failures by file, because categories can contain multiple separately registered file services.
            PrefFiles[] files = ConfigSystem.PrefFiles.ToArray();
            ConfigCategory[] categories = ConfigSystem.Categories.ToArray();
            ReflectiveConfigCategory[] reflectiveCategories =
                ConfigSystem.ReflectiveCategories.ToArray();
            // Collects files that fail during this pass. Once one category of a file fails, its
            // other categories are skipped and the file is not written, so the copy on disk keeps
            // its earlier values.
            HashSet<PrefFiles> failedFiles = new HashSet<PrefFiles>();
            foreach (ConfigCategory category in categories)
            {
                PrefFiles file = category.File ?? ConfigSystem.DefaultFile;
                if (file.WasError || failedFiles.Contains(file)) continue;
                try { WriteEntries(category, file, false); }
                catch (Exception e) { failedFiles.Add(file); ReportCategoryFailure(file, category.Identifier, "Saving", e); }
            }
            foreach (ReflectiveConfigCategory category in reflectiveCategories)
            {
                PrefFiles file = category.File ?? ConfigSystem.DefaultFile;
                if (file.WasError || failedFiles.Contains(file)) continue;
                try { file.document.PutValue(category.Identifier, category.Save(), false); }
                catch (Exception e) { failedFiles.Add(file); ReportCategoryFailure(file, category.Identifier, "Saving", e); }
            }
            // The default file is saved without raising OnPreferencesSaved here. Every other file
            // raises it only when TrySaveFile succeeds.
            if (!failedFiles.Contains(ConfigSystem.DefaultFile)) TrySaveFile(ConfigSystem.DefaultFile);
            foreach (PrefFiles file in files)
            {
                if (!failedFiles.Contains(file) && TrySaveFile(file))
                    ConfigSystem.OnPreferencesSaved.Invoke(file.FilePath);
            }
            RLog.Msg("Preferences Saved!");
        }

        /// <summary>
        /// A null argument means the default file. Only categories bound to that same file instance
        /// are reloaded, and the first failing category stops the reload before OnPreferencesLoaded
        /// is raised.
        /// </summary>
        internal static void Reload(PrefFiles file, bool printMessage)
        {
            PrefFiles fileToLoad = file ?? ConfigSystem.DefaultFile;
            ConfigCategory[] categories = ConfigSystem.Categories.ToArray();
            ReflectiveConfigCategory[] reflectiveCategories =
                ConfigSystem.ReflectiveCategories.ToArray();
            // A file that failed to load leaves its categories untouched.
            if (!TryLoadFile(fileToLoad)) return;
            foreach (ConfigCategory category in categories)
            {
                PrefFiles categoryFile = category.File ?? ConfigSystem.DefaultFile;
                if (ReferenceEquals(categoryFile, fileToLoad) &&
                    category.Entries.Count != 0 && !LoadEntries(category, fileToLoad)) return;
            }
            foreach (ReflectiveConfigCategory category in reflectiveCategories)
            {
                PrefFiles categoryFile = category.File ?? ConfigSystem.DefaultFile;
                if (ReferenceEquals(categoryFile, fileToLoad) &&
                    !LoadReflectiveCategory(category, fileToLoad, out _)) return;
            }
            if (printMessage) RLog.MsgDirect("MelonPreferences Loaded from " + fileToLoad.FilePath);
            ConfigSystem.OnPreferencesLoaded.Invoke(fileToLoad.FilePath);
        }

        /// <summary>
        /// Unlike Save, this passes true so inlined categories are written inline. Exceptions from
        /// WriteEntries reach the caller, and the file is not saved in that case.
        /// </summary>
        internal static void SaveCategory(ConfigCategory category, bool printMessage)
        {
            PrefFiles file = category.File ?? ConfigSystem.DefaultFile;
            WriteEntries(category, file, true);
            // SaveCategoryFile raises OnPreferencesSaved after the attempt whatever TrySaveFile
            // returned.
            SaveCategoryFile(file, printMessage);
        }

        internal static void SaveReflectiveCategory(ReflectiveConfigCategory category, bool printMessage)
        {
            PrefFiles file = category.File ?? ConfigSystem.DefaultFile;
            file.document.PutValue(category.Identifier, category.Save(), false); SaveCategoryFile(file, printMessage);
        }

        /// <summary>
        /// The condition groups as (DontSaveDefault and value equals default) or value is null. An
        /// entry left at its default is omitted only when DontSaveDefault is set, and a null string
        /// is always omitted. Inline output needs both the argument and the category's IsInlined.
        /// </summary>
        private static void WriteEntries(ConfigCategory category, PrefFiles file, bool useCategoryInline)
        {
            foreach (ConfigEntry entry in category.Entries.ToArray())
            {
                string value = entry.GetValueAsString();
                if (entry.DontSaveDefault && value == entry.GetDefaultValueAsString() || value == null) continue;
                file.InsertIntoDocument(category.Identifier, entry.Identifier, entry.Save(),
                    Convert.ToBoolean(useCategoryInline) && category.IsInlined);
            }
        }

        /// <summary>
        /// Stops at the first failing entry; entries already processed keep their new values, and
        /// the file is marked failed.
        /// </summary>
        private static bool LoadEntries(ConfigCategory category, PrefFiles file)
        {
            try
            {
                foreach (ConfigEntry entry in category.Entries.ToArray()) file.SetupEntryFromRawValue(entry);
                return true;
            }
            catch (Exception e) { ReportCategoryFailure(file, category.Identifier, "Loading", e); return false; }
        }

        /// <summary>
        /// Returns true for both outcomes. hadTable tells the caller whether values came from the
        /// file or from LoadDefaults.
        /// </summary>
        private static bool LoadReflectiveCategory(ReflectiveConfigCategory category, PrefFiles file, out bool hadTable)
        {
            hadTable = false;
            try
            {
                TomlTable table = file.TryGetCategoryTable(category.Identifier);
                hadTable = table != null;
                if (hadTable) category.Load(table); else category.LoadDefaults();
                return true;
            }
            catch (Exception e) { ReportCategoryFailure(file, category.Identifier, "Loading", e); return false; }
        }

        /// <summary>
        /// Setting WasError makes later Save passes and WriteFile skip this file.
        /// </summary>
        private static void ReportCategoryFailure(PrefFiles file, string category, string operation, Exception error)
        {
            file.WasError = true;
            try { RLog.Error($"Error while {operation} Preferences category {category} in {file.FilePath}: {error}"); }
            catch { }
        }

        /// <summary>
        /// Returns false when Load threw or left WasError set.
        /// </summary>
        private static bool TryLoadFile(PrefFiles file)
        {
            try { file.Load(); return !file.WasError; }
            catch (Exception e)
            {
                RLog.Error($"Error while Loading Preferences from {file.FilePath}: {e}");
                file.WasError = true; return false;
            }
        }

        /// <summary>
        /// Returns whether Save completed without throwing. A failure also sets WasError, which
        /// keeps the file from being written later.
        /// </summary>
        private static bool TrySaveFile(PrefFiles file)
        {
            // One file's I/O failure must not abort the remaining preference categories or other mods' files.
            try { file.Save(); return true; }
            catch (Exception e) { RLog.Error($"Error while Saving Preferences to {file.FilePath}: {e}"); file.WasError = true; return false; }
        }

        /// <summary>
        /// TrySaveFile's result is ignored, so the message and event follow even a failed save.
        /// </summary>
        private static void SaveCategoryFile(PrefFiles file, bool printMessage)
        {
            TrySaveFile(file); if (printMessage) RLog.Msg("MelonPreferences Saved to " + file.FilePath);
            ConfigSystem.OnPreferencesSaved.Invoke(file.FilePath);
        }

        /// <summary>
        /// Reads a key=value text file with [Section] headers. Lines beginning with # or ; are
        /// comments, spaces are removed from section names, and values are tried as bool, then int,
        /// then float, then string. For "[Audio Settings]" then "Volume = 0.5", the key
        /// Audio.Settings... is stored as section AudioSettings, key Volume, float 0.5.
        /// </summary>
        internal static void ReadLegacyFile(PrefFiles file)
        {
            if (string.IsNullOrEmpty(file.LegacyFilePath) || !System.IO.File.Exists(file.LegacyFilePath)) return;

            string fileContents = System.IO.File.ReadAllText(file.LegacyFilePath);
            string curSection = null;

            foreach (string line in fileContents.Split('\n'))
            {
                string trimmedLine = line.Trim();
                if (string.IsNullOrEmpty(trimmedLine)
                    || trimmedLine.StartsWith("#", System.StringComparison.Ordinal)
                    || trimmedLine.StartsWith(";", System.StringComparison.Ordinal))
                    continue;

                // A header needs the brackets and no '=', so "[a]=b" is read as a key line.
                if (trimmedLine.StartsWith("[", System.StringComparison.Ordinal) && trimmedLine.EndsWith("]", System.StringComparison.Ordinal) && !trimmedLine.Contains('='))
                {
                    curSection = trimmedLine.Substring(1, trimmedLine.Length - 2).Replace(" ", "");
                    continue;
                }

                int splitIndex = line.IndexOf('=');
                // The split uses the untrimmed line. Lines with no '=' or starting with it, and
                // any lines before the first section header, are ignored.
                if (splitIndex <= 0 || string.IsNullOrEmpty(curSection)) continue;
                string cleanName = line.Substring(0, splitIndex).Trim();
                // Only a trailing '\r' is removed. "Name = Bob" stores the string " Bob" with its
                // leading space, while the number and bool parses accept that leading whitespace.
                string trimmedValue = line.Substring(splitIndex + 1).TrimEnd('\r');
                if (string.IsNullOrEmpty(cleanName) || string.IsNullOrEmpty(trimmedValue)) continue;
                if (bool.TryParse(trimmedValue, out bool bval)) file.InsertIntoDocument(curSection, cleanName, TomletMain.ValueFrom(bval, null), false);
                else if (int.TryParse(trimmedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ival)) file.InsertIntoDocument(curSection, cleanName, TomletMain.ValueFrom(ival, null), false);
                else if (float.TryParse(trimmedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float fval)) file.InsertIntoDocument(curSection, cleanName, TomletMain.ValueFrom(fval, null), false);
                else file.InsertIntoDocument(curSection, cleanName, TomletMain.ValueFrom(trimmedValue, null), false);
            }
        }

        /// <summary>
        /// A missing file leaves the current document and flag unchanged. A successful parse
        /// replaces the document and clears WasError. Parse errors other than the two
        /// file-not-found kinds reach the caller.
        /// </summary>
        internal static void ReadFile(PrefFiles file)
        {
            if (!System.IO.File.Exists(file.FilePath)) return;
            try
            {
                TomlDocument document = TomlParser.ParseFile(file.FilePath);
                file.document = document;
                file.WasError = false;
            }
            catch (System.IO.FileNotFoundException) { }
            catch (System.IO.DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Skips failed files and files with ShouldSave off. The lock serializes writes on the same
        /// file object, and unchanged text is not rewritten.
        /// </summary>
        internal static void WriteFile(PrefFiles file)
        {
            if (file.WasError || !file.ShouldSave) return;
            lock (file)
            {
                string filePath = System.IO.Path.GetFullPath(file.FilePath);
                string serialized = file.document.SerializedValue;
                string originalText = ReadExistingText(filePath);
                if (!string.Equals(originalText, serialized, StringComparison.Ordinal))
            {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    // The GUID suffix and CreateNew give each attempt its own temporary file
                    // instead of overwriting another one.
                    string temporaryPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    file.IsSaving = true;
                    try
                    {
                        using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None))
                        {
                            using (StreamWriter writer = new StreamWriter(stream,
                                new UTF8Encoding(false), 1024, true)) writer.Write(serialized);
                            stream.Flush(true);
                        }

                        // Re-reading before the swap detects edits made on disk since originalText
                        // was read. The save then throws and the temporary file is deleted.
                        if (!string.Equals(ReadExistingText(filePath), originalText, StringComparison.Ordinal))
                            throw new IOException("The preferences file changed on disk. Reload before saving.");
                        // Replace needs an existing target, so a new file is moved into place
                        // instead.
                        if (originalText == null) File.Move(temporaryPath, filePath);
                        else File.Replace(temporaryPath, filePath, null);
                    }
                    finally
                    {
                        // After a successful move or replace the temporary path no longer exists,
                        // and File.Delete does nothing for a missing path.
                        file.IsSaving = false; try { File.Delete(temporaryPath); } catch (Exception) { }
                    }
                }
                // The legacy file is removed even when no write was needed, unless its path is the
                // same file as the target, compared ignoring case.
                if (!string.IsNullOrEmpty(file.LegacyFilePath) &&
                    !string.Equals(Path.GetFullPath(file.LegacyFilePath), filePath, StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(file.LegacyFilePath)) File.Delete(file.LegacyFilePath);
            }
        }

        /// <summary>
        /// Returns null only when the file or folder is missing, so an existing empty file ("")
        /// still counts as different.
        /// </summary>
        private static string ReadExistingText(string path)
        {
            try { return File.ReadAllText(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
    }
}
