/*
 * Fingerprints the inputs to interop generation and keeps a JSON manifest beside the generated
 * files, so a later run can tell whether cached output still matches both its inputs and its own
 * content. ComputeInputHash folds labelled records into one SHA-256: settings values, SHA-256
 * digests of input files, and the identities of the loaded tool assemblies. Write stores that hash
 * together with a SHA-256 of each file that InteropOutputValidator.Validate reports.
 * ReadAndValidate runs that validation again and returns null only when the manifest file is
 * missing. It throws InvalidDataException when the manifest is unusable or any listed file
 * differs. ComputeCompatibilityHash builds a separate lowercase MD5 marker, and returns null when
 * the generator identity cannot be read.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dortelio.Preloader;

internal static class InteropCache
{
	internal const string ManifestName = "solmerel-interop-cache.json";
	/// <summary>
	/// Reading and writing share these options, so the camelCase property names written by Write
	/// are the ones ReadAndValidate expects.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

	internal static string ComputeInputHash(InteropSettings settings)
	{
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		void AddFile(string label, string path) => Add(label, HashFile(path));
		void Add(string label, string value)
		{
			// Each record is serialized as a two-element JSON array before hashing, so record
			// boundaries stay distinct: ("a","bc") and ("ab","c") produce different bytes.
			byte[] record = JsonSerializer.SerializeToUtf8Bytes(new[] { label, value });
			hash.AppendData(record);
		}

		// Changing this fixed label changes every input hash, which invalidates all existing
		// caches at once.
		Add("policy", "solmerel-interop-v3");
		// ModuleVersionId differs for each build of the assembly holding InteropConversion, so a
		// rebuilt converter never reuses an older cache.
		Add("solmerel-conversion-build", typeof(InteropConversion).Assembly.ManifestModule.ModuleVersionId.ToString());
		AddFile("game-assembly", settings.GameAssemblyPath);
		AddFile("metadata", settings.MetadataPath);
		Add("unity-version", settings.UnityVersion);
		Add("base-library-source", settings.BaseLibrarySource);
		Add("scan-method-refs", settings.ScanMethodRefs.ToString());
		Add("dump-dummy-assemblies", settings.DumpDummyAssemblies.ToString());
		Add("obfuscation-regex", settings.ObfuscationRegex);
		// A missing rename map still adds a record, so adding or removing the map changes the
		// hash.
		if (File.Exists(settings.RenameMapPath)) AddFile("rename-map", settings.RenameMapPath);
		else Add("rename-map", "absent");
		// Ordinal sorting by file name keeps the hash independent of the order in which the file
		// system lists the DLLs.
		if (Directory.Exists(settings.BaseLibraryDirectory))
			foreach (string library in Directory.EnumerateFiles(settings.BaseLibraryDirectory, "*.dll").OrderBy(Path.GetFileName, StringComparer.Ordinal))
				AddFile("unity-library:" + Path.GetFileName(library), library);
		if (!string.IsNullOrEmpty(settings.BaseLibrarySource))
		{
			bool remote = Uri.TryCreate(settings.BaseLibrarySource, UriKind.Absolute, out Uri? archive) &&
				(archive.Scheme == Uri.UriSchemeHttp || archive.Scheme == Uri.UriSchemeHttps);
			// For an http or https source the archive name is the last segment of the URL path;
			// for anything else it is the source's file name. Either way the archive is looked for
			// inside BaseLibraryDirectory.
			string archivePath = Path.Combine(settings.BaseLibraryDirectory, Path.GetFileName(remote ? archive!.AbsolutePath : settings.BaseLibrarySource));
			if (File.Exists(archivePath)) AddFile("unity-library-archive", archivePath);
		}
		foreach (string name in new[] { "Cpp2IL.Core", "LibCpp2IL", "Iced", "AssetRipper.Primitives", "Il2CppInterop.Common", "Il2CppInterop.Runtime", "AsmResolver.DotNet", "AsmResolver", "AsmResolver.PE", "AsmResolver.PE.File" })
		{
			// A tool assembly that cannot be loaded throws here, and the exception propagates to
			// the caller.
			Assembly loaded = Assembly.Load(name);
			Add(name, loaded.FullName + ":" + loaded.ManifestModule.ModuleVersionId);
		}

		return Convert.ToHexString(hash.GetHashAndReset());
	}
	internal static string? ComputeCompatibilityHash(InteropSettings settings)
	{
		Version generatorVersion;
		try
		{
			// An already loaded generator assembly is preferred. Otherwise the identity is read
			// from the DLL in the BepInEx assembly directory without loading that DLL.
			AssemblyName? generator = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetName())
				.FirstOrDefault(name => string.Equals(name.Name, "Il2CppInterop.Generator", StringComparison.OrdinalIgnoreCase)) ??
				AssemblyName.GetAssemblyName(Path.Combine(BepInEx.Paths.BepInExAssemblyDirectory, "Il2CppInterop.Generator.dll"));
			if (!string.Equals(generator.Name, "Il2CppInterop.Generator", StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("The packaged compatibility generator has an unexpected assembly identity.");
			generatorVersion = generator.Version!;
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or BadImageFormatException)
		{
			InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Warning, "Skipping the legacy interop cache marker because the compatibility generator identity is unavailable. Owned interop generation does not require that generator.", ex);
			return null;
		}

		// MD5 runs over raw bytes in this order: the game assembly, each base library's name
		// followed by its content, the rename map if one exists, the generator version and the
		// Cpp2IL.Core version.
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
		// AppendFile reuses this single 80 KB buffer for every file.
		byte[] buffer = new byte[81920];
		void AppendFile(string path)
		{
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan);
			int count;
			while ((count = stream.Read(buffer)) > 0) hash.AppendData(buffer, 0, count);
		}

		AppendFile(settings.GameAssemblyPath);
		if (Directory.Exists(settings.BaseLibraryDirectory))
			foreach (string library in Directory.EnumerateFiles(settings.BaseLibraryDirectory, "*.dll"))
			{
				hash.AppendData(System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(library)));
				AppendFile(library);
			}
		if (File.Exists(settings.RenameMapPath)) AppendFile(settings.RenameMapPath);
		hash.AppendData(System.Text.Encoding.UTF8.GetBytes(generatorVersion.ToString()));
		Assembly cpp2ilCore = Assembly.Load("Cpp2IL.Core");
		hash.AppendData(System.Text.Encoding.UTF8.GetBytes(cpp2ilCore.GetName().Version!.ToString()));
		return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
	}

	internal static InteropCacheManifest? ReadAndValidate(string directory)
	{
		// Validation runs before the manifest is read, so its exceptions surface even when no
		// manifest exists. Its result is the expected set of file names.
		string[] files = InteropOutputValidator.Validate(directory);
		string manifestPath = Path.Combine(directory, ManifestName);
		InteropCacheManifest? manifest;
		try
		{
			manifest = JsonSerializer.Deserialize<InteropCacheManifest>(File.ReadAllText(manifestPath), JsonOptions);
		}
		catch (FileNotFoundException)
		{
			// A missing manifest means there is no cache yet. A malformed one still throws from
			// the deserializer.
			return null;
		}
		if (manifest is null || manifest.Schema != 1 || string.IsNullOrEmpty(manifest.InputHash) || manifest.Files is null)
			throw new InvalidDataException("The interop cache manifest is incomplete or unsupported.");
		// Entries with a null or empty name are rejected. Requiring equal counts as well as equal
		// sets also rejects duplicates: a manifest listing [a,a] has a set {a}, which cannot equal
		// the distinct files {a,b}.
		if (manifest.Files.Any(file => string.IsNullOrEmpty(file?.Name)) ||
			manifest.Files.Length != files.Length || !new HashSet<string>(manifest.Files.Select(file => file.Name), StringComparer.Ordinal).SetEquals(files))
			throw new InvalidDataException("The interop DLL/database set differs from its cache manifest.");
		// Digests are compared ordinally as uppercase hex, the same form HashFile produces.
		foreach (InteropCacheFile file in manifest.Files)
			if (!string.Equals(file.Sha256, HashFile(Path.Combine(directory, file.Name)), StringComparison.Ordinal))
				throw new InvalidDataException("Interop cache content changed: " + file.Name);

		return manifest;
	}

	internal static void Write(string directory, string inputHash)
	{
		var manifest = new InteropCacheManifest
		{
			Schema = 1,
			InputHash = inputHash,
			Files = InteropOutputValidator.Validate(directory)
				.Select(name => new InteropCacheFile { Name = name, Sha256 = HashFile(Path.Combine(directory, name)) })
				.ToArray()
		};
		// Any existing manifest is overwritten. The digests describe the files as they are at this
		// moment.
		File.WriteAllText(Path.Combine(directory, ManifestName), JsonSerializer.Serialize(manifest, JsonOptions), System.Text.Encoding.UTF8);
	}

	private static string HashFile(string path)
	{
		// FileShare.Read lets other readers open the file but blocks writers while it is being
		// hashed.
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 128, FileOptions.SequentialScan);
		return Convert.ToHexString(SHA256.HashData(stream));
	}
}

internal sealed class InteropCacheManifest
{
	public int Schema { get; set; }
	public string InputHash { get; set; } = string.Empty;
	public InteropCacheFile[]? Files { get; set; }
}

internal sealed class InteropCacheFile
{
	public string Name { get; set; } = string.Empty;
	public string Sha256 { get; set; } = string.Empty;
}
