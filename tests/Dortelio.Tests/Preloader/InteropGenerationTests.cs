using System.IO.Compression;
using System.Text.Json;
using Dortelio.Tests.Bootstrap;
using GameHost;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// Interop generation as the start runs it (phase 10, InitializeInterop): the Cpp2IL stand-in reads
/// the game's managed assemblies, the Unity base libraries come from the local ZIP in unity-libs,
/// and the output, the restoration report and the cache manifest land beside BepInEx/interop.
/// </summary>
public sealed class InteropGenerationTests : IDisposable
{
    /// <summary>
    /// Each test gets a new game folder, so its first Start is a true first start.
    /// </summary>
    private readonly GameRun _run = new();

    private string BepInExRoot => Path.Combine(_run.Game.Root, "BepInEx");

    private string Interop => Path.Combine(BepInExRoot, "interop");

    private JsonElement Services => _run.PreloaderState.GetProperty("interopServices");

    private string GenerationStatus => Services.GetProperty("generation").GetProperty("status").GetString()!;

    public InteropGenerationTests()
    {
        // The game assembly under this platform's library name, as the preloader looks for it.
        File.Copy(Path.Combine(_run.Game.Root, "GameAssembly.dll"),
            Path.Combine(_run.Game.Root, "GameAssembly." + MonoMod.Utils.PlatformHelper.LibrarySuffix), true);
        // These managed assemblies are the generator's input.
        TestAssemblies.GameAssemblies(Path.Combine(_run.Game.DataPath, "Managed"));
        var metadata = Path.Combine(_run.Game.DataPath, "il2cpp_data", "Metadata");
        Directory.CreateDirectory(metadata);
        // Later tests append to this file to change the input hash, or delete it so that nothing
        // is generated.
        File.WriteAllBytes(Path.Combine(metadata, "global-metadata.dat"), [0xAF, 0x1B, 0xB1, 0xFA]);
        var libraries = Path.Combine(_run.Game.Root, "unity-libs-source");
        TestAssemblies.UnityLibrary(libraries);
        Directory.CreateDirectory(Path.Combine(BepInExRoot, "unity-libs"));
        // Keeps the part of the Unity version before the first 'f'. A version without an 'f' makes
        // IndexOf return -1 and the range throw.
        var version = GameFolder.UnityVersion[..GameFolder.UnityVersion.IndexOf('f')];
        // The archive is named by that trimmed version inside BepInEx/unity-libs.
        ZipFile.CreateFromDirectory(libraries, Path.Combine(BepInExRoot, "unity-libs", version + ".zip"));
    }

    [Fact]
    public void FirstStartGeneratesTheInteropAssembliesReportAndCache()
    {
        _run.Start();

        Assert.Equal("generated", GenerationStatus);
        Assert.Equal("ready", Services.GetProperty("initialization").GetString());
        Assert.True(File.Exists(Path.Combine(Interop, "Il2Cppmscorlib.dll")));
        Assert.True(File.Exists(Path.Combine(Interop, "UnityEngine.CoreModule.dll")));
        Assert.True(File.Exists(Path.Combine(Interop, "solmerel-interop-cache.json")));
        Assert.True(File.Exists(Interop + ".restoration.json"));
        Assert.Equal("completed", Services.GetProperty("assemblyPatching").GetProperty("status").GetString());
        using var unity = Mono.Cecil.AssemblyDefinition.ReadAssembly(Path.Combine(Interop, "UnityEngine.CoreModule.dll"));
        var wrapper = unity.MainModule.GetType("UnityEngine.Object");
        // Generated wrappers derive from Il2CppSystem.Object, and each wrapped method gets a body
        // and a native method pointer field.
        Assert.Equal("Il2CppSystem.Object", wrapper.BaseType.FullName);
        Assert.Contains(wrapper.Methods, method => method.Name == "Touch" && method.HasBody);
        Assert.Contains(wrapper.Fields, field => field.Name.StartsWith("NativeMethodInfoPtr_Touch"));
    }

