/*
 * Defines the shared vocabulary of the loader. Enums cover command origin, graphics capability and
 * loaded-mod read results, mod activation, native requirement checks and screen hosting. String
 * identifier classes cover compatibility shims, config value kinds, keybinds, menu providers and
 * kinds, mod source families and UI surfaces. The string classes hold public const values, so each
 * value is copied into any assembly that references it when that assembly is built, and changing a
 * value needs those assemblies rebuilt to see it.
 */
using System;
using BepInEx.Unity.IL2CPP.Utils;
using RedLoader;

namespace Dortelio.Loader;

/// <summary>
/// TrySetSetting on IMenuSettingsProvider takes this value, so a settings change carries where it
/// was requested from.
/// </summary>
public enum CommandOrigin
{
    OtherMod,
    ModsMenu,
    InGameConsole,
    DesktopConsole,
    ServerConsole
}

/// <summary>
/// These ids are plain lowercase, dot-separated strings, so any comparison against them must match
/// spelling and case exactly.
/// </summary>
public static class CompatibilityShimIds
{
    public const string BepInExPlugins = "bepinex.plugins";
    public const string Il2CppNativeHooks = "il2cpp.nativeHooks";
    public const string HarmonyPatches = "harmony.patches";
    public const string RedLoaderMods = "redloader.mods";
    public const string SonsSdk = "sons.sdk";
}

/// <summary>
/// These are strings rather than an enum, so a comparison must use these exact values, including
/// the hyphen in inventory-only.
/// </summary>
public static class CompatibilityShimStatus
{
    public const string Pending = "pending";
    public const string Ready = "ready";
    public const string InventoryOnly = "inventory-only";
    public const string Warning = "warning";
    public const string Disabled = "disabled";
    public const string Failed = "failed";
}

/// <summary>
/// Integer and Number are separate names, so a consumer that handles one kind does not cover the
/// other.
/// </summary>
public static class ConfigValueKinds
{
    public const string Text = "text";
    public const string Boolean = "boolean";
    public const string Integer = "integer";
    public const string Number = "number";
    public const string Choice = "choice";
}

/// <summary>
/// Unknown is the zero value, so a field of this type holds Unknown until it is assigned.
/// </summary>
public enum GraphicsCapabilityStatus
{
    Unknown,
    Available,
    Unavailable,
    Failed
}

/// <summary>
/// These ids share the openacai. prefix with the menu provider and UI surface ids below.
/// </summary>
public static class KeybindIds
{
    public const string ToggleModsMenu = "openacai.mods.toggle";
    public const string Back = "openacai.ui.back";
}

/// <summary>
/// Success is the zero value, so an unassigned field of this type reads as Success.
/// </summary>
public enum LoadedModsReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    Failed
}

public static class MenuProviderIds
{
    /// <summary>
    /// A private message shared by the Obsolete attributes below; because it is const, it can be
    /// used as an attribute argument.
    /// </summary>
    private const string RetiredLifecycleProvider =
        "This status provider was retired. The ModHost provider lists native runtime hooks.";
    /// <summary>
    /// Every provider id starts with openacai.menu, followed by a section such as mods, input,
    /// runtime or sons, or by protectedRuntime on its own.
    /// </summary>
    public const string AllMods = "openacai.menu.mods.all";
    public const string OpenAcaiMods = "openacai.menu.mods.openacai";
    public const string RedLoaderMods = "openacai.menu.mods.redloader";
    public const string Libraries = "openacai.menu.mods.libraries";
    public const string BepInExPlugins = "openacai.menu.mods.bepinex";
    public const string Issues = "openacai.menu.mods.issues";
    public const string Extensions = "openacai.menu.mods.extensions";
    public const string Credits = "openacai.menu.mods.credits";
    public const string ModConfig = "openacai.menu.mods.config";
    public const string InputBindings = "openacai.menu.input.bindings";
    public const string ChainloaderStatus = "openacai.menu.runtime.chainloader";
    public const string ProtectedRuntime = "openacai.menu.protectedRuntime";
    /// <summary>
    /// The eight ids marked obsolete still compile and keep their values; referencing one raises an
    /// obsolete warning that shows the message above.
    /// </summary>
    [Obsolete(RetiredLifecycleProvider)]
    public const string LifecycleDispatchPlanner = "openacai.menu.runtime.nativeLifecycleDispatch";
    [Obsolete(RetiredLifecycleProvider)]
    public const string LifecycleBindings = "openacai.menu.runtime.nativeLifecycleInvocationAdapter";
    [Obsolete(RetiredLifecycleProvider)]
    public const string LifecycleInvocationPlanner = "openacai.menu.runtime.nativeLifecycleInvocation";
    [Obsolete(RetiredLifecycleProvider)]
    public const string LifecycleJournal = "openacai.menu.runtime.nativeLifecycleInvocationJournal";
    [Obsolete(RetiredLifecycleProvider)]
    public const string LifecycleSchedulePlanner = "openacai.menu.runtime.nativeLifecycleInvocationScheduler";
    [Obsolete(RetiredLifecycleProvider)]
    public const string LifecycleExecutionPlanner = "openacai.menu.runtime.nativeLifecycleInvocationExecutor";
    [Obsolete(RetiredLifecycleProvider)]
    public const string LifecycleTokenResolver = "openacai.menu.runtime.nativeLifecycleInvocationTokens";
    [Obsolete(RetiredLifecycleProvider)]
    public const string LifecycleRegistry = "openacai.menu.runtime.nativeLifecycle";
    public const string ModHost = "openacai.menu.runtime.nativeModHost";
    public const string BepInExPluginCompatibility = "openacai.menu.runtime.bepInExPluginCompatibility";
    public const string RuntimeLibraries = "openacai.menu.runtime.libraries";
    public const string SonsAssets = "openacai.menu.sons.assets";
    public const string SonsBuilding = "openacai.menu.sons.building";
    public const string SonsCrafting = "openacai.menu.sons.crafting";
    public const string SonsEnvironment = "openacai.menu.sons.environment";
    public const string SonsInventory = "openacai.menu.sons.inventory";
    public const string SonsItemRegistration = "openacai.menu.sons.itemRegistration";
    public const string SonsItems = "openacai.menu.sons.items";
    public const string SonsNetworking = "openacai.menu.sons.networking";
    public const string SonsRuntimeState = "openacai.menu.sons.runtimeState";
    public const string SonsSaveData = "openacai.menu.sons.saveData";
    public const string SonsSaveLifecycle = "openacai.menu.sons.saveLifecycle";
    public const string SonsSaveRegistry = "openacai.menu.sons.saveRegistry";
}

