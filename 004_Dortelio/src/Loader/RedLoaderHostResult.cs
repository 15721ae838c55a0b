/*
 * Holds the outcome of one RedLoader mod-loading pass: the mode, whether SonsSdk initialization
 * should run, hosted mods, discovered candidates, per-candidate load reports and discovery errors.
 * Three factories create the inventory-only, upstream and Dortelio-managed modes, and
 * WithDiscoveryErrors returns a new copy rather than mutating. CreateState flattens everything,
 * plus environment-variable names and mods-menu settings, into an anonymous object for loader
 * state output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using BepInEx;
using RedLoader;
using RedLoader.Utils;
using SonsSdk;

namespace Dortelio.Loader;

internal sealed class RedLoaderHostResult
{
	private readonly IReadOnlyList<RedLoaderCandidate> _candidates;

	private readonly IReadOnlyList<object> _loadReports;

	private readonly string _reason;

	internal string Mode { get; }

	internal bool InitializeSonsSdk { get; }

	internal IReadOnlyList<ModBase> HostedMods { get; }

	internal int HostedCount => HostedMods.Count;

	internal string Reason => _reason;

	internal int DiscoveredCount => _candidates.Count;

	/// <summary>
	/// Recomputed by scanning the candidates on each access.
	/// </summary>
	internal int HostableCount => _candidates.Count((RedLoaderCandidate candidate) => candidate.IsHostable);

	internal IReadOnlyList<string> DiscoveryErrors { get; }

	/// <summary>
	/// Discovery errors are copied into a fresh read-only array, so later changes to the caller's
	/// list do not show here; null becomes empty.
	/// </summary>
	private RedLoaderHostResult(string mode, bool initializeSonsSdk, IReadOnlyList<ModBase> hostedMods, IReadOnlyList<RedLoaderCandidate> candidates, IReadOnlyList<object> loadReports, string reason, IReadOnlyList<string> discoveryErrors = null)
	{
		Mode = mode;
		InitializeSonsSdk = initializeSonsSdk;
		HostedMods = hostedMods;
		_candidates = candidates;
		_loadReports = loadReports;
		_reason = reason;
		DiscoveryErrors = Array.AsReadOnly((discoveryErrors ?? Array.Empty<string>()).ToArray());
	}

	internal RedLoaderHostResult WithDiscoveryErrors(IReadOnlyList<string> errors)
	{
		return new RedLoaderHostResult(Mode, InitializeSonsSdk, HostedMods, _candidates, _loadReports, _reason, errors);
	}

	internal static RedLoaderHostResult InventoryOnly(IReadOnlyList<RedLoaderCandidate> candidates, string reason)
	{
		// SonsSdk initialization is still requested even though no mods are hosted.
		return new RedLoaderHostResult("inventory-only", initializeSonsSdk: true, Array.Empty<ModBase>(), candidates, CreateInventoryOnlyReports(candidates, reason), reason);
	}

	internal static RedLoaderHostResult Upstream(IReadOnlyList<ModBase> hostedMods, IReadOnlyList<RedLoaderCandidate> candidates)
	{
		// SonsSdk initialization is requested only when the upstream bootstrap hosted at least one
		// mod, and no load reports are kept.
		return new RedLoaderHostResult("upstream-redloader", hostedMods.Count > 0, hostedMods, candidates, Array.Empty<object>(), null);
	}

	internal static RedLoaderHostResult SolmeRel(IReadOnlyList<ModBase> hostedMods, IReadOnlyList<RedLoaderCandidate> candidates, IReadOnlyList<object> loadReports)
	{
		return new RedLoaderHostResult("solmerel-managed", initializeSonsSdk: true, hostedMods, candidates, loadReports, null);
	}

	internal object CreateState()
	{
		return new
		{
			mode = Mode,
			reason = _reason,
			loaderName = "Dortelio Loader",
			modFormat = "RedLoader/SonsSdk",
			runsSonsSdkInitialization = InitializeSonsSdk,
			discoveryComplete = (DiscoveryErrors.Count == 0),
			discoveryErrors = DiscoveryErrors,
			discoveredCount = _candidates.Count,
			hostableCount = _candidates.Count((RedLoaderCandidate candidate) => candidate.IsHostable),
			hostedCount = HostedMods.Count,
			environment = new
			{
				enableModsVariable = RuntimeEntryPoint.EnableRedLoaderModsEnvironmentVariableName,
				allowlistVariable = RuntimeEntryPoint.RedLoaderModAllowlistEnvironmentVariableName,
				allowlistRequired = false,
				allowlist = "*",
				upstreamBootstrapVariable = RuntimeEntryPoint.UseUpstreamRedLoaderBootstrapEnvironmentVariableName,
				modsMenu = new
				{
					enabled = LegacyRedLoaderCompatibility.IsRedLoaderModsButtonEnabled(),
					requiresExplicitEnable = true,
					enableVariable = RuntimeEntryPoint.EnableRedLoaderModsButtonEnvironmentVariableName,
					title = "Dortelio mods menu"
				}
			},
			candidates = _candidates.Select((RedLoaderCandidate candidate) => candidate.CreateState()).ToArray(),
			loadReports = _loadReports.ToArray()
		};
	}

	/// <summary>
	/// A null candidate list yields no reports; each candidate gets a "skipped" report whose reason
	/// comes from GetInventoryOnlySkipReason.
	/// </summary>
	private static IReadOnlyList<object> CreateInventoryOnlyReports(IReadOnlyList<RedLoaderCandidate> candidates, string reason)
	{
		return (candidates ?? Array.Empty<RedLoaderCandidate>()).Select((RedLoaderCandidate candidate) => candidate.CreateLoadReport("skipped", GetInventoryOnlySkipReason(candidate, reason), 0)).ToArray();
	}

	/// <summary>
	/// Checks run in order and the first match wins: a disabled library reports "Disabled package
	/// or assembly path", not the library reason. The general reason is used for null candidates
	/// and for enabled, non-library candidates whose assembly file exists.
	/// </summary>
	private static string GetInventoryOnlySkipReason(RedLoaderCandidate candidate, string reason)
	{
		if (candidate == null)
		{
			return reason;
		}
		if (!candidate.Enabled)
		{
			return "Disabled package or assembly path";
		}
		if (candidate.IsLibrary)
		{
			return "RedLoader library assembly";
		}
		if (string.IsNullOrWhiteSpace(candidate.AssemblyPath) || !File.Exists(candidate.AssemblyPath))
		{
			return "No mod assembly was found for the manifest";
		}
		return reason;
	}
}
