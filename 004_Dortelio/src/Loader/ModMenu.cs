/*
 * Turns mod inventory entries, provider snapshots and control metadata into the short strings and
 * tones the mod menu shows, and defines the immutable page model (nav items, pages, sections,
 * rows, stats, controls, intents) that carries them. MenuText holds stateless formatting helpers:
 * status and tone mapping, meta lines, numeric stepping and slider labels, and a word-based
 * classifier for free-form status text. MenuKeys builds the string keys that name pages, rows and
 * settings. MenuViewState is the only mutable part; it keeps filter, search, scroll offsets,
 * collapse flags and a bounded back-history under those keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dortelio.Loader;

internal static class MenuText
{
    internal const string DefaultTooltip = "MODS - Select a mod to view details or edit its configuration.";
    internal const string NoConfigFileNotice =
        "No file-backed config was detected for this mod. Some RedLoader mods register live settings only after they are hosted.";

    /// <summary>
    /// Joins the ModMeta segments; an entry with no author, version or kind yields an empty string,
    /// not a bare separator.
    /// </summary>
    private const string MetaSeparator = "  ·  ";
    /// <summary>
    /// Caps the decimal places of slider labels and is also the precision Decimals rounds to before
    /// counting places.
    /// </summary>
    private const int MaxSliderDecimals = 4;

    /// <summary>
    /// Each credit is a tuple read by its named fields; the array reference is readonly but its
    /// slots are not.
    /// </summary>
    internal static readonly (string Name, string Detail, string Role, string Note)[] Credits =
    [
        ("Dortelio Loader", "Jordan Blake / SolmeRel Inc", "Developer", "by SolmeRel. Independent mod loader for Sons of the Forest."),
        ("Dortelio SDK", "by SolmeRel", "Mod API", "Public modding APIs; BepInEx, RedLoader and SonsSdk identities remain compatible."),
        ("Dortelio", "by SolmeRel", "Website / catalog", "Intended address: dortelio.example. Services are not confirmed live."),
        ("BepInEx", "BepInEx contributors", "Upstream loader", "Dortelio Loader builds on BepInEx IL2CPP runtime foundations."),
        ("RedLoader", "Sam Rivera", "Upstream SOTF loader", "RedLoader and SonsSdk behavior informed the compatibility layer and mod menu support."),
        ("SonsSdk", "Sam Rivera and contributors", "Mod API", "SonsSdk APIs remain credited for RedLoader mod compatibility."),
        ("Mod authors", "Community creators", "Mods", "Each mod page shows its manifest author when one is available.")
    ];

    internal static readonly (string Line, string Tooltip)[] CreditNotes =
    [
        (
            "Licensing: Dortelio Loader code is GPL-3.0-or-later. Upstream projects retain their own licenses.",
            "CREDITS - BepInEx, RedLoader, and SonsSdk remain credited upstream work."),
        (
            "SolmeRel is the nonprofit publisher. Not affiliated with or endorsed by Endnight Games.",
            "Compatible with Sons of the Forest; an independent community project.")
    ];

    /// <summary>
    /// Compares case-insensitively, so "Ready" and "READY" both give "READY"; "warning" shows as
    /// "CHECK", "disabled" as "OFF", and any other or null status gives "INFO", while a null entry
    /// gives "-".
    /// </summary>
    internal static string StatusText(ModInventoryEntry? entry)
    {
        if (entry == null) return "-";
        if (string.Equals(entry.Status, "hosted", StringComparison.OrdinalIgnoreCase)) return "HOSTED";
        if (string.Equals(entry.Status, "ready", StringComparison.OrdinalIgnoreCase)) return "READY";
        if (string.Equals(entry.Status, "missing", StringComparison.OrdinalIgnoreCase)) return "MISSING";
        if (string.Equals(entry.Status, "warning", StringComparison.OrdinalIgnoreCase)) return "CHECK";
        if (string.Equals(entry.Status, "disabled", StringComparison.OrdinalIgnoreCase)) return "OFF";
        return "INFO";
    }

    /// <summary>The entry's latest recorded load, where it failed.</summary>
    internal static HostModLoad? FailedLoad(ModInventoryEntry entry) =>
        HostMods.LatestLoad(HostMods.LoadResults, entry.Id, entry.LoaderType, entry.AssemblyPath) is { Status: "failed" } load ? load : null;

    /// <summary>The entry's tone; a failed load takes the tone an issue gets (Bad stays Bad, else Warn).</summary>
    internal static MenuTone LoadTone(ModInventoryEntry entry) =>
        FailedLoad(entry) is null || EntryTone(entry) is MenuTone.Bad ? EntryTone(entry) : MenuTone.Warn;

    /// <summary>
    /// Same status words as StatusText, but "disabled" and unknown statuses both fall to Neutral,
    /// and a null entry is treated as an empty status.
    /// </summary>
    internal static MenuTone EntryTone(ModInventoryEntry? entry)
    {
        string status = entry?.Status ?? "";
        if (string.Equals(status, "hosted", StringComparison.OrdinalIgnoreCase)) return MenuTone.Info;
        if (string.Equals(status, "ready", StringComparison.OrdinalIgnoreCase)) return MenuTone.Good;
        if (string.Equals(status, "missing", StringComparison.OrdinalIgnoreCase)) return MenuTone.Bad;
        if (string.Equals(status, "warning", StringComparison.OrdinalIgnoreCase)) return MenuTone.Warn;
        return MenuTone.Neutral;
    }

    /// <summary>
    /// Order matters: the library-and-family test runs before the plain family test, or such
    /// libraries would get the plain label.
    /// </summary>
    internal static string TypeText(ModInventoryEntry? entry)
    {
        if (ModLoaderTypes.IsLibrary(entry?.LoaderType) &&
            string.Equals(entry?.SourceFamily, "solmerel", StringComparison.OrdinalIgnoreCase))
        {
            return "Dortelio library";
        }

        if (string.Equals(entry?.SourceFamily, "solmerel", StringComparison.OrdinalIgnoreCase)) return "Dortelio";
        if (ModLoaderTypes.IsLegacyBepInEx(entry?.LoaderType)) return "BepInEx shim";
        // Tested before the general legacy check, so this loader type gets its own label whatever
        // that check returns.
        if (string.Equals(entry?.LoaderType, "redloader-library", StringComparison.OrdinalIgnoreCase)) return "RL lib shim";
        if (ModLoaderTypes.IsLegacyRedLoader(entry?.LoaderType)) return "RL mod shim";
        return "Unknown";
    }

    /// <summary>
    /// Builds up to three segments. Example: Author " Team ", Version "1.2", a legacy BepInEx entry
    /// gives "by Team  ·  v1.2  ·  BepInEx plugin"; a version "beta" gets no "v" because its first
    /// character is not a digit.
    /// </summary>
    internal static string ModMeta(ModInventoryEntry? entry)
    {
        if (entry == null) return "";
        var segments = new List<string>();
        if (!string.IsNullOrWhiteSpace(entry.Author)) segments.Add("by " + entry.Author.Trim());
        // AssemblyVersion is used only when Version is null; a blank Version trims to empty and
        // the version segment is dropped.
        string version = (entry.Version ?? entry.AssemblyVersion)?.Trim() ?? "";
        if (!string.IsNullOrEmpty(version)) segments.Add(char.IsDigit(version[0]) ? "v" + version : version);
        string kind = KindText(entry);
        if (kind.Length > 0) segments.Add(kind);
        return string.Join(MetaSeparator, segments);
    }

    /// <summary>
    /// Returns empty for unrecognised types so ModMeta leaves the segment out, unlike TypeText,
    /// which says "Unknown".
    /// </summary>
    private static string KindText(ModInventoryEntry entry)
    {
        bool library = ModLoaderTypes.IsLibrary(entry.LoaderType);
        if (string.Equals(entry.SourceFamily, "solmerel", StringComparison.OrdinalIgnoreCase))
        {
            return library ? "Dortelio library" : "Dortelio mod";
        }

        if (ModLoaderTypes.IsLegacyBepInEx(entry.LoaderType)) return "BepInEx plugin";
        if (ModLoaderTypes.IsLegacyRedLoader(entry.LoaderType))
            return library ? "RedLoader library" : "RedLoader mod";

        return "";
    }

    /// <summary>
    /// First match wins, so a non-blank Issue hides every other state; the last fallback is the
    /// store or expected location text.
    /// </summary>
    internal static string DetailText(ModInventoryEntry? entry)
    {
        if (entry == null) return "";
        if (!string.IsNullOrWhiteSpace(entry.Issue)) return entry.Issue!;
        if (entry.HostedByOpenAcai) return "Running through Dortelio";
        if (entry.DataOnly) return "Data-only Dortelio library";
        if (string.Equals(entry.SourceFamily, "solmerel", StringComparison.OrdinalIgnoreCase)) return "Dortelio-native package detected";
        if (entry.Hostable) return "Detected and ready for controlled hosting";
        if (!entry.HasAssembly && entry.ManifestPath != null) return "Manifest only";
        return entry.Store ?? entry.ExpectedLocation ?? "";
    }

    /// <summary>
    /// Falls back only on null, so an empty Version string shows as empty rather than "-".
    /// </summary>
    internal static string VersionText(ModInventoryEntry? entry)
    {
        return entry?.Version ?? entry?.AssemblyVersion ?? "-";
    }

    /// <summary>
    /// Example: format "json" and path "a.json" give "Config file  |  json  |  a.json"; a null
    /// entry gives "Config file  |  Unknown format".
    /// </summary>
    internal static string ConfigFileMeta(ModInventoryEntry? entry)
    {
        return "Config file  |  " +
            (string.IsNullOrWhiteSpace(entry?.ConfigFormat) ? "Unknown format" : entry!.ConfigFormat) +
            (string.IsNullOrWhiteSpace(entry?.ConfigPath) ? "" : "  |  " + entry!.ConfigPath);
    }

    /// <summary>
    /// Example: five entries with two libraries, Summary.Hosted 1 and no issues give "...  |  3
    /// mods, 2 libraries, 1 hosted  |  No issues  |  ..."; a null Summary counts as 0 hosted.
    /// </summary>
    internal static string StatusLine(ModInventoryState? inventory, string loaderVersion)
    {
        string prefix = "Dortelio Loader v" + loaderVersion;
        if (inventory == null) return prefix + "  |  Inventory is not ready";

        ModInventoryEntry[] entries = inventory.Entries ?? Array.Empty<ModInventoryEntry>();
        int libraries = entries.Count(entry => ModLoaderTypes.IsLibrary(entry.LoaderType));
        // The issue count is how many entries the chip at index 5 of MenuViewBuilder.FilterChips
        // keeps, so it depends on that array's order.
        int issues = MenuState.FilterEntries(entries, MenuViewBuilder.FilterChips[5]).Length;
        return prefix + "  |  " +
            Counted(entries.Length - libraries, "mod", "mods") + ", " +
            Counted(libraries, "library", "libraries") + ", " +
            (inventory.Summary?.Hosted ?? 0).ToString(CultureInfo.InvariantCulture) + " hosted  |  " +
            (issues > 0
                ? "<color=#FFC757>" + Counted(issues, "issue", "issues").ToUpperInvariant() + "</color>"
                : "No issues") +
            "  |  " + (inventory.VortexDeploymentDetected ? "Vortex detected" : "No Vortex deployment");
    }

    /// <summary>
    /// Invariant culture, and only exactly 1 takes the singular: 0 gives "0 mods", 1 gives "1 mod".
    /// </summary>
    internal static string Counted(int count, string singular, string plural)
    {
        return count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? singular : plural);
    }

    /// <summary>
    /// Checks run from richest to poorest: content plus commands, commands alone, no content (with
    /// or without settings), then content alone.
    /// </summary>
    internal static string ProviderSurfaceDetail(MenuProviderSnapshot? provider)
    {
        if (provider == null) return "Metadata only";
        if (provider.HasContent && provider.HasCommands) return "Structured content and commands";
        if (provider.HasCommands) return "Command provider";
        if (!provider.HasContent) return provider.HasSettings ? "Provider settings" : "Metadata only";
        return "Structured content";
    }

    /// <summary>
    /// A disabled command reads "OFF" whatever its Status says; otherwise a non-blank status is
    /// trimmed and uppercased.
    /// </summary>
    internal static string ProviderCommandStatus(CommandSnapshot? command)
    {
        if (command == null) return "";
        if (!command.Enabled) return "OFF";
        if (!string.IsNullOrWhiteSpace(command.Status)) return command.Status!.Trim().ToUpperInvariant();
        return "READY";
    }

    internal static string ProviderCommandActionText(CommandSnapshot? command)
    {
        if (command == null) return "";
        if (!command.Enabled) return "DISABLED";
        return command.RequiresConfirmation ? "CONFIRM" : "RUN";
    }

    /// <summary>
    /// A blank description falls back to the action word, so an enabled command needing
    /// confirmation reads "Name - CONFIRM".
    /// </summary>
    internal static string ProviderCommandTooltip(CommandSnapshot? command)
    {
        if (command == null) return "COMMAND - No command selected.";
        string detail = string.IsNullOrWhiteSpace(command.Description)
            ? ProviderCommandActionText(command)
            : command.Description!;
        return command.DisplayName + " - " + detail;
    }

    internal static string ProviderSettingStatus(ConfigValueSnapshot? setting)
    {
        if (setting == null) return "";
        if (!setting.CanEdit) return "READONLY";
        return setting.RequiresRestart ? "RESTART" : "READY";
    }

    /// <summary>
    /// The restart flag overrides any tooltip, and a blank Kind reads "text", giving e.g. "text;
    /// restart required".
    /// </summary>
    internal static string ProviderSettingDetail(ConfigValueSnapshot? setting)
    {
        if (setting == null) return "";
        string kind = string.IsNullOrWhiteSpace(setting.Kind) ? "text" : setting.Kind;
        if (setting.RequiresRestart) return kind + "; restart required";
        return string.IsNullOrWhiteSpace(setting.Tooltip) ? kind : setting.Tooltip!;
    }

    /// <summary>
    /// With a tooltip set, the tooltip is shown and the restart note from ProviderSettingDetail is
    /// not.
    /// </summary>
    internal static string ProviderSettingTooltip(ConfigValueSnapshot? setting)
    {
        if (setting == null) return "SETTING - No setting selected.";
        string detail = string.IsNullOrWhiteSpace(setting.Tooltip) ? ProviderSettingDetail(setting) : setting.Tooltip!;
        return setting.DisplayName + " - " + detail;
    }

    /// <summary>
    /// Falls back to Kind even when Kind is blank.
    /// </summary>
    internal static string SettingDetail(MenuSettingSnapshot setting)
    {
        if (!string.IsNullOrWhiteSpace(setting.Description)) return setting.Description!;
        return setting.Kind;
    }

    internal static string SettingTooltip(MenuSettingSnapshot setting)
    {
        return setting.DisplayName + " - " + SettingDetail(setting);
    }

    /// <summary>
    /// Cycles through the non-blank options, matching the current value case-insensitively and
    /// wrapping at both ends.
    /// </summary>
    internal static string AdjacentOption(IEnumerable<string>? options, string? value, int offset)
    {
        string[] values = (options ?? Array.Empty<string>())
            .Where(option => !string.IsNullOrWhiteSpace(option))
            .ToArray();
        if (values.Length == 0) return value ?? "";
        int index = Array.FindIndex(values, option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase));
        // An unknown value jumps to the first option when moving forward, and to the last when
        // moving back or with offset 0.
        if (index < 0) return offset > 0 ? values[0] : values[values.Length - 1];
        // The double modulo keeps negative offsets in range: options [a,b,c], value "a", offset -1
        // gives (-1 % 3 + 3) % 3 = 2, so "c".
        return values[((index + offset) % values.Length + values.Length) % values.Length];
    }

    /// <summary>
    /// Parses the text, else the fallback, else uses 0; then adds direction times Step (1 when
    /// unset) and clamps to Min and Max. Example: text "abc", fallback "4", Step 0.5, direction -1,
    /// Min 4 gives 3.5, clamped to "4". Min above Max makes Math.Clamp throw.
    /// </summary>
    internal static string StepNumber(MenuControl control, string? text, string? fallback, int direction)
    {
        if (!TryParseNumber(text, out double value) && !TryParseNumber(fallback, out value)) value = 0;
        value += direction * (control.Step ?? 1);
        value = Math.Clamp(value, control.Min ?? double.MinValue, control.Max ?? double.MaxValue);
        return FormatNumber(control, value);
    }

    /// <summary>
    /// Invariant culture without thousands separators, so "1,5" fails; NaN and infinities parse but
    /// are rejected by the finiteness check.
    /// </summary>
    internal static bool TryParseNumber(string? value, out double number)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
               double.IsFinite(number);
    }

    /// <summary>
    /// ValueKind is compared case-sensitively; integers use Math.Round's default to-even rounding,
    /// so 2.5 gives "2". Other values keep up to ten places with trailing zeros dropped, so 0.1 +
    /// 0.2 prints "0.3".
    /// </summary>
    internal static string FormatNumber(MenuControl control, double value)
    {
        if (control.ValueKind == "integer")
            return Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
        return value.ToString("0.##########", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Non-numeric text comes back unchanged; numbers are rounded away from zero to StepDecimals
    /// places, and a rounded negative zero becomes 0 so "-0.00" never shows.
    /// </summary>
    internal static string SliderLabel(MenuControl control, string? value)
    {
        if (!TryParseNumber(value, out double number)) return value ?? "";
        int decimals = StepDecimals(control);
        double rounded = Math.Round(number, decimals, MidpointRounding.AwayFromZero);
        return (rounded == 0 ? 0 : rounded).ToString(
            "F" + decimals.ToString(CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Min's own decimal count is always the floor. Example: Min 0, Step 0.05 gives max(0, 2) = 2,
    /// so "0.125" labels as "0.13".
    /// </summary>
    private static int StepDecimals(MenuControl control)
    {
        if (control.ValueKind == "integer") return 0;
        int range = Decimals(control.Min ?? 0);
        // The step is used only if it is still above zero after rounding to four places; a step of
        // 0.00001 falls through to the span rule.
        if ((control.Step ?? 0) > 0 && Math.Round(control.Step!.Value, MaxSliderDecimals) > 0)
            return Math.Max(range, Decimals(control.Step!.Value));
        // Without a usable step, places come from the span as ceil(2 - log10(span)) clamped to
        // 2..4: span 100 gives 0, raised to 2; span 0.5 gives ceil(2.30) = 3. Unset Max and Min
        // count as 1 and 0.
        double span = Math.Abs((control.Max ?? 1) - (control.Min ?? 0));
        int inferred = span > 0 && double.IsFinite(span)
            ? (int)Math.Ceiling(2 - Math.Log10(span))
            : 2;
        return Math.Max(range, Math.Clamp(inferred, 2, MaxSliderDecimals));
    }

    /// <summary>
    /// Counts decimal places up to the cap; the 1e-6 tolerance absorbs float noise, so 0.1 scaled
    /// by 10 counts as whole. Example: 0.25 gives 2, and 0.0005 fails every test up to 3 places,
    /// returning the cap.
    /// </summary>
    private static int Decimals(double value)
    {
        double rounded = Math.Round(value, MaxSliderDecimals);
        for (int decimals = 0; decimals < MaxSliderDecimals; decimals++)
        {
            double scaled = rounded * Math.Pow(10, decimals);
            if (Math.Abs(scaled - Math.Round(scaled)) < 1e-6) return decimals;
        }

        return MaxSliderDecimals;
    }

    /// <summary>
    /// Only "integer" or "number" controls with a positive step count as stepped; an unset step
    /// counts as 0.
    /// </summary>
    internal static bool IsStepped(MenuControl control)
    {
        return (control.ValueKind is "integer" or "number") && (control.Step ?? 0) > 0;
    }

    /// <summary>
    /// Negation is checked first, in word order: a self-negating word returns its mapped tone, and
    /// "not" or "no" before any known status word returns Neutral, so "Ready (not loaded)" is
    /// Neutral and "no errors" is not Bad.
    /// </summary>
    internal static MenuTone StatusTone(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return MenuTone.Neutral;

        var tokens = Tokens(status!);
        for (int index = 0; index < tokens.Count; index++)
        {
            if (NegatedTokens.TryGetValue(tokens[index], out MenuTone negatedTone)) return negatedTone;
            if ((tokens[index] == "not" || tokens[index] == "no") &&
                index + 1 < tokens.Count &&
                IsStatusToken(tokens[index + 1]))
            {
                return MenuTone.Neutral;
            }
        }

        // Otherwise precedence is Info, Good, Bad, then Warn, whatever the word order, so "Hosted,
        // 2 errors" is Info and "Failed: auth required" is Bad; this order differs from ToneRank.
        if (tokens.Any(InfoTokens.Contains)) return MenuTone.Info;
        if (tokens.Any(GoodTokens.Contains)) return MenuTone.Good;
        if (tokens.Any(BadTokens.Contains)) return MenuTone.Bad;
        if (tokens.Any(WarnTokens.Contains)) return MenuTone.Warn;
        return MenuTone.Neutral;
    }

    /// <summary>
    /// Hides a status only when every word is a good word, e.g. "OK" or "Loaded, running"; text
    /// with no words at all is returned as is.
    /// </summary>
    internal static string NotableStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return "";
        var tokens = Tokens(status!);
        return tokens.Count > 0 && tokens.All(GoodTokens.Contains) ? "" : status!;
    }

    /// <summary>
    /// Ranks Bad over Warn over Info over Good over anything else; a tie keeps a.
    /// </summary>
    internal static MenuTone WorseTone(MenuTone a, MenuTone b)
    {
        return ToneRank(b) > ToneRank(a) ? b : a;
    }

    internal static string BoolDisplay(bool value) => value ? "ENABLED" : "DISABLED";

    /// <summary>
    /// Keeps max-1 characters and adds "."; "Configuration" with max 6 gives "Confi.". With max 0
    /// or less a non-empty value becomes a lone ".".
    /// </summary>
    internal static string Shorten(string? value, int max)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= max) return value ?? "";
        return value.Substring(0, Math.Max(0, max - 1)) + ".";
    }

    /// <summary>
    /// All the word sets compare ordinally against lowercase entries; matching works because Tokens
    /// lowercases every word.
    /// </summary>
    private static readonly HashSet<string> InfoTokens = new(StringComparer.Ordinal)
    {
        "hosted", "connected", "online"
    };

    private static readonly HashSet<string> GoodTokens = new(StringComparer.Ordinal)
    {
        "ready", "ok", "okay", "enabled", "running", "active", "loaded"
    };

    private static readonly HashSet<string> BadTokens = new(StringComparer.Ordinal)
    {
        "missing", "error", "errors", "failed", "fail", "failing", "failure", "blocked"
    };

    private static readonly HashSet<string> WarnTokens = new(StringComparer.Ordinal)
    {
        "check", "warn", "warning", "warnings", "pending", "auth", "authorization", "unauthorized", "required"
    };

    /// <summary>
    /// Words that carry their own negation get a fixed tone before the positive sets are consulted;
    /// matching is by whole word, so "inactive" never hits "active".
    /// </summary>
    private static readonly Dictionary<string, MenuTone> NegatedTokens = new(StringComparer.Ordinal)
    {
        ["inactive"] = MenuTone.Neutral,
        ["unloaded"] = MenuTone.Neutral,
        ["disconnected"] = MenuTone.Bad,
        ["offline"] = MenuTone.Bad
    };

    /// <summary>
    /// Decides whether a preceding "not" or "no" neutralises the next word; "no issues" is not
    /// affected, since "issues" is in no set.
    /// </summary>
    private static bool IsStatusToken(string token)
    {
        return InfoTokens.Contains(token) ||
               GoodTokens.Contains(token) ||
               BadTokens.Contains(token) ||
               WarnTokens.Contains(token) ||
               NegatedTokens.ContainsKey(token);
    }

    private static int ToneRank(MenuTone tone)
    {
        return tone switch
        {
            MenuTone.Bad => 4,
            MenuTone.Warn => 3,
            MenuTone.Info => 2,
            MenuTone.Good => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Splits on every character that is not a letter or digit and lowercases each word:
    /// "Auth-Required!" gives ["auth", "required"].
    /// </summary>
    private static List<string> Tokens(string value)
    {
        var result = new List<string>();
        int start = -1;
        // The loop runs one past the end so a word that reaches the end of the string is still
        // flushed.
        for (int index = 0; index <= value.Length; index++)
        {
            bool inToken = index < value.Length && char.IsLetterOrDigit(value[index]);
            if (inToken && start < 0) start = index;
            else if (!inToken && start >= 0)
            {
                result.Add(value.Substring(start, index - start).ToLowerInvariant());
                start = -1;
            }
        }

        return result;
    }
}

/// <summary>
/// One node of the navigation tree; Children defaults to an empty list, and all properties are
/// init-only, so a built tree is not changed in place.
/// </summary>
internal sealed class MenuNavItem
{
    internal required string Key { get; init; }
    internal required MenuNavKind Kind { get; init; }
    internal string? Label { get; init; }
    internal string? Detail { get; init; }
    internal MenuTone Tone { get; init; }
    internal int Depth { get; init; }
    internal bool Collapsed { get; init; }
    internal string? Target { get; init; }
    internal IReadOnlyList<MenuNavItem> Children { get; init; } = Array.Empty<MenuNavItem>();
}

/// <summary>
/// A whole page, with its sections in display order.
/// </summary>
internal sealed class MenuPage
{
    internal required string Key { get; init; }
    internal required MenuPageKind Kind { get; init; }
    internal string? Title { get; init; }
    internal string? Meta { get; init; }
    internal string? Description { get; init; }
    internal MenuTone Tone { get; init; }
    internal string? FooterStatus { get; init; }
    internal bool Dirty { get; init; }
    internal IReadOnlyList<MenuSection> Sections { get; init; } = Array.Empty<MenuSection>();
}

internal sealed class MenuSection
{
    internal required string Key { get; init; }
    internal string? Title { get; init; }
    internal bool Collapsible { get; init; }
    internal bool Collapsed { get; init; }
    internal bool NoJump { get; init; }
    internal IReadOnlyList<MenuRow> Rows { get; init; } = Array.Empty<MenuRow>();
}

/// <summary>
/// Control and Intent default to the shared None instances, so rows without them all point at the
/// same objects.
/// </summary>
internal sealed class MenuRow
{
    internal required string Key { get; init; }
    internal required MenuRowKind Kind { get; init; }
    internal string? Label { get; init; }
    internal string? Value { get; init; }
    internal string? Status { get; init; }
    internal MenuTone Tone { get; init; }
    internal string? Detail { get; init; }
    internal string? Tooltip { get; init; }
    internal MenuControl Control { get; init; } = MenuControl.None;
    internal MenuIntent Intent { get; init; } = MenuIntent.None;
    internal IReadOnlyList<MenuStat> Stats { get; init; } = Array.Empty<MenuStat>();
}

internal sealed class MenuStat
{
    internal string? Label { get; init; }
    internal string? Value { get; init; }
    internal MenuTone Tone { get; init; }
}

/// <summary>
/// Null Min, Max or Step mean no bound and a step of 1 in StepNumber, and no explicit step in
/// StepDecimals.
/// </summary>
internal sealed class MenuControl
{
    internal static readonly MenuControl None = new();

    internal MenuControlKind Kind { get; init; }
    internal IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();
    internal double? Min { get; init; }
    internal double? Max { get; init; }
    internal double? Step { get; init; }
    internal int MaxLength { get; init; }
    internal bool Editable { get; init; }
    internal string? ValueKind { get; init; }
}

internal sealed class MenuIntent
{
    internal static readonly MenuIntent None = new();

    internal MenuIntentKind Kind { get; init; }
    internal string? ProviderId { get; init; }
    internal Guid Scope { get; init; }
    internal string? Key { get; init; }
    internal string? CommandId { get; init; }
    internal string? FieldId { get; init; }
    internal string? EntryId { get; init; }
}

/// <summary>
/// Every key starts with a type prefix, so keys of different kinds never collide even when their
/// ids match.
/// </summary>
internal static class MenuKeys
{
    internal const string Home = "home";
    internal const string About = "about";
    internal const string ModPrefix = "mod:";
    internal const string ProviderPrefix = "provider:";

    internal static string Mod(ModInventoryEntry? entry) => ModPrefix + EntryId(entry);

    internal static string Provider(string providerId) => ProviderPrefix + providerId;

    internal static string Group(string name) => "group:" + name;

    /// <summary>
    /// The Guid is concatenated in its default hyphenated form.
    /// </summary>
    internal static string Setting(Guid scope, string key) => "setting:" + scope + "/" + key;

    internal static string Config(string providerId, string key) => "config:" + providerId + "/" + key;

    internal static string Input(Guid scope, string fieldId) => "input:" + scope + "/" + fieldId;

    internal static string Command(string commandId) => "command:" + commandId;

    /// <summary>
    /// The occurrence number keeps repeated title and label pairs within one section distinct.
    /// </summary>
    internal static string Content(int sectionIndex, string title, string label, int occurrence)
        => "content:" + sectionIndex + ":" + title + "/" + label + "#" + occurrence;

    /// <summary>
    /// The id falls back to DisplayName, then empty; the location is added only for duplicate ids,
    /// e.g. "foo" with ManifestPath "mods/foo.json" gives "foo@mods/foo.json". ManifestPath wins
    /// over AssemblyPath, which wins over PackagePath.
    /// </summary>
    internal static string EntryId(ModInventoryEntry? entry)
    {
        string id = entry?.Id ?? entry?.DisplayName ?? "";
        string location = entry?.ManifestPath ?? entry?.AssemblyPath ?? entry?.PackagePath ?? "";
        return entry?.DuplicateId == true && !string.IsNullOrWhiteSpace(location) ? id + "@" + location : id;
    }
}

internal sealed class MenuViewState
{
    private const int MaxHistory = 32;

    /// <summary>
    /// Scroll keys compare ordinally but collapse keys ignore case, so two keys differing only in
    /// case share a collapse flag but not a scroll offset.
    /// </summary>
    private readonly Dictionary<string, float> _scrollOffsets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _collapsed = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _history = new();

    internal string Filter { get; set; } = "solmerel.menu.mods.all";
    internal string SearchText { get; set; } = "";
    internal string LastPage { get; set; } = MenuKeys.Home;
    internal string? SelectedNavKey { get; set; }
    internal string? LastVisited { get; set; }

    /// <summary>
    /// A null view returns 0 instead of reaching the dictionary, which would throw on a null key.
    /// </summary>
    internal float GetScrollOffset(string view)
    {
        return view != null && _scrollOffsets.TryGetValue(view, out var offset) ? offset : 0f;
    }

    internal void SetScrollOffset(string view, float offset)
    {
        if (view != null) _scrollOffsets[view] = offset;
    }

    /// <summary>
    /// An unset key reports collapsedByDefault; once set, the stored flag wins whatever default
    /// later callers pass.
    /// </summary>
    internal bool IsCollapsed(string key, bool collapsedByDefault)
    {
        return key != null && _collapsed.TryGetValue(key, out var value) ? value : collapsedByDefault;
    }

    internal void SetCollapsed(string key, bool collapsed)
    {
        if (key != null) _collapsed[key] = collapsed;
    }

    /// <summary>
    /// Blank keys are ignored and repeats are kept; past 32 entries the oldest is dropped, so the
    /// history never exceeds 32.
    /// </summary>
    internal void PushHistory(string? pageKey)
    {
        if (string.IsNullOrWhiteSpace(pageKey)) return;
        _history.Add(pageKey!);
        if (_history.Count > MaxHistory) _history.RemoveAt(0);
    }

    /// <summary>
    /// Last in, first out; returns null when nothing is left rather than throwing.
    /// </summary>
    internal string? PopHistory()
    {
        if (_history.Count == 0) return null;
        string? last = _history[_history.Count - 1];
        _history.RemoveAt(_history.Count - 1);
        return last;
    }
}
