using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Dortelio.Tests.Bootstrap;
using GameHost;
using Cecil = Mono.Cecil;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// The wrappers the start generates, loaded as a game loads them: beside the Il2CppInterop
/// runtime of the game folder, whose "GameAssembly" is the folder's native runtime stand-in.
/// </summary>
public sealed class InteropWrapperTests
{
    [Fact]
    public void LoadingAWrapperLooksUpItsClassFieldsAndMethodsAndItsFieldsLiveNatively()
    {
        using var run = new GameRun(interop: true).Start();
        var game = new GameContext(run.Game);
        var runtime = game.Type("Il2CppInterop.Runtime", "Il2CppInterop.Runtime.IL2CPP");
        IntPtr Ask(string export, params object[] arguments) => (IntPtr)runtime.GetMethod(export)!.Invoke(null, arguments)!;
        IntPtr Static(Type type, string field) => (IntPtr)type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var objectClass = Ask("il2cpp_class_from_name", IntPtr.Zero, "UnityEngine", "Object");
        var sceneManagerClass = Ask("il2cpp_class_from_name", IntPtr.Zero, "UnityEngine.SceneManagement", "SceneManager");
        var engineObject = game.Type("UnityEngine.CoreModule", "UnityEngine.Object");
        var sceneManager = game.Type("UnityEngine.CoreModule", "UnityEngine.SceneManagement.SceneManager");

        Assert.NotEqual(IntPtr.Zero, objectClass);
        Assert.Equal(objectClass, game.Type("Il2CppInterop.Runtime", "Il2CppInterop.Runtime.Il2CppClassPointerStore")
            .GetMethod("GetNativeClassPointer")!.Invoke(null, [engineObject]));
        Assert.Equal(objectClass, Static(engineObject, "NativeClassPtr"));
        Assert.Equal(Ask("il2cpp_class_get_field_from_name", objectClass, "m_CachedPtr"), Static(engineObject, "NativeFieldInfoPtr_m_CachedPtr"));
        Assert.NotEqual(IntPtr.Zero, Static(sceneManager, "NativeMethodInfoPtr_Internal_ActiveSceneChanged_0"));
        Assert.Equal(Ask("il2cpp_class_get_method_from_name", sceneManagerClass, "Internal_ActiveSceneChanged", 2),
            Static(sceneManager, "NativeMethodInfoPtr_Internal_ActiveSceneChanged_0"));
        // new UnityEngine.Object() makes a native object; a second wrapper over its pointer reads what the first wrote.
        var written = Activator.CreateInstance(engineObject)!;
        var cachedPtr = engineObject.GetProperty("m_CachedPtr")!;
        cachedPtr.SetValue(written, (IntPtr)0x5EED);
        var pointer = (IntPtr)engineObject.GetProperty("Pointer")!.GetValue(written)!;
        Assert.Equal(objectClass, Ask("il2cpp_object_get_class", pointer));
        Assert.Equal((IntPtr)0x5EED, cachedPtr.GetValue(Activator.CreateInstance(engineObject, pointer)));
    }

    [Fact]
    public void TheRenameMapRenamesAnObfuscatedTypeInTheOutput()
    {
        using var run = new GameRun(interop: true);
        TestAssemblies.Library(run.Game.ManagedPath, "Game", "QWERTYUIOPA");
        var bepInEx = Path.Combine(run.Game.Root, "BepInEx");
        File.AppendAllText(Path.Combine(bepInEx, "config", "BepInEx.cfg"), "UnhollowerDeobfuscationRegex = ^[A-Z]{11}$\n");
        // The obfuscated public class (in no namespace) deriving System.Object is named ObjectPublicUnique.
        using (var map = new StreamWriter(new GZipStream(File.Create(Path.Combine(bepInEx, "DeobfuscationMap.csv.gz")), CompressionLevel.Optimal)))
            map.WriteLine(".ObjectPublicUnique;Game.Player");
        run.Start();

        using var output = Mono.Cecil.AssemblyDefinition.ReadAssembly(Path.Combine(bepInEx, "interop", "Game.dll"));
        var player = output.MainModule.GetType("Game.Player");
        Assert.Contains(player.Methods, method => method.Name == "Touch");
        Assert.DoesNotContain(output.MainModule.Types, type => type.Name == "QWERTYUIOPA");
    }

