/*
 * Reads the JSON status file written by the BepInEx IL2CPP bootstrap, turns it into an immutable
 * snapshot, publishes it as a service and records a native-hook shim status. The file sits in an
 * OpenACAILoader folder under the plugins directory. That directory is derived from the game root
 * when no plugin path is given. A missing file and unreadable content become separate snapshot
 * kinds instead of exceptions. Readiness is computed once in the snapshot constructor and drives
 * both the shim status here and the hook check in HarmonySupport's Probe.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;

namespace Dortelio.Loader;

public static class IL2CPPHookState
{
	public const string ServiceKey = "openacai.loader.il2cppHooks";
	public const string RootDirectoryName = "Dortelio";
	[Obsolete("Use RootDirectoryName.")]
	public const string RuntimeDirectoryName = "Dortelio";
	public const string RuntimeStateDirectoryName = "Runtime";
	/// <summary>
	/// This is the folder name ResolveStatePath actually uses for the state file.
	/// </summary>
	public const string LegacyStateDirectoryName = "OpenACAILoader";
	public const string StateFileName = "openacai-il2cpp-hook-state.json";

	/// <summary>
	/// The snapshot is registered as a service before the shim status is recorded, and it is
	/// returned to the caller.
	/// </summary>
	internal static IL2CPPHookStateSnapshot Publish(string? pluginPath, string? gameRoot)
	{
		IL2CPPHookStateSnapshot snapshot = Load(pluginPath, gameRoot);
		Modding.SetService(ServiceKey, snapshot);
		PublishShimState(snapshot);
		return snapshot;
	}

	/// <summary>
	/// Never throws. A path that cannot be resolved yields a Missing snapshot with a null path, and
	/// every other error becomes a Missing or ParseFailure snapshot.
	/// </summary>
	internal static IL2CPPHookStateSnapshot Load(string? pluginPath, string? gameRoot)
	{
		string? path = null;
		try
		{
			path = ResolveStatePath(pluginPath, gameRoot);
			if (string.IsNullOrWhiteSpace(path))
			{
				return IL2CPPHookStateSnapshot.Missing(path);
			}

			using FileStream stream = new FileStream(path!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			using StreamReader reader = new StreamReader(stream);
			using JsonDocument document = JsonDocument.Parse(reader.ReadToEnd());
			// The file was opened with read-write and delete sharing so a concurrent writer is not
			// blocked. The root must be a JSON object, because TryGetProperty on any other kind
			// throws and the general catch turns that into a parse failure.
			JsonElement root = document.RootElement;
			return new IL2CPPHookStateSnapshot(
				true,
				false,
				path,
				ReadNullableInt(root, "schema"),
				ReadString(root, "generatedUtc"),
				ReadString(root, "status"),
				ReadString(root, "detail"),
				ReadBool(root, "failed"),
				ReadBool(root, "gameAssemblyLoaded"),
				ReadBool(root, "runtimeInvokeExportFound"),
				ReadBool(root, "runtimeInvokePatched"),
				ReadString(root, "runtimeInvokePointer"),
				ReadBool(root, "chainloaderExecutionStarted"),
				ReadBool(root, "chainloaderExecuted"),
				ReadBool(root, "hookDisposed"),
				ReadString(root, "selectedProvider"),
				ReadString(root, "detourProviderMode"),
				ReadProviderAvailability(root),
				ReadString(root, "dotnetRuntimeVersion"),
				ReadString(root, "dotnetFrameworkDescription"),
				ReadString(root, "gameRoot"),
				ReadString(root, "processName"),
				ReadString(root, "lastError"));
		}
		catch (FileNotFoundException)
		{
			// Only file-not-found and directory-not-found count as missing. Any other error,
			// including a JsonException from ReadBool, becomes a parse failure carrying the
			// message.
			return IL2CPPHookStateSnapshot.Missing(path);
		}
		catch (DirectoryNotFoundException)
		{
			return IL2CPPHookStateSnapshot.Missing(path);
		}
		catch (Exception exception)
		{
			return IL2CPPHookStateSnapshot.ParseFailure(path, exception.Message);
		}
	}

	/// <summary>
	/// Precedence matters: not found, then unreadable, then failed, then ready, else pending. A
	/// parse failure has Found true, so it must be tested after Found.
	/// </summary>
	private static void PublishShimState(IL2CPPHookStateSnapshot? snapshot)
	{
		if (snapshot == null)
		{
			return;
		}

		if (!snapshot.Found)
		{
			LoaderRuntime.MarkShim(
				"il2cpp.nativeHooks",
				"IL2CPP native hooks",
				"BepInEx IL2CPP",
				"warning",
				"status-unavailable",
				true,
				false,
				false,
				"BepInEx IL2CPP hook status was not found. The runtime may be older than the Dortelio hook-state patch.");
			return;
		}

		if (snapshot.ParseFailed)
		{
			LoaderRuntime.MarkShim(
				"il2cpp.nativeHooks",
				"IL2CPP native hooks",
				"BepInEx IL2CPP",
				"warning",
				"status-unreadable",
				true,
				false,
				false,
				snapshot.Detail);
			return;
		}

		if (snapshot.Failed)
		{
			LoaderRuntime.MarkShimFailed(
				"il2cpp.nativeHooks",
				"IL2CPP native hooks",
				"BepInEx IL2CPP",
				string.IsNullOrWhiteSpace(snapshot.Status) ? "startup" : snapshot.Status,
				snapshot.Detail);
			return;
		}

		if (snapshot.Ready)
		{
			// Reports "chainloader-executed" when the chainloader ran or the file status is
			// "loaded", and "runtime-invoke-patched" otherwise.
			string status = snapshot.ChainloaderExecuted || string.Equals(snapshot.Status, "loaded", StringComparison.OrdinalIgnoreCase)
				? "chainloader-executed"
				: "runtime-invoke-patched";
			// The shim is marked warning when the file's own status is "warning", and ready
			// otherwise.
			LoaderRuntime.MarkShim(
				"il2cpp.nativeHooks",
				"IL2CPP native hooks",
				"BepInEx IL2CPP",
				string.Equals(snapshot.Status, "warning", StringComparison.OrdinalIgnoreCase) ? "warning" : "ready",
				status,
				true,
				true,
				false,
				BuildReadyDetail(snapshot));
			return;
		}

		// Reached when the hook is found, readable and not failed but not ready yet. The file's
		// status is passed through as the reason, or "pending" if it is blank.
		LoaderRuntime.MarkShim(
			"il2cpp.nativeHooks",
			"IL2CPP native hooks",
			"BepInEx IL2CPP",
			"warning",
			string.IsNullOrWhiteSpace(snapshot.Status) ? "pending" : snapshot.Status,
			true,
			false,
			false,
			snapshot.Detail);
	}

	/// <summary>
	/// Example: provider "x", no mode, HookDisposed false, status "loaded" gives "BepInEx IL2CPP
	/// bootstrap completed via x (auto). " followed by the detail, which may be null and then adds
	/// nothing.
	/// </summary>
	private static string BuildReadyDetail(IL2CPPHookStateSnapshot snapshot)
	{
		string provider = string.IsNullOrWhiteSpace(snapshot.SelectedProvider) ? "unknown provider" : snapshot.SelectedProvider!;
		string providerMode = string.IsNullOrWhiteSpace(snapshot.DetourProviderMode) ? "auto" : snapshot.DetourProviderMode!;
		string bootstrap = snapshot.HookDisposed
			? "BepInEx IL2CPP bootstrap completed and its startup detour was released"
			: snapshot.ChainloaderExecuted || string.Equals(snapshot.Status, "loaded", StringComparison.OrdinalIgnoreCase)
				? "BepInEx IL2CPP bootstrap completed"
				: "BepInEx IL2CPP native hook is ready";
		return bootstrap + " via " + provider + " (" + providerMode + "). " + snapshot.Detail;
	}

	/// <summary>
	/// An explicit plugin path wins over the game root. Example: a game root of "/g" with no plugin
	/// path gives /g/BepInEx/plugins/OpenACAILoader/openacai-il2cpp-hook-state.json.
	/// </summary>
	private static string? ResolveStatePath(string? pluginPath, string? gameRoot)
	{
		string? resolvedPluginPath = pluginPath;
		if (string.IsNullOrWhiteSpace(resolvedPluginPath) && !string.IsNullOrWhiteSpace(gameRoot))
		{
			resolvedPluginPath = Path.Combine(gameRoot!, "BepInEx", "plugins");
		}

		if (string.IsNullOrWhiteSpace(resolvedPluginPath))
		{
			return null;
		}

		return Path.Combine(resolvedPluginPath!, LegacyStateDirectoryName, StateFileName);
	}

	/// <summary>
	/// A missing property, or one of any non-string kind including JSON null, yields null without
	/// error.
	/// </summary>
	private static string? ReadString(JsonElement root, string name)
	{
		return root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
			? element.GetString()
			: null;
	}

	/// <summary>
	/// A non-number, or a number that is not a whole Int32, yields null rather than failing the
	/// load.
	/// </summary>
	private static int? ReadNullableInt(JsonElement root, string name)
	{
		return root.TryGetProperty(name, out JsonElement element) &&
		       element.ValueKind == JsonValueKind.Number &&
		       element.TryGetInt32(out int value)
			? value
			: null;
	}

	/// <summary>
	/// A missing property reads as false, but a present non-Boolean value, JSON null included,
	/// throws. That makes the whole load a parse failure, unlike the other readers.
	/// </summary>
	private static bool ReadBool(JsonElement root, string name)
	{
		if (!root.TryGetProperty(name, out JsonElement element))
		{
			return false;
		}

		return element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False
			? element.GetBoolean()
			: throw new JsonException("Hook status property '" + name + "' must be a Boolean.");
	}

	/// <summary>
	/// Non-Boolean entries are skipped and keys match case-insensitively. For keys that differ only
	/// by case, the later value wins.
	/// </summary>
	private static IReadOnlyDictionary<string, bool> ReadProviderAvailability(JsonElement root)
	{
		Dictionary<string, bool> availability = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		if (!root.TryGetProperty("providerAvailability", out JsonElement element) ||
		    element.ValueKind != JsonValueKind.Object)
		{
			return availability;
		}

		foreach (JsonProperty property in element.EnumerateObject())
		{
			if (property.Value.ValueKind == JsonValueKind.True || property.Value.ValueKind == JsonValueKind.False)
			{
				availability[property.Name] = property.Value.GetBoolean();
			}
		}

		return availability;
	}
}

/// <summary>
/// Immutable view of one hook status file, or of its absence or parse failure. Ready and Failed are
/// derived here, not read directly.
/// </summary>
public sealed class IL2CPPHookStateSnapshot
{
	private readonly IReadOnlyDictionary<string, bool> _providerAvailability;

	internal IL2CPPHookStateSnapshot(
		bool found,
		bool parseFailed,
		string? path,
		int? schema,
		string? generatedUtc,
		string? status,
		string? detail,
		bool failed,
		bool gameAssemblyLoaded,
		bool runtimeInvokeExportFound,
		bool runtimeInvokePatched,
		string? runtimeInvokePointer,
		bool chainloaderExecutionStarted,
		bool chainloaderExecuted,
		bool hookDisposed,
		string? selectedProvider,
		string? detourProviderMode,
		IReadOnlyDictionary<string, bool>? providerAvailability,
		string? dotnetRuntimeVersion,
		string? dotnetFrameworkDescription,
		string? gameRoot,
		string? processName,
		string? lastError)
	{
		Found = found;
		ParseFailed = parseFailed;
		Path = path;
		Schema = schema;
		GeneratedUtc = generatedUtc;
		Status = status;
		Detail = detail;
		// Failed is true if the flag is set or if the status text is "failed" in any case.
		Failed = failed || string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase);
		GameAssemblyLoaded = gameAssemblyLoaded;
		RuntimeInvokeExportFound = runtimeInvokeExportFound;
		RuntimeInvokePatched = runtimeInvokePatched;
		RuntimeInvokePointer = runtimeInvokePointer;
		ChainloaderExecutionStarted = chainloaderExecutionStarted;
		ChainloaderExecuted = chainloaderExecuted;
		HookDisposed = hookDisposed;
		SelectedProvider = selectedProvider;
		DetourProviderMode = detourProviderMode;
		// The availability map is copied into a new case-insensitive dictionary, so changes to the
		// caller's dictionary are not seen. A null map becomes empty.
		_providerAvailability = new ReadOnlyDictionary<string, bool>(providerAvailability == null
			? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
			: new Dictionary<string, bool>(providerAvailability, StringComparer.OrdinalIgnoreCase));
		DotnetRuntimeVersion = dotnetRuntimeVersion;
		DotnetFrameworkDescription = dotnetFrameworkDescription;
		GameRoot = gameRoot;
		ProcessName = processName;
		LastError = lastError;
		// Example: status "ready" with the hook not disposed is Ready even without
		// RuntimeInvokePatched. The same state with HookDisposed true is not Ready unless the
		// chainloader ran or the status is "loaded".
		Ready = !ParseFailed &&
		        !Failed &&
		        (ChainloaderExecuted ||
		         string.Equals(status, "loaded", StringComparison.OrdinalIgnoreCase) ||
		         (!HookDisposed && (RuntimeInvokePatched || string.Equals(status, "ready", StringComparison.OrdinalIgnoreCase))));
	}

	public bool Found { get; }
	public bool ParseFailed { get; }
	public bool Ready { get; }
	public string? Path { get; }
	public int? Schema { get; }
	public string? GeneratedUtc { get; }
	public string? Status { get; }
	public string? Detail { get; }
	public bool Failed { get; }
	public bool GameAssemblyLoaded { get; }
	public bool RuntimeInvokeExportFound { get; }
	public bool RuntimeInvokePatched { get; }
	public string? RuntimeInvokePointer { get; }
	public bool ChainloaderExecutionStarted { get; }
	public bool ChainloaderExecuted { get; }
	public bool HookDisposed { get; }
	public string? SelectedProvider { get; }
	public string? DetourProviderMode { get; }
	public IReadOnlyDictionary<string, bool> ProviderAvailability => _providerAvailability;
	public string? DotnetRuntimeVersion { get; }
	public string? DotnetFrameworkDescription { get; }
	public string? GameRoot { get; }
	public string? ProcessName { get; }
	public string? LastError { get; }

	/// <summary>
	/// Found is false and every flag is false, so Ready is false and PublishShimState reports
	/// "status-unavailable".
	/// </summary>
	internal static IL2CPPHookStateSnapshot Missing(string? path)
	{
		return new IL2CPPHookStateSnapshot(false, false, path, null, null, "missing", "BepInEx IL2CPP hook status file was not found.", false, false, false, false, null, false, false, false, null, null, null, null, null, null, null, null);
	}

	/// <summary>
	/// Found stays true and ParseFailed is set, so Ready is false. The error text appears in both
	/// Detail and LastError.
	/// </summary>
	internal static IL2CPPHookStateSnapshot ParseFailure(string? path, string error)
	{
		return new IL2CPPHookStateSnapshot(true, true, path, null, null, "unreadable", "BepInEx IL2CPP hook status file could not be parsed: " + error, false, false, false, false, null, false, false, false, null, null, null, null, null, null, null, error);
	}
}
