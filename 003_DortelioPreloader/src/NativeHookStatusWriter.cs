/*
 * Registers Write with HookStatus, so each state object it passes is saved as indented camelCase
 * JSON to a fixed file under the plugins folder. Write serializes into a uniquely named hidden
 * temporary file in the same directory, then moves it over the target so the file is replaced
 * whole. Writes and counters share one lock. CreateState reports whether registration succeeded,
 * the last resolved path, success and failure counts, and the last error.
 */
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace Dortelio.Preloader;

internal static class NativeHookStatusWriter
{
	private static readonly object Sync = new();
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase
	};

	private static bool _installed;
	private static string _path = "";
	private static int _writeCount;
	private static int _failureCount;
	private static string _lastError = "";

	internal static void Install()
	{
		try
		{
			HookStatus.RegisterStateWriter(Write);
			lock (Sync)
				_installed = true;
		}
		catch (Exception exception)
		{
			lock (Sync)
			{
				_failureCount++;
				_lastError = exception.Message;
			}
		}
	}

	private static void Write(object state)
	{
		lock (Sync)
		{
			string temporaryPath = null;
			var writeCommitted = false;
			try
			{
				_path = ResolvePath();
				// A null path from ResolvePath ends up here and is counted as a failure.
				if (string.IsNullOrWhiteSpace(_path))
					throw new InvalidOperationException("The native hook status directory is not available.");
				var directory = Path.GetDirectoryName(_path);
				Directory.CreateDirectory(directory);
				// A process may replace this diagnostic file, but it must not
				// write through the stable `<store>.tmp` of a concurrent writer.
				temporaryPath = Path.Combine(
					directory,
					"." + Path.GetFileName(_path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
				using (var output = new FileStream(
					temporaryPath,
					FileMode.CreateNew,
					FileAccess.Write,
					FileShare.None))
				{
					// Set once the temporary file exists and cleared after the move. The finally
					// block then deletes the temporary file only when the move did not happen.
					writeCommitted = true;
					JsonSerializer.Serialize(output, state, JsonOptions);
				}
				File.Move(temporaryPath, _path, true);
				writeCommitted = false;
				_writeCount++;
				// A success clears the last error, so lastError only reflects a failure of the
				// most recent attempt.
				_lastError = "";
			}
			catch (Exception exception)
			{
				_failureCount++;
				_lastError = exception.Message;
			}
			finally
			{
				if (writeCommitted)
				{
					try
					{
						File.Delete(temporaryPath);
					}
					catch (Exception)
					{
					}
				}
			}
		}
	}

	/// <summary>
	/// Uses the first nonblank candidate: Paths.PluginPath, then the BepInEx root plus plugins,
	/// then the game root plus BepInEx and plugins. Returns null when all three are blank.
	/// </summary>
	private static string ResolvePath()
	{
		var pluginPath = Paths.PluginPath;
		if (string.IsNullOrWhiteSpace(pluginPath) &&
		    !string.IsNullOrWhiteSpace(Paths.BepInExRootPath))
			pluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
		if (string.IsNullOrWhiteSpace(pluginPath) &&
		    !string.IsNullOrWhiteSpace(Paths.GameRootPath))
			pluginPath = Path.Combine(Paths.GameRootPath, "BepInEx", "plugins");
		if (!string.IsNullOrWhiteSpace(pluginPath))
			return Path.Combine(pluginPath, "OpenACAILoader", "openacai-il2cpp-hook-state.json");
		return null;
	}

	internal static object CreateState()
	{
		lock (Sync)
		{
			return new
			{
				owner = "SolmeRel",
				installed = _installed,
				path = _path,
				writeCount = _writeCount,
				failureCount = _failureCount,
				lastError = _lastError
			};
		}
	}
}
