using System.IO.MemoryMappedFiles;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Common.Attributes;
using Il2CppInterop.Common.Maps;
using Il2CppInterop.Common.XrefScans;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

/// <summary>
/// Turns the dummy assemblies into interop assemblies: one generated assembly per dummy assembly,
/// one wrapper type per original type (obfuscated names replaced, then renamed by the rename map)
/// with its class pointer, field pointers, field accessors, method wrappers, properties and the
/// static constructor that looks them up in the game's runtime, then the method bodies, the native
/// xref scan (with ScanMethodRefs), the assemblies and the two method databases in OutputDir.
/// </summary>
internal static class InteropAssemblyGeneration
{
    /// <summary>
    /// Written as the first int of MethodAddressToToken.db.
    /// </summary>
    private const int AddressMapMagic = 0x4D544D55;
    private const int XrefCacheMagic = 0x43584D55;

    internal static void Run(InteropGenerationOptions options)
    {
        // Sorted ordinally, so the libraries load in the same order whatever the file system's
        // enumeration order.
        using var unity = new InteropAssemblyMetadata(options.UnityBaseLibsDir is null
            ? Enumerable.Empty<string>()
            : Directory.EnumerateFiles(options.UnityBaseLibsDir, "*.dll").Order(StringComparer.Ordinal));
        using var game = new InteropAssemblyMetadata(options.Source);
        // The native type preparations adjust the pinned game and Unity builds before anything is
        // declared; for any other build each of them leaves both sets as they are.
        InteropWwwAssembly.Prepare(options, game, unity);
        // These run one after another on the same two sets, so each sees the changes made by those
        // before it.
        InteropNativeWwwType.Prepare(options, game, unity);
        InteropNativeAudioType.Prepare(options, game, unity);
        InteropNativeMovieTextureType.Prepare(options, game, unity);
        InteropNativeVideoTypes.Prepare(options, game, unity);
        InteropNativeNavMeshTypes.Prepare(options, game, unity);
        InteropNativeEventDebuggerTypes.Prepare(options, game, unity);
        InteropNativeStyleEnumType.Prepare(options, game, unity);
        // Renaming runs after the preparations, so types they add or change are covered. It must
        // exist before DeclareAssembly reads it.
        var context = new InteropRewriteContext(options, unity)
        {
            ObfuscatedTypeNames = InteropTypeDeobfuscation.Rename(options, game.Assemblies),
        };
        var report = new InteropRestorationReport();

        foreach (var original in game.Assemblies)
            DeclareAssembly(context, original);
        // The generated assemblies resolve each other through one resolver, as the inputs do.
        var generated = context.Assemblies.FirstOrDefault()?.NewAssembly.ManifestModule!.MetadataResolver;
        foreach (var assembly in context.Assemblies)
        {
            // Each new assembly is cached in the shared resolver, so references between generated
            // assemblies resolve to the in-memory definitions.
            generated!.AssemblyResolver.AddToCache(assembly.NewAssembly, assembly.NewAssembly);
            assembly.NewAssembly.ManifestModule!.MetadataResolver = generated;
        }
        // Every type's specifics are computed before any members are declared, because
        // DeclareMembers reads them and a struct field may name a struct in another assembly.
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
        InteropRectangularArraySupport.Complete(context);
        var scan = new InteropScanState();
        // Without a GameAssemblyPath nothing is scanned, and the cache file gets no records after
        // its header.
        var xrefs = options.GameAssemblyPath is null ? [] : ScanXrefs(context, options.GameAssemblyPath, scan);

        Directory.CreateDirectory(options.OutputDir);
        // The assemblies must be on disk before WriteAddressMap, which reads the method tokens
        // back from these files.
        foreach (var assembly in context.Assemblies)
            assembly.NewAssembly.Write(Path.Combine(options.OutputDir, assembly.NewAssembly.Name + ".dll"));
        WriteAddressMap(context, options.OutputDir);
        WriteXrefCache(options.OutputDir, scan.MetadataInitRva, xrefs);
        if (options.RestorationReportPath is not null)
            report.Write(options.RestorationReportPath);
    }

    /// <summary>
    /// Corlib and System assemblies, and System namespaces, take the "Il2Cpp" prefix so they do
    /// not collide with the runtime's own.
    /// </summary>
    internal static string GetNewAssemblyName(string name) =>
        name is "mscorlib" or "netstandard" || name.StartsWith("System", StringComparison.Ordinal) ? "Il2Cpp" + name : name;

