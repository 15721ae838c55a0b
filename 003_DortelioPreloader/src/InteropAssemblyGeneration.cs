using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Common.Maps;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

/// <summary>
/// Turns the dummy assemblies into interop assemblies: one generated assembly per dummy assembly,
/// one wrapper type per original type with its class pointer, field pointers and method
/// wrappers, then the method bodies, the assemblies and the two method databases in OutputDir.
/// </summary>
internal static class InteropAssemblyGeneration
{
    private const int AddressMapMagic = 0x4D544D55;
    private const int XrefCacheMagic = 0x43584D55;

    internal static void Run(InteropGenerationOptions options)
    {
        using var unity = new InteropAssemblyMetadata(options.UnityBaseLibsDir is null
            ? Enumerable.Empty<string>()
            : Directory.EnumerateFiles(options.UnityBaseLibsDir, "*.dll").Order(StringComparer.Ordinal));
        using var game = new InteropAssemblyMetadata(options.Source);
        // The native type preparations adjust the pinned game and Unity builds before anything is
        // declared; for any other build each of them leaves both sets as they are.
        InteropWwwAssembly.Prepare(options, game, unity);
        InteropNativeWwwType.Prepare(options, game, unity);
        InteropNativeAudioType.Prepare(options, game, unity);
        InteropNativeMovieTextureType.Prepare(options, game, unity);
        InteropNativeVideoTypes.Prepare(options, game, unity);
        InteropNativeNavMeshTypes.Prepare(options, game, unity);
        InteropNativeEventDebuggerTypes.Prepare(options, game, unity);
        InteropNativeStyleEnumType.Prepare(options, game, unity);
        var context = new InteropRewriteContext(options, unity);
        var report = new InteropRestorationReport();

        foreach (var original in game.Assemblies)
            DeclareAssembly(context, original);
        foreach (var assembly in context.Assemblies)
            foreach (var type in assembly.Types)
                ComputeSpecifics(context, type);
        foreach (var assembly in context.Assemblies)
            foreach (var type in assembly.Types.ToArray())
                DeclareMembers(type);
        // Restored Unity types and fields need every wrapper declared; the native bodies come
        // last, over the declared wrappers.
        InteropTypeRestoration.Restore(context);
        InteropFieldRestoration.Restore(context);
        InteropAwaiterGeneration.Generate(context);
        InteropWwwAssembly.RestoreAttributes(context);
        // The Unity methods the game stripped are declared and their bodies translated from the
        // Unity base libraries; the report records every method's outcome.
        var restoration = new InteropMethodRestoration(report);
        restoration.Restore(context);
        restoration.FillBodies();
        InteropMethodBodies.Generate(context);

        Directory.CreateDirectory(options.OutputDir);
        foreach (var assembly in context.Assemblies)
            assembly.NewAssembly.Write(Path.Combine(options.OutputDir, assembly.NewAssembly.Name + ".dll"));
        WriteAddressMap(context, options.OutputDir);
        WriteXrefCache(options.OutputDir);
        if (options.RestorationReportPath is not null)
            report.Write(options.RestorationReportPath);
    }

    /// <summary>
    /// Corlib and System assemblies, and System namespaces, take the "Il2Cpp" prefix so they do
    /// not collide with the runtime's own.
    /// </summary>
    internal static string GetNewAssemblyName(string name) =>
        name is "mscorlib" or "netstandard" || name.StartsWith("System", StringComparison.Ordinal) ? "Il2Cpp" + name : name;

    internal static string GetNewNamespace(string? ns) =>
        ns is "System" || ns?.StartsWith("System.", StringComparison.Ordinal) == true ? "Il2Cpp" + ns : ns ?? "";

    private static void DeclareAssembly(InteropRewriteContext context, AssemblyDefinition original)
    {
        var name = GetNewAssemblyName(original.Name!);
        var target = new AssemblyDefinition(name, original.Version) { Modules = { new ModuleDefinition(name + ".dll") } };
        var assembly = new InteropAssemblyContext(context, original, target);
        context.AddAssemblyContext(original.Name!, assembly);
        foreach (var type in original.ManifestModule!.TopLevelTypes)
            if (type.Name != "<Module>")
                DeclareType(assembly, type, null);
    }

