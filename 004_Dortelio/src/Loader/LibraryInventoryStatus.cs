/*
 * Builds a read-only status page that lists runtime helper libraries apart from loadable mods.
 * Initialize registers a private provider with the menu registry. Each time that provider is asked
 * for content, it rebuilds the page from the current inventory and catalog snapshots. The page has
 * three sections: boundary checks that compare mod, library and catalog counts; one row per
 * catalog section; and up to twelve sorted library entries. Small helper methods turn entry flags
 * and fields into short status words such as READY, CHECK, INFO, OFF or FAILED.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dortelio.Loader
{
    internal static class LibraryInventoryStatus
    {
        internal static void Initialize()
        {
            // A false return from registration is only logged as a warning, and startup is not
            // stopped here.
            if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
            {
                RuntimeEntryPoint.LogSource?.LogWarning("OpenACAI runtime library inventory provider could not be registered.");
            }
        }

        private static MenuContentSnapshot CreateContent()
        {
            // Both snapshots fall back to empty instances when nothing has been published yet, so
            // the sections below can read counts and lists directly. In that case the sections
            // fall through to their fallback rows.
            ModInventorySnapshot inventory = Modding.ModInventory ?? ModInventorySnapshot.Empty();
            ModInventoryCatalogSnapshot catalog = Modding.ModInventoryCatalog ?? ModInventoryCatalogSnapshot.Empty();
            return new MenuContentSnapshot(
                "Runtime Libraries",
                "Dortelio runtime view of SDK/helper libraries separate from loadable mods.",
                new[]
                {
                    CreateBoundarySection(inventory, catalog),
                    CreateCatalogSection(catalog),
                    CreateLibraryEntriesSection(inventory)
                });
        }

        private static MenuSectionSnapshot CreateBoundarySection(ModInventorySnapshot inventory, ModInventoryCatalogSnapshot catalog)
        {
            ModInventoryCatalogSection librarySection;
            // The library count is consistent only when three things agree: the catalog has a
            // libraries section, that section's count equals the catalog's LibraryCount, and that
            // equals the inventory's library list. Example: counts of 3, 3 and 2 turn both the
            // Libraries and Catalog rows to CHECK. The && chain also keeps librarySection from
            // being read when the lookup fails.
            bool catalogLibraryCount = catalog.TryGetSection("libraries", out librarySection) &&
                                       librarySection.Count == catalog.LibraryCount &&
                                       catalog.LibraryCount == inventory.Libraries.Count;
            // One library flag among the mods, or one non-library among the libraries, is enough
            // for CHECK. All() is true on an empty list, so having no entries counts as READY.
            bool modsHaveNoLibraries = inventory.Mods.All(entry => !entry.IsLibrary);
            bool librariesAreLibraries = inventory.Libraries.All(entry => entry.IsLibrary);
            return new MenuSectionSnapshot(
                "Boundary",
                new[]
                {
                    Row("Service", "openacai.menu.runtime.libraries", "READY", "Built-in Dortelio provider for library inventory status."),
                    Row("Mods", inventory.Mods.Count + " entries", modsHaveNoLibraries ? "READY" : "CHECK", "Loadable/user-facing mod views exclude SDK/runtime libraries."),
                    Row("Libraries", inventory.Libraries.Count + " entries", catalogLibraryCount && librariesAreLibraries ? "READY" : "CHECK", "SDK/runtime helper libraries are cataloged through the Libraries section."),
                    Row("Catalog", catalog.LibraryCount + " libraries", catalogLibraryCount ? "READY" : "CHECK", "Catalog library count matches the public library inventory."),
                    Row("Hosted Mods", inventory.HostedEntries.Count.ToString(), inventory.HostedEntries.Count > 0 ? "READY" : "INFO", "Hosted entries remain mods; libraries are not hosted as user-facing mods."),
                    Row("Vortex", inventory.VortexDeploymentDetected ? "Detected" : "Not detected", "INFO", string.IsNullOrWhiteSpace(inventory.VortexStagingPath) ? "No Vortex staging path was published." : inventory.VortexStagingPath)
                });
        }

        private static MenuSectionSnapshot CreateCatalogSection(ModInventoryCatalogSnapshot catalog)
        {
            var rows = new List<MenuRowSnapshot>();
            foreach (ModInventoryCatalogSection section in catalog.Sections)
            {
                // Only SectionStatus decides these statuses, so only an issues section can ever
                // show READY or CHECK here.
                rows.Add(Row(section.DisplayName, section.Count + " entries", SectionStatus(section), section.Description));
            }

            // With no catalog sections published, a single CHECK row keeps the section from being
            // empty.
            if (rows.Count == 0)
            {
                rows.Add(Row("Catalog", "Unavailable", "CHECK", "Dortelio mod inventory catalog has not been published yet."));
            }

            return new MenuSectionSnapshot("Catalog Sections", rows);
        }

        private static MenuSectionSnapshot CreateLibraryEntriesSection(ModInventorySnapshot inventory)
        {
            // Entries are sorted case-insensitively by display name, then by the first non-null of
            // assembly path and manifest path, so entries with equal names keep the same order
            // between rebuilds.
            IOrderedEnumerable<ModInfo> entries = inventory.Libraries
                .OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.AssemblyPath ?? entry.ManifestPath ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            var rows = new List<MenuRowSnapshot>();
            // Only the first twelve sorted entries get rows. For example, 15 libraries give 12
            // rows plus an Additional Libraries row with value 3.
            foreach (ModInfo entry in entries.Take(12))
            {
                rows.Add(Row(entry.DisplayName, EntryValue(entry), EntryStatus(entry), EntryDetail(entry)));
            }

            if (inventory.Libraries.Count > 12)
            {
                rows.Add(Row("Additional Libraries", (inventory.Libraries.Count - 12).ToString(), "INFO", "Open the Libraries tab for the complete inventory."));
            }

            // Rows are empty only when there are no libraries at all, and that is shown as READY,
            // not CHECK.
            if (rows.Count == 0)
            {
                rows.Add(Row("Libraries", "None", "READY", "No SDK/runtime helper libraries are currently installed."));
            }

            return new MenuSectionSnapshot("Library Entries", rows);
        }

        private static string SectionStatus(ModInventoryCatalogSection section)
        {
            if (section == null)
            {
                return "CHECK";
            }

            // Only the section with id issues gets a pass or fail status: READY when it has zero
            // entries, CHECK otherwise. Every other section is INFO.
            if (string.Equals(section.Id, "issues", StringComparison.OrdinalIgnoreCase))
            {
                return section.Count == 0 ? "READY" : "CHECK";
            }

            return "INFO";
        }

        private static string EntryValue(ModInfo entry)
        {
            string type = TypeLabel(entry);
            // Produces the type label, followed by a space and the assembly version when one is
            // present; otherwise just the type label.
            return string.IsNullOrWhiteSpace(entry.AssemblyVersion) ? type : type + " " + entry.AssemblyVersion;
        }

        private static string EntryStatus(ModInfo entry)
        {
            if (entry == null)
            {
                return "CHECK";
            }

            // The checks run in priority order: disabled beats any issue, and an issue beats
            // data-only. Only an enabled, issue-free, non-data entry with an assembly is READY. A
            // missing-assembly issue is the only case reported as FAILED.
            if (!entry.Enabled)
            {
                return "OFF";
            }

            if (entry.HasIssue)
            {
                return string.Equals(entry.IssueCode, "missing-assembly", StringComparison.OrdinalIgnoreCase) ? "FAILED" : "CHECK";
            }

            if (entry.DataOnly)
            {
                return "INFO";
            }

            return entry.HasAssembly ? "READY" : "CHECK";
        }

        private static string EntryDetail(ModInfo entry)
        {
            if (entry == null)
            {
                return "No library entry was published.";
            }

            // The path part takes the first non-null of assembly, manifest and package path,
            // reduced to its last segment. An empty but non-null assembly path still wins the ??
            // chain and then drops out as blank. Blank parts are removed before joining, so an
            // entry with only a store and an issue yields "store | issue".
            string[] parts =
            {
                entry.SourceFamily,
                entry.ExpectedLocation,
                entry.Store,
                ShortPath(entry.AssemblyPath ?? entry.ManifestPath ?? entry.PackagePath),
                entry.Issue
            };
            return string.Join(" | ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        private static string TypeLabel(ModInfo entry)
        {
            if (entry == null)
            {
                return "library";
            }

            if (string.Equals(entry.LoaderType, "openacai-library", StringComparison.OrdinalIgnoreCase))
            {
                return "Dortelio library";
            }

            if (string.Equals(entry.LoaderType, "redloader-library", StringComparison.OrdinalIgnoreCase))
            {
                return "RedLoader library shim";
            }

            // Unrecognized loader types are shown as their raw value. Only a blank loader type
            // falls back to the word library.
            return string.IsNullOrWhiteSpace(entry.LoaderType) ? "library" : entry.LoaderType;
        }

        private static string ShortPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                // Trailing separators are trimmed first, so a directory path like "mods/Foo/"
                // yields "Foo" instead of an empty name. If GetFileName throws, the full path is
                // shown instead.
                return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
            catch
            {
                return path;
            }
        }

        private static MenuRowSnapshot Row(string label, string value, string status, string detail)
        {
            return new MenuRowSnapshot(label, value, status, detail);
        }

        private sealed class Provider : IMenuContentProvider, IMenuProvider
        {
            public string Id => "openacai.menu.runtime.libraries";
            public string DisplayName => "Runtime Libraries";
            public string Kind => "status";
            public int Priority => 705;
            public string Source => "Dortelio Loader";
            public string Description => "Show SDK/runtime helper libraries separately from loadable mods.";
            public bool RequiresAuthorization => false;
            public bool Enabled => true;

            /// <summary>
            /// Each call rebuilds the page, so the page reflects whatever inventory and catalog
            /// snapshots are current at that moment.
            /// </summary>
            public MenuContentSnapshot CreateContent()
            {
                return LibraryInventoryStatus.CreateContent();
            }
        }
    }
}
