using BepInEx;
using BepInEx.Preloader.Core.Patching;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// Writes the small assemblies the preloader tests feed to the code: plain libraries standing for
/// interop assemblies, a BepInEx patcher plugin and BepInEx plugins, each made with Mono.Cecil.
/// </summary>
internal static class TestAssemblies
{
    /// <summary>A library with one public class per name, each with one method.</summary>
    internal static string Library(string directory, string name, params string[] typeNames)
    {
        using var assembly = NewAssembly(name);
        var module = assembly.MainModule;
        foreach (var typeName in typeNames)
        {
            // Each type sits in the global namespace, derives from Object and has one static Touch
            // that only returns.
            var type = new TypeDefinition("", typeName, TypeAttributes.Public | TypeAttributes.Class, module.TypeSystem.Object);
            var method = new MethodDefinition("Touch", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
            method.Body.GetILProcessor().Emit(OpCodes.Ret);
            type.Methods.Add(method);
            module.Types.Add(type);
        }
        // Write creates the directory if needed and returns its path to "<name>.dll", replacing an
        // earlier file of that name.
        return Write(assembly, directory);
    }

    /// <summary>
    /// The Unity base library: the class Unstripped, whose Touch returns at once, and the class
    /// Broken, whose Touch calls UnityEngine.Missing.Gone(), a method no assembly holds.
    /// </summary>
    internal static string UnityLibrary(string directory)
    {
        using var assembly = NewAssembly("UnityEngine.CoreModule");
        var module = assembly.MainModule;
        foreach (var typeName in new[] { "Unstripped", "Broken" })
        {
            var type = new TypeDefinition("", typeName, TypeAttributes.Public | TypeAttributes.Class, module.TypeSystem.Object);
            var method = new MethodDefinition("Touch", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
            var il = method.Body.GetILProcessor();
            // Only Broken gets the call. The reference is scoped to this module, yet no
            // UnityEngine.Missing type is ever added, so the call cannot resolve.
            if (typeName == "Broken")
                il.Emit(OpCodes.Call, new MethodReference("Gone", module.TypeSystem.Void,
                    new TypeReference("UnityEngine", "Missing", module, module)));
            il.Emit(OpCodes.Ret);
            type.Methods.Add(method);
            module.Types.Add(type);
        }
        return Write(assembly, directory);
    }

    /// <summary>
    /// A patcher plugin whose one assembly patch adds a public class named marker to its target,
    /// or throws when failing is set.
    /// </summary>
    internal static string Patcher(string directory, string name, string guid, string target, string marker, bool failing = false) =>
        Patcher(directory, name, guid, target, marker, typeof(BasePatcher), typeof(PatcherPluginInfoAttribute), typeof(TargetAssemblyAttribute), failing);

    /// <summary>The same patcher written against another loader's patcher contract.</summary>
    internal static string Patcher(string directory, string name, string guid, string target, string marker,
        Type basePatcher, Type infoAttribute, Type targetAttribute, bool failing = false)
    {
        using var assembly = NewAssembly(name);
        var module = assembly.MainModule;
        // The patcher type takes the assembly's name, in the TestPatchers namespace.
        var patcher = new TypeDefinition("TestPatchers", name, TypeAttributes.Public | TypeAttributes.Class,
            module.ImportReference(basePatcher));
        // Guid, name and a fixed "1.0.0" go to the info attribute's three-string constructor.
        patcher.CustomAttributes.Add(Attribute(module, infoAttribute, guid, name, "1.0.0"));
        // The constructor chains to the base's parameterless constructor, which may be non-public.
        patcher.Methods.Add(Constructor(module, basePatcher));

        // Patch is an instance method, so argument 0 is this and Ldarg_1 loads the
        // AssemblyDefinition parameter.
        var patch = new MethodDefinition("Patch", MethodAttributes.Public, module.TypeSystem.Void);
        patch.Parameters.Add(new ParameterDefinition("assembly", ParameterAttributes.None, module.ImportReference(typeof(AssemblyDefinition))));
        patch.CustomAttributes.Add(Attribute(module, targetAttribute, target));
        var il = patch.Body.GetILProcessor();
        // The failing patch throws before it touches the target assembly.
        if (failing)
        {
            il.Emit(OpCodes.Ldstr, "The test patch fails.");
            il.Emit(OpCodes.Newobj, module.ImportReference(typeof(InvalidOperationException).GetConstructor([typeof(string)])));
            il.Emit(OpCodes.Throw);
        }
        else
        {
            // assembly.MainModule.Types.Add(new TypeDefinition("", marker, Public | Class, assembly.MainModule.TypeSystem.Object))
            var mainModule = module.ImportReference(typeof(AssemblyDefinition).GetProperty(nameof(AssemblyDefinition.MainModule))!.GetMethod);
            // Push order matters: first the Types collection, then the four constructor arguments,
            // so Newobj leaves the new type on top for Add.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Callvirt, mainModule);
            il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(ModuleDefinition).GetProperty(nameof(ModuleDefinition.Types))!.GetMethod));
            il.Emit(OpCodes.Ldstr, "");
            il.Emit(OpCodes.Ldstr, marker);
            // TypeAttributes has an int underlying type, so the flags are pushed as a plain
            // Ldc_I4.
            il.Emit(OpCodes.Ldc_I4, (int)(TypeAttributes.Public | TypeAttributes.Class));
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Callvirt, mainModule);
            il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(ModuleDefinition).GetProperty(nameof(ModuleDefinition.TypeSystem))!.GetMethod));
            il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(TypeSystem).GetProperty(nameof(TypeSystem.Object))!.GetMethod));
            il.Emit(OpCodes.Newobj, module.ImportReference(typeof(TypeDefinition).GetConstructor(
                [typeof(string), typeof(string), typeof(TypeAttributes), typeof(TypeReference)])));
            // Collection<T>.Add returns void, so Ret follows with an empty stack.
            il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(Collection<TypeDefinition>).GetMethod(nameof(Collection<TypeDefinition>.Add))));
        }
        il.Emit(OpCodes.Ret);
        patcher.Methods.Add(patch);
        module.Types.Add(patcher);
        return Write(assembly, directory);
    }

    /// <summary>
    /// A BepInEx plugin type deriving pluginBase with [BepInPlugin] and one hard
    /// [BepInDependency] per dependency.
    /// </summary>
    internal static string Plugin(string directory, string name, Type pluginBase, string guid, string version, params string[] dependencies)
    {
        using var assembly = NewAssembly(name);
        var module = assembly.MainModule;
        // The plugin type takes the assembly's name, in the TestPlugins namespace.
        var plugin = new TypeDefinition("TestPlugins", name, TypeAttributes.Public | TypeAttributes.Class,
            module.ImportReference(pluginBase));
        plugin.CustomAttributes.Add(Attribute(module, typeof(BepInPlugin), guid, name, version));
        // BepInDependency's trailing flags argument is filled from its default by Attribute.
        foreach (var dependency in dependencies)
            plugin.CustomAttributes.Add(Attribute(module, typeof(BepInDependency), dependency));
        plugin.Methods.Add(Constructor(module, pluginBase));
        module.Types.Add(plugin);
        return Write(assembly, directory);
    }

    /// <summary>
    /// A complete interop output as the generator leaves it: the two required wrapper assemblies
    /// plus the given libraries, the method address map (every method at address 0) and an
    /// empty xref scan database.
    /// </summary>
    internal static void InteropOutput(string directory, params string[] libraries)
    {
        // Each library gets one type named after it with dots turned to underscores;
        // "UnityEngine.CoreModule" gives UnityEngine_CoreModuleType. The two required assemblies
        // come first, as module indices 0 and 1.
        var paths = new[] { "Il2Cppmscorlib", "UnityEngine.CoreModule" }.Concat(libraries)
            .Select(name => Library(directory, name, name.Replace('.', '_') + "Type")).ToArray();
        var names = new List<string>();
        // Module is the index into names of the assembly that declares the method.
        var tokens = new List<(int Token, int Module)>();
        foreach (var path in paths)
        {
            using var file = new System.Reflection.PortableExecutable.PEReader(File.OpenRead(path));
            var reader = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(file);
            names.Add(reader.GetAssemblyDefinition().GetAssemblyName().FullName);
            foreach (var method in reader.MethodDefinitions)
                tokens.Add((System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken(method), names.Count - 1));
        }
        using (var writer = new BinaryWriter(File.Create(Path.Combine(directory, "MethodAddressToToken.db"))))
        {
            // The header is five ints (20 bytes): magic, version, name count, method count, and
            // the table offset.
            writer.Write(0x4D544D55);
            writer.Write(1);
            writer.Write(names.Count);
            writer.Write(tokens.Count);
            // The table offset sits at byte 16 and is unknown until the names are written, so it
            // is patched below.
            writer.Write(0);
            // BinaryWriter writes each string as a 7-bit encoded length followed by UTF-8 bytes,
            // so the names' length varies.
            names.ForEach(writer.Write);
            var tableOffset = (int)writer.BaseStream.Position;
            // One 8-byte address per method, all 0, and then one 8-byte token and module pair per
            // method. With three names and three methods that is 24 bytes of addresses and 24 of
            // pairs.
            tokens.ForEach(_ => writer.Write(0L));
            foreach (var (token, module) in tokens)
            {
                writer.Write(token);
                writer.Write(module);
            }
            // Rewind to the placeholder at byte 16 and write the real offset.
            writer.BaseStream.Position = 16;
            writer.Write(tableOffset);
        }
        var header = new Il2CppInterop.Common.Maps.MethodXrefScanCache.FileHeader { Magic = 0x43584D55, Version = 1 };
        // The cache file holds the header alone, sized by its marshaled layout.
        var bytes = new byte[System.Runtime.InteropServices.Marshal.SizeOf(header)];
        System.Runtime.InteropServices.MemoryMarshal.Write(bytes, in header);
        File.WriteAllBytes(Path.Combine(directory, "MethodXrefScanCache.db"), bytes);
    }

    /// <summary>
    /// The managed assemblies a stand-in game keeps in place of GameAssembly and its metadata: a
    /// small mscorlib (Object, ValueType, Void, delegates with Action) and UnityEngine.CoreModule with one class and one
    /// struct, each class with a constructor and a method.
    /// </summary>
    internal static void GameAssemblies(string directory)
    {
        using (var corlib = NewAssembly("mscorlib"))
        {
            var module = corlib.MainModule;
            // Object is the root, so it has no base type.
            var objectType = new TypeDefinition("System", "Object", TypeAttributes.Public | TypeAttributes.Class);
            module.Types.Add(objectType);
            module.Types.Add(new TypeDefinition("System", "ValueType", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Class, objectType));
            // Types[^1] is ValueType, added on the line before, so Void is a struct.
            var voidType = new TypeDefinition("System", "Void", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout, module.Types[^1]);
            module.Types.Add(voidType);
            // Object's constructor makes no base call, since Object has no base.
            objectType.Methods.Add(Constructor(module, voidType, null));
            // Delegates, with System.Action for the awaiter contract.
            var delegateType = new TypeDefinition("System", "Delegate", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Class, objectType);
            var multicast = new TypeDefinition("System", "MulticastDelegate", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Class, delegateType);
            var action = new TypeDefinition("System", "Action", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Class, multicast);
            // A runtime-implemented Invoke has no IL body.
            action.Methods.Add(new MethodDefinition("Invoke", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, voidType)
            {
                ImplAttributes = MethodImplAttributes.Runtime | MethodImplAttributes.Managed,
            });
            module.Types.Add(delegateType);
            module.Types.Add(multicast);
            module.Types.Add(action);
            // mscorlib is written and disposed before UnityEngine.CoreModule, which refers to it
            // only by name.
            Write(corlib, directory);
        }
        using var unity = NewAssembly("UnityEngine.CoreModule");
        var unityModule = unity.MainModule;
        var corlibReference = new AssemblyNameReference("mscorlib", new Version(1, 0, 0, 0));
        unityModule.AssemblyReferences.Add(corlibReference);
        var objectReference = new TypeReference("System", "Object", unityModule, corlibReference);
        // The true argument marks the Void reference as a value type.
        var voidReference = new TypeReference("System", "Void", unityModule, corlibReference, true);
        var valueTypeReference = new TypeReference("System", "ValueType", unityModule, corlibReference);
        var engineObject = new TypeDefinition("UnityEngine", "Object", TypeAttributes.Public | TypeAttributes.Class, objectReference);
        // HasThis is needed because the base System.Object constructor is an instance method.
        engineObject.Methods.Add(Constructor(unityModule, voidReference, new MethodReference(".ctor", voidReference, objectReference) { HasThis = true }));
        var touch = new MethodDefinition("Touch", MethodAttributes.Public, voidReference);
        touch.Body.GetILProcessor().Emit(OpCodes.Ret);
        engineObject.Methods.Add(touch);
        unityModule.Types.Add(engineObject);
        var vector = new TypeDefinition("UnityEngine", "Vector2Int", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout, valueTypeReference);
        unityModule.Types.Add(vector);
        Write(unity, directory);
    }

    /// <summary>
    /// Void is passed in rather than taken from module.TypeSystem. A null baseConstructor leaves
    /// out the base call.
    /// </summary>
    private static MethodDefinition Constructor(ModuleDefinition module, TypeReference voidType, MethodReference? baseConstructor)
    {
        var constructor = new MethodDefinition(".ctor",
            MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, voidType);
        var il = constructor.Body.GetILProcessor();
        if (baseConstructor != null)
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, baseConstructor);
        }
        il.Emit(OpCodes.Ret);
        return constructor;
    }

    private static AssemblyDefinition NewAssembly(string name) =>
        AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0, 0, 0)), name, ModuleKind.Dll);

    private static string Write(AssemblyDefinition assembly, string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, assembly.Name.Name + ".dll");
        assembly.Write(path);
        return path;
    }

    /// <summary>An attribute whose constructor takes the given strings (a trailing flags argument keeps its default).</summary>
    private static CustomAttribute Attribute(ModuleDefinition module, Type type, params string[] arguments)
    {
        // This picks the first public constructor whose leading parameters are strings and whose
        // rest have defaults. First throws if there is none.
        var constructor = type.GetConstructors().First(candidate =>
            candidate.GetParameters().Length >= arguments.Length
            && candidate.GetParameters().Take(arguments.Length).All(parameter => parameter.ParameterType == typeof(string))
            && candidate.GetParameters().Skip(arguments.Length).All(parameter => parameter.HasDefaultValue));
        var attribute = new CustomAttribute(module.ImportReference(constructor));
        foreach (var argument in arguments)
            attribute.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, argument));
        // A custom attribute stores every constructor argument, so each default is written out.
        // Enum.GetUnderlyingType throws for non-enum types, so a defaulted trailing parameter must
        // be an enum.
        foreach (var parameter in constructor.GetParameters().Skip(arguments.Length))
            attribute.ConstructorArguments.Add(new CustomAttributeArgument(module.ImportReference(parameter.ParameterType),
                Convert.ChangeType(parameter.DefaultValue, Enum.GetUnderlyingType(parameter.ParameterType))));
        return attribute;
    }

    /// <summary>A public parameterless constructor that calls the base one.</summary>
    private static MethodDefinition Constructor(ModuleDefinition module, Type baseType)
    {
        var constructor = new MethodDefinition(".ctor",
            MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
            module.TypeSystem.Void);
        var il = constructor.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        // NonPublic lets a protected base constructor be found. The base type must have a
        // parameterless one.
        il.Emit(OpCodes.Call, module.ImportReference(baseType.GetConstructor(
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
            Type.EmptyTypes)!));
        il.Emit(OpCodes.Ret);
        return constructor;
    }
}