    private static void DeclareType(InteropAssemblyContext assembly, TypeDefinition original, TypeDefinition? enclosing)
    {
        // Interfaces become classes, since wrappers of native objects cannot implement them.
        var attributes = (original.Attributes & ~(TypeAttributes.Interface | TypeAttributes.VisibilityMask))
            | (enclosing is null ? TypeAttributes.Public : TypeAttributes.NestedPublic);
        if (original.IsInterface)
            attributes &= ~TypeAttributes.Abstract;
        var type = new TypeDefinition(enclosing is null ? GetNewNamespace(original.Namespace) : null, original.Name, attributes);
        foreach (var parameter in original.GenericParameters)
            type.GenericParameters.Add(new GenericParameter(InteropNaming.MakeValidInSource(parameter.Name),
                InteropTypeReferences.StripValueTypeConstraint(parameter.Attributes)));
        if (enclosing is null)
            assembly.NewAssembly.ManifestModule!.TopLevelTypes.Add(type);
        else
            enclosing.NestedTypes.Add(type);
        var context = new InteropTypeContext(assembly, original, type);
        if (type.GenericParameters.Count != 0)
            context.SelfSubstitutedRef = new GenericInstanceTypeSignature(type, false,
                type.GenericParameters.Select((_, index) => (TypeSignature)new GenericParameterSignature(GenericParameterType.Type, index)).ToArray())
                .ToTypeDefOrRef();
        assembly.RegisterTypeRewrite(context);
        foreach (var nested in original.NestedTypes)
            DeclareType(assembly, nested, type);
    }

    /// <summary>
    /// Enums and structs whose instance fields are all blittable stay structs; every other type
    /// wraps a native object.
    /// </summary>
    private static InteropTypeContext.TypeSpecifics ComputeSpecifics(InteropRewriteContext context, InteropTypeContext type)
    {
        if (type.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.NotComputed)
            return type.ComputedTypeSpecifics;
        var original = type.OriginalType!;
        if (!original.IsValueType || original.IsEnum)
            return type.ComputedTypeSpecifics = original.IsEnum
                ? InteropTypeContext.TypeSpecifics.BlittableStruct
                : InteropTypeContext.TypeSpecifics.ReferenceType;
        // A struct that contains itself (through other structs) is not blittable.
        type.ComputedTypeSpecifics = InteropTypeContext.TypeSpecifics.Computing;
        var blittable = original.Fields.Where(field => !field.IsStatic).All(field =>
        {
            var fieldType = field.Signature!.FieldType;
            if (fieldType is CorLibTypeSignature { ElementType: not (ElementType.String or ElementType.Object) } or PointerTypeSignature)
                return true;
            if (fieldType is not TypeDefOrRefSignature || fieldType.Resolve() is not { IsValueType: true } resolved)
                return false;
            return context.TryGetAssemblyByName(resolved.DeclaringModule?.Assembly?.Name)?.TryGetContextForOriginalType(resolved) is { } nested
                && ComputeSpecifics(context, nested) == InteropTypeContext.TypeSpecifics.BlittableStruct;
        });
        return type.ComputedTypeSpecifics = blittable
            ? InteropTypeContext.TypeSpecifics.BlittableStruct
            : InteropTypeContext.TypeSpecifics.NonBlittableStruct;
    }