    [Fact]
    public void AStrippedUnityMethodIsRestoredWithItsTranslatedBody()
    {
        _run.Start();

        // RestorationEntry appends "()", so this matches an entry ending in "Unstripped::Touch()".
        Assert.Equal("managed-body-translated", RestorationEntry("Unstripped::Touch").GetProperty("outcome").GetString());
        using var unity = Mono.Cecil.AssemblyDefinition.ReadAssembly(Path.Combine(Interop, "UnityEngine.CoreModule.dll"));
        var touch = unity.MainModule.GetType("Unstripped").Methods.Single(method => method.Name == "Touch");
        Assert.Equal([Mono.Cecil.Cil.Code.Ret], touch.Body.Instructions.Select(instruction => instruction.OpCode.Code));
    }

    [Fact]
    public void AnUntranslatableBodyIsReportedAndThrowsWhenCalled()
    {
        _run.Start();

        var entry = RestorationEntry("Broken::Touch");
        Assert.Equal("body-rejected", entry.GetProperty("outcome").GetString());
        Assert.Equal("unresolved-method-declaring-type", entry.GetProperty("reason").GetString());
        Assert.Equal("generated", GenerationStatus);
        using var unity = Mono.Cecil.AssemblyDefinition.ReadAssembly(Path.Combine(Interop, "UnityEngine.CoreModule.dll"));
        var touch = unity.MainModule.GetType("Broken").Methods.Single(method => method.Name == "Touch");
        // A rejected body becomes a throw with no call to the unresolvable method, while
        // generation as a whole still reports "generated".
        Assert.Contains(touch.Body.Instructions, instruction => instruction.OpCode.Code == Mono.Cecil.Cil.Code.Throw);
        Assert.DoesNotContain(touch.Body.Instructions, instruction => instruction.OpCode.Code == Mono.Cecil.Cil.Code.Call);
    }

    [Fact]
    public void ANullParamsArrayOfAGenericElementIsWrappedOverTheArrayTypesParameter()
    {
        using (var game = Mono.Cecil.AssemblyDefinition.CreateAssembly(new("Bags", new Version(1, 0, 0, 0)), "Bags", Mono.Cecil.ModuleKind.Dll))
        {
            var module = game.MainModule;
            var corlib = new Mono.Cecil.AssemblyNameReference("mscorlib", new Version(1, 0, 0, 0));
            module.AssemblyReferences.Add(corlib);
            var bag = new Mono.Cecil.TypeDefinition("", "Bag`1", Mono.Cecil.TypeAttributes.Public | Mono.Cecil.TypeAttributes.Class,
                new Mono.Cecil.TypeReference("System", "Object", module, corlib));
            bag.GenericParameters.Add(new Mono.Cecil.GenericParameter("T", bag));
            var take = new Mono.Cecil.MethodDefinition("Take", Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static,
                new Mono.Cecil.TypeReference("System", "Void", module, corlib, true));
            // A params T[] on a generic type is the case that must be wrapped through
            // WrapNativeGenericArrayPointer.
            var items = new Mono.Cecil.ParameterDefinition("items", default, new Mono.Cecil.ArrayType(bag.GenericParameters[0]));
            var paramArray = new Mono.Cecil.TypeReference("System", "ParamArrayAttribute", module, corlib);
            // The attribute constructor reference needs HasThis; void is reused as its return
            // type.
            items.CustomAttributes.Add(new Mono.Cecil.CustomAttribute(new Mono.Cecil.MethodReference(".ctor", take.ReturnType, paramArray) { HasThis = true }));
            take.Parameters.Add(items);
            take.Body.GetILProcessor().Emit(Mono.Cecil.Cil.OpCodes.Ret);
            bag.Methods.Add(take);
            module.Types.Add(bag);
            // Written into Managed before Start, so the assembly is among the generation inputs.
            game.Write(Path.Combine(_run.Game.DataPath, "Managed", "Bags.dll"));
        }

        _run.Start();

        using var resolver = new Mono.Cecil.DefaultAssemblyResolver();
        // WrapNativeGenericArrayPointer lives in an assembly under BepInEx/core, so Resolve needs
        // that folder to find it.
        resolver.AddSearchDirectory(Path.Combine(BepInExRoot, "core"));
        using var bags = Mono.Cecil.AssemblyDefinition.ReadAssembly(Path.Combine(Interop, "Bags.dll"), new() { AssemblyResolver = resolver });
        var wrap = bags.MainModule.GetType("Bag`1").Methods.Single(method => method.Name == "Take").Body.Instructions
            .Select(instruction => instruction.Operand).OfType<Mono.Cecil.MethodReference>().Single(method => method.Name == "WrapNativeGenericArrayPointer");
        Assert.NotNull(wrap.Resolve());
    }