/// <summary>
/// IMenuProvider.Kind is typed as string, so nothing in the type system limits a provider to these
/// kind names.
/// </summary>
public static class MenuProviderKinds
{
    public const string Tab = "tab";
    public const string Settings = "settings";
    public const string CommandGroup = "command-group";
    public const string Status = "status";
    public const string Credits = "credits";
}

/// <summary>
/// Unknown is a real string value here, not a default, so an unset string field is null rather than
/// Unknown.
/// </summary>
public static class ModSourceFamilies
{
    public const string OpenAcai = "openacai";
    public const string LegacyRedLoader = "legacy-redloader";
    public const string LegacyBepInEx = "legacy-bepinex";
    public const string Unknown = "unknown";
}

/// <summary>
/// Members take implicit values by position, with NativeNotActivated as zero. Inserting a member
/// shifts every later value, which matters wherever the numbers are stored or compared.
/// </summary>
public enum ModActivationState
{
    NativeNotActivated,
    NativeDeferred,
    NativeActive,
    NativeFailed,
    NativeStopped,
    RedLoaderRegistered,
    RedLoaderUnregistered,
    BepInExLoadCompletedRegistered,
    BepInExLoadCompletedUnregistered,
    /// <summary>
    /// Unknown is the tenth member, with value 9, so it is not the default; a zero value means
    /// NativeNotActivated.
    /// </summary>
    Unknown,
    Deferred,
    Failed,
    Stopped,
    RedLoaderLoaded,
    BepInExLoaded,
    BepInExRegistered
}

/// <summary>
/// Matched is the zero value, so a default-initialized result reports a satisfied requirement.
/// </summary>
public enum NativeRequirementStatus
{
    Matched,
    Missing,
    VersionMismatch,
    Inactive,
    Ambiguous,
    Unavailable,
    InvalidRequirement
}

/// <summary>
/// Requested is the zero value, so it is the reason a field holds when none is assigned.
/// </summary>
public enum ScreenHostCloseReason
{
    Requested,
    Back,
    SceneUnloaded,
    WorldExited,
    InputLost,
    Replaced,
    Failed
}

public enum ScreenHostOrigin
{
    ModsMenu,
    Tablet,
    Lifecycle,
    OtherMod
}

/// <summary>
/// Pending is the zero value, so a default-initialized state reads as Pending.
/// </summary>
public enum ScreenHostState
{
    Pending,
    Open,
    Closed
}

public static class UiSurfaceIds
{
    public const string ModsMenu = "openacai.ui.mods";
    public const string ModConfig = "openacai.ui.modConfig";
}

/// <summary>
/// Fallback is a status of its own, separate from both Visible and Failed.
/// </summary>
public static class UiSurfaceStatus
{
    public const string Hidden = "hidden";
    public const string Visible = "visible";
    public const string Fallback = "fallback";
    public const string Failed = "failed";
}