    [Fact]
    public void AUnityDelegateWithVariantTypeParametersIsRestored()
    {
        using var run = new GameRun(interop: true);
        // A Unity library holding only "public delegate TOutput Mapper<in TInput, out TOutput>(TInput input)".
        AddUnityLibrary(run, "UnityEngine.VarianceModule", module =>
        {
            var mapper = new Cecil.TypeDefinition("UnityEngine", "Mapper`2", Cecil.TypeAttributes.Public | Cecil.TypeAttributes.Sealed,
                module.ImportReference(typeof(MulticastDelegate)));
            mapper.GenericParameters.Add(new("TInput", mapper) { Attributes = Cecil.GenericParameterAttributes.Contravariant });
            mapper.GenericParameters.Add(new("TOutput", mapper) { Attributes = Cecil.GenericParameterAttributes.Covariant });
            var constructor = new Cecil.MethodDefinition(".ctor", Cecil.MethodAttributes.Public | Cecil.MethodAttributes.SpecialName
                | Cecil.MethodAttributes.RTSpecialName, module.TypeSystem.Void) { ImplAttributes = Cecil.MethodImplAttributes.Runtime };
            constructor.Parameters.Add(new("object", Cecil.ParameterAttributes.None, module.TypeSystem.Object));
            constructor.Parameters.Add(new("method", Cecil.ParameterAttributes.None, module.TypeSystem.IntPtr));
            var invoke = new Cecil.MethodDefinition("Invoke", Cecil.MethodAttributes.Public | Cecil.MethodAttributes.NewSlot
                | Cecil.MethodAttributes.Virtual, mapper.GenericParameters[1]) { ImplAttributes = Cecil.MethodImplAttributes.Runtime };
            invoke.Parameters.Add(new("input", Cecil.ParameterAttributes.None, mapper.GenericParameters[0]));
            mapper.Methods.Add(constructor);
            mapper.Methods.Add(invoke);
            module.Types.Add(mapper);
        });
        run.Start();

        using var output = Cecil.AssemblyDefinition.ReadAssembly(Path.Combine(run.Game.Root, "BepInEx", "interop", "UnityEngine.VarianceModule.dll"));
        var restored = Assert.Single(output.MainModule.Types, type => type.FullName == "UnityEngine.Mapper`2");
        Assert.Equal("TOutput", restored.Methods.Single(method => method.Name == "Invoke").ReturnType.FullName);
    }

