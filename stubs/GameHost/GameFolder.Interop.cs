// Stand-in for the game's IL2CPP inputs: GameAssembly under the platform's name, the metadata file, the managed assemblies the Cpp2IL stand-in reads, and the local Unity base-library ZIP.
using System.IO.Compression;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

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
    /// library name (the native stand-in where the build made one), the game's managed assemblies in Managed (a closed set
    /// with its own mscorlib, as Cpp2IL yields them; each one kept where the folder already holds it), global-metadata.dat
    /// listing what they hold for the native stand-in, and the Unity base libraries ZIP made from the
    /// engine stand-in in payload/core.
    /// </summary>
    public GameFolder LayOutInterop(string payload)
    {
        string suffix = OperatingSystem.IsWindows() ? "dll" : OperatingSystem.IsMacOS() ? "dylib" : "so";
        string native = Path.Combine(payload, "native", "GameAssembly." + suffix);
        WriteIfMissing(Path.Combine(Root, "GameAssembly." + suffix), File.Exists(native) ? File.ReadAllBytes(native) : Encoding.ASCII.GetBytes("MZ"));
        WriteManagedAssemblies(ManagedPath);
        Directory.CreateDirectory(Path.GetDirectoryName(MetadataFile)!);
        if (!File.Exists(MetadataFile)) File.WriteAllBytes(MetadataFile, [0xAF, 0x1B, 0xB1, 0xFA,
            .. Encoding.UTF8.GetBytes(Metadata(ManagedPath) + NativeGameClasses(Path.Combine(payload, "core", "Assembly-CSharp.dll")))]);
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
    /// with UnityEngine.Object (its m_CachedPtr field), the Scene struct and the scene manager whose
    /// Internal_ActiveSceneChanged(Scene, Scene) the chainloader waits for; each where missing.
    /// </summary>
    private static void WriteManagedAssemblies(string directory)
    {
        Directory.CreateDirectory(directory);
        if (!File.Exists(Path.Combine(directory, "mscorlib.dll")))
        {
            using AssemblyDefinition corlib = NewAssembly("mscorlib");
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
        if (File.Exists(Path.Combine(directory, "UnityEngine.CoreModule.dll"))) return;

        using AssemblyDefinition unity = NewAssembly("UnityEngine.CoreModule");
        ModuleDefinition unityModule = unity.MainModule;
        AssemblyNameReference corlibName = new("mscorlib", new Version(1, 0, 0, 0));
        unityModule.AssemblyReferences.Add(corlibName);
        TypeReference objectReference = new("System", "Object", unityModule, corlibName);
        TypeReference voidReference = new("System", "Void", unityModule, corlibName, true);
        TypeDefinition engineObject = AddType(unityModule, "UnityEngine", "Object", objectReference);
        engineObject.Methods.Add(Method(".ctor", voidReference, MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
            new MethodReference(".ctor", voidReference, objectReference) { HasThis = true }));
        engineObject.Fields.Add(new FieldDefinition("m_CachedPtr", FieldAttributes.Private, unityModule.TypeSystem.IntPtr));
        TypeDefinition scene = AddType(unityModule, "UnityEngine.SceneManagement", "Scene",
            new TypeReference("System", "ValueType", unityModule, corlibName), TypeAttributes.Sealed | TypeAttributes.SequentialLayout);
        scene.Fields.Add(new FieldDefinition("m_Handle", FieldAttributes.Private, unityModule.TypeSystem.Int32));
        MethodDefinition sceneChanged = Method("Internal_ActiveSceneChanged", voidReference, MethodAttributes.Static, null);
        sceneChanged.Parameters.Add(new ParameterDefinition("previousActiveScene", ParameterAttributes.None, scene));
        sceneChanged.Parameters.Add(new ParameterDefinition("newActiveScene", ParameterAttributes.None, scene));
        AddType(unityModule, "UnityEngine.SceneManagement", "SceneManager", objectReference, TypeAttributes.Sealed).Methods.Add(sceneChanged);
        unity.Write(Path.Combine(directory, "UnityEngine.CoreModule.dll"));
    }

    /// <summary>
    /// What the native stand-in answers by name, one tab-separated line each: per managed assembly
    /// "assembly file", per class (an enclosing class before its nested ones) "class namespace name
    /// enclosing-index instance-size static-size", then its fields "field name offset size static" and
    /// methods "method name parameter-count". An instance starts with a two-pointer header and its base
    /// class's fields; each field follows the last at its own size (static ones in the class's static storage).
    /// </summary>
    private static string Metadata(string directory)
    {
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(directory);
        var sizes = new Dictionary<string, int>();
        int header = 2 * IntPtr.Size;
        int FieldSize(TypeReference type) => type.MetadataType switch
        {
            MetadataType.Boolean or MetadataType.SByte or MetadataType.Byte => 1,
            MetadataType.Char or MetadataType.Int16 or MetadataType.UInt16 => 2,
            MetadataType.Int32 or MetadataType.UInt32 or MetadataType.Single => 4,
            MetadataType.ValueType when type.Resolve() is { } value =>
                value.IsEnum ? FieldSize(value.GetEnumUnderlyingType()) : InstanceSize(value) - header,
            _ => IntPtr.Size,
        };
        int InstanceSize(TypeDefinition type)
        {
            string key = type.Module.Assembly.Name.Name + ":" + type.FullName;
            if (sizes.TryGetValue(key, out int size)) return size;
            size = type.IsValueType || type.BaseType?.Resolve() is not { } parent ? header : InstanceSize(parent);
            return sizes[key] = size + type.Fields.Where(field => !field.IsStatic).Sum(field => FieldSize(field.FieldType));
        }

        var text = new StringBuilder();
        var index = new Dictionary<TypeDefinition, int>();
        foreach (string path in Directory.EnumerateFiles(directory, "*.dll").Order(StringComparer.Ordinal))
        {
            using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver });
            text.Append("assembly\t").Append(Path.GetFileName(path)).Append('\n');
            foreach (TypeDefinition type in assembly.MainModule.GetTypes().Where(type => type.Name != "<Module>"))
            {
                var members = new StringBuilder();
                int instance = InstanceSize(type) - type.Fields.Where(field => !field.IsStatic).Sum(field => FieldSize(field.FieldType)), statics = 0;
                foreach (FieldDefinition field in type.Fields)
                {
                    int size = FieldSize(field.FieldType);
                    members.Append($"field\t{field.Name}\t{(field.IsStatic ? statics : instance)}\t{size}\t{(field.IsStatic ? 1 : 0)}\n");
                    if (field.IsStatic) statics += size;
                    else instance += size;
                }
                foreach (MethodDefinition method in type.Methods)
                    members.Append($"method\t{method.Name}\t{method.Parameters.Count}\n");
                text.Append($"class\t{(type.IsNested ? "" : type.Namespace)}\t{type.Name}\t{(type.IsNested ? index[type.DeclaringType] : -1)}\t{instance}\t{statics}\n")
                    .Append(members);
                index[type] = index.Count;
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// The game stand-in's classes that live in the runtime (those whose static constructor registers
    /// their native class, as a generated wrapper's does), listed under Assembly-CSharp.dll with an
    /// object header and no fields; none where the stand-in is missing.
    /// </summary>
    private static string NativeGameClasses(string game)
    {
        if (!File.Exists(game)) return "";
        using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(game);
        var text = new StringBuilder("assembly\tAssembly-CSharp.dll\n");
        foreach (TypeDefinition type in assembly.MainModule.Types.Where(type => type.GetStaticConstructor()?.Body.Instructions
            .Any(instruction => instruction.Operand is MethodReference { Name: "Register", DeclaringType.Name: "NativeGameClass" }) == true))
            text.Append($"class\t{type.Namespace}\t{type.Name}\t-1\t{2 * IntPtr.Size}\t0\n");
        return text.ToString();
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