    /// <summary>
    /// "System.IO" becomes "Il2CppSystem.IO", "SystemX" is unchanged, and null gives "".
    /// </summary>
    internal static string GetNewNamespace(string? ns) =>
        ns is "System" || ns?.StartsWith("System.", StringComparison.Ordinal) == true ? "Il2Cpp" + ns : ns ?? "";

    private static void DeclareAssembly(InteropRewriteContext context, AssemblyDefinition original)
    {
        var name = GetNewAssemblyName(original.Name!);
        var target = new AssemblyDefinition(name, original.Version) { Modules = { new ModuleDefinition(name + ".dll") } };
        var assembly = new InteropAssemblyContext(context, original, target);
        // The context is keyed by the original name, so lookups by the dummy assembly's name find
        // the generated one.
        context.AddAssemblyContext(original.Name!, assembly);
        // The new module has its own <Module> type, so the original's is not copied.
        foreach (var type in original.ManifestModule!.TopLevelTypes)
            if (type.Name != "<Module>")
                DeclareType(assembly, type, null);
    }

    private static void DeclareType(InteropAssemblyContext assembly, TypeDefinition original, TypeDefinition? enclosing)
    {
        // Interfaces and abstract classes become plain classes, since a native object of any class is wrapped by
        // its declared type.
        var attributes = (original.Attributes & ~(TypeAttributes.Interface | TypeAttributes.VisibilityMask | TypeAttributes.Abstract))
            | (enclosing is null ? TypeAttributes.Public : TypeAttributes.NestedPublic);
        // Nested types have no namespace of their own; they are named through their enclosing
        // type.
        var ns = enclosing is null ? GetNewNamespace(original.Namespace) : null;
        var name = original.Name!.Value;
        // An obfuscated type takes its stable name; the rename map names it by its original
        // namespace (or new enclosing type) and that name, and may give it a namespace too.
        if (assembly.GlobalContext.ObfuscatedTypeNames.TryGetValue(original, out var stable))
        {
            name = stable;
            // For example, namespace "Game" with stable name "Class123" looks up "Game.Class123".
            // A nested type uses its enclosing type's new full name instead.
            if (assembly.GlobalContext.Options.RenameMap.TryGetValue((enclosing?.FullName ?? original.Namespace?.Value) + "." + stable, out var renamed))
            {
                var dot = renamed.LastIndexOf('.');
                // A renamed value "A.B.Foo" gives namespace "A.B" and name "Foo". A nested type
                // keeps no namespace and takes only the part after the last dot.
                if (dot >= 0 && enclosing is null)
                    ns = GetNewNamespace(renamed[..dot]);
                name = renamed[(dot + 1)..];
            }
        }
        var type = new TypeDefinition(ns, name, attributes);
        // Names are made valid in source, and the value-type constraint is removed from each
        // parameter's attributes.
        foreach (var parameter in original.GenericParameters)
            type.GenericParameters.Add(new GenericParameter(InteropNaming.MakeValidInSource(parameter.Name),
                InteropTypeReferences.StripValueTypeConstraint(parameter.Attributes)));
        if (enclosing is null)
            assembly.NewAssembly.ManifestModule!.TopLevelTypes.Add(type);
        else
            enclosing.NestedTypes.Add(type);
        var context = new InteropTypeContext(assembly, original, type);
        // A generic type refers to its own static fields through this instance over its own
        // parameters, Foo<!0, !1>.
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
        // The result is memoised. A type still marked Computing returns Computing, which is not
        // BlittableStruct, so a struct reached through itself makes its containers non-blittable.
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
            // Primitive corlib types other than string and object, and pointers, count as
            // blittable.
            if (fieldType is CorLibTypeSignature { ElementType: not (ElementType.String or ElementType.Object) } or PointerTypeSignature)
                return true;
            // A generic instance, a reference type, or a struct outside the generated assemblies
            // makes the whole struct non-blittable.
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
            // The static literals are retyped to the enum itself; the instance field gets its
            // rewritten underlying type. Constants are copied.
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

        // Every non-enum type gets a class pointer, blittable structs included.
        var classPointer = new FieldDefinition("NativeClassPtr", FieldAttributes.Assembly | FieldAttributes.Static, factory.IntPtr);
        target.Fields.Add(classPointer);
        type.ClassPointerFieldRef = classPointer;

        if (type.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.BlittableStruct)
        {
            target.BaseType = importer.ImportType(typeof(ValueType));
            // Sequential layout keeps the instance fields in the declaration order copied from the
            // original.
            target.Attributes |= TypeAttributes.SequentialLayout | TypeAttributes.Sealed;
            foreach (var field in original.Fields.Where(field => !field.IsStatic))
                target.Fields.Add(new FieldDefinition(field.Name, FieldAttributes.Public,
                    InteropTypeReferences.Rewrite(assembly, field.Signature!.FieldType)));
        }
        else
        {
            // System.Object's wrapper roots the hierarchy on Il2CppObjectBase; a struct that is not
            // blittable wraps a boxed native value. A wrapper is a class of its pointer, laid out as its base.
            target.Attributes &= ~TypeAttributes.LayoutMask;
            // For example, System.Object and interfaces derive from Il2CppObjectBase. Any other
            // type without a base gets none and no pointer constructor.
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
            // Every field gets an info pointer, blittable instance fields included; the static
            // constructor fills each one.
            var pointer = new FieldDefinition("NativeFieldInfoPtr_" + InteropNaming.MakeValidInSource(field.Name),
                FieldAttributes.Assembly | FieldAttributes.Static, factory.IntPtr);
            target.Fields.Add(pointer);
            var fieldContext = new InteropFieldContext(type, field, field.Name!) { PointerField = pointer };
            type.AddField(fieldContext);
            // A blittable struct keeps its instance fields; every other field is read and written natively.
            if (field.IsStatic || type.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.BlittableStruct)
                AddFieldAccessor(fieldContext, pointer);
        }

        // A running index keeps overload pointers distinct. For example, Foo then Foo then a
        // constructor give Foo_0, Foo_1 and _ctor_2.
        var index = 0;
        foreach (var method in original.Methods)
        {
            // The original static constructor is not wrapped, because AddStaticConstructor emits
            // the wrapper's own .cctor.
            if (method.IsConstructor && method.IsStatic)
                continue;
            // Only these four flags are copied, plus Public. Virtual and abstract are dropped, so
            // every wrapper is a public non-virtual method.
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
            // The signature was built with the generic flag cleared, so it is set again from the
            // copied parameters.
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

        // The original properties keep their metadata over the wrapped accessors.
        foreach (var property in original.Properties)
        {
            // An accessor with no wrapper leaves that side of the property null.
            var getter = property.GetMethod is null ? null : type.TryGetMethodByOldMethod(property.GetMethod)?.NewMethod;
            var setter = property.SetMethod is null ? null : type.TryGetMethodByOldMethod(property.SetMethod)?.NewMethod;
            var propertyType = InteropTypeReferences.Rewrite(assembly, property.Signature!.ReturnType);
            var indices = property.Signature.ParameterTypes.Select(index => InteropTypeReferences.Rewrite(assembly, index)).ToArray();
            target.Properties.Add(new PropertyDefinition(property.Name, property.Attributes, property.Signature.HasThis
                ? PropertySignature.CreateInstance(propertyType, indices)
                : PropertySignature.CreateStatic(propertyType, indices)) { GetMethod = getter, SetMethod = setter });
        }
        // This comes last, because the static constructor enumerates every field and method
        // registered above.
        AddStaticConstructor(type);
    }

    /// <summary>
    /// The property named as the field that reads and writes it through the runtime's field
    /// get/set with the field pointer: a value type as it is stored, a string or wrapped object
    /// through its object pointer. A field holding a generic parameter or a struct kept as a
    /// wrapper class gets none.
    /// </summary>
    private static void AddFieldAccessor(InteropFieldContext field, FieldDefinition pointer)
    {
        var type = field.DeclaringType;
        var imports = type.AssemblyContext.Imports;
        var importer = imports.Module.DefaultImporter;
        var original = field.OriginalField.Signature!.FieldType;
        var fieldType = InteropTypeReferences.Rewrite(type.AssemblyContext, original);
        var isStatic = field.OriginalField.IsStatic;
        // A value type or pointer is copied by value; anything else crosses as an object pointer.
        var raw = InteropTypeReferences.IsValueType(fieldType) || fieldType is PointerTypeSignature;
        // A generic-parameter field or a non-blittable struct field keeps its info pointer but
        // gets no accessor property.
        if (fieldType is GenericParameterSignature || original.IsValueType && !raw)
            return;
        // A generic type must reach its pointer through Foo<!0, ...>, not the open definition.
        IFieldDescriptor pointerRef = type.NewType.GenericParameters.Count == 0
            ? pointer
            : new MemberReference(type.SelfSubstitutedRef, pointer.Name, pointer.Signature);
        var attributes = MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | (isStatic ? MethodAttributes.Static : 0);
        var factory = imports.Module.CorLibTypeFactory;

        // For an instance field this pushes the object pointer and then the field pointer; for a
        // static field, only the field pointer. The call then consumes them with a value address.
        MethodDefinition Accessor(string name, TypeSignature returnType)
        {
            var method = new MethodDefinition(name, attributes, isStatic ? MethodSignature.CreateStatic(returnType) : MethodSignature.CreateInstance(returnType))
            {
                CilMethodBody = new CilMethodBody(),
            };
            type.NewType.Methods.Add(method);
            if (!isStatic)
            {
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldarg_0);
                method.CilMethodBody.Instructions.Add(CilOpCodes.Call, imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value);
            }
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldsfld, pointerRef);
            return method;
        }
        IMethodDescriptor Runtime(string name) => importer.ImportMethod(typeof(IL2CPP).GetMethod(name)!);

