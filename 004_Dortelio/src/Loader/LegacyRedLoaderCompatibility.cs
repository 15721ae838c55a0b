/*
 * Bridges RedLoader/SonsSdk mods into the Dortelio loader: it chooses between Dortelio's
 * compatibility drivers and RedLoader's own bootstrap from environment variables, then discovers
 * and loads mods and publishes shim status for the loader state. RedLoader log callbacks are
 * forwarded to a BepInEx log source, and RedLoader errors are counted and throttled before
 * tracing. Coroutines can be started at once through an observing wrapper or queued until
 * RedLoader's GlobalBehaviour instance exists, then drained. Queue and error-counter state is
 * static and guarded by separate locks, while the support-module flag is a plain static field.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using RedLoader;
using RedLoader.Utils;
using SonsSdk;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dortelio.Loader;

internal static class LegacyRedLoaderCompatibility
{
	/// <summary>
	/// Wraps a routine so a failure inside Coroutines.Start can be handed to a caller-supplied
	/// handler; enumeration itself passes straight through to the wrapped routine.
	/// </summary>
	private sealed class ObservedCoroutine : IEnumerator, IDisposable
	{
		private readonly IEnumerator _routine;

		private Action<Exception> _onStartFailure;

		public object Current => _routine.Current;

		internal ObservedCoroutine(IEnumerator routine, Action<Exception> onStartFailure)
		{
			ArgumentNullException.ThrowIfNull(routine, "routine");
			ArgumentNullException.ThrowIfNull(onStartFailure, "onStartFailure");
			_routine = routine;
			_onStartFailure = onStartFailure;
		}

		public bool MoveNext()
		{
			return _routine.MoveNext();
		}

		public void Reset()
		{
			_routine.Reset();
		}

		public void Dispose()
		{
			(_routine as IDisposable)?.Dispose();
		}

		/// <summary>
		/// The handler is cleared before it runs, so each wrapper reports at most one failure even
		/// if both the direct start and a queued drain catch an exception; exceptions from the
		/// handler are traced by type name only, never rethrown.
		/// </summary>
		internal void ReportStartFailure(Exception error)
		{
			Action<Exception> onStartFailure = _onStartFailure;
			_onStartFailure = null;
			if (onStartFailure == null)
			{
				return;
			}
			try
			{
				onStartFailure(error);
			}
			catch (Exception value)
			{
				RuntimeEntryPoint.TraceCompat($"Coroutine start failure handler failed: {value.GetType().FullName}");
			}
		}
	}

	internal const string EnableRedLoaderModsEnvironmentVariableName = "SOLMEREL_ENABLE_REDLOADER_MODS";

	internal const string RedLoaderModAllowlistEnvironmentVariableName = "SOLMEREL_REDLOADER_MOD_ALLOWLIST";

	internal const string UseUpstreamRedLoaderBootstrapEnvironmentVariableName = "SOLMEREL_USE_UPSTREAM_REDLOADER_BOOTSTRAP";

	internal const string EnableRedLoaderModsButtonEnvironmentVariableName = "SOLMEREL_ENABLE_REDLOADER_MOD_BUTTON";

	private static bool _supportModuleInitialized;

	private static readonly object RuntimeIssueSync = new object();

	private static int _redLoaderRuntimeErrorCount;

	private static string _lastRedLoaderRuntimeError;

	private static string _lastRedLoaderRuntimeErrorUtc;

	private static long _lastRuntimeIssueTraceTicks;

	private static int _untracedRuntimeIssueCount;

	/// <summary>
	/// The first 20 runtime errors are always traced; after that, at most one trace per
	/// RuntimeIssueTraceIntervalMs.
	/// </summary>
	private const int RuntimeIssueTraceBurst = 20;

	private const long RuntimeIssueTraceIntervalMs = 1000L;

	private static readonly Queue<IEnumerator> _queuedCoroutineStarts = new Queue<IEnumerator>();

	private static readonly object _queuedCoroutineLock = new object();

	internal static void SetExecutablePath(string executablePath)
	{
		LoaderEnvironment.SetExecutablePath(executablePath, Array.Empty<string>());
	}

	/// <summary>
	/// Call order matters only in that every driver is installed before any mod loads through
	/// LoadMods.
	/// </summary>
	internal static void InitializeCompatibilityDrivers()
	{
		// A truthy upstream-bootstrap variable skips all Dortelio drivers, leaving setup to
		// RedLoader's own bootstrap.
		if (!IsTruthy(Environment.GetEnvironmentVariable("SOLMEREL_USE_UPSTREAM_REDLOADER_BOOTSTRAP")))
		{
			ManagedEnumerator.InstallRedLoader();
			ModBase.SetRegistrationDriver(RedLoaderRegistration.Create);
			CoroutineHost.Install();
			Coroutines.Install();
			MenuRegistrationPolicy.Install();
			SdkLifecycle.Install();
		}
	}

	internal static void TryInitializeCorePreferences(Action<string> addStartupWarning)
	{
		try
		{
			CorePreferences.Init();
		}
		catch (Exception value)
		{
			if (addStartupWarning != null)
			{
				addStartupWarning("RedLoader legacy core preferences could not initialize; continuing with Dortelio config services: " + value.Message);
			}
			RuntimeEntryPoint.TraceCompat("CorePreferences.Init failed: " + value);
		}
	}

	/// <summary>
	/// The ref flag lets a caller invoke this repeatedly without stacking duplicate handlers; it
	/// becomes true only after all three handlers attach. Only the error handler feeds
	/// RecordRuntimeIssue, and the colour arguments of the message handler are ignored.
	/// </summary>
	internal static void InstallLogBridge(ref bool installed, ManualLogSource log, Action<string> addStartupWarning)
	{
		if (installed)
		{
			return;
		}
		try
		{
			RLog.MsgDrawingCallbackHandler += delegate(System.Drawing.Color _, System.Drawing.Color _, string name, string text)
			{
				log?.LogInfo(FormatLog(name, text));
			};
			RLog.WarningCallbackHandler += delegate(string name, string text)
			{
				log?.LogWarning(FormatLog(name, text));
			};
			RLog.ErrorCallbackHandler += delegate(string name, string text)
			{
				log?.LogError(FormatLog(name, text));
				RecordRuntimeIssue(name, text);
			};
			installed = true;
		}
		catch (Exception value)
		{
			installed = false;
			if (addStartupWarning != null)
			{
				addStartupWarning("RedLoader legacy log bridge could not attach; continuing with Dortelio logging: " + value.Message);
			}
			RuntimeEntryPoint.TraceCompat("InstallRedLoaderLogBridge failed: " + value);
		}
	}

	internal static void TryInitializeConfigSystem(Action<string> addStartupWarning)
	{
		try
		{
			ConfigSystem.Load();
		}
		catch (Exception value)
		{
			if (addStartupWarning != null)
			{
				addStartupWarning("RedLoader legacy config system could not initialize; continuing with Dortelio config services: " + value.Message);
			}
			RuntimeEntryPoint.TraceCompat("ConfigSystem.Load failed: " + value);
		}
	}

	/// <summary>
	/// Every returned result carries the discovery errors, whichever of the three paths is taken:
	/// upstream bootstrap, inventory-only when hosting is disabled, or Dortelio-managed loading
	/// filtered by the allowlist.
	/// </summary>
	internal static RedLoaderHostResult LoadMods(SdkEntryPoint processor, Action<string> addStartupWarning)
	{
		IReadOnlyList<RedLoaderCandidate> reports = RedLoaderHost.Discover(LoaderEnvironment.ModsDirectory, LoaderEnvironment.LibsDirectory, out var errors);
		foreach (string error in errors)
		{
			// A throwing warning callback is swallowed here so one bad report cannot stop later
			// errors from being forwarded.
			try
			{
				addStartupWarning?.Invoke("RedLoader discovery incomplete: " + error);
			}
			catch
			{
			}
		}
		ISet<string> allowlist = RedLoaderHost.ParseAllowlist(Environment.GetEnvironmentVariable("SOLMEREL_REDLOADER_MOD_ALLOWLIST"));
		if (IsTruthy(Environment.GetEnvironmentVariable("SOLMEREL_USE_UPSTREAM_REDLOADER_BOOTSTRAP")))
		{
			addStartupWarning?.Invoke("Using upstream RedLoader bootstrap because SOLMEREL_USE_UPSTREAM_REDLOADER_BOOTSTRAP is enabled. This path is diagnostic-only on the Dortelio " + CurrentDotnetLabel() + " branch.");
			RuntimeEntryPoint.TraceCompat("Upstream RedLoader bootstrap explicitly enabled");
			return RedLoaderHostResult.Upstream(processor.LoadPlugins(), reports).WithDiscoveryErrors(errors);
		}
		if (!ShouldEnableModHosting())
		{
			string text = "RedLoader mod hosting is disabled by SOLMEREL_ENABLE_REDLOADER_MODS.";
			addStartupWarning?.Invoke(text);
			return RedLoaderHostResult.InventoryOnly(reports, text).WithDiscoveryErrors(errors);
		}
		return RedLoaderHost.Load(reports, allowlist).WithDiscoveryErrors(errors);
	}

	/// <summary>
	/// Returns true only when the native SceneHandler and GlobalBehaviour path succeeds; on .NET 10
	/// or later the native path is never tried, and every false return has first switched
	/// GlobalBehaviour to an external lifecycle.
	/// </summary>
	internal static bool TryInitializeUnitySupport(Action<string> addStartupWarning)
	{
		if (Environment.Version.Major >= 10)
		{
			RedLoader.Unity.IL2CPP.UnityEngine.GlobalBehaviour.UseExternalLifecycle();
			RuntimeEntryPoint.LogSource?.LogInfo("Using the Dortelio compatibility driver for RedLoader on " + CurrentDotnetLabel() + ".");
			return false;
		}
		try
		{
			InvokeNonPublicStatic("RedLoader.Support.SceneHandler, RedLoader", "Init");
			RedLoader.Unity.IL2CPP.UnityEngine.GlobalBehaviour.Init();
			RuntimeEntryPoint.LogSource.LogInfo("RedLoader Unity support initialized through native SceneHandler/GlobalBehaviour.");
			return true;
		}
		catch (Exception value)
		{
			RedLoader.Unity.IL2CPP.UnityEngine.GlobalBehaviour.UseExternalLifecycle();
			if (addStartupWarning != null)
			{
				addStartupWarning("RedLoader native Unity support failed; falling back to compatibility driver: " + value.Message);
			}
			return false;
		}
	}

	/// <summary>
	/// Status rules: inventory-only stays inventory-only and not required; upstream becomes
	/// warning; discovery errors turn only a required shim into warning. For example,
	/// inventory-only with 2 errors keeps its status but gains "2 failure(s)" in the detail.
	/// </summary>
	internal static void PublishRedLoaderShimState(RedLoaderHostResult hostResult)
	{
		if (hostResult == null)
		{
			return;
		}
		string text = CreateRedLoaderShimDetail(hostResult);
		string status = "ready";
		bool required = true;
		if (string.Equals(hostResult.Mode, "inventory-only", StringComparison.OrdinalIgnoreCase))
		{
			status = "inventory-only";
			required = false;
		}
		else if (string.Equals(hostResult.Mode, "upstream-redloader", StringComparison.OrdinalIgnoreCase))
		{
			status = "warning";
			text += $" Upstream RedLoader bootstrap is diagnostic-only on the Dortelio {CurrentDotnetLabel()} branch.";
		}
		if (hostResult.DiscoveryErrors.Count != 0)
		{
			if (required)
			{
				status = "warning";
			}
			text = text + " Discovery was incomplete; " + hostResult.DiscoveryErrors.Count + " failure(s) are recorded in host state.";
		}
		LoaderRuntime.MarkShim("redloader.mods", "RedLoader mods", "RedLoader", status, hostResult.Mode, true, required, false, text);
	}

	/// <summary>
	/// A null initializationError with initializationCompleted false reports "pending"; the shim is
	/// marked required only once initialization completed.
	/// </summary>
	internal static void PublishSonsSdkShimState(RedLoaderHostResult hostResult, string initializationError, bool initializationCompleted = false)
	{
		if (hostResult == null)
		{
			return;
		}
		if (!hostResult.InitializeSonsSdk)
		{
			LoaderRuntime.MarkShim("sons.sdk", "SonsSdk APIs", "SonsSdk", "inventory-only", hostResult.Mode, true, false, false, "SonsSdk compatibility is available for metadata and UI mapping, but no hosted RedLoader mods required post-Unity initialization.");
		}
		else if (initializationError != null)
		{
			LoaderRuntime.MarkShimFailed("sons.sdk", "SonsSdk APIs", "SonsSdk", hostResult.Mode, initializationError);
		}
		else
		{
			LoaderRuntime.MarkShim("sons.sdk", "SonsSdk APIs", "SonsSdk", initializationCompleted ? "ready" : "pending", hostResult.Mode, true, initializationCompleted, false, initializationCompleted ? "Shared SonsSdk initialization completed; individual mod callback failures are reported separately." : "SonsSdk startup is pending; shared initialization has not completed.");
		}
	}

	/// <summary>
	/// Snapshot is taken under the same lock that RecordRuntimeIssue writes with, so count, message
	/// and timestamp always match each other.
	/// </summary>
	internal static object CreateRuntimeIssueState()
	{
		lock (RuntimeIssueSync)
		{
			return new
			{
				errorCount = _redLoaderRuntimeErrorCount,
				lastError = _lastRedLoaderRuntimeError,
				lastUtc = _lastRedLoaderRuntimeErrorUtc
			};
		}
	}

	internal static void RegisterHostedModTypes(RedLoaderHostResult hostResult, Action<string> addStartupWarning)
	{
		if (hostResult == null)
		{
			return;
		}
		// A failed registration for one assembly becomes a warning and the loop continues with the
		// remaining mods.
		foreach (RedLoader.ModBase hostedMod in hostResult.HostedMods)
		{
			if (hostedMod?.ModAssembly == null)
			{
				addStartupWarning?.Invoke("Skipped IL2CPP type registration for a mod with no loaded assembly.");
				continue;
			}
			try
			{
				RegisterTypeInIl2Cpp.RegisterAssembly(hostedMod.ModAssembly);
			}
			catch (Exception value)
			{
				addStartupWarning?.Invoke("IL2CPP type registration failed for " + hostedMod.ModAssembly.GetName().Name + ": " + value.Message);
			}
		}
	}

	internal static string CreateCompatibilityStartedMessage(RedLoaderHostResult hostResult)
	{
		// A null result counts as zero, giving "Hosted 0 RedLoader mods"; exactly 1 drops the
		// plural "s".
		int hosted = hostResult?.HostedCount ?? 0;
		int discovered = hostResult?.DiscoveredCount ?? 0;
		return $"RedLoader compatibility active. Hosted {hosted} RedLoader mod{((hosted == 1) ? "" : "s")} from {LoaderEnvironment.ModsDirectory}; discovered {discovered} RedLoader/SonsSdk candidate{((discovered == 1) ? "" : "s")} across Mods and Libs.";
	}

	private static string FormatLog(string name, string text)
	{
		if (!string.IsNullOrWhiteSpace(name))
		{
			return "[RedLoader API:" + name + "] " + text;
		}
		return "[RedLoader API] " + text;
	}

	/// <summary>
	/// Values are copied out under the lock and traced afterwards, so tracing and the state refresh
	/// run without holding RuntimeIssueSync.
	/// </summary>
	private static void RecordRuntimeIssue(string name, string text)
	{
		string lastRedLoaderRuntimeError;
		int redLoaderRuntimeErrorCount;
		int untracedRuntimeIssueCount;
		lock (RuntimeIssueSync)
		{
			_redLoaderRuntimeErrorCount++;
			_lastRedLoaderRuntimeError = TrimForState(FormatLog(name, text), 2048);
			_lastRedLoaderRuntimeErrorUtc = DateTimeOffset.UtcNow.ToString("O");
			lastRedLoaderRuntimeError = _lastRedLoaderRuntimeError;
			redLoaderRuntimeErrorCount = _redLoaderRuntimeErrorCount;
			long tickCount = Environment.TickCount64;
			// Example: the 25th error arriving 300 ms after the last traced one is only counted;
			// the next traced entry then reports how many were skipped. Skipped errors also skip
			// the state refresh.
			if (redLoaderRuntimeErrorCount > RuntimeIssueTraceBurst && tickCount - _lastRuntimeIssueTraceTicks < RuntimeIssueTraceIntervalMs)
			{
				_untracedRuntimeIssueCount++;
				return;
			}
			_lastRuntimeIssueTraceTicks = tickCount;
			untracedRuntimeIssueCount = _untracedRuntimeIssueCount;
			_untracedRuntimeIssueCount = 0;
		}
		RuntimeEntryPoint.TraceCompat("RedLoader runtime issue #" + redLoaderRuntimeErrorCount + ((untracedRuntimeIssueCount > 0) ? $" ({untracedRuntimeIssueCount} not traced since the last entry)" : "") + ": " + lastRedLoaderRuntimeError);
		RuntimeEntryPoint.RequestLoaderStateRefresh("redloader-runtime-error", false);
	}

	private static string CreateRedLoaderShimDetail(RedLoaderHostResult hostResult)
	{
		string text = $"Discovered {hostResult.DiscoveredCount} RedLoader candidate(s), {hostResult.HostableCount} hostable, {hostResult.HostedMods.Count} hosted.";
		if (!string.IsNullOrWhiteSpace(hostResult.Reason))
		{
			text = text + " " + hostResult.Reason;
		}
		return text;
	}

	/// <summary>
	/// Blank values and values within the limit pass through unchanged; a 3000-character message
	/// becomes its first 2048 characters plus "...".
	/// </summary>
	private static string TrimForState(string value, int maxLength)
	{
		if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
		{
			return value;
		}
		return value.Substring(0, maxLength) + "...";
	}

	/// <summary>
	/// An unset or blank variable leaves hosting enabled; any other value enables it only when
	/// IsTruthy accepts it, so "0" or "false" disables it.
	/// </summary>
	private static bool ShouldEnableModHosting()
	{
		string environmentVariable = Environment.GetEnvironmentVariable("SOLMEREL_ENABLE_REDLOADER_MODS");
		if (!string.IsNullOrWhiteSpace(environmentVariable))
		{
			return IsTruthy(environmentVariable);
		}
		return true;
	}

	private static string CurrentDotnetLabel()
	{
		return ".NET " + Environment.Version.Major;
	}

	/// <summary>
	/// Only success sets the flag, so a failed attempt is retried on the next call.
	/// </summary>
	internal static bool TryInitializeSupportModule(Action<string> addStartupWarning)
	{
		if (_supportModuleInitialized)
		{
			return true;
		}
		try
		{
			RedLoader.Unity.IL2CPP.UnityEngine.GlobalBehaviour.Init();
			_supportModuleInitialized = true;
			RuntimeEntryPoint.TraceCompat("LegacyRedLoaderCompatibility.TryInitializeSupportModule succeeded.");
			return true;
		}
		catch (Exception value)
		{
			if (addStartupWarning != null)
			{
				addStartupWarning("RedLoader support module compatibility init failed; coroutine support may be unavailable: " + value.Message);
			}
			RuntimeEntryPoint.TraceCompat("TryInitializeSupportModule failed: " + value);
			return false;
		}
	}

	internal static bool IsSupportModuleReady()
	{
		return RedLoader.Unity.IL2CPP.UnityEngine.GlobalBehaviour.Instance != null;
	}

	internal static bool IsRedLoaderModsButtonEnabled()
	{
		return IsTruthy(Environment.GetEnvironmentVariable("SOLMEREL_ENABLE_REDLOADER_MOD_BUTTON"));
	}

	/// <summary>
	/// Exceptions thrown synchronously by Coroutines.Start go to onStartFailure; failures later
	/// inside the routine are not caught here.
	/// </summary>
	internal static void StartObservedCoroutine(IEnumerator routine, Action<Exception> onStartFailure)
	{
		ObservedCoroutine enumerator = new ObservedCoroutine(routine, onStartFailure);
		try
		{
			RedLoader.Coroutines.Start(enumerator);
		}
		catch (Exception error)
		{
			enumerator.ReportStartFailure(error);
		}
	}

	internal static void QueueCoroutineStart(IEnumerator routine)
	{
		if (routine == null)
		{
			return;
		}
		int queued;
		lock (_queuedCoroutineLock)
		{
			_queuedCoroutineStarts.Enqueue(routine);
			queued = _queuedCoroutineStarts.Count;
		}
		RuntimeEntryPoint.TraceCompat($"Queued RedLoader coroutine start; queued count = {queued}");
	}

	/// <summary>
	/// The count is sampled once, so routines queued during a drain wait for the next call.
	/// Draining stops as soon as the GlobalBehaviour instance is missing, leaving the rest queued;
	/// a dequeued routine whose start throws is not requeued, and only starts returning non-null
	/// count toward the result.
	/// </summary>
	internal static int DrainQueuedCoroutines()
	{
		int queued;
		lock (_queuedCoroutineLock)
		{
			queued = _queuedCoroutineStarts.Count;
		}
		int started = 0;
		for (int i = queued; i > 0; i--)
		{
			if (!IsSupportModuleReady())
			{
				break;
			}
			IEnumerator enumerator;
			lock (_queuedCoroutineLock)
			{
				if (_queuedCoroutineStarts.Count == 0)
				{
					break;
				}
				enumerator = _queuedCoroutineStarts.Dequeue();
			}
			try
			{
				if (RedLoader.Coroutines.Start(enumerator) != null)
				{
					started++;
				}
			}
			catch (Exception ex)
			{
				(enumerator as ObservedCoroutine)?.ReportStartFailure(ex);
				RuntimeEntryPoint.TraceCompat("Queued RedLoader coroutine failed: " + ex);
			}
		}
		if (started > 0)
		{
			RuntimeEntryPoint.TraceCompat($"Started {started} queued RedLoader coroutine(s).");
		}
		return started;
	}

	/// <summary>
	/// Case-insensitive match against "1", "true", "yes" or "on"; null and every other value give
	/// false.
	/// </summary>
	private static bool IsTruthy(string value)
	{
		if (!string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) && !string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) && !string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase))
		{
			return string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}

	/// <summary>
	/// A missing type throws TypeLoadException, but a missing method is silently skipped because of
	/// the null-conditional invoke.
	/// </summary>
	private static void InvokeNonPublicStatic(string typeName, string methodName)
	{
		Type type = Type.GetType(typeName);
		if (type == null)
		{
			throw new TypeLoadException("Could not find type " + typeName + ".");
		}
		type.GetMethod(methodName, BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null);
	}
}
