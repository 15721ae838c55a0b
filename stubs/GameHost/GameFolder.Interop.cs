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
    public string NativeGameAssembly => Path.Combine(Root, "GameAssembly." + NativeSuffix);
    private static string NativeSuffix => OperatingSystem.IsWindows() ? "dll" : OperatingSystem.IsMacOS() ? "dylib" : "so";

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
        string native = Path.Combine(payload, "native", "GameAssembly." + NativeSuffix);
        WriteIfMissing(NativeGameAssembly, File.Exists(native) ? File.ReadAllBytes(native) : Encoding.ASCII.GetBytes("MZ"));
        WriteManagedAssemblies(ManagedPath);
        Directory.CreateDirectory(Path.GetDirectoryName(MetadataFile)!);
        if (!File.Exists(MetadataFile)) File.WriteAllBytes(MetadataFile, [0xAF, 0x1B, 0xB1, 0xFA,
            .. Encoding.UTF8.GetBytes(Metadata(ManagedPath, Path.Combine(payload, "core", "Assembly-CSharp.dll")))]);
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
    /// mscorlib (Object, ValueType, Void, RuntimeTypeHandle, the delegate bases and Action, the CLR primitives,
    /// String, Exception, Array (the array classes' parent, with its shape and by-index items: CreateInstance,
    /// GetValue, SetValue, get_Length, get_Rank, GetLength, GetLowerBound, GetUpperBound) and Type with RuntimeType
    /// (the runtime's type objects)),
    /// UnityEngine.CoreModule with UnityEngine.Object
    /// (its m_CachedPtr field), the Scene struct, the scene manager whose Internal_ActiveSceneChanged(Scene,
    /// Scene) the chainloader waits for, the jobs' TransformAccess and Color32, the GlobalKeyword value (a string
    /// field, so the interop boxes it) and an object holding one, Debug.LogFormat (a params array), each method
    /// with its RVA, and
    /// UnityEngine.ParticleSystemModule with NativeParticleData and its nested Array3 and Array4, and
    /// UnityEngine.TerrainModule with TerrainData (an engine object) and its GetHeights and SetHeights (a float[,]
    /// heights array); each where missing.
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
            // A primitive holds its one value; IntPtr's and UIntPtr's is a pointer.
            TypeDefinition Primitive(string name, TypeReference? value = null)
            {
                TypeDefinition primitive = AddType(module, "System", name, valueType, TypeAttributes.Sealed | TypeAttributes.SequentialLayout);
                primitive.Fields.Add(new FieldDefinition("m_value", FieldAttributes.Private, value ?? primitive));
                return primitive;
            }
            TypeDefinition int32 = Primitive("Int32");
            Primitive("IntPtr", new PointerType(voidType));
            Primitive("UIntPtr", new PointerType(voidType));
            Primitive("Byte");
            Primitive("Single");
            TypeDefinition charType = Primitive("Char");
            foreach (string name in new[] { "Boolean", "SByte", "Int16", "UInt16", "UInt32", "Int64", "UInt64", "Double" })
                Primitive(name);
            TypeDefinition stringType = AddType(module, "System", "String", objectType, TypeAttributes.Sealed);
            stringType.Fields.Add(new FieldDefinition("_stringLength", FieldAttributes.Private, int32));
            stringType.Fields.Add(new FieldDefinition("_firstChar", FieldAttributes.Private, charType));
            TypeDefinition exception = AddType(module, "System", "Exception", objectType);
            exception.Fields.Add(new FieldDefinition("_message", FieldAttributes.Assembly, stringType));
            exception.Methods.Add(Method(".ctor", voidType, MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
                objectType.Methods.Single(method => method.IsConstructor)));
            TypeDefinition array = AddType(module, "System", "Array", objectType, TypeAttributes.Abstract | TypeAttributes.Serializable);
            AddType(module, "System", "RuntimeType", AddType(module, "System", "Type", objectType, TypeAttributes.Abstract), TypeAttributes.Sealed);
            // An array's shape and its items by index, whatever its rank.
            void ArrayMethod(string name, TypeReference returns, MethodAttributes extra, params (string Name, TypeReference Type)[] parameters)
            {
                MethodDefinition method = Method(name, returns, extra, null);
                foreach (var (parameter, type) in parameters) method.Parameters.Add(new ParameterDefinition(parameter, ParameterAttributes.None, type));
                array.Methods.Add(method);
            }
            TypeReference indices = new ArrayType(int32);
            ArrayMethod("CreateInstance", array, MethodAttributes.Static, ("elementType", module.GetType("System.Type")), ("lengths", indices), ("lowerBounds", indices));
            ArrayMethod("GetValue", objectType, 0, ("indices", indices));
            ArrayMethod("SetValue", voidType, 0, ("value", objectType), ("indices", indices));
            ArrayMethod("get_Length", int32, MethodAttributes.SpecialName);
            ArrayMethod("get_Rank", int32, MethodAttributes.SpecialName);
            foreach (string name in new[] { "GetLength", "GetLowerBound", "GetUpperBound" })
                ArrayMethod(name, int32, 0, ("dimension", int32));
            corlib.Write(Path.Combine(directory, "mscorlib.dll"));
        }
        AssemblyNameReference corlibName = new("mscorlib", new Version(1, 0, 0, 0));
        if (!File.Exists(Path.Combine(directory, "UnityEngine.ParticleSystemModule.dll")))
        {
            // A particle system's data: its count, then the columns as float and untyped pointers.
            using AssemblyDefinition particles = NewAssembly("UnityEngine.ParticleSystemModule");
            ModuleDefinition particleModule = particles.MainModule;
            particleModule.AssemblyReferences.Add(corlibName);
            TypeReference valueTypeReference = new("System", "ValueType", particleModule, corlibName);
            TypeReference floats = new PointerType(particleModule.TypeSystem.Single), untyped = new PointerType(particleModule.TypeSystem.Void);
            TypeDefinition data = AddType(particleModule, "UnityEngine.ParticleSystemJobs", "NativeParticleData", valueTypeReference,
                TypeAttributes.Sealed | TypeAttributes.SequentialLayout);
            TypeDefinition Columns(string name, params string[] axes)
            {
                TypeDefinition columns = new("", name, TypeAttributes.NestedPublic | TypeAttributes.Sealed | TypeAttributes.SequentialLayout, valueTypeReference);
                data.NestedTypes.Add(columns);
                foreach (string axis in axes) columns.Fields.Add(new FieldDefinition(axis, FieldAttributes.Assembly, floats));
                return columns;
            }
            TypeDefinition array3 = Columns("Array3", "x", "y", "z"), array4 = Columns("Array4", "x", "y", "z", "w");
            data.Fields.Add(new FieldDefinition("count", FieldAttributes.Assembly, particleModule.TypeSystem.Int32));
            foreach (string name in new[] { "positions", "velocities", "axisOfRotations", "rotations", "rotationalSpeeds", "sizes" })
                data.Fields.Add(new FieldDefinition(name, FieldAttributes.Assembly, array3));
            foreach (string name in new[] { "startColors", "aliveTimePercent", "inverseStartLifetimes", "randomSeeds" })
                data.Fields.Add(new FieldDefinition(name, FieldAttributes.Assembly, untyped));
            data.Fields.Add(new FieldDefinition("customData1", FieldAttributes.Assembly, array4));
            data.Fields.Add(new FieldDefinition("customData2", FieldAttributes.Assembly, array4));
            data.Fields.Add(new FieldDefinition("meshIndices", FieldAttributes.Assembly, untyped));
            particles.Write(Path.Combine(directory, "UnityEngine.ParticleSystemModule.dll"));
        }
        if (!File.Exists(Path.Combine(directory, "UnityEngine.TerrainModule.dll")))
        {
            // Terrain data, an engine object whose heights come and go as a rectangular array.
            using AssemblyDefinition terrain = NewAssembly("UnityEngine.TerrainModule");
            ModuleDefinition terrainModule = terrain.MainModule;
            terrainModule.AssemblyReferences.Add(corlibName);
            AssemblyNameReference engineName = new("UnityEngine.CoreModule", new Version(1, 0, 0, 0));
            terrainModule.AssemblyReferences.Add(engineName);
            TypeDefinition data = AddType(terrainModule, "UnityEngine", "TerrainData", new TypeReference("UnityEngine", "Object", terrainModule, engineName),
                TypeAttributes.Sealed);
            TypeReference heights = new ArrayType(terrainModule.TypeSystem.Single, 2), int32 = terrainModule.TypeSystem.Int32;
            MethodDefinition getHeights = Method("GetHeights", heights, 0, null), setHeights = Method("SetHeights", terrainModule.TypeSystem.Void, 0, null);
            foreach (string name in new[] { "xBase", "yBase", "width", "height" })
                getHeights.Parameters.Add(new ParameterDefinition(name, ParameterAttributes.None, int32));
            setHeights.Parameters.Add(new ParameterDefinition("xBase", ParameterAttributes.None, int32));
            setHeights.Parameters.Add(new ParameterDefinition("yBase", ParameterAttributes.None, int32));
            setHeights.Parameters.Add(new ParameterDefinition("heights", ParameterAttributes.None, heights));
            data.Methods.Add(getHeights);
            data.Methods.Add(setHeights);
            terrain.Write(Path.Combine(directory, "UnityEngine.TerrainModule.dll"));
        }
        if (File.Exists(Path.Combine(directory, "UnityEngine.CoreModule.dll"))) return;

        using AssemblyDefinition unity = NewAssembly("UnityEngine.CoreModule");
        ModuleDefinition unityModule = unity.MainModule;
        unityModule.AssemblyReferences.Add(corlibName);
        TypeReference objectReference = new("System", "Object", unityModule, corlibName);
        TypeReference voidReference = new("System", "Void", unityModule, corlibName, true);
        TypeReference valueReference = new("System", "ValueType", unityModule, corlibName);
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
        TypeDefinition access = AddType(unityModule, "UnityEngine.Jobs", "TransformAccess", valueReference,
            TypeAttributes.Sealed | TypeAttributes.SequentialLayout);
        access.Fields.Add(new FieldDefinition("hierarchy", FieldAttributes.Assembly, unityModule.TypeSystem.IntPtr));
        access.Fields.Add(new FieldDefinition("index", FieldAttributes.Assembly, unityModule.TypeSystem.Int32));
        // The channels share their storage with one int, as Color32's 4-byte alignment has it.
        TypeDefinition color = AddType(unityModule, "UnityEngine", "Color32", valueReference, TypeAttributes.Sealed | TypeAttributes.ExplicitLayout);
        color.Fields.Add(new FieldDefinition("rgba", FieldAttributes.Private, unityModule.TypeSystem.Int32) { Offset = 0 });
        foreach (var (channel, offset) in new[] { ("r", 0), ("g", 1), ("b", 2), ("a", 3) })
            color.Fields.Add(new FieldDefinition(channel, FieldAttributes.Public, unityModule.TypeSystem.Byte) { Offset = offset });
        // A global shader keyword: its name and index, made by its constructor or Create; its name read back.
        TypeDefinition keyword = AddType(unityModule, "UnityEngine.Rendering", "GlobalKeyword", valueReference,
            TypeAttributes.Sealed | TypeAttributes.SequentialLayout);
        keyword.Fields.Add(new FieldDefinition("m_Name", FieldAttributes.Assembly | FieldAttributes.InitOnly, unityModule.TypeSystem.String));
        keyword.Fields.Add(new FieldDefinition("m_Index", FieldAttributes.Assembly | FieldAttributes.InitOnly, unityModule.TypeSystem.UInt32));
        MethodDefinition keywordConstructor = Method(".ctor", voidReference, MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, null);
        MethodDefinition create = Method("Create", keyword, MethodAttributes.Static, null);
        foreach (MethodDefinition method in new[] { keywordConstructor, create })
            method.Parameters.Add(new ParameterDefinition("name", ParameterAttributes.None, unityModule.TypeSystem.String));
        keyword.Methods.Add(keywordConstructor);
        keyword.Methods.Add(Method("get_name", unityModule.TypeSystem.String, MethodAttributes.SpecialName, null));
        keyword.Methods.Add(create);
        // An engine object holding a keyword: its field and constructor (its name and NameOf are not shipped).
        TypeDefinition setting = AddType(unityModule, "UnityEngine.Rendering", "GlobalKeywordSetting", objectReference, TypeAttributes.Sealed);
        setting.Fields.Add(new FieldDefinition("keyword", FieldAttributes.Public, keyword));
        setting.Methods.Add(Method(".ctor", voidReference, MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
            new MethodReference(".ctor", voidReference, objectReference) { HasThis = true }));
        // The log's formatted message, its arguments a params array.
        MethodDefinition logFormat = Method("LogFormat", voidReference, MethodAttributes.Static, null);
        logFormat.Parameters.Add(new ParameterDefinition("format", ParameterAttributes.None, unityModule.TypeSystem.String));
        ParameterDefinition arguments = new("args", ParameterAttributes.None, new ArrayType(objectReference));
        arguments.CustomAttributes.Add(new CustomAttribute(new MethodReference(".ctor", voidReference,
            new TypeReference("System", "ParamArrayAttribute", unityModule, corlibName)) { HasThis = true }));
        logFormat.Parameters.Add(arguments);
        AddType(unityModule, "UnityEngine", "Debug", objectReference).Methods.Add(logFormat);
        // Each method has native code at the RVA Cpp2IL's AddressAttribute records on it (no file offset: the
        // native stand-in holds no method code to scan), one 16-byte slot per method in order; the attribute derives from
        // Object, as this mscorlib has no Attribute.
        TypeDefinition address = AddType(unityModule, "Cpp2ILInjected", "AddressAttribute", objectReference);
        address.Fields.Add(new FieldDefinition("RVA", FieldAttributes.Public, unityModule.TypeSystem.String));
        address.Methods.Add(Method(".ctor", voidReference, MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, null));
        foreach (var (method, slot) in unityModule.GetTypes().SelectMany(type => type.Methods).Select((method, slot) => (method, slot)).ToList())
        {
            CustomAttribute rva = new(address.Methods[0]);
            rva.Fields.Add(new CustomAttributeNamedArgument("RVA", new CustomAttributeArgument(unityModule.TypeSystem.String, $"0x{0x1000 + slot * 16:X}")));
            method.CustomAttributes.Add(rva);
        }
        unity.Write(Path.Combine(directory, "UnityEngine.CoreModule.dll"));
    }

    /// <summary>
    /// What the native stand-in answers by name, one tab-separated line each: per managed assembly
    /// "assembly file", per class (an enclosing class before its nested ones) "class namespace name
    /// enclosing-index instance-size static-size parent-index alignment attributes type-code", then its fields
    /// "field name offset size attributes type" and methods "method name parameter-count attributes
    /// implementation-attributes token generic(0/1) return-type parameter-types" (the parameter types
    /// space-separated). An index counts the classes of all assemblies in order. An instance starts with a
    /// two-pointer header and its base class's fields
    /// (a value's fields start after the header too: the offsets are those of its boxed form); each field
    /// follows the last at its own alignment, or at its explicit offset, and a value's size is rounded to
    /// its alignment (static fields go in the class's static storage). A type is its element type code and
    /// the index of the class it names ("8:12"), for a pointer "15>" and the pointed-to type, for a vector
    /// "29>" and the element type, for another array "20,rank>" and the element type; "&" leads a byref one.
    /// The game stand-in's native classes follow.
    /// </summary>
    private static string Metadata(string directory, string game)
    {
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(directory);
        var layouts = new Dictionary<string, (int Size, int Alignment)>();
        int header = 2 * IntPtr.Size;
        string Key(TypeDefinition type) => type.Module.Assembly.Name.Name + ":" + type.FullName;
        (int Size, int Alignment) FieldLayout(TypeReference type) => type.MetadataType switch
        {
            MetadataType.Boolean or MetadataType.SByte or MetadataType.Byte => (1, 1),
            MetadataType.Char or MetadataType.Int16 or MetadataType.UInt16 => (2, 2),
            MetadataType.Int32 or MetadataType.UInt32 or MetadataType.Single => (4, 4),
            MetadataType.ValueType when type.Resolve() is { } value =>
                value.IsEnum ? FieldLayout(value.GetEnumUnderlyingType()) : (Layout(value).Size - header, Layout(value).Alignment),
            _ => (IntPtr.Size, IntPtr.Size),
        };
        // The instance size and alignment, and the offset of each instance field.
        (int Size, int Alignment) Layout(TypeDefinition type, Dictionary<FieldDefinition, int>? offsets = null)
        {
            if (offsets == null && layouts.TryGetValue(Key(type), out var known)) return known;
            int end = type.IsValueType || type.BaseType?.Resolve() is not { } parent ? header : Layout(parent).Size, alignment = 1;
            foreach (FieldDefinition field in type.Fields.Where(field => !field.IsStatic))
            {
                var (size, fieldAlignment) = FieldLayout(field.FieldType);
                int offset = type.IsExplicitLayout ? header + field.Offset : (end + fieldAlignment - 1) / fieldAlignment * fieldAlignment;
                if (offsets != null) offsets[field] = offset;
                end = Math.Max(end, offset + size);
                alignment = Math.Max(alignment, fieldAlignment);
            }
            if (type.IsValueType) end = header + Math.Max(1, (end - header + alignment - 1) / alignment * alignment);
            return layouts[Key(type)] = (end, alignment);
        }

        var assemblies = Directory.EnumerateFiles(directory, "*.dll").Order(StringComparer.Ordinal)
            .Select(path => AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver })).ToList();
        var index = assemblies.SelectMany(assembly => assembly.MainModule.GetTypes().Where(type => type.Name != "<Module>"))
            .Select((type, position) => (Key(type), position)).ToDictionary();
        int ClassIndex(TypeReference? type) => type?.Resolve() is { } definition && index.TryGetValue(Key(definition), out int position) ? position : -1;
        string TypeText(TypeReference type) => type switch
        {
            ByReferenceType byReference => "&" + TypeText(byReference.ElementType),
            PointerType pointer => $"{(int)MetadataType.Pointer}>{TypeText(pointer.ElementType)}",
            ArrayType { IsVector: true } vector => $"29>{TypeText(vector.ElementType)}",
            ArrayType array => $"{(int)MetadataType.Array},{array.Rank}>{TypeText(array.ElementType)}",
            _ => $"{(int)type.MetadataType}:{ClassIndex(type)}",
        };

        var text = new StringBuilder();
        foreach (AssemblyDefinition assembly in assemblies)
        {
            text.Append("assembly\t").Append(Path.GetFileName(assembly.MainModule.FileName)).Append('\n');
            foreach (TypeDefinition type in assembly.MainModule.GetTypes().Where(type => type.Name != "<Module>"))
            {
                var offsets = new Dictionary<FieldDefinition, int>();
                var (instance, alignment) = Layout(type, offsets);
                text.Append($"class\t{(type.IsNested ? "" : type.Namespace)}\t{type.Name}\t{(type.IsNested ? index[Key(type.DeclaringType)] : -1)}\t{instance}\t")
                    .Append($"{type.Fields.Where(field => field.IsStatic).Sum(field => FieldLayout(field.FieldType).Size)}\t{ClassIndex(type.BaseType)}\t{alignment}\t")
                    .Append($"{(int)type.Attributes}\t{(int)type.MetadataType}\n");
                int statics = 0;
                foreach (FieldDefinition field in type.Fields)
                {
                    int size = FieldLayout(field.FieldType).Size;
                    text.Append($"field\t{field.Name}\t{(field.IsStatic ? statics : offsets[field])}\t{size}\t{(int)field.Attributes}\t{TypeText(field.FieldType)}\n");
                    if (field.IsStatic) statics += size;
                }
                foreach (MethodDefinition method in type.Methods)
                    text.Append($"method\t{method.Name}\t{method.Parameters.Count}\t{(int)method.Attributes}\t{(int)method.ImplAttributes}\t")
                        .Append($"{method.MetadataToken.ToUInt32()}\t{(method.HasGenericParameters ? 1 : 0)}\t{TypeText(method.ReturnType)}\t")
                        .Append(string.Join(' ', method.Parameters.Select(parameter => TypeText(parameter.ParameterType)))).Append('\n');
            }
        }
        assemblies.ForEach(assembly => assembly.Dispose());
        return text.Append(NativeGameClasses(game, index.Count, index.GetValueOrDefault("mscorlib:System.Object", -1))).ToString();
    }

    /// <summary>
    /// The game stand-in's classes that live in the runtime (those whose static constructor registers
    /// their native class, as a generated wrapper's does), listed under Assembly-CSharp.dll with an
    /// object header and no fields, after their base classes from other assemblies (Bolt.Event under
    /// bolt.dll), whose parent is System.Object, each with its attributes (a base's as its assembly beside the
    /// stand-in defines it); the first class listed takes index first. None where the stand-in is missing.
    /// </summary>
    private static string NativeGameClasses(string game, int first, int objectClass)
    {
        if (!File.Exists(game)) return "";
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(game));
        using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(game, new ReaderParameters { AssemblyResolver = resolver });
        var listed = assembly.MainModule.Types.Where(type => type.GetStaticConstructor()?.Body.Instructions
            .Any(instruction => instruction.Operand is MethodReference { Name: "Register", DeclaringType.Name: "NativeGameClass" }) == true).ToList();
        var bases = listed.Select(type => type.BaseType).Where(type => type.Scope.Name != assembly.Name.Name && type.Namespace != "Il2CppSystem")
            .DistinctBy(type => type.FullName).OrderBy(type => type.Scope.Name, StringComparer.Ordinal).ToList();
        var names = bases.Select(type => type.FullName).Concat(listed.Select(type => type.FullName)).ToList();
        int Parent(TypeReference type) => names.IndexOf(type.FullName) is var at and >= 0 ? first + at : objectClass;
        var text = new StringBuilder();
        foreach (TypeReference type in bases)
            text.Append($"assembly\t{type.Scope.Name}.dll\nclass\t{type.Namespace}\t{type.Name}\t-1\t{2 * IntPtr.Size}\t0\t{objectClass}\t1\t")
                .Append($"{(int)type.Resolve().Attributes}\t{(int)MetadataType.Class}\n");
        text.Append("assembly\tAssembly-CSharp.dll\n");
        foreach (TypeDefinition type in listed)
            text.Append($"class\t{type.Namespace}\t{type.Name}\t-1\t{2 * IntPtr.Size}\t0\t{Parent(type.BaseType)}\t1\t")
                .Append($"{(int)type.Attributes}\t{(int)MetadataType.Class}\n");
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