        var getter = Accessor("get_" + field.UnmangledName, fieldType);
        // A field that is not raw receives an object pointer, so the local is an IntPtr.
        var value = new CilLocalVariable(raw ? fieldType : factory.IntPtr);
        getter.CilMethodBody!.LocalVariables.Add(value);
        var body = getter.CilMethodBody.Instructions;
        body.Add(CilOpCodes.Ldloca, value);
        // The address of the local becomes a native unsigned int. Locals do not move, so the
        // address stays valid for the call.
        body.Add(CilOpCodes.Conv_U);
        body.Add(CilOpCodes.Call, Runtime(isStatic ? nameof(IL2CPP.il2cpp_field_static_get_value) : nameof(IL2CPP.il2cpp_field_get_value)));
        if (raw)
            body.Add(CilOpCodes.Ldloc, value);
        else
            InteropNativeValues.EmitPointerToObject(body, original, fieldType, type, value);
        body.Add(CilOpCodes.Ret);

        var setter = Accessor("set_" + field.UnmangledName, factory.Void);
        var parameter = InteropMethodDeclarations.AddParameter(setter, fieldType, "value");
        body = setter.CilMethodBody!.Instructions;
        // A value passes its address; an object pointer is passed from a local.
        if (raw)
        {
            body.Add(CilOpCodes.Ldarga, parameter);
            body.Add(CilOpCodes.Conv_U);
        }
        else
        {
            // The value is argument 0 in a static setter and argument 1 in an instance setter,
            // where argument 0 is this.
            InteropNativeValues.EmitObjectToPointer(body, original, fieldType, type, isStatic ? 0 : 1, false, true, false, false, out _);
            var objectPointer = new CilLocalVariable(factory.IntPtr);
            setter.CilMethodBody.LocalVariables.Add(objectPointer);
            // The runtime set function takes the address of the value, so the pointer is stored to
            // a local first.
            body.Add(CilOpCodes.Stloc, objectPointer);
            body.Add(CilOpCodes.Ldloca, objectPointer);
            body.Add(CilOpCodes.Conv_U);
        }
        body.Add(CilOpCodes.Call, Runtime(isStatic ? nameof(IL2CPP.il2cpp_field_static_set_value) : nameof(IL2CPP.il2cpp_field_set_value)));
        body.Add(CilOpCodes.Ret);
        // The property carries the unmangled field name and no attributes.
        type.NewType.Properties.Add(new PropertyDefinition(field.UnmangledName, 0, isStatic
            ? PropertySignature.CreateStatic(fieldType)
            : PropertySignature.CreateInstance(fieldType)) { GetMethod = getter, SetMethod = setter });
    }

    /// <summary>
    /// The static constructor: the class by assembly file, namespace and name (a nested class by
    /// name within its enclosing class) into Il2CppClassPointerStore and NativeClassPtr, the
    /// class's init, then each field pointer by name and each method pointer by name and
    /// parameters.
    /// </summary>
    private static void AddStaticConstructor(InteropTypeContext type)
    {
        var original = type.OriginalType!;
        var imports = type.AssemblyContext.Imports;
        var importer = imports.Module.DefaultImporter;
        var factory = imports.Module.CorLibTypeFactory;
        IMethodDescriptor Runtime(string name) => importer.ImportMethod(typeof(IL2CPP).GetMethod(name)!);
        IFieldDescriptor Own(IFieldDescriptor field) => type.NewType.GenericParameters.Count == 0
            ? field
            : new MemberReference(type.SelfSubstitutedRef, field.Name, field.Signature!);
        IFieldDescriptor Store(ITypeDescriptor owner) => new MemberReference(
            importer.ImportType(imports.Il2CppClassPointerStore.MakeGenericInstanceType(owner.ToTypeSignature()).ToTypeDefOrRef()),
            "NativeClassPtr", new FieldSignature(factory.IntPtr));
        var classPointer = Own(type.ClassPointerFieldRef!);

        var constructor = new MethodDefinition(".cctor",
            MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName,
            MethodSignature.CreateStatic(factory.Void)) { CilMethodBody = new CilMethodBody() };
        var body = constructor.CilMethodBody!.Instructions;
        if (original.DeclaringType is { } declaring)
        {
            // Reading the enclosing class's store runs its static constructor first.
            body.Add(CilOpCodes.Ldsfld, Store(type.AssemblyContext.GetContextForOriginalType(declaring).SelfSubstitutedRef));
            // Lookups use the original names, not the stable or renamed ones.
            body.Add(CilOpCodes.Ldstr, original.Name!.Value);
            body.Add(CilOpCodes.Call, Runtime(nameof(IL2CPP.GetIl2CppNestedType)));
        }
        else
        {
            // For example, a type Foo in namespace Game of assembly Game gives "Game.dll", "Game",
            // "Foo". No namespace gives "".
            body.Add(CilOpCodes.Ldstr, $"{original.DeclaringModule!.Assembly!.Name}.dll");
            body.Add(CilOpCodes.Ldstr, original.Namespace?.Value ?? "");
            body.Add(CilOpCodes.Ldstr, original.Name!.Value);
            body.Add(CilOpCodes.Call, Runtime(nameof(IL2CPP.GetIl2CppClass)));
        }
        // The pointer is duplicated: one copy goes to Il2CppClassPointerStore<T>.NativeClassPtr
        // and the other to this type's NativeClassPtr.
        body.Add(CilOpCodes.Dup);
        body.Add(CilOpCodes.Stsfld, Store(type.SelfSubstitutedRef));
        body.Add(CilOpCodes.Stsfld, classPointer);
        body.Add(CilOpCodes.Ldsfld, classPointer);
        // The class is initialised before any field or method lookup.
        body.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_runtime_class_init.Value);
        foreach (var field in type.Fields)
        {
            body.Add(CilOpCodes.Ldsfld, classPointer);
            body.Add(CilOpCodes.Ldstr, field.OriginalField.Name!.Value);
            body.Add(CilOpCodes.Call, Runtime(nameof(IL2CPP.GetIl2CppField)));
            body.Add(CilOpCodes.Stsfld, Own(field.PointerField!));
        }
        // Methods without a pointer field get no lookup.
        foreach (var method in type.Methods.Where(method => method.NonGenericMethodInfoPointerField is not null))
        {
            var signature = method.OriginalMethod!.Signature!;
            body.Add(CilOpCodes.Ldsfld, classPointer);
            // 1 marks a generic method, 0 otherwise.
            body.Add(method.OriginalMethod.GenericParameters.Count != 0 ? CilOpCodes.Ldc_I4_1 : CilOpCodes.Ldc_I4_0);
            body.Add(CilOpCodes.Ldstr, method.OriginalMethod.Name!.Value);
            // Types are passed by their original full names, such as "System.Int32", in parameter
            // order.
            body.Add(CilOpCodes.Ldstr, signature.ReturnType.FullName);
            body.Add(CilOpCodes.Ldc_I4, signature.ParameterTypes.Count);
            body.Add(CilOpCodes.Newarr, factory.String.ToTypeDefOrRef());
            for (var index = 0; index < signature.ParameterTypes.Count; index++)
            {
                body.Add(CilOpCodes.Dup);
                body.Add(CilOpCodes.Ldc_I4, index);
                body.Add(CilOpCodes.Ldstr, signature.ParameterTypes[index].FullName);
                body.Add(CilOpCodes.Stelem_Ref);
            }
            body.Add(CilOpCodes.Call, Runtime(nameof(IL2CPP.GetIl2CppMethod)));
            body.Add(CilOpCodes.Stsfld, Own(method.NonGenericMethodInfoPointerField!));
        }
        body.Add(CilOpCodes.Ret);
        type.NewType.Methods.Add(constructor);
    }

    /// <summary>The (IntPtr pointer) constructor every wrapper passes on to its base.</summary>
    private static void AddPointerConstructor(TypeDefinition target, IMethodDescriptor objectBaseConstructor, CorLibTypeFactory factory)
    {
        // A direct Il2CppObjectBase subclass calls the imported constructor. Any other base must
        // declare its own .ctor(IntPtr).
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
        // An entry's Module value is an index into this list.
        var names = new List<string>();
        var entries = new List<(long Address, int Token, int Module)>();
        foreach (var assembly in context.Assemblies)
        {
            var path = Path.Combine(outputDirectory, assembly.NewAssembly.Name + ".dll");
            using var pe = new PEReader(File.OpenRead(path));
            var reader = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
            names.Add(reader.GetAssemblyDefinition().GetAssemblyName().FullName);
            // The key adds the method's position in its type, because overloads share a name. Foo
            // at positions 2 and 5 gives two keys.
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
                    // A method whose wrapper is not found at its written position gets no entry.
                    var position = type.NewType.Methods.IndexOf(method.NewMethod);
                    if (tokens.TryGetValue((type.NewType.FullName, method.NewMethod.Name!, position), out var token))
                        entries.Add((method.Rva, token, names.Count - 1));
                }
        }
        // Entries are sorted ascending by address; List.Sort is not stable, so equal addresses
        // have no set order.
        entries.Sort((left, right) => left.Address.CompareTo(right.Address));
        using var stream = File.Create(Path.Combine(outputDirectory, "MethodAddressToToken.db"));
        using var writer = new BinaryWriter(stream);
        writer.Write(AddressMapMagic);
        writer.Write(1);
        writer.Write(names.Count);
        writer.Write(entries.Count);
        // This is a placeholder for the table offset, written once the names are out.
        writer.Write(0);
        // BinaryWriter writes each name as a length-prefixed UTF-8 string, so the address table
        // starts at a variable offset.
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
        // Byte 16 is the fifth header int: magic at 0, version at 4, name count at 8, entry count
        // at 12.
        stream.Position = 16;
        writer.Write(tableOffset);
    }

    private static string FullName(System.Reflection.Metadata.MetadataReader reader, System.Reflection.Metadata.TypeDefinition definition)
    {
        var name = reader.GetString(definition.Name);
        if (definition.GetDeclaringType() is { IsNil: false } declaring)
            return FullName(reader, reader.GetTypeDefinition(declaring)) + "+" + name;
        var ns = reader.GetString(definition.Namespace);
        // For example, "Game.Foo+Bar" for a nested Bar; a type with no namespace gives just its
        // name.
        return ns.Length == 0 ? name : ns + "." + name;
    }

    /// <summary>
    /// Maps GameAssembly and scans each method that has a native file offset, up to the next
    /// method's start: its cross-references become its records, the metadata scanner (set up on
    /// the first such method) reads its metadata init token and flag, and after all of them each
    /// method's callers become its ref records; each method's CachedScanResults attribute names its
    /// ranges. The callers, the methods called and the metadata init RVA go to the scan state.
    /// </summary>
    private static unsafe List<MethodXrefScanCache.MethodData> ScanXrefs(InteropRewriteContext context, string gameAssemblyPath, InteropScanState state)
    {
        var records = new List<MethodXrefScanCache.MethodData>();
        var methods = context.Assemblies.SelectMany(assembly => assembly.Types).SelectMany(type => type.Methods)
            .Where(method => method.FileOffset != 0).ToList();
        if (methods.Count == 0)
            return records;
        // The file length bounds the last method's range.
        var length = new FileInfo(gameAssemblyPath).Length;
        using var file = MemoryMappedFile.CreateFromFile(gameAssemblyPath, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
        using var view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        byte* start = null;
        // The pointer must be released in the finally below, or the view handle stays referenced.
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref start);
        try
        {
            var metadata = new InteropMetadataScanner(context, (nint)start, length);
            // With starts 1000, 1200 and 1500, the method at 1200 is scanned over 300 bytes and
            // the last one runs to the end of the file.
            var starts = methods.Select(method => method.FileOffset).Distinct().Order().ToList();
            var callers = new Dictionary<long, List<XrefInstance>>();
            var ranges = new Dictionary<InteropMethodContext, (int Start, int End, long Token, long Flag)>();
            foreach (var method in methods)
            {
                // Every method's offset is in starts, so BinarySearch returns its own index.
                var next = starts.BinarySearch(method.FileOffset) + 1;
                var end = next < starts.Count ? starts[next] : length;
                var (flag, token) = metadata.Read(method);
                var first = records.Count;
                // Addresses in the mapping become RVAs through the method's offset and RVA.
                var shift = (long)start + method.FileOffset - method.Rva;
                foreach (var xref in InteropXrefScanner.Scan(InteropXrefScanner.CreateDecoder((nint)(start + method.FileOffset), (int)(end - method.FileOffset))))
                {
                    var found = (long)xref.FoundAt - shift;
                    records.Add(new() { Type = xref.Type, Address = (long)xref.Pointer - shift, FoundAt = found });
                    // Callers are keyed by the callee's RVA.
                    if (xref.Type == XrefType.Method)
                        (callers.TryGetValue((long)xref.Pointer - shift, out var list) ? list : callers[(long)xref.Pointer - shift] = [])
                            .Add(new XrefInstance(XrefType.Method, (nint)method.Rva, (nint)found));
                }
                // The range is half-open: records[first..Count) are this method's
                // cross-references.
                ranges[method] = (first, records.Count, token, flag);
            }
            // This second pass runs after every method is scanned, since callers are only complete
            // then. All ref records follow all xref records.
            foreach (var (method, range) in ranges)
            {
                var refStart = records.Count;
                foreach (var caller in callers.GetValueOrDefault(method.Rva) ?? [])
                    records.Add(new() { Type = caller.Type, Address = caller.Pointer, FoundAt = caller.FoundAt });
                var module = method.DeclaringType.AssemblyContext.Imports.Module;
                var factory = module.CorLibTypeFactory;
                CustomAttributeNamedArgument Named(string name, TypeSignature type, object value) =>
                    new(CustomAttributeArgumentMemberType.Field, name, type, new CustomAttributeArgument(type, value));
                // All four ranges are half-open indices into the records written to
                // MethodXrefScanCache.db.
                method.NewMethod.CustomAttributes.Add(new CustomAttribute(
                    (ICustomAttributeType)module.DefaultImporter.ImportMethod(typeof(CachedScanResultsAttribute).GetConstructor(Type.EmptyTypes)!),
                    new CustomAttributeSignature([], [
                        Named(nameof(CachedScanResultsAttribute.RefRangeStart), factory.Int32, refStart),
                        Named(nameof(CachedScanResultsAttribute.RefRangeEnd), factory.Int32, records.Count),
                        Named(nameof(CachedScanResultsAttribute.XrefRangeStart), factory.Int32, range.Start),
                        Named(nameof(CachedScanResultsAttribute.XrefRangeEnd), factory.Int32, range.End),
                        Named(nameof(CachedScanResultsAttribute.MetadataInitTokenRva), factory.Int64, range.Token),
                        Named(nameof(CachedScanResultsAttribute.MetadataInitFlagRva), factory.Int64, range.Flag),
                    ])));
            }
            state.Publish(callers, [.. callers.Keys], metadata.MetadataInitRva);
        }
        finally
        {
            view.SafeMemoryMappedViewHandle.ReleasePointer();
        }
        return records;
    }

    /// <summary>
    /// MethodXrefScanCache.db: its header with the metadata init RVA, then the scan's records
    /// (none where native cross-references are not scanned).
    /// </summary>
    private static void WriteXrefCache(string outputDirectory, long metadataInitRva, List<MethodXrefScanCache.MethodData> records)
    {
        var header = new MethodXrefScanCache.FileHeader { Magic = XrefCacheMagic, Version = 1, InitMethodMetadataRva = metadataInitRva };
        using var stream = File.Create(Path.Combine(outputDirectory, "MethodXrefScanCache.db"));
        // The header and then the records are written as their raw in-memory bytes, in the
        // machine's byte order.
        stream.Write(MemoryMarshal.AsBytes(new ReadOnlySpan<MethodXrefScanCache.FileHeader>(in header)));
        stream.Write(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(records)));
    }
}
