// Stand-in for the game's IL2CPP inputs: GameAssembly under the platform's name, the metadata file, the managed assemblies the Cpp2IL stand-in reads, and the local Unity base-library ZIP.
using System.IO.Compression;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace GameHost;

public sealed partial class GameFolder
{
    public string ManagedPath => Path.Combine(DataPath, "Managed");
    public string MetadataFile => Path.Combine(DataPath, "il2cpp_data", "Metadata", "global-metadata.dat");

    /// <summary>
    /// The ZIP the preloader takes offline from BepInEx/unity-libs: the configured source names
    /// "{VERSION}.zip", and {VERSION} expands to major.minor.build of the Unity version.
    /// </summary>
    public string UnityLibrariesArchive => Path.Combine(Root, "BepInEx", "unity-libs", UnityVersion[..UnityVersion.IndexOf('f')] + ".zip");

    /// <summary>
    /// Writes what interop generation reads, where missing: GameAssembly under this platform's
    /// library name (the native stand-in where the build made one), global-metadata.dat, the game's managed assemblies in Managed (a closed set
    /// with its own mscorlib, as Cpp2IL yields them) and the Unity base libraries ZIP made from the
    /// engine stand-in in payload/core.
    /// </summary>
    public GameFolder LayOutInterop(string payload)
    {
        string suffix = OperatingSystem.IsWindows() ? "dll" : OperatingSystem.IsMacOS() ? "dylib" : "so";
        string native = Path.Combine(payload, "native", "GameAssembly." + suffix);
        WriteIfMissing(Path.Combine(Root, "GameAssembly." + suffix), File.Exists(native) ? File.ReadAllBytes(native) : Encoding.ASCII.GetBytes("MZ"));
        Directory.CreateDirectory(Path.GetDirectoryName(MetadataFile)!);
        WriteIfMissing(MetadataFile, [0xAF, 0x1B, 0xB1, 0xFA]);
        if (!Directory.Exists(ManagedPath)) WriteManagedAssemblies(ManagedPath);
        Directory.CreateDirectory(Path.GetDirectoryName(UnityLibrariesArchive)!);
        string engine = Path.Combine(payload, "core", "UnityEngine.CoreModule.dll");
        if (!File.Exists(UnityLibrariesArchive) && File.Exists(engine))
        {
            using ZipArchive archive = ZipFile.Open(UnityLibrariesArchive, ZipArchiveMode.Create);
            archive.CreateEntryFromFile(engine, Path.GetFileName(engine));
        }
        return this;
    }

    /// <summary>
    /// mscorlib (Object, ValueType, Void, RuntimeTypeHandle, the delegate bases and Action) and UnityEngine.CoreModule
    /// with UnityEngine.Object and the scene manager whose Internal_ActiveSceneChanged the
    /// chainloader waits for.
    /// </summary>
    private static void WriteManagedAssemblies(string directory)
    {
        Directory.CreateDirectory(directory);
        using (AssemblyDefinition corlib = NewAssembly("mscorlib"))
        {
            ModuleDefinition module = corlib.MainModule;
            TypeDefinition objectType = AddType(module, "System", "Object", null);
            TypeDefinition valueType = AddType(module, "System", "ValueType", objectType, TypeAttributes.Abstract);
            TypeDefinition voidType = AddType(module, "System", "Void", valueType, TypeAttributes.Sealed | TypeAttributes.SequentialLayout);
            AddType(module, "System", "RuntimeTypeHandle", valueType, TypeAttributes.Sealed | TypeAttributes.SequentialLayout);
            objectType.Methods.Add(Method(".ctor", voidType, MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, null));
            TypeDefinition delegateType = AddType(module, "System", "Delegate", objectType, TypeAttributes.Abstract);
            TypeDefinition multicast = AddType(module, "System", "MulticastDelegate", delegateType, TypeAttributes.Abstract);
            AddType(module, "System", "Action", multicast, TypeAttributes.Sealed).Methods.Add(
                new MethodDefinition("Invoke", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, voidType)
                {
                    ImplAttributes = MethodImplAttributes.Runtime | MethodImplAttributes.Managed,
                });
            corlib.Write(Path.Combine(directory, "mscorlib.dll"));
        }

        using AssemblyDefinition unity = NewAssembly("UnityEngine.CoreModule");
        ModuleDefinition unityModule = unity.MainModule;
        AssemblyNameReference corlibName = new("mscorlib", new Version(1, 0, 0, 0));
        unityModule.AssemblyReferences.Add(corlibName);
        TypeReference objectReference = new("System", "Object", unityModule, corlibName);
        TypeReference voidReference = new("System", "Void", unityModule, corlibName, true);
        TypeDefinition engineObject = AddType(unityModule, "UnityEngine", "Object", objectReference);
        engineObject.Methods.Add(Method(".ctor", voidReference, MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
            new MethodReference(".ctor", voidReference, objectReference) { HasThis = true }));
        AddType(unityModule, "UnityEngine.SceneManagement", "SceneManager", objectReference, TypeAttributes.Sealed).Methods.Add(
            Method("Internal_ActiveSceneChanged", voidReference, MethodAttributes.Static, null));
        unity.Write(Path.Combine(directory, "UnityEngine.CoreModule.dll"));
    }

    private static AssemblyDefinition NewAssembly(string name) =>
        AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0, 0, 0)), name, ModuleKind.Dll);

    private static TypeDefinition AddType(ModuleDefinition module, string space, string name, TypeReference? baseType,
        TypeAttributes extra = 0)
    {
        TypeDefinition type = new(space, name, TypeAttributes.Public | TypeAttributes.Class | extra, baseType);
        module.Types.Add(type);
        return type;
    }

    /// <summary>A public method whose body calls the given base constructor (if any) and returns.</summary>
    private static MethodDefinition Method(string name, TypeReference voidType, MethodAttributes extra, MethodReference? baseConstructor)
    {
        MethodDefinition method = new(name, MethodAttributes.Public | MethodAttributes.HideBySig | extra, voidType);
        ILProcessor il = method.Body.GetILProcessor();
        if (baseConstructor != null)
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, baseConstructor);
        }
        il.Emit(OpCodes.Ret);
        return method;
    }
}