    private static void DeclareMembers(InteropTypeContext type)
    {
        var original = type.OriginalType!;
        var target = type.NewType;
        var assembly = type.AssemblyContext;
        var imports = assembly.Imports;
        var factory = imports.Module.CorLibTypeFactory;
        var importer = imports.Module.DefaultImporter;

        if (original.IsEnum)
        {
            target.BaseType = importer.ImportType(typeof(Enum));
            foreach (var field in original.Fields)
                target.Fields.Add(new FieldDefinition(field.Name, field.Attributes, field.IsStatic
                    ? new FieldSignature(target.ToTypeSignature())
                    : new FieldSignature(InteropTypeReferences.Rewrite(assembly, field.Signature!.FieldType)))
                {
                    Constant = field.Constant is null ? null : new Constant(field.Constant.Type, field.Constant.Value),
                });
            return;
        }

        var classPointer = new FieldDefinition("NativeClassPtr", FieldAttributes.Assembly | FieldAttributes.Static, factory.IntPtr);
        target.Fields.Add(classPointer);
        type.ClassPointerFieldRef = classPointer;

        if (type.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.BlittableStruct)
        {
            target.BaseType = importer.ImportType(typeof(ValueType));
            target.Attributes |= TypeAttributes.SequentialLayout | TypeAttributes.Sealed;
            foreach (var field in original.Fields.Where(field => !field.IsStatic))
                target.Fields.Add(new FieldDefinition(field.Name, FieldAttributes.Public,
                    InteropTypeReferences.Rewrite(assembly, field.Signature!.FieldType)));
        }
        else
        {
            // System.Object's wrapper roots the hierarchy on Il2CppObjectBase; a struct that is not
            // blittable wraps a boxed native value.
            target.BaseType = original.BaseType is null || original.IsInterface
                ? (original.FullName == "System.Object" || original.IsInterface
                    ? importer.ImportType(typeof(Il2CppObjectBase))
                    : null)
                : InteropTypeReferences.Rewrite(assembly, original.BaseType);
            if (target.BaseType is not null)
                AddPointerConstructor(target, importer.ImportMethod(typeof(Il2CppObjectBase).GetConstructor([typeof(IntPtr)])!), factory);
        }

        foreach (var field in original.Fields)
        {
            var pointer = new FieldDefinition("NativeFieldInfoPtr_" + InteropNaming.MakeValidInSource(field.Name),
                FieldAttributes.Assembly | FieldAttributes.Static, factory.IntPtr);
            target.Fields.Add(pointer);
            var fieldContext = new InteropFieldContext(type, field, field.Name!) { PointerField = pointer };
            type.AddField(fieldContext);
        }

        var index = 0;
        foreach (var method in original.Methods)
        {
            if (method.IsConstructor && method.IsStatic)
                continue;
            var wrapper = new MethodDefinition(method.Name,
                (method.Attributes & (MethodAttributes.Static | MethodAttributes.SpecialName
                    | MethodAttributes.RuntimeSpecialName | MethodAttributes.HideBySig)) | MethodAttributes.Public,
                new MethodSignature(method.Signature!.Attributes & ~CallingConventionAttributes.Generic,
                    InteropTypeReferences.Rewrite(assembly, method.Signature.ReturnType), []))
            {
                CilMethodBody = new CilMethodBody(),
            };
            foreach (var parameter in method.GenericParameters)
                wrapper.GenericParameters.Add(new GenericParameter(InteropNaming.MakeValidInSource(parameter.Name),
                    InteropTypeReferences.StripValueTypeConstraint(parameter.Attributes)));
            wrapper.Signature!.IsGeneric = wrapper.GenericParameters.Count != 0;
            wrapper.Signature.GenericParameterCount = wrapper.GenericParameters.Count;
            foreach (var parameter in method.Parameters)
                InteropMethodDeclarations.AddParameter(wrapper, InteropTypeReferences.Rewrite(assembly, parameter.ParameterType),
                    parameter.Name, parameter.Definition?.Attributes ?? default);
            target.Methods.Add(wrapper);
            var infoPointer = new FieldDefinition(
                "NativeMethodInfoPtr_" + (method.IsConstructor ? "_ctor" : InteropNaming.MakeValidInSource(method.Name)) + "_" + index++,
                FieldAttributes.Assembly | FieldAttributes.Static, factory.IntPtr);
            target.Fields.Add(infoPointer);
            type.AddMethod(new InteropMethodContext(type, method, wrapper)
            {
                NonGenericMethodInfoPointerField = infoPointer,
                Rva = InteropAttributeValues.ExtractRva(method),
                FileOffset = InteropAttributeValues.ExtractOffset(method),
            });
        }

        // A delegate wrapper converts from the CLR Action/Func of its Invoke signature.
        if (original.BaseType?.FullName == "System.MulticastDelegate"
            && type.Methods.FirstOrDefault(method => method.NewMethod.Name == "Invoke") is { } invoke
            && InteropDelegateContracts.TryGetManagedDelegate(imports.Module, invoke.NewMethod.Signature!, out var managed))
        {
            var self = ((ITypeDescriptor)type.SelfSubstitutedRef).ToTypeSignature();
            var conversion = new MethodDefinition("op_Implicit",
                MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.SpecialName | MethodAttributes.HideBySig,
                MethodSignature.CreateStatic(self));
            InteropMethodDeclarations.AddParameter(conversion, managed, "callback");
            conversion.CilMethodBody = new CilMethodBody();
            conversion.CilMethodBody.Instructions.Add(CilOpCodes.Ldarg_0);
            conversion.CilMethodBody.Instructions.Add(CilOpCodes.Call, InteropDelegateContracts.Conversion(imports.Module, self));
            conversion.CilMethodBody.Instructions.Add(CilOpCodes.Ret);
            target.Methods.Add(conversion);
        }
    }