    [Fact]
    public void AConstrainedCollectionCallWithAnArgumentIsTranslated()
    {
        using var run = new GameRun(interop: true);
        // A Unity library holding only the class Item and "public static bool Has<T>(T items, Item item) where T : List<Item>",
        // whose body calls items.Contains(item) on the receiver's address with a constrained prefix.
        AddUnityLibrary(run, "UnityEngine.BagModule", module =>
        {
            var netstandard = new Cecil.AssemblyNameReference("netstandard", new Version(2, 1, 0, 0))
                { PublicKeyToken = Convert.FromHexString("CC7B13FFCD2DDD51") };
            module.AssemblyReferences.Add(netstandard);
            var item = new Cecil.TypeDefinition("UnityEngine", "Item", Cecil.TypeAttributes.Public, module.TypeSystem.Object);
            module.Types.Add(item);
            var list = new Cecil.TypeReference("System.Collections.Generic", "List`1", module, netstandard);
            list.GenericParameters.Add(new("T", list));
            var items = new Cecil.GenericInstanceType(list) { GenericArguments = { item } };
            var contains = new Cecil.MethodReference("Contains", module.TypeSystem.Boolean, items) { HasThis = true };
            contains.Parameters.Add(new(list.GenericParameters[0]));
            var has = new Cecil.MethodDefinition("Has", Cecil.MethodAttributes.Public | Cecil.MethodAttributes.Static, module.TypeSystem.Boolean);
            has.GenericParameters.Add(new("T", has) { Constraints = { new(items) } });
            has.Parameters.Add(new("items", Cecil.ParameterAttributes.None, has.GenericParameters[0]));
            has.Parameters.Add(new("item", Cecil.ParameterAttributes.None, item));
            var il = has.Body.GetILProcessor();
            il.Emit(Cecil.Cil.OpCodes.Ldarga_S, has.Parameters[0]);
            il.Emit(Cecil.Cil.OpCodes.Ldarg_1);
            il.Emit(Cecil.Cil.OpCodes.Constrained, has.GenericParameters[0]);
            il.Emit(Cecil.Cil.OpCodes.Callvirt, contains);
            il.Emit(Cecil.Cil.OpCodes.Ret);
            var bag = new Cecil.TypeDefinition("UnityEngine", "Bag", Cecil.TypeAttributes.Public | Cecil.TypeAttributes.Abstract
                | Cecil.TypeAttributes.Sealed, module.TypeSystem.Object) { Methods = { has } };
            module.Types.Add(bag);
        });
        run.Start();

        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.Game.Root, "BepInEx", "interop.restoration.json")));
        Assert.Equal("managed-body-translated", report.RootElement.GetProperty("methods").EnumerateArray()
            .Single(entry => entry.GetProperty("method").GetString()!.Contains("UnityEngine.Bag::Has")).GetProperty("outcome").GetString());
    }

    [Fact]
    public void ABodyCallingARejectedMethodOfAnotherRestoredLibraryIsPartial()
    {
        using var run = new GameRun(interop: true);
        // Neither library is in the game. Low.Broken calls a method no assembly holds; High.Caller calls Low.Broken.
        AddUnityLibrary(run, "UnityEngine.LowModule", module =>
        {
            var broken = new Cecil.MethodDefinition("Broken", Cecil.MethodAttributes.Public | Cecil.MethodAttributes.Static, module.TypeSystem.Void);
            broken.Body.GetILProcessor().Emit(Cecil.Cil.OpCodes.Call, new Cecil.MethodReference("Gone", module.TypeSystem.Void,
                new Cecil.TypeReference("UnityEngine", "Missing", module, module)));
            broken.Body.GetILProcessor().Emit(Cecil.Cil.OpCodes.Ret);
            module.Types.Add(new Cecil.TypeDefinition("UnityEngine", "Low", Cecil.TypeAttributes.Public | Cecil.TypeAttributes.Abstract
                | Cecil.TypeAttributes.Sealed, module.TypeSystem.Object) { Methods = { broken } });
        });
        AddUnityLibrary(run, "UnityEngine.HighModule", module =>
        {
            var low = new Cecil.AssemblyNameReference("UnityEngine.LowModule", new Version(1, 0, 0, 0));
            module.AssemblyReferences.Add(low);
            var caller = new Cecil.MethodDefinition("Caller", Cecil.MethodAttributes.Public | Cecil.MethodAttributes.Static, module.TypeSystem.Void);
            caller.Body.GetILProcessor().Emit(Cecil.Cil.OpCodes.Call, new Cecil.MethodReference("Broken", module.TypeSystem.Void,
                new Cecil.TypeReference("UnityEngine", "Low", module, low)));
            caller.Body.GetILProcessor().Emit(Cecil.Cil.OpCodes.Ret);
            module.Types.Add(new Cecil.TypeDefinition("UnityEngine", "High", Cecil.TypeAttributes.Public | Cecil.TypeAttributes.Abstract
                | Cecil.TypeAttributes.Sealed, module.TypeSystem.Object) { Methods = { caller } });
        });
        run.Start();

        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.Game.Root, "BepInEx", "interop.restoration.json")));
        var entry = report.RootElement.GetProperty("methods").EnumerateArray()
            .Single(entry => entry.GetProperty("method").GetString()!.Contains("UnityEngine.High::Caller"));
        Assert.Equal("managed-body-partial", entry.GetProperty("outcome").GetString());
        Assert.Equal("restored-dependency-unavailable", entry.GetProperty("reason").GetString());
    }

    /// <summary>Writes a Unity library whose types fill adds, and adds it to the game's Unity base libraries ZIP.</summary>
    private static void AddUnityLibrary(GameRun run, string name, Action<Cecil.ModuleDefinition> fill)
    {
        var path = Path.Combine(run.Game.Root, name + ".dll");
        using (var library = Cecil.AssemblyDefinition.CreateAssembly(new(name, new Version(1, 0, 0, 0)), name, Cecil.ModuleKind.Dll))
        {
            fill(library.MainModule);
            library.Write(path);
        }
        using var archive = ZipFile.Open(run.Game.UnityLibrariesArchive, ZipArchiveMode.Update);
        archive.CreateEntryFromFile(path, Path.GetFileName(path));
    }

    /// <summary>The game folder's interop output and BepInEx/core, with its GameAssembly as the native runtime.</summary>
    private sealed class GameContext(GameFolder game) : AssemblyLoadContext("game-" + Guid.NewGuid().ToString("N"))
    {
        internal Type Type(string assembly, string name) => LoadFromAssemblyName(new AssemblyName(assembly)).GetType(name, true)!;

        protected override Assembly? Load(AssemblyName name) =>
            new[] { "interop", "core" }.Select(folder => Path.Combine(game.Root, "BepInEx", folder, name.Name + ".dll"))
                .FirstOrDefault(File.Exists) is { } path ? LoadFromAssemblyPath(path) : null;

        protected override IntPtr LoadUnmanagedDll(string name) =>
            name == "GameAssembly" ? LoadUnmanagedDllFromPath(Path.Combine(game.Root, "GameAssembly.so")) : IntPtr.Zero;
    }
}
