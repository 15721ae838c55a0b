/*
 * Finds patcher classes in plugin assemblies, reads target assemblies as Mono.Cecil definitions,
 * runs the patch methods on them and loads the changed assemblies into the running process.
 * AddPatchersFromDirectory fills PatcherContext.PatcherPlugins and PatchDefinitions, and
 * LoadAssemblyDirectories fills AvailableAssemblies and AvailableAssembliesPaths. PatchAndLoad
 * then runs the initializers, the patches, the loading step and the finalizers, in that order.
 * Every AssemblyDefinition that passes through the context is recorded in _ownedAssemblies so that
 * Dispose can release it. After Dispose, the three loading methods throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Mono.Cecil;
using RedLoader;
using RedLoader.Bootstrap;
using RedLoader.Preloader.Core.Patching;
using RedLoader.Utils;
using SemanticVersioning;
using StringComparer = System.StringComparer;

namespace Dortelio.Preloader;

/// <summary>
/// RedLoader's assembly patching pipeline with replaceable presentation.
/// </summary>
internal sealed class RedAssemblyPatcher
	: IAssemblyPatcherBackend, IDisposable
{
	/// <summary>
	/// Simple name of the assembly that defines BasePatcher; HasPatcherPlugins uses it to choose
	/// which assemblies get scanned for patcher types.
	/// </summary>
	private static readonly string CurrentAssemblyName =
		typeof(BasePatcher).Assembly.GetName().Name;

	/// <summary>
	/// A GUID may contain only letters, digits, '.', '_' and '-': "my.patcher-1" matches, while "my
	/// patcher" fails because of the space.
	/// </summary>
	private static Regex allowedGuidRegex { get; } =
		new("^[a-zA-Z0-9\\._\\-]+$");

	private readonly PatcherContext PatcherContext;
	private readonly Func<byte[], string, Assembly> assemblyLoader;
	private readonly ConfigEntry<bool> ConfigDumpAssemblies;
	private readonly ConfigEntry<bool> ConfigLoadDumpedAssemblies;
	private readonly ConfigEntry<bool> ConfigBreakBeforeLoadAssemblies;
	/// <summary>
	/// Compares by reference, so each definition object is tracked and disposed once whatever its
	/// Equals does; it also holds definitions that patches have replaced.
	/// </summary>
	private readonly HashSet<AssemblyDefinition> _ownedAssemblies =
		new(ReferenceEqualityComparer.Instance);
	private bool _disposed;

	private RedAssemblyPatcher(
		PatcherContext context,
		Func<byte[], string, Assembly> assemblyLoader,
		ConfigEntry<bool> dumpAssemblies,
		ConfigEntry<bool> loadDumpedAssemblies,
		ConfigEntry<bool> breakBeforeLoadAssemblies)
	{
		PatcherContext = context;
		this.assemblyLoader = assemblyLoader;
		ConfigDumpAssemblies = dumpAssemblies;
		ConfigLoadDumpedAssemblies = loadDumpedAssemblies;
		ConfigBreakBeforeLoadAssemblies = breakBeforeLoadAssemblies;
	}

	internal static IAssemblyPatcherBackend Create(
		PatcherContext context,
		Func<byte[], string, Assembly> assemblyLoader,
		ConfigEntry<bool> dumpAssemblies,
		ConfigEntry<bool> loadDumpedAssemblies,
		ConfigEntry<bool> breakBeforeLoadAssemblies)
		=> new RedAssemblyPatcher(
			context,
			assemblyLoader,
			dumpAssemblies,
			loadDumpedAssemblies,
			breakBeforeLoadAssemblies);

	public void Dispose()
	{
		// A second call returns at once, so definitions are never disposed twice.
		if (_disposed) return;
		_disposed = true;
		// Sweeps the context first, so definitions that patchers put there since the last sweep
		// are disposed as well.
		TrackAvailableAssemblies();
		foreach (AssemblyDefinition assembly in _ownedAssemblies)
		{
			// A failed disposal is logged and does not stop the loop over the other definitions.
			try { assembly.Dispose(); }
			catch (Exception exception)
			{
				AssemblyPatcherDiagnostics.Write(() => RLog.Warning(
					$"Could not dispose a patcher assembly definition: {exception}"));
			}
		}
		_ownedAssemblies.Clear();
		// Clearing the context leaves no disposed definition or stale patcher reachable through
		// it.
		PatcherContext.AvailableAssemblies.Clear();
		PatcherContext.AvailableAssembliesPaths.Clear();
		PatcherContext.PatchDefinitions.Clear();
		PatcherContext.PatcherPlugins.Clear();
	}

	/// <summary>
	/// Filter passed to TypeLoader; returning null rejects the type. Rejected types are
	/// non-concrete or generic ones, those that are not BasePatcher subtypes, and those whose
	/// metadata attribute is missing or has a bad GUID, a null version or a null name. Only the
	/// type's full name is kept.
	/// </summary>
	private PatcherPluginMetadata ToPatcherPlugin(
		TypeDefinition type,
		string assemblyPath)
	{
		if (type.IsInterface || type.IsAbstract || type.HasGenericParameters)
			return null;
		// If the base type chain cannot be resolved, the type is skipped without a warning.
		try { if (!RedLoader.Utility.IsSubtypeOf(type, typeof(BasePatcher))) return null; }
		catch (AssemblyResolutionException) { return null; }

		PatcherPluginInfoAttribute info =
			PatcherPluginInfoAttribute.FromCecilType(type);
		if (info == null)
		{
			RLog.Warning("Skipping over type [" + type.FullName +
				"] as no metadata attribute is specified");
			return null;
		}
		if (string.IsNullOrEmpty(info.GUID) || !allowedGuidRegex.IsMatch(info.GUID))
		{
			RLog.Warning($"Skipping type [{type.FullName}] because its GUID " +
				$"[{info.GUID}] is of an illegal format");
			return null;
		}
		if (info.Version == null)
		{
			RLog.Warning("Skipping type [" + type.FullName +
				"] because its version is invalid");
			return null;
		}
		if (info.Name == null)
		{
			RLog.Warning("Skipping type [" + type.FullName +
				"] because its name is null");
			return null;
		}
		return new PatcherPluginMetadata { TypeName = type.FullName };
	}

	/// <summary>
	/// Only assemblies that reference the BasePatcher assembly, or that are that assembly, are
	/// searched for patchers.
	/// </summary>
	private bool HasPatcherPlugins(AssemblyDefinition ass)
		=> ass.MainModule.AssemblyReferences.Any(
			   reference => reference.Name == CurrentAssemblyName) ||
		   ass.Name.Name == CurrentAssemblyName;

	public void AddPatchersFromDirectory(string directory)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (!Directory.Exists(directory)) return;

		foreach (KeyValuePair<string, List<PatcherPluginMetadata>> kv in
			TypeLoader.FindPluginTypes(
				directory, ToPatcherPlugin, HasPatcherPlugins, null))
		{
			string assemblyPath = kv.Key;
			List<PatcherPluginMetadata> patcherCollection = kv.Value;
			// An empty list skips the file, so an assembly with no accepted types is never loaded.
			if (patcherCollection.Count == 0) continue;

			Assembly sourceAssembly;
			// The patcher assembly must be loaded for real so its types can be instantiated; if
			// that fails, every type in the file is skipped.
			try { sourceAssembly = Assembly.LoadFrom(assemblyPath); }
			catch (Exception exception)
			{
				AssemblyPatcherDiagnostics.Write(() => RLog.Error(
					$"Failed to load patcher assembly [{assemblyPath}]: {exception}"));
				continue;
			}

			foreach (PatcherPluginMetadata patcherPlugin in patcherCollection)
			{
				try
				{
					// Cecil writes nested type names with '/' and reflection uses '+', so
					// "Outer/Inner" becomes "Outer+Inner"; throwOnError sends a missing type to
					// the catch below.
					Type patcherType = sourceAssembly.GetType(
						patcherPlugin.TypeName.Replace('/', '+'), true);
					// Checks again on the runtime type, because the Cecil check ran on metadata
					// only.
					if (patcherType.IsAbstract ||
						patcherType.ContainsGenericParameters ||
						!typeof(BasePatcher).IsAssignableFrom(patcherType))
					{
						throw new InvalidOperationException(
							"The loaded type is not a concrete RedLoader patcher.");
					}
					// Activator needs a public parameterless constructor; any failure here skips
					// this type.
					BasePatcher patcherBase =
						(BasePatcher)Activator.CreateInstance(patcherType);
					// The context is set before Initialize or any patch method can run.
					patcherBase.Context = PatcherContext;
					List<PatchDefinition> definitions = new();

					// Public and non-public instance methods are scanned; static methods are never
					// turned into patches.
					MethodInfo[] patcherMethods = patcherType.GetMethods(
						BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
					foreach (MethodInfo method in patcherMethods)
					{
						TargetAssemblyAttribute[] targets =
							MetadataHelper.GetAttributes<TargetAssemblyAttribute>(method);
						TargetTypeAttribute[] typeTargets =
							MetadataHelper.GetAttributes<TargetTypeAttribute>(method);
						if (targets.Length == 0 && typeTargets.Length == 0) continue;

						ParameterInfo[] parameters = method.GetParameters();
						// The method must not be generic, must take one or two parameters with the
						// second being a string, and must return void or bool.
						bool isValidSignature = !method.IsGenericMethod &&
							!method.ContainsGenericParameters &&
							parameters.Length is >= 1 and <= 2 &&
							(parameters.Length != 2 || parameters[1].ParameterType == typeof(string)) &&
							(method.ReturnType == typeof(void) ||
							 method.ReturnType == typeof(bool));
						if (isValidSignature)
						{
							Type parameterType = parameters[0].ParameterType;
							// The first parameter must match the attribute kind. It is an
							// AssemblyDefinition (by value or by ref) when only TargetAssembly
							// attributes are present, or a TypeDefinition when only TargetType
							// attributes are present; having both kinds makes the method invalid.
							// For example, void P(ref AssemblyDefinition a, string f) with one
							// TargetAssembly attribute is valid.
							isValidSignature =
								((parameterType == typeof(AssemblyDefinition) ||
								  parameterType == typeof(AssemblyDefinition).MakeByRefType()) &&
								 targets.Length > 0 && typeTargets.Length == 0) ||
								(parameterType == typeof(TypeDefinition) &&
								 typeTargets.Length > 0 && targets.Length == 0);
						}

						// Empty assembly or type names in any attribute also reject the whole
						// method.
						if (!isValidSignature || targets.Any(target =>
								string.IsNullOrEmpty(target.TargetAssembly)) ||
							typeTargets.Any(target => string.IsNullOrEmpty(
								target.TargetAssembly) || string.IsNullOrEmpty(
								target.TargetType)))
						{
							AssemblyPatcherDiagnostics.Write(() => RLog.Warning(
								"Skipping method [" + method.FullDescription() +
								"] as it is not a valid patcher method"));
							continue;
						}

						// One definition is made per attribute, so a method with two
						// TargetAssembly attributes runs once for each target.
						foreach (TargetAssemblyAttribute target in targets)
							AddDefinition(new PatchDefinition(target, patcherBase, method));
						foreach (TargetTypeAttribute target in typeTargets)
							AddDefinition(new PatchDefinition(target, patcherBase, method));
					}

					void AddDefinition(PatchDefinition definition)
					{
						AssemblyPatcherDiagnostics.Write(() => { });
						definitions.Add(definition);
					}

					// The plugin and its definitions are added only after all of its methods have
					// been scanned; an exception while scanning adds neither.
					PatcherContext.PatcherPlugins.Add(patcherBase);
					PatcherContext.PatchDefinitions.AddRange(definitions);
				}
				catch (Exception exception)
				{
					AssemblyPatcherDiagnostics.Write(() => RLog.Error(
						"Failed to load patchers from type [" + patcherPlugin.TypeName +
						"]: " + (exception is ReflectionTypeLoadException loadError
							? TypeLoader.TypeLoadExceptionToString(loadError)
							: exception.ToString())));
				}
			}

			// The count covers all accepted metadata entries, including types that failed to load
			// above.
			AssemblyName assName = sourceAssembly.GetName();
			AssemblyPatcherDiagnostics.Write(() =>
				RLog.Msg($"Discovered {patcherCollection.Count} patcher type" +
					$"{(patcherCollection.Count == 1 ? "" : "s")} in " +
					$"[{assName.Name} {assName.Version}]"));
		}
	}

	public void LoadAssemblyDirectories(
		IEnumerable<string> directories,
		IEnumerable<string> assemblyExtensions)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		string[] roots = directories.ToArray();
		// Each extension becomes its own pattern, e.g. "dll" gives "*.dll".
		foreach (string assemblyPath in assemblyExtensions
			.SelectMany(ext => Utility.GetUniqueFilesInDirectories(roots, "*." + ext)))
		{
			string filename = Path.GetFileName(assemblyPath);
			// Entries are keyed by bare file name, so the first file found with a given name wins
			// and later same-named files are skipped.
			if (PatcherContext.AvailableAssemblies.ContainsKey(filename)) continue;

			AssemblyDefinition assembly;
			try
			{
				// A false result skips the file without a log; an exception is logged and also
				// skips it.
				if (!AssemblyPatcher.TryLoadAssembly(assemblyPath, out assembly))
					continue;
			}
			catch (Exception exception)
			{
				AssemblyPatcherDiagnostics.Write(() => RLog.Error(
					$"Could not read patch target [{assemblyPath}]: {exception}"));
				continue;
			}

			// System and mscorlib are never patch targets; they are disposed at once because they
			// are not tracked.
			if (assembly.Name.Name == "System" || assembly.Name.Name == "mscorlib")
			{
				try { assembly.Dispose(); }
				catch (Exception exception)
				{
					AssemblyPatcherDiagnostics.Write(() => RLog.Warning(
						$"Could not dispose ignored assembly [{assemblyPath}]: {exception}"));
				}
				continue;
			}
			// Ownership is recorded before the entry goes into the context, so Dispose releases
			// it.
			_ownedAssemblies.Add(assembly);
			PatcherContext.AvailableAssemblies.Add(filename, assembly);
			PatcherContext.AvailableAssembliesPaths[filename] = assemblyPath;
			AssemblyPatcherDiagnostics.Write(() => { });
		}
	}

	public void PatchAndLoad()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		// Snapshot, so the initializer and finalizer loops both run over the same plugins.
		BasePatcher[] plugins = PatcherContext.PatcherPlugins.ToArray();
		HashSet<string> patchedAssemblies =
			new(StringComparer.OrdinalIgnoreCase);
		HashSet<string> invalidAssemblies =
			new(StringComparer.OrdinalIgnoreCase);
		// Maps a simple assembly name to the first phase in which it was seen loaded in the
		// AppDomain; a patched assembly whose name appears here is not loaded.
		Dictionary<string, string> resolvedAssemblies =
			new(StringComparer.OrdinalIgnoreCase);

		// An exception from a lifecycle method is logged and does not stop the others; the finally
		// block re-tracks definitions and tags newly loaded assemblies with the phase.
		void RunLifecycle(BasePatcher plugin, bool initializing)
		{
			string phase = initializing ? "initializer" : "finalizer";
			try { if (initializing) plugin.Initialize(); else plugin.Finalizer(); }
			catch (Exception exception)
			{
				AssemblyPatcherDiagnostics.Write(() => RLog.Error(
					$"Failed to run {phase} of {plugin.Info?.GUID}: {exception}"));
			}
			finally
			{
				TrackAvailableAssemblies();
				CaptureLoadedAssemblies(resolvedAssemblies, phase);
			}
		}

		// Baseline of assemblies already loaded before any patcher code runs.
		TrackAvailableAssemblies();
		CaptureLoadedAssemblies(
			resolvedAssemblies, "before patcher initialization");
		try
		{
			foreach (BasePatcher plugin in plugins) RunLifecycle(plugin, true);

			// Taken after the initializers, so definitions they add are included.
			PatchDefinition[] patches =
				PatcherContext.PatchDefinitions.ToArray();
			AssemblyPatcherDiagnostics.Write(() => RLog.Msg(
				$"Executing {patches.Length} patch(es)"));
			foreach (PatchDefinition patch in patches)
			{
				string targetAssembly =
					patch.TargetAssembly?.TargetAssembly ?? patch.TargetType.TargetAssembly;
				// "_all" expands to every file name available at this moment.
				string[] filenames = targetAssembly == "_all"
					? PatcherContext.AvailableAssemblies.Keys.ToArray()
					: new[] { targetAssembly };
				foreach (string filename in filenames)
				{
					// Once a patch fails on a file, every later patch skips that file.
					if (invalidAssemblies.Contains(filename)) continue;
					// Target names with no loaded definition are skipped silently.
					if (!PatcherContext.AvailableAssemblies.TryGetValue(
						filename, out AssemblyDefinition assembly)) continue;
					RunPatch(
						patch, assembly, filename, patchedAssemblies, invalidAssemblies);
				}
				CaptureLoadedAssemblies(resolvedAssemblies, patch.FullName);
			}

			LoadPatchedAssemblies(patchedAssemblies, resolvedAssemblies);
		}
		finally
		{
			// Finalizers run even if patching or loading throws.
			foreach (BasePatcher plugin in plugins) RunLifecycle(plugin, false);
		}
	}

	private void RunPatch(
		PatchDefinition patch,
		AssemblyDefinition assembly,
		string filename,
		HashSet<string> patchedAssemblies,
		HashSet<string> invalidAssemblies)
	{
		bool assemblyTarget = patch.TargetAssembly != null;
		object[] arguments = null;
		try
		{
			// Sized to the method's one or two parameters, which were validated at discovery.
			arguments = new object[patch.MethodInfo.GetParameters().Length];
			if (assemblyTarget)
			{
				arguments[0] = assembly;
			}
			else
			{
				TypeDefinition targetType = assembly.MainModule.GetType(
					patch.TargetType.TargetType);
				// A missing type only skips this patch; the file is neither marked patched nor
				// marked invalid.
				if (targetType == null)
				{
					AssemblyPatcherDiagnostics.Write(() => RLog.Warning(
						$"Unable to find type [{patch.TargetType.TargetType}] in {filename}. " +
						$"Skipping [{patch.FullName}]"));
					return;
				}
				arguments[0] = targetType;
			}
			if (arguments.Length == 2) arguments[1] = filename;

				// Reflection writes a ref parameter back into arguments[0], so a patch may replace
				// the assembly; the array is read after the call for that reason.
				object result = patch.MethodInfo.Invoke(
					patch.Instance, arguments);
				// A false result leaves the file unmarked by this patch.
				if (patch.MethodInfo.ReturnType == typeof(bool) && !(bool)result)
					return;
				// A replacement definition takes the old one's place in the context; a null one
				// throws and marks the file invalid.
				if (assemblyTarget)
					PatcherContext.AvailableAssemblies[filename] = (AssemblyDefinition)arguments[0] ??
					                                               throw new InvalidOperationException(
						                                               "An assembly patch returned a null assembly.");
				patchedAssemblies.Add(filename);
			}
		catch (Exception exception)
		{
			// The file's output is dropped even if earlier patches on it succeeded.
			patchedAssemblies.Remove(filename);
			invalidAssemblies.Add(filename);
			AssemblyPatcherDiagnostics.Write(() => RLog.Error(
				$"Failed [{patch.FullName}] on {filename}; its patched output will " +
				$"not be loaded: {exception}"));
		}
		finally
		{
			// Whatever definition ends up in arguments[0], replaced or not and even after a
			// failure, is tracked so Dispose releases it.
			if (assemblyTarget && arguments is { Length: > 0 } &&
				arguments[0] is AssemblyDefinition owned)
			{
				_ownedAssemblies.Add(owned);
			}
			TrackAvailableAssemblies();
		}
	}

	private void LoadPatchedAssemblies(
		HashSet<string> patchedAssemblies,
		Dictionary<string, string> resolvedAssemblies)
	{
		// Only files that at least one patch marked as patched are loaded.
		KeyValuePair<string, AssemblyDefinition>[] assemblies =
			PatcherContext.AvailableAssemblies
				.Where(pair => patchedAssemblies.Contains(pair.Key))
				.ToArray();
		Dictionary<string, string> dumps = new();
		// Dumping also runs when only loading from dumps is enabled, because that mode needs the
		// files on disk.
		if (ConfigDumpAssemblies.Value || ConfigLoadDumpedAssemblies.Value)
			foreach (KeyValuePair<string, AssemblyDefinition> kv in assemblies)
			{
				try
				{
					// The key must be a bare file name: "sub/x.dll" gives "x.dll" and is rejected,
					// which keeps writes inside DumpedAssembliesPath.
					if (!StringComparer.Ordinal.Equals(
						kv.Key, Path.GetFileName(kv.Key)) || kv.Key == "." ||
						kv.Key == "..")
					{
						throw new InvalidOperationException(
							"Patcher context contains an invalid dump filename: " + kv.Key);
					}
					Directory.CreateDirectory(
						PatcherContext.DumpedAssembliesPath);
					string dumpPath = Path.Combine(
						PatcherContext.DumpedAssembliesPath, kv.Key);
					using FileStream stream = new(
						dumpPath, FileMode.Create, FileAccess.Write, FileShare.Read);
					kv.Value.Write(stream);
					dumps[kv.Key] = dumpPath;
				}
				catch (Exception exception)
				{
					// A file that could not be dumped has no entry in dumps, so it is loaded from
					// memory.
					AssemblyPatcherDiagnostics.Write(() => RLog.Error(
						$"Could not dump {kv.Key}; loading from memory instead: " +
						$"{exception}"));
				}
			}
		if (ConfigBreakBeforeLoadAssemblies.Value)
		{
			AssemblyPatcherDiagnostics.Write(() => RLog.Msg(
				"Redloader is about to load the following assemblies:\n" +
					string.Join("\n", assemblies.Select(pair => pair.Key))));
			if (dumps.Count != 0)
			{
				AssemblyPatcherDiagnostics.Write(() => RLog.Msg(
					"The assemblies were dumped into " +
						PatcherContext.DumpedAssembliesPath));
			}
			// Pauses in an attached debugger after listing what will load.
			Debugger.Break();
		}

		foreach (KeyValuePair<string, AssemblyDefinition> kv in assemblies)
		{
			try
			{
				// Refreshed before each load, so assemblies pulled in by earlier loads are also
				// seen.
				CaptureLoadedAssemblies(
					resolvedAssemblies, "while loading patched assemblies");
				// If an assembly with the same simple name is already loaded, the patched copy is
				// skipped and the warning names the phase that loaded it.
				if (resolvedAssemblies.TryGetValue(kv.Value.Name.Name,
						out string origin))
				{
					AssemblyPatcherDiagnostics.Write(() => RLog.Warning(
						$"Cannot load patched {kv.Key}: {kv.Value.Name.Name} was " +
						$"already loaded ({origin})."));
					continue;
				}
				Assembly assembly;
				// Loads from disk only when that option is set and the dump succeeded.
				if (ConfigLoadDumpedAssemblies.Value &&
					dumps.TryGetValue(kv.Key, out string dumpPath))
				{
					assembly = Assembly.LoadFrom(dumpPath);
				}
				else
				{
					using MemoryStream stream = new();
					kv.Value.Write(stream);
					// Otherwise the definition is serialized to bytes and passed to assemblyLoader
					// together with its original path.
					assembly = assemblyLoader(
						stream.ToArray(),
						PatcherContext.AvailableAssembliesPaths[kv.Key]);
				}
				if (assembly == null)
					throw new InvalidOperationException(
						"The assembly loader returned null.");
				// Dictionary.Add throws on a duplicate name; the catch logs that as a load
				// failure.
				PatcherContext.LoadedAssemblies.Add(kv.Key, assembly);
				AssemblyPatcherDiagnostics.Write(() => { });
			}
			catch (Exception exception)
			{
				AssemblyPatcherDiagnostics.Write(() => RLog.Error(
					$"Could not load patched {kv.Key}: {exception}"));
			}
		}
	}

	/// <summary>
	/// Copies every non-null context definition into the owned set; the set makes repeated sweeps
	/// harmless.
	/// </summary>
	private void TrackAvailableAssemblies()
	{
		foreach (AssemblyDefinition assembly in
			PatcherContext.AvailableAssemblies.Values)
		{
			if (assembly != null) _ownedAssemblies.Add(assembly);
		}
	}

	/// <summary>
	/// TryAdd keeps the first origin, so an assembly first seen after an initializer stays tagged
	/// "initializer" in later sweeps.
	/// </summary>
	private static void CaptureLoadedAssemblies(
		Dictionary<string, string> resolvedAssemblies,
		string origin)
	{
		foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			string name = assembly.GetName().Name;
			if (name != null) resolvedAssemblies.TryAdd(name, origin);
		}
	}
}