    /// <summary>The (IntPtr pointer) constructor every wrapper passes on to its base.</summary>
    private static void AddPointerConstructor(TypeDefinition target, IMethodDescriptor objectBaseConstructor, CorLibTypeFactory factory)
    {
        var baseConstructor = target.BaseType!.FullName == typeof(Il2CppObjectBase).FullName
            ? objectBaseConstructor
            : new MemberReference(target.BaseType, ".ctor", MethodSignature.CreateInstance(factory.Void, factory.IntPtr));
        var constructor = new MethodDefinition(".ctor",
            MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName,
            MethodSignature.CreateInstance(factory.Void));
        InteropMethodDeclarations.AddParameter(constructor, factory.IntPtr, "pointer");
        constructor.CilMethodBody = new CilMethodBody();
        var body = constructor.CilMethodBody.Instructions;
        body.Add(CilOpCodes.Ldarg_0);
        body.Add(CilOpCodes.Ldarg_1);
        body.Add(CilOpCodes.Call, baseConstructor);
        body.Add(CilOpCodes.Ret);
        target.Methods.Add(constructor);
    }

    /// <summary>
    /// MethodAddressToToken.db: header (magic, version 1, assembly count, address count, table
    /// offset), the assembly names, the sorted native addresses, then per address the method token
    /// and the index of its assembly. Tokens are read back from the written files.
    /// </summary>
    private static void WriteAddressMap(InteropRewriteContext context, string outputDirectory)
    {
        var names = new List<string>();
        var entries = new List<(long Address, int Token, int Module)>();
        foreach (var assembly in context.Assemblies)
        {
            var path = Path.Combine(outputDirectory, assembly.NewAssembly.Name + ".dll");
            using var pe = new PEReader(File.OpenRead(path));
            var reader = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
            names.Add(reader.GetAssemblyDefinition().GetAssemblyName().FullName);
            var tokens = new Dictionary<(string Type, string Method, int Index), int>();
            foreach (var handle in reader.TypeDefinitions)
            {
                var definition = reader.GetTypeDefinition(handle);
                var typeName = FullName(reader, definition);
                var position = 0;
                foreach (var methodHandle in definition.GetMethods())
                    tokens[(typeName, reader.GetString(reader.GetMethodDefinition(methodHandle).Name), position++)] =
                        MetadataTokens.GetToken(methodHandle);
            }
            foreach (var type in assembly.Types)
                foreach (var method in type.Methods)
                {
                    var position = type.NewType.Methods.IndexOf(method.NewMethod);
                    if (tokens.TryGetValue((type.NewType.FullName, method.NewMethod.Name!, position), out var token))
                        entries.Add((method.Rva, token, names.Count - 1));
                }
        }
        entries.Sort((left, right) => left.Address.CompareTo(right.Address));
        using var stream = File.Create(Path.Combine(outputDirectory, "MethodAddressToToken.db"));
        using var writer = new BinaryWriter(stream);
        writer.Write(AddressMapMagic);
        writer.Write(1);
        writer.Write(names.Count);
        writer.Write(entries.Count);
        writer.Write(0);
        foreach (var name in names)
            writer.Write(name);
        var tableOffset = (int)stream.Position;
        foreach (var entry in entries)
            writer.Write(entry.Address);
        foreach (var entry in entries)
        {
            writer.Write(entry.Token);
            writer.Write(entry.Module);
        }
        stream.Position = 16;
        writer.Write(tableOffset);
    }

    private static string FullName(System.Reflection.Metadata.MetadataReader reader, System.Reflection.Metadata.TypeDefinition definition)
    {
        var name = reader.GetString(definition.Name);
        if (definition.GetDeclaringType() is { IsNil: false } declaring)
            return FullName(reader, reader.GetTypeDefinition(declaring)) + "+" + name;
        var ns = reader.GetString(definition.Namespace);
        return ns.Length == 0 ? name : ns + "." + name;
    }

    /// <summary>
    /// MethodXrefScanCache.db with its header and no records: native cross-references are not
    /// scanned for this output.
    /// </summary>
    private static void WriteXrefCache(string outputDirectory)
    {
        var header = new MethodXrefScanCache.FileHeader { Magic = XrefCacheMagic, Version = 1 };
        var bytes = new byte[Marshal.SizeOf<MethodXrefScanCache.FileHeader>()];
        MemoryMarshal.Write(bytes, in header);
        File.WriteAllBytes(Path.Combine(outputDirectory, "MethodXrefScanCache.db"), bytes);
    }
}