    [Fact]
    public void SecondStartReusesTheCache()
    {
        _run.Start();
        // An unchanged write time on the second start shows the output was reused, not rewritten.
        var written = File.GetLastWriteTimeUtc(Path.Combine(Interop, "Il2Cppmscorlib.dll"));

        _run.Start();

        Assert.Equal("cache-current", GenerationStatus);
        Assert.Equal("ready", Services.GetProperty("initialization").GetString());
        Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(Interop, "Il2Cppmscorlib.dll")));
    }

    [Fact]
    public void AChangedInputRegenerates()
    {
        _run.Start();
        var firstHash = Services.GetProperty("generation").GetProperty("inputHash").GetString();
        // Any change to the metadata changes the input hash and forces regeneration.
        File.AppendAllText(Path.Combine(_run.Game.DataPath, "il2cpp_data", "Metadata", "global-metadata.dat"), "changed");

        _run.Start();

        Assert.Equal("generated", GenerationStatus);
        Assert.NotEqual(firstHash, Services.GetProperty("generation").GetProperty("inputHash").GetString());
    }

    [Fact]
    public void AFailedGenerationKeepsThePreviousOutput()
    {
        _run.Start();
        File.AppendAllText(Path.Combine(_run.Game.DataPath, "il2cpp_data", "Metadata", "global-metadata.dat"), "changed");
        // With the input changed and Managed gone, the new generation fails after a good one
        // already exists.
        Directory.Delete(Path.Combine(_run.Game.DataPath, "Managed"), true);

        _run.Start();

        Assert.Equal("generation-failed-using-existing", GenerationStatus);
        Assert.Equal("ready", Services.GetProperty("initialization").GetString());
        Assert.True(File.Exists(Path.Combine(Interop, "Il2Cppmscorlib.dll")));
        // No staging directory is left behind after the failure.
        Assert.Empty(Directory.EnumerateDirectories(BepInExRoot, "interop.openacai-*"));
    }

    [Fact]
    public void WithoutGameMetadataNothingIsGenerated()
    {
        File.Delete(Path.Combine(_run.Game.DataPath, "il2cpp_data", "Metadata", "global-metadata.dat"));

        _run.Start();

        Assert.Equal("failed", GenerationStatus);
        Assert.Equal("failed", Services.GetProperty("initialization").GetString());
        // Without metadata nothing is generated, and not even an empty interop folder is created.
        Assert.False(Directory.Exists(Interop));
    }

    /// <summary>The restoration report's entry of the method whose name ends in the given text.</summary>
    private JsonElement RestorationEntry(string method)
    {
        using var report = JsonDocument.Parse(File.ReadAllText(Interop + ".restoration.json"));
        // Only a report marked completed is read.
        Assert.True(report.RootElement.GetProperty("completed").GetBoolean());
        // The element is cloned because the document is disposed when this method returns.
        return report.RootElement.GetProperty("methods").EnumerateArray()
            .Single(entry => entry.GetProperty("method").GetString()!.EndsWith(method + "()", StringComparison.Ordinal)).Clone();
    }

    public void Dispose() => _run.Dispose();
}
