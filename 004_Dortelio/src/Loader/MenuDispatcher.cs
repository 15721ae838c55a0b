/*
 * Holds immutable snapshot types that carry mods-menu content: sections of label rows, input
 * forms, settings pages and command invocations. Each snapshot checks its input in its constructor
 * and throws an ArgumentException on a bad value, so an instance that exists already meets its
 * limits. MenuSettingSnapshot also provides the value checking, option cycling and numeric
 * stepping that editing needs. MonoModRuntimeBootstrap probes MonoMod.Core once through reflection
 * and caches a MonoModRuntimeBridgeState. MenuDispatcher tries MenuRenderer first and falls back
 * to caller-supplied IMGUI callbacks, then records a timing and requests a loader state refresh on
 * every open and hide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace Dortelio.Loader;

/// <summary>
/// A titled group of display rows. A blank title becomes "Details", a null row sequence becomes
/// empty, and null rows are dropped.
/// </summary>
public sealed class MenuSectionSnapshot
{
    public MenuSectionSnapshot(string title, System.Collections.Generic.IEnumerable<MenuRowSnapshot> rows)
    {
        Title = string.IsNullOrWhiteSpace(title) ? "Details" : title;
        // ToArray takes a copy of the caller's sequence, and AsReadOnly wraps it so consumers
        // cannot write through the list.
        Rows = Array.AsReadOnly((rows ?? Array.Empty<MenuRowSnapshot>()).Where(row => row != null).ToArray());
    }

    public string Title { get; }

    public System.Collections.Generic.IReadOnlyList<MenuRowSnapshot> Rows { get; }
}

/// <summary>
/// One display row. A blank label becomes "Item", and a null value, status or detail becomes an
/// empty string.
/// </summary>
public sealed class MenuRowSnapshot
{
    public MenuRowSnapshot(string label, string value, string status, string detail)
    {
        Label = string.IsNullOrWhiteSpace(label) ? "Item" : label;
        Value = value ?? "";
        Status = status ?? "";
        Detail = detail ?? "";
    }

    public string Label { get; }

    public string Value { get; }

    public string Status { get; }

    public string Detail { get; }
}

/// <summary>
/// A form of at most eight fields under a non-empty scope. Field IDs are compared ordinally, so
/// "Name" and "name" count as different IDs.
/// </summary>
public sealed class MenuInputSnapshot
{
    public MenuInputSnapshot(Guid scope, IReadOnlyList<MenuInputFieldSnapshot> fields)
    {
        if (scope == Guid.Empty)
        {
            throw new ArgumentException("A form scope is required.", nameof(scope));
        }

        if (fields == null || fields.Count > 8)
        {
            throw new ArgumentException("A form supports up to eight fields.", nameof(fields));
        }

        var array = fields.ToArray();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // The null test runs before field.Id is read. HashSet.Add returns false on a repeated ID,
        // and Any stops at the first null or duplicate.
        if (array.Any(field => field == null || !ids.Add(field.Id)))
        {
            throw new ArgumentException("Form field IDs must be unique.", nameof(fields));
        }

        Scope = scope;
        Fields = Array.AsReadOnly(array);
    }

    public Guid Scope { get; }

    public IReadOnlyList<MenuInputFieldSnapshot> Fields { get; }
}

/// <summary>
/// The ID must be 1 to 64 characters and not all whitespace, and the limit must be 1 to 1024. For
/// example, with maximumLength 10, an 11-character value throws. A null value becomes "" and
/// passes, and a null display name falls back to the ID.
/// </summary>
public sealed class MenuInputFieldSnapshot
{
    public MenuInputFieldSnapshot(string id, string displayName, string value, string description, int maximumLength, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 64)
        {
            throw new ArgumentException("A field ID of up to 64 characters is required.", nameof(id));
        }

        if (maximumLength < 1 || maximumLength > 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumLength));
        }

        if (value != null && value.Length > maximumLength)
        {
            throw new ArgumentException("The field value exceeds its character limit.", nameof(value));
        }

        Id = id;
        DisplayName = displayName ?? id;
        Value = value ?? "";
        Description = description ?? "";
        MaximumLength = maximumLength;
        Enabled = enabled;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public string Value { get; }

    public string Description { get; }

    public int MaximumLength { get; }

    public bool Enabled { get; }
}

/// <summary>
/// The constructor is internal, so only this assembly creates invocations. Null arguments become an
/// empty string.
/// </summary>
public sealed class CommandInvocation
{
    internal CommandInvocation(CommandOrigin origin, string arguments, bool confirmed)
    {
        Origin = origin;
        Arguments = arguments ?? "";
        Confirmed = confirmed;
    }

    public CommandOrigin Origin { get; }

    public string Arguments { get; }

    public bool Confirmed { get; }
}

/// <summary>
/// Joins the command and menu provider roles. ConsolePrefix has a default implementation that
/// returns null.
/// </summary>
public interface IConsoleCommandProvider : ICommandProvider, IMenuProvider
{
    bool TryInvokeCommand(string commandId, CommandInvocation invocation, out CommandResultSnapshot result);

    string ConsolePrefix => null;
}

/// <summary>
/// A settings page of at most 32 settings with ordinally unique keys. A null sequence throws the
/// same error as an oversized one.
/// </summary>
public sealed class MenuSettingsSnapshot
{
    public MenuSettingsSnapshot(Guid scope, System.Collections.Generic.IEnumerable<MenuSettingSnapshot> settings)
    {
        if (scope == Guid.Empty)
        {
            throw new ArgumentException("A settings scope is required.", nameof(scope));
        }

        // The sequence is enumerated once here, and the later checks and the stored list all use
        // this array.
        var array = settings?.ToArray();
        if (array == null || array.Length > 32)
        {
            throw new ArgumentException("A provider page supports up to 32 settings.", nameof(settings));
        }

        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (array.Any(setting => setting == null || !keys.Add(setting.Key)))
        {
            throw new ArgumentException("Setting keys must be unique.", nameof(settings));
        }

        Scope = scope;
        Settings = Array.AsReadOnly(array);
    }

    public Guid Scope { get; }

    public System.Collections.Generic.IReadOnlyList<MenuSettingSnapshot> Settings { get; }
}

/// <summary>
/// One setting of a fixed kind. The constructor checks the key, kind, kind-specific limits and
/// finally the value, so an instance always holds a value that Accepts allows.
/// </summary>
public sealed class MenuSettingSnapshot
{
    /// <summary>
    /// The kind is matched after trimming and ignoring case, but the stored Kind is the lowercase
    /// entry from this array. For example, " Integer " becomes "integer", which lets later code
    /// compare Kind with ordinal equality.
    /// </summary>
    private static readonly string[] Kinds = { "text", "boolean", "integer", "number", "choice" };
    /// <summary>
    /// This limit applies to every kind in Accepts, including the value given to the constructor.
    /// </summary>
    internal const int MaxValueLength = 256;

    public MenuSettingSnapshot(string section, string key, string displayName, string kind, string value, string description, bool canEdit,
        System.Collections.Generic.IEnumerable<string> options = null, double? minimum = null, double? maximum = null, double? step = null)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > 64)
        {
            throw new ArgumentException("A setting key of up to 64 characters is required.", nameof(key));
        }

        Kind = string.IsNullOrWhiteSpace(kind)
            ? "text"
            : Kinds.FirstOrDefault(known => string.Equals(known, kind.Trim(), StringComparison.OrdinalIgnoreCase))
              ?? throw new ArgumentException("Unknown setting kind.", nameof(kind));
        // For kinds other than choice, Options stays empty and the options argument is ignored.
        // For non-numeric kinds, minimum, maximum and step are ignored too and stay null.
        Options = Array.Empty<string>();
        if (Kind == "choice")
        {
            var values = (options ?? Array.Empty<string>()).ToArray();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A choice needs 1 to 32 options. Each option must be non-blank, at most 64
            // characters, free of control characters and ordinally distinct.
            if (values.Length == 0 || values.Length > 32 || values.Any(option =>
                string.IsNullOrWhiteSpace(option) || option.Length > 64 || option.Any(char.IsControl) || !seen.Add(option)))
            {
                throw new ArgumentException("A choice needs one to 32 unique options of up to 64 characters.", nameof(options));
            }
            Options = Array.AsReadOnly(values);
        }
        else if (Kind is "integer" or "number")
        {
            // IsLimit reads Kind, which is already set at this point. A missing bound is treated
            // as unbounded for the order check. For example, an integer minimum of 1.5 fails, and
            // a minimum of 5 with a maximum of 3 fails.
            if (!IsLimit(minimum) || !IsLimit(maximum) || (minimum ?? double.MinValue) > (maximum ?? double.MaxValue))
            {
                throw new ArgumentException("Limits must be finite and in order.", nameof(minimum));
            }

            // A step that is given must be finite and positive, and it must be whole for integers.
            if (!IsLimit(step) || step <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(step));
            }

            Minimum = minimum;
            Maximum = maximum;
            Step = step;
        }
        Section = string.IsNullOrWhiteSpace(section) ? "Settings" : section;
        Key = key;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? key : displayName;
        // Only boolean values are lowercased, so "True" is stored as "true". Other kinds keep the
        // text as given, with null turned into "".
        Value = Kind == "boolean" ? (value ?? "").ToLowerInvariant() : value ?? "";
        Description = description ?? "";
        CanEdit = canEdit;
        // This check runs last because Accepts depends on Kind, Options, Minimum and Maximum,
        // which must already be set.
        if (!Accepts(Value))
        {
            throw new ArgumentException("The value is not valid for the setting kind.", nameof(value));
        }
    }

    public string Section { get; }

    public string Key { get; }

    public string DisplayName { get; }

    public string Kind { get; }

    public string Value { get; }

    public string Description { get; }

    public bool CanEdit { get; }

    public System.Collections.Generic.IReadOnlyList<string> Options { get; }

    public double? Minimum { get; }

    public double? Maximum { get; }

    public double? Step { get; }

    /// <summary>
    /// Checks the length cap first, then applies the kind rule. Booleans must be exactly "true" or
    /// "false", a choice must ordinally match an option, numbers must parse and fall within
    /// inclusive bounds, and text must contain no control characters. Example: an integer with
    /// range 0 to 10 accepts "10" but rejects "10.0" and "-1".
    /// </summary>
    internal bool Accepts(string value)
    {
        return value.Length <= MaxValueLength && Kind switch
        {
            "boolean" => value is "true" or "false",
            "choice" => Options.Contains(value),
            "integer" or "number" => TryParseNumber(value, out var number)
                && (!Minimum.HasValue || number >= Minimum.Value)
                && (!Maximum.HasValue || number <= Maximum.Value),
            _ => !value.Any(char.IsControl)
        };
    }

    /// <summary>
    /// Returns the option offset positions away from the current value, wrapping around the ends.
    /// The scan depends on Value being one of Options, which the constructor guarantees for
    /// choices. Example: with options [a,b,c], Value c and offset 1, the index is (2+3+1)%3=0, so
    /// it returns "a".
    /// </summary>
    internal string AdjacentOption(int offset)
    {
        var current = 0;
        while (Options[current] != Value)
        {
            current++;
        }
        return Options[(current + Options.Count + offset) % Options.Count];
    }

    /// <summary>
    /// Starts from the edited text, or from the stored Value if that text does not parse. It adds
    /// direction × Step and clamps the result to the bounds. Example: integer Value "5", step 2,
    /// maximum 6 and text "abc" give 5+2=7, clamped to "6".
    /// </summary>
    internal string StepValue(string text, int direction)
    {
        if (!TryParseNumber(text, out var number))
        {
            // Value has already passed Accepts, so this parse succeeds for numeric kinds.
            TryParseNumber(Value, out number);
        }
        number = Math.Clamp(number + direction * Step.Value, Minimum ?? double.MinValue, Maximum ?? double.MaxValue);
        if (Kind == "integer")
        {
            return number.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Tries a short form with up to ten decimals first, so 0.1+0.2 prints as "0.3". If
        // rounding moves the result out of range, the 17-decimal form is used instead. Example:
        // with maximum 0.99999999999, the short form gives "1", which fails, so the longer text is
        // used.
        var result = number.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);
        return Accepts(result) ? result : number.ToString("0.#################", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Integers allow only a leading sign, with no decimal point, exponent, separators or
    /// surrounding whitespace. Other numbers also allow a decimal point, and any result that is not
    /// finite is rejected.
    /// </summary>
    private bool TryParseNumber(string value, out double number)
    {
        if (Kind == "integer")
        {
            var parsed = long.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var integer);
            // Widening a long to double loses exactness above 2^53.
            number = integer;
            return parsed;
        }
        return double.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out number) && double.IsFinite(number);
    }

    /// <summary>
    /// A null limit is always acceptable. A given limit must be finite, and for integers it must
    /// have no fractional part.
    /// </summary>
    private bool IsLimit(double? limit) =>
        !limit.HasValue || (double.IsFinite(limit.Value) && (Kind != "integer" || Math.Floor(limit.Value) == limit.Value));
}

/// <summary>
/// Checks that MonoMod's detour path uses the runtime implementation that matches the running .NET generation.
/// </summary>
internal static class MonoModRuntimeBootstrap
{
    /// <summary>
    /// When IsTruthy accepts this variable's value, the probe reports failure without loading
    /// MonoMod.Core.
    /// </summary>
    private const string DisableNet11BridgeEnvironmentVariable = "OPENACAI_DISABLE_MONOMOD_NET11_BRIDGE";
    private const string Core110RuntimeName = "MonoMod.Core.Platforms.Runtimes.Core110Runtime";
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Caches the first probe result, whether it succeeded or failed, and later calls return this
    /// cached result.
    /// </summary>
    private static MonoModRuntimeBridgeState LastState;

    internal static MonoModRuntimeBridgeState EnsureRuntimeBridge()
    {
        lock (SyncRoot)
        {
            // The lock ensures only the first caller runs the probe, and concurrent callers
            // receive the same state object.
            return LastState ??= TryEnsureRuntimeBridge();
        }
    }

    private static MonoModRuntimeBridgeState TryEnsureRuntimeBridge()
    {
        var runtimeVersion = Environment.Version;
        // Runtimes before major version 11 report NotRequired, with Ready true and Required false.
        if (runtimeVersion.Major < 11)
        {
            return MonoModRuntimeBridgeState.NotRequired(runtimeVersion.ToString(), "MonoMod runtime bridge is not required on " + CurrentDotnetLabel() + ".");
        }

        if (RuntimeEntryPoint.IsTruthy(Environment.GetEnvironmentVariable(DisableNet11BridgeEnvironmentVariable)))
        {
            return MonoModRuntimeBridgeState.Failed(runtimeVersion.ToString(), "MonoMod .NET 11 bridge is disabled by " + DisableNet11BridgeEnvironmentVariable + ".");
        }

        try
        {
            var core = Assembly.Load("MonoMod.Core");
            // Passing false returns null for a missing type, which gives a specific message. The
            // PlatformTriple lookup below passes true, so a missing type there throws and reaches
            // the general catch.
            var runtimeType = core.GetType(Core110RuntimeName, false);
            if (runtimeType == null)
            {
                return MonoModRuntimeBridgeState.Failed(runtimeVersion.ToString(), "MonoMod.Core does not expose Core110Runtime. Install the Dortelio MonoMod net11 fork before enabling Harmony patches on " + CurrentDotnetLabel() + ".");
            }

            var platformTriple = core.GetType("MonoMod.Core.Platforms.PlatformTriple", true);
            var tripleProperty = platformTriple.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
            if (tripleProperty == null)
            {
                return MonoModRuntimeBridgeState.Failed(runtimeVersion.ToString(), "MonoMod PlatformTriple.Current is unavailable; the active runtime strategy cannot be validated.");
            }

            // PropertyInfo.GetValue wraps exceptions thrown by the getter in
            // TargetInvocationException, which the first catch unwraps into a readable message.
            var triple = tripleProperty.GetValue(null);
            return DescribeTriple(runtimeVersion, triple, runtimeType);
        }
        catch (TargetInvocationException ex)
        {
            return MonoModRuntimeBridgeState.Failed(runtimeVersion.ToString(), UnwrapMessage(ex));
        }
        catch (Exception ex)
        {
            return MonoModRuntimeBridgeState.Failed(runtimeVersion.ToString(), ex.Message);
        }
    }

    /// <summary>
    /// Reads the triple's Runtime property through reflection. A null triple or a missing property
    /// leaves runtime null and ends in the generic failure. A match requires the exact type, so a
    /// subclass does not count.
    /// </summary>
    private static MonoModRuntimeBridgeState DescribeTriple(Version runtimeVersion, object triple, Type expectedRuntimeType)
    {
        var runtime = triple?.GetType().GetProperty("Runtime", BindingFlags.Public | BindingFlags.Instance)?.GetValue(triple);
        var runtimeName = runtime?.GetType().FullName;
        if (runtime?.GetType() == expectedRuntimeType)
        {
            return MonoModRuntimeBridgeState.Applied(runtimeVersion.ToString(), "MonoMod PlatformTriple is initialized with Core110Runtime for " + CurrentDotnetLabel() + ".");
        }

        // The older runtime is recognised by a name suffix rather than by loading its type.
        if (runtimeName?.EndsWith(".Core100Runtime", StringComparison.Ordinal) == true)
        {
            return MonoModRuntimeBridgeState.Failed(
                runtimeVersion.ToString(),
                "MonoMod PlatformTriple was initialized with Core100Runtime on " + CurrentDotnetLabel() + ". That runtime uses .NET 10 JIT slots and is not safe for .NET 11 detours.");
        }

        return MonoModRuntimeBridgeState.Failed(
            runtimeVersion.ToString(),
            "MonoMod PlatformTriple does not expose the required active Core110Runtime strategy" + (runtimeName == null ? "." : " (" + runtimeName + ")."));
    }

    /// <summary>
    /// Follows nested reflection wrappers down to the innermost cause. Example: a wrapper around a
    /// wrapper around InvalidOperationException("x") yields "InvalidOperationException: x". With no
    /// inner exception, the outer message is used.
    /// </summary>
    private static string UnwrapMessage(TargetInvocationException ex)
    {
        var current = ex.InnerException;
        while (current is TargetInvocationException { InnerException: { } nested })
        {
            current = nested;
        }

        return current == null ? ex.Message : current.GetType().Name + ": " + current.Message;
    }

    private static string CurrentDotnetLabel()
    {
        return ".NET " + Environment.Version.Major;
    }
}

/// <summary>
/// Status is "not-required", "ready" or "failed". Required is false only for NotRequired, and Ready
/// is false only for Failed.
/// </summary>
public sealed class MonoModRuntimeBridgeState
{
    private MonoModRuntimeBridgeState(string runtimeVersion, string status, bool required, bool ready, string detail)
    {
        RuntimeVersion = runtimeVersion;
        Status = status;
        Required = required;
        Ready = ready;
        Detail = detail;
    }

    internal static MonoModRuntimeBridgeState NotRequired(string runtimeVersion, string detail)
    {
        return new MonoModRuntimeBridgeState(runtimeVersion, "not-required", false, true, detail);
    }

    internal static MonoModRuntimeBridgeState Applied(string runtimeVersion, string detail)
    {
        return new MonoModRuntimeBridgeState(runtimeVersion, "ready", true, true, detail);
    }

    internal static MonoModRuntimeBridgeState Failed(string runtimeVersion, string detail)
    {
        return new MonoModRuntimeBridgeState(runtimeVersion, "failed", true, false, detail);
    }

    public string RuntimeVersion { get; }

    public string Status { get; }

    public bool Required { get; }

    public bool Ready { get; }

    public string Detail { get; }
}

/// <summary>
/// Native-first entry point for the mods menu overlay, with the IMGUI menu as fallback.
/// </summary>
internal static class MenuDispatcher
{
    /// <summary>
    /// These mode strings tag the timing records and the refresh reasons for open and hide.
    /// </summary>
    internal const string NativeMode = "native";
    internal const string FallbackMode = "imgui-fallback";
    internal const string RefreshFailedMode = "refresh-failed";
    internal const string NativeShowFailedMode = "native-show-failed";
    internal const string NativeHideFailedMode = "native-hide-failed";
    internal const string HiddenMode = "already-hidden";
    private const string FocusOwnerId = "openacai.loader.mods-menu";
    /// <summary>
    /// Non-null while this menu holds input focus, and released when the menu hides.
    /// </summary>
    private static IDisposable _focus;

    internal static void SyncFocus(bool visible)
    {
        // Returns early when the focus already matches visibility, so repeated calls with the same
        // flag do nothing.
        if (visible == (_focus != null))
        {
            return;
        }

        if (visible)
        {
            InputBindings.TryAcquireFocus(FocusOwnerId, out _focus, "openacai.mods.toggle", "openacai.ui.back");
        }
        else
        {
            _focus.Dispose();
            _focus = null;
        }
    }

    /// <summary>
    /// The menu counts as visible when either the native renderer or the fallback is showing.
    /// </summary>
    internal static bool IsVisible(bool fallbackVisible)
    {
        return fallbackVisible || MenuRenderer.IsVisible;
    }

    /// <summary>
    /// Tries the native renderer first. An exception is logged and treated as not shown. On native
    /// success the fallback is hidden, so the two menus never draw together; otherwise showFallback
    /// runs. The finally block records timing and requests a refresh even if a callback throws.
    /// </summary>
    internal static void Show(ModInventoryState inventory, Action showFallback, Action hideFallbackForNative, string fallbackMode)
    {
        var stopwatch = Stopwatch.StartNew();
        var resultMode = string.IsNullOrWhiteSpace(fallbackMode) ? FallbackMode : fallbackMode;
        try
        {
            var nativeShown = false;
            try
            {
                nativeShown = MenuRenderer.Show(inventory);
            }
            catch (Exception ex)
            {
                // The fallback is still shown below, but the failure tag is kept in place of the
                // fallback mode.
                resultMode = NativeShowFailedMode;
                RuntimeEntryPoint.LogSource?.LogWarning("Native Dortelio Mods menu dispatch failed; falling back to IMGUI: " + ex.Message);
            }

            if (nativeShown)
            {
                resultMode = NativeMode;
                hideFallbackForNative?.Invoke();
            }
            else
            {
                // When the native renderer declines without throwing, the mode stays as the
                // caller's fallbackMode, or FallbackMode if that is blank.
                showFallback?.Invoke();
            }
        }
        finally
        {
            stopwatch.Stop();
            Timings.RecordDuration("ui.mods-menu", "open", stopwatch.Elapsed, resultMode);
            RuntimeEntryPoint.RequestLoaderStateRefresh("mods-menu-open:" + resultMode, false);
        }
    }

    internal static void Hide(bool fallbackVisible, Action hideFallback)
    {
        var stopwatch = Stopwatch.StartNew();
        // The mode is read before anything is hidden, so it reflects which path was showing.
        var resultMode = MenuRenderer.IsVisible ? NativeMode : fallbackVisible ? FallbackMode : HiddenMode;
        try
        {
            try
            {
                MenuRenderer.Hide();
            }
            catch (Exception ex)
            {
                resultMode = NativeHideFailedMode;
                RuntimeEntryPoint.LogSource?.LogWarning("Native Dortelio Mods menu hide dispatch failed: " + ex.Message);
            }

            // The fallback is hidden even when the native hide threw.
            hideFallback?.Invoke();
        }
        finally
        {
            stopwatch.Stop();
            Timings.RecordDuration("ui.mods-menu", "hide", stopwatch.Elapsed, resultMode);
            RuntimeEntryPoint.RequestLoaderStateRefresh("mods-menu-hide:" + resultMode, false);
        }
    }

    /// <summary>
    /// Called for the native menu each update. Any exception closes the menu and logs the full
    /// exception, including its stack trace.
    /// </summary>
    internal static void UpdateNative()
    {
        try
        {
            MenuRenderer.Update();
        }
        catch (Exception ex)
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Native Dortelio Mods menu update failed; closing it: " + ex);
            // With no fallback flag or callback, the hide is tagged NativeMode if the renderer
            // still reports visible, otherwise HiddenMode.
            Hide(false, null);
        }
    }

    /// <summary>
    /// Draws the fallback only when it is requested and the native menu is not showing.
    /// </summary>
    internal static bool ShouldDrawFallback(bool fallbackVisible)
    {
        return fallbackVisible && !MenuRenderer.IsVisible;
    }
}
