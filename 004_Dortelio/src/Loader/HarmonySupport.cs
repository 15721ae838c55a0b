/*
 * Checks whether HarmonyX and three MonoMod assemblies are available at or above fixed tested
 * versions. It combines that result with the IL2CPP hook state and the MonoMod runtime bridge
 * state into one immutable snapshot, then publishes it. Publish runs the probe, stores the result
 * under a lock for CreateState, registers it as a service and records a shim status. Each
 * dependency is first looked for among assemblies already loaded in this assembly's load context
 * and the default context, and only then as a file under the BepInEx core path. For version checks
 * the informational version is preferred, then the file version, then the assembly version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Dortelio.Loader;

public static class HarmonySupport
{
	public const string ServiceKey = "openacai.loader.harmony";
	public const string HarmonyAssemblyName = "0Harmony";
	public const string CoreAssemblyName = "MonoMod.Core";
	public const string RuntimeDetourAssemblyName = "MonoMod.RuntimeDetour";
	public const string UtilsAssemblyName = "MonoMod.Utils";

	/// <summary>
	/// Minimum versions: a dependency passes when its detected version compares greater than or
	/// equal to these. Snapshots report them with ToString(3), so the revision field is not shown.
	/// </summary>
	static readonly Version TestedHarmonyXVersion = new Version(2, 16, 1, 0);
	static readonly Version TestedCoreVersion = new Version(1, 3, 5, 0);
	static readonly Version TestedRuntimeDetourVersion = new Version(25, 3, 5, 0);
	static readonly Version TestedUtilsVersion = new Version(25, 0, 13, 0);
	/// <summary>
	/// Guards only the LastSnapshot reference, which stays null until the first Publish.
	/// </summary>
	static readonly object SyncRoot = new object();
	private static HarmonySupportSnapshot LastSnapshot;

	/// <summary>
	/// The probe runs outside the lock and only the assignment is locked, so concurrent callers all
	/// probe and the last to assign wins. The service and shim status are updated after the
	/// snapshot is visible to CreateState.
	/// </summary>
	internal static HarmonySupportSnapshot Publish(string bepinexCorePath, IL2CPPHookStateSnapshot hookState, bool forceEnableSonsMenuHarmony, bool forceDisableSonsMenuHarmony)
	{
		HarmonySupportSnapshot snapshot = Probe(bepinexCorePath, hookState, forceEnableSonsMenuHarmony, forceDisableSonsMenuHarmony);
		lock (SyncRoot)
		{
			LastSnapshot = snapshot;
		}
		Modding.SetService(ServiceKey, snapshot);
		PublishShimState(snapshot);
		return snapshot;
	}

	/// <summary>
	/// Returns null if Publish has not run yet.
	/// </summary>
	internal static HarmonySupportSnapshot CreateState()
	{
		lock (SyncRoot)
		{
			return LastSnapshot;
		}
	}

	private static HarmonySupportSnapshot Probe(string bepinexCorePath, IL2CPPHookStateSnapshot hookState, bool forceEnableSonsMenuHarmony, bool forceDisableSonsMenuHarmony)
	{
		MonoModRuntimeBridgeState monoModRuntimeBridge = MonoModRuntimeBootstrap.EnsureRuntimeBridge();
		// When no load context is reported, the default context is used instead.
		AssemblyLoadContext loadContext = AssemblyLoadContext.GetLoadContext(typeof(HarmonySupport).Assembly) ?? AssemblyLoadContext.Default;
		List<Assembly> loadedAssemblies = new List<Assembly>(loadContext.Assemblies);
		// Default context assemblies are appended only when they are a different context, so they
		// are not listed twice. FindLoadedAssembly takes the first match, so this context's copy
		// wins over the default's.
		if (loadContext != AssemblyLoadContext.Default)
		{
			loadedAssemblies.AddRange(AssemblyLoadContext.Default.Assemblies);
		}

		List<HarmonyDependencySnapshot> dependencies = new List<HarmonyDependencySnapshot>
		{
			ProbeAssembly(bepinexCorePath, HarmonyAssemblyName + ".dll", HarmonyAssemblyName, TestedHarmonyXVersion, loadedAssemblies),
			ProbeAssembly(bepinexCorePath, CoreAssemblyName + ".dll", CoreAssemblyName, TestedCoreVersion, loadedAssemblies),
			ProbeAssembly(bepinexCorePath, RuntimeDetourAssemblyName + ".dll", RuntimeDetourAssemblyName, TestedRuntimeDetourVersion, loadedAssemblies),
			ProbeAssembly(bepinexCorePath, UtilsAssemblyName + ".dll", UtilsAssemblyName, TestedUtilsVersion, loadedAssemblies)
		};

		bool allDependenciesPresent = dependencies.All(dependency => dependency.Present);
		bool meetsTestedBaseline = allDependenciesPresent && dependencies.All(dependency => dependency.MeetsTestedBaseline);
		bool hookReady = hookState != null && hookState.Ready;
		// A null bridge state counts as ready. Only a bridge that reports itself not ready blocks
		// patches.
		bool runtimeBridgeReady = monoModRuntimeBridge == null || monoModRuntimeBridge.Ready;
		// Patches are safe only when all four checks pass: every assembly present, every version
		// at baseline, hook state ready and bridge ready.
		bool safeForHarmonyPatches = allDependenciesPresent && meetsTestedBaseline && hookReady & runtimeBridgeReady;
		bool forceDisableSonsMenuHarmonyValue = forceDisableSonsMenuHarmony;
		// The disable override always wins. The enable override can bypass the baseline and hook
		// checks but never presence or the bridge. Example: all present, one version below
		// baseline, hook not ready, bridge ready, force-enable set gives enabled true and safe
		// false.
		bool sonsMenuHarmonyEnabled = !forceDisableSonsMenuHarmonyValue && allDependenciesPresent && runtimeBridgeReady && (safeForHarmonyPatches || forceEnableSonsMenuHarmony);
		List<string> warnings = new List<string>();

		if (!allDependenciesPresent)
		{
			warnings.Add("Harmony patch support is missing one or more required assemblies.");
		}

		// meetsTestedBaseline is already false whenever something is missing, so this guard keeps
		// that case from also raising a version warning.
		if (allDependenciesPresent && !meetsTestedBaseline)
		{
			warnings.Add("Harmony patch support dependency versions do not meet the tested Dortelio baseline.");
		}

		if (allDependenciesPresent && meetsTestedBaseline && !hookReady)
		{
			warnings.Add("Harmony patch support is waiting for a healthy IL2CPP native hook state.");
		}

		// A null bridge state never produces a warning, which matches it counting as ready above.
		if (!runtimeBridgeReady && monoModRuntimeBridge != null)
		{
			warnings.Add("MonoMod runtime bridge is not ready: " + monoModRuntimeBridge.Detail);
		}

		// At most one override warning is added. The last branch covers a forced enable that took
		// effect without the full probe passing.
		if (forceDisableSonsMenuHarmony)
		{
			warnings.Add("Sons menu Harmony patches were disabled by environment override.");
		}
		else if (forceEnableSonsMenuHarmony && !sonsMenuHarmonyEnabled)
		{
			warnings.Add("Sons menu Harmony patches were requested by environment override but remain disabled because required assemblies or the MonoMod runtime bridge are unavailable.");
		}
		else if (sonsMenuHarmonyEnabled && !safeForHarmonyPatches)
		{
			warnings.Add("Sons menu Harmony patches were forced on before the runtime passed the full safety probe.");
		}

		// The detail describes only the first failing check, and an override note is appended
		// after it.
		string detail = BuildDetail(allDependenciesPresent, meetsTestedBaseline, hookReady, runtimeBridgeReady, monoModRuntimeBridge);
		if (forceDisableSonsMenuHarmony)
		{
			detail += " Sons menu Harmony patches are disabled by environment override.";
		}
		else if (forceEnableSonsMenuHarmony)
		{
			detail += sonsMenuHarmonyEnabled
				? " Sons menu Harmony patches are forced on by environment override."
				: " The Sons menu Harmony enable override could not be applied.";
		}

		return new HarmonySupportSnapshot(
			bepinexCorePath,
			TestedHarmonyXVersion.ToString(3),
			TestedCoreVersion.ToString(3),
			TestedRuntimeDetourVersion.ToString(3),
			TestedUtilsVersion.ToString(3),
			monoModRuntimeBridge,
			Array.AsReadOnly(dependencies.ToArray()),
			allDependenciesPresent,
			meetsTestedBaseline,
			hookReady,
			safeForHarmonyPatches,
			sonsMenuHarmonyEnabled,
			forceEnableSonsMenuHarmony,
			forceDisableSonsMenuHarmony,
			detail,
			warnings.AsReadOnly());
	}

	/// <summary>
	/// A loaded assembly is read by reflection. Otherwise the file's assembly name is read without
	/// loading it, and the file counts as present only if that name matches.
	/// </summary>
	private static HarmonyDependencySnapshot ProbeAssembly(string bepinexCorePath, string fileName, string assemblyName, Version testedBaseline, IReadOnlyCollection<Assembly> loadedAssemblies)
	{
		string? path = null;
		Version? loadedVersion = null;
		string? productVersion = null;
		string? fileVersion = null;
		bool present = false;

		Assembly? loaded = FindLoadedAssembly(assemblyName, loadedAssemblies);
		if (loaded != null)
		{
			present = true;
			loadedVersion = loaded.GetName().Version;
			// Exceptions from Location are swallowed, leaving path null. The version attributes
			// are read in a separate try so a failure there does not lose the path.
			try
			{
				path = loaded.Location;
			}
			catch
			{
			}

			try
			{
				productVersion = loaded.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
				fileVersion = loaded.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
			}
			catch
			{
			}
		}
		else
		{
			try
			{
				path = string.IsNullOrWhiteSpace(bepinexCorePath) ? null : Path.Combine(bepinexCorePath, fileName);
				if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
				{
					AssemblyName fileAssemblyName = AssemblyName.GetAssemblyName(path);
					// A file with a different assembly name leaves present false but keeps path
					// set, so the snapshot shows where it looked.
					if (string.Equals(fileAssemblyName.Name, assemblyName, StringComparison.OrdinalIgnoreCase))
					{
						loadedVersion = fileAssemblyName.Version;
						present = true;
						FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
						productVersion = info.ProductVersion;
						fileVersion = info.FileVersion;
					}
				}
			}
			catch
			{
			}
		}

		// Example: an informational version "2.16.1+abc" parses to 2.16.1 and wins over the file
		// and assembly versions. When neither string parses, the assembly name's version is used.
		Version? detected = ParseVersion(productVersion) ?? ParseVersion(fileVersion) ?? loadedVersion;
		bool meetsBaseline = present && detected != null && CompareVersions(detected, testedBaseline) >= 0;
		return new HarmonyDependencySnapshot(
			assemblyName,
			path,
			present,
			loadedVersion?.ToString(),
			productVersion,
			fileVersion,
			detected?.ToString(),
			testedBaseline.ToString(3),
			meetsBaseline);
	}

	/// <summary>
	/// Skips dynamic assemblies, matches names case-insensitively and returns the first hit.
	/// Assemblies whose GetName throws are skipped.
	/// </summary>
	private static Assembly? FindLoadedAssembly(string assemblyName, IReadOnlyCollection<Assembly> loadedAssemblies)
	{
		foreach (Assembly assembly in loadedAssemblies)
		{
			try
			{
				if (!assembly.IsDynamic && string.Equals(assembly.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
				{
					return assembly;
				}
			}
			catch
			{
			}
		}

		return null;
	}

	/// <summary>
	/// Keeps the first run of digits and dots, skipping any leading non-digit characters. Examples:
	/// "v25.3.5-beta" gives "25.3.5" and "1.2." trims to "1.2". A lone "7" fails Version.TryParse,
	/// which needs at least two parts, and yields null.
	/// </summary>
	private static Version? ParseVersion(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		List<char> raw = new List<char>(value!.Length);
		foreach (char character in value)
		{
			if (char.IsDigit(character) || character == '.')
			{
				raw.Add(character);
				continue;
			}

			if (raw.Count > 0)
			{
				break;
			}
		}

		string normalized = new string(raw.ToArray()).Trim('.');
		if (string.IsNullOrWhiteSpace(normalized))
		{
			return null;
		}

		return Version.TryParse(normalized, out Version? parsed) ? parsed : null;
	}

	/// <summary>
	/// Undefined components are -1 in Version, so a parsed 2.16.1 would compare below the baseline
	/// 2.16.1.0. Normalizing both sides to 0 makes them equal.
	/// </summary>
	private static int CompareVersions(Version left, Version right)
	{
		return NormalizeVersion(left).CompareTo(NormalizeVersion(right));
	}

	private static Version NormalizeVersion(Version version)
	{
		return new Version(
			Math.Max(version.Major, 0),
			Math.Max(version.Minor, 0),
			Math.Max(version.Build, 0),
			Math.Max(version.Revision, 0));
	}

	/// <summary>
	/// Checks run in a fixed order: presence, baseline, bridge, then hook. So a bridge failure is
	/// reported ahead of a hook that is not ready.
	/// </summary>
	private static string BuildDetail(bool allPresent, bool meetsBaseline, bool hookReady, bool runtimeBridgeReady, MonoModRuntimeBridgeState? monoModRuntimeBridge)
	{
		if (!allPresent)
		{
			return "One or more required HarmonyX/MonoMod assemblies are missing or invalid.";
		}

		if (!meetsBaseline)
		{
			return "HarmonyX/MonoMod assemblies are present, but their versions do not meet the Dortelio tested baseline.";
		}

		if (!runtimeBridgeReady)
		{
			return monoModRuntimeBridge?.Detail ?? "MonoMod runtime bridge is not ready.";
		}

		return hookReady
			? "HarmonyX/MonoMod dependencies, runtime bridge and IL2CPP hook state are ready for Harmony patches."
			: "HarmonyX/MonoMod dependencies are modern, but the IL2CPP native hook state is not ready yet.";
	}

	/// <summary>
	/// A safe snapshot marks the shim ready. Otherwise it is marked failed on a dedicated server
	/// and warning elsewhere.
	/// </summary>
	private static void PublishShimState(HarmonySupportSnapshot snapshot)
	{
		if (snapshot.SafeForHarmonyPatches)
		{
			LoaderRuntime.MarkShimReady(
				"harmony.patches",
				"Harmony patches",
				"HarmonyX/MonoMod",
				"modern-runtime-detour",
				snapshot.Detail);
			return;
		}

		bool dedicatedServer = GameBuild.IsDedicatedServer;
		// The reason code follows the same precedence as BuildDetail. "runtime-bridge" appears
		// only when a bridge state exists and reports not ready.
		LoaderRuntime.MarkShim(
			"harmony.patches",
			"Harmony patches",
			"HarmonyX/MonoMod",
			dedicatedServer ? "failed" : "warning",
			!snapshot.AllDependenciesPresent ? "dependencies-missing" :
				!snapshot.MeetsTestedBaseline ? "dependency-baseline" :
				snapshot.MonoModRuntimeBridge != null && !snapshot.MonoModRuntimeBridge.Ready ? "runtime-bridge" :
				"waiting-for-il2cpp-hook-state",
			true,
			false,
			dedicatedServer,
			snapshot.Detail);
		if (dedicatedServer)
		{
			// Nothing is logged if LogSource is null.
			RuntimeEntryPoint.LogSource?.LogError("Dedicated server started without safe Harmony patches; server-authority hooks are off. " + snapshot.Detail);
		}
	}
}

/// <summary>
/// Immutable result of one probe. Every field is fixed at construction.
/// </summary>
public sealed class HarmonySupportSnapshot
{
	internal HarmonySupportSnapshot(
		string? bepinexCorePath,
		string testedHarmonyXVersion,
		string testedCoreVersion,
		string testedRuntimeDetourVersion,
		string testedUtilsVersion,
		MonoModRuntimeBridgeState? monoModRuntimeBridge,
		IReadOnlyCollection<HarmonyDependencySnapshot> dependencies,
		bool allDependenciesPresent,
		bool meetsTestedBaseline,
		bool il2CppHookReady,
		bool safeForHarmonyPatches,
		bool sonsMenuHarmonyEnabled,
		bool forceEnableSonsMenuHarmony,
		bool forceDisableSonsMenuHarmony,
		string detail,
		IReadOnlyCollection<string> warnings)
	{
		BepInExCorePath = bepinexCorePath;
		TestedHarmonyXVersion = testedHarmonyXVersion;
		TestedCoreVersion = testedCoreVersion;
		TestedRuntimeDetourVersion = testedRuntimeDetourVersion;
		TestedUtilsVersion = testedUtilsVersion;
		MonoModRuntimeBridge = monoModRuntimeBridge;
		Dependencies = dependencies;
		AllDependenciesPresent = allDependenciesPresent;
		MeetsTestedBaseline = meetsTestedBaseline;
		Il2CppHookReady = il2CppHookReady;
		SafeForHarmonyPatches = safeForHarmonyPatches;
		SonsMenuHarmonyEnabled = sonsMenuHarmonyEnabled;
		ForceEnableSonsMenuHarmony = forceEnableSonsMenuHarmony;
		ForceDisableSonsMenuHarmony = forceDisableSonsMenuHarmony;
		Detail = detail;
		Warnings = warnings;
		// Stamped in round-trip "O" format in UTC when the snapshot is built, not when the checks
		// ran.
		GeneratedUtc = DateTimeOffset.UtcNow.ToString("O");
	}

	public string? BepInExCorePath { get; }
	public string TestedHarmonyXVersion { get; }
	public string TestedCoreVersion { get; }
	public string TestedRuntimeDetourVersion { get; }
	public string TestedUtilsVersion { get; }
	public MonoModRuntimeBridgeState? MonoModRuntimeBridge { get; }
	public IReadOnlyCollection<HarmonyDependencySnapshot> Dependencies { get; }
	public bool AllDependenciesPresent { get; }
	public bool MeetsTestedBaseline { get; }
	public bool Il2CppHookReady { get; }
	public bool SafeForHarmonyPatches { get; }
	public bool SonsMenuHarmonyEnabled { get; }
	public bool ForceEnableSonsMenuHarmony { get; }
	public bool ForceDisableSonsMenuHarmony { get; }
	public string Detail { get; }
	public IReadOnlyCollection<string> Warnings { get; }
	public string GeneratedUtc { get; }
}

/// <summary>
/// Per-assembly probe result with versions kept as strings. AssemblyVersion comes from the assembly
/// name for both a loaded assembly and a file on disk.
/// </summary>
public sealed class HarmonyDependencySnapshot
{
	internal HarmonyDependencySnapshot(
		string assemblyName,
		string? path,
		bool present,
		string? assemblyVersion,
		string? productVersion,
		string? fileVersion,
		string? detectedVersion,
		string testedBaseline,
		bool meetsTestedBaseline)
	{
		AssemblyName = assemblyName;
		Path = path;
		Present = present;
		AssemblyVersion = assemblyVersion;
		ProductVersion = productVersion;
		FileVersion = fileVersion;
		DetectedVersion = detectedVersion;
		TestedBaseline = testedBaseline;
		MeetsTestedBaseline = meetsTestedBaseline;
	}

	public string AssemblyName { get; }
	public string? Path { get; }
	public bool Present { get; }
	public string? AssemblyVersion { get; }
	public string? ProductVersion { get; }
	public string? FileVersion { get; }
	public string? DetectedVersion { get; }
	public string TestedBaseline { get; }
	public bool MeetsTestedBaseline { get; }
}
