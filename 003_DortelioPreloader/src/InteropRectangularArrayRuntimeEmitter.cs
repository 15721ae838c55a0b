/*
 * Builds IL2CPP-backed wrapper types for rectangular arrays in rewritten assemblies and emits
 * their CIL with AsmResolver. Declare runs first: it adds a sealed type deriving from the imported
 * System.Array, with three constructors and four accessors whose bodies start empty. Fill later
 * writes every body, or FillUnavailable makes each one throw. The emitted static constructor
 * resolves the native array class and stores it in the wrapper's class pointer store, which the
 * pointer constructor, the rank-one allocation and the address accessors read back. Both
 * allocating constructors chain to the pointer constructor, so newly created arrays pass the same
 * rank, kind and class checks as wrapped pointers.
 */
using System.Security.Cryptography;
using System.Text;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

/// <summary>
/// An instance exists only inside Fill. It caches the imported System.Array members and signatures
/// that the emitted bodies call.
/// </summary>
internal sealed class InteropRectangularArrayRuntimeEmitter
{
    private readonly InteropRectangularArraySupport.Wrapper wrapper;
    private readonly InteropRuntimeReferences imports;
    private readonly TypeSignature nativeArray;
    private readonly TypeSignature nativeObject;
    private readonly TypeSignature nativeType;
    /// <summary>
    /// Native System.Array members, each imported into the imports module so that emitted calls can
    /// reference them. Only create is looked up with the flag passed as true.
    /// </summary>
    private readonly IMethodDescriptor create, get, set, getLength, getLowerBound;

    private InteropRectangularArrayRuntimeEmitter(InteropRewriteContext context,
        InteropRectangularArraySupport.Wrapper wrapper)
    {
        this.wrapper = wrapper;
        imports = wrapper.AssemblyContext.Imports;
        var importer = imports.Module.DefaultImporter;
        // These signatures come from the rewritten CorLib's new types, not from the host runtime,
        // so the emitted code works on the interop System.Array.
        nativeArray = importer.ImportTypeSignature(context.CorLib.GetTypeByName("System.Array").NewType.ToTypeSignature());
        nativeObject = importer.ImportTypeSignature(context.CorLib.GetTypeByName("System.Object").NewType.ToTypeSignature());
        nativeType = importer.ImportTypeSignature(context.CorLib.GetTypeByName("System.Type").NewType.ToTypeSignature());
        create = importer.ImportMethod((IMethodDefOrRef)InteropRectangularArraySupport.NativeMethod(context, "CreateInstance", true,
            "System.Type", "System.Int32[]", "System.Int32[]"));
        get = importer.ImportMethod((IMethodDefOrRef)InteropRectangularArraySupport.NativeMethod(context, "GetValue", false, "System.Int32[]"));
        set = importer.ImportMethod((IMethodDefOrRef)InteropRectangularArraySupport.NativeMethod(context, "SetValue", false, "System.Object", "System.Int32[]"));
        getLength = importer.ImportMethod((IMethodDefOrRef)InteropRectangularArraySupport.NativeMethod(context, "GetLength", false, "System.Int32"));
        getLowerBound = importer.ImportMethod((IMethodDefOrRef)InteropRectangularArraySupport.NativeMethod(context, "GetLowerBound", false, "System.Int32"));
    }

    internal static InteropRectangularArraySupport.Wrapper Declare(InteropRewriteContext context,
        InteropTypeContext element, InteropAssemblyContext owner, TypeSignature source, TypeSignature rewritten,
        string identity, int rank)
    {
        var module = owner.NewAssembly.ManifestModule;
        // An element counts as primitive only if the source is not itself an array, the element
        // lives in CorLib, and the host CorLib resolves the same full name to a primitive or to
        // string.
        var primitive = source is not ArrayBaseTypeSignature && ReferenceEquals(element.AssemblyContext, context.CorLib)
            && typeof(string).Assembly.GetType(element.OriginalType.FullName) is { } clr
            && (clr.IsPrimitive || clr == typeof(string));
        // A primitive element gives a readable name such as NativeInt32Array2D. Every other
        // element gets a SHA-256 hex suffix. The hash covers identity when the source is an array
        // or generic instance, and "assembly:fullname" otherwise, so element types that share a
        // simple name still get distinct names.
        var name = primitive
            ? $"Native{element.OriginalType.Name}Array{rank}D"
            : $"NativeArray{rank}D_{Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(source is ArrayBaseTypeSignature or GenericInstanceTypeSignature ? identity
                    : $"{element.AssemblyContext.OriginalAssembly.Name}:{element.OriginalType.FullName}")))}";
        var type = new TypeDefinition("Dortelio.Interop", name,
            TypeAttributes.Public | TypeAttributes.Sealed,
            module.DefaultImporter.ImportType(context.CorLib.GetTypeByName("System.Array").NewType));
        // A name clash stops the rewrite instead of adding a second type with the same full name.
        if (module.TopLevelTypes.Any(candidate => candidate.FullName == type.FullName))
            throw new InvalidOperationException($"Rectangular array helper name already exists: {type.FullName}");
        module.TopLevelTypes.Add(type);

        var indices = Enumerable.Repeat((TypeSignature)module.CorLibTypeFactory.Int32, rank).ToArray();
        // The bounds constructor takes 2×rank ints, which EmitAllocation reads interleaved per
        // dimension as lower bound then length. For example, rank 2 gives (lb0, len0, lb1, len1).
        // Set and AddressSet take the rank indices followed by the value, so their indices are the
        // first rank parameters.
        var array = new InteropRectangularArraySupport.Wrapper
        {
            Type = type,
            Element = rewritten,
            ElementContext = element,
            AssemblyContext = owner,
            IsReferenceElement = InteropRectangularArraySupport.IsReferenceElement(context, source),
            Rank = rank,
            PointerConstructor = AddConstructor(type, module.CorLibTypeFactory.IntPtr),
            LengthConstructor = AddConstructor(type, indices),
            BoundsConstructor = AddConstructor(type, indices.Concat(indices).ToArray()),
            Get = AddMethod(type, "Get", MethodSignature.CreateInstance(rewritten, indices)),
            Set = AddMethod(type, "Set", MethodSignature.CreateInstance(module.CorLibTypeFactory.Void, indices.Concat([rewritten]).ToArray())),
            AddressGet = AddMethod(type, "AddressGet", MethodSignature.CreateInstance(rewritten, indices)),
            AddressSet = AddMethod(type, "AddressSet", MethodSignature.CreateInstance(module.CorLibTypeFactory.Void, indices.Concat([rewritten]).ToArray())),
        };
        return array;
    }

    /// <summary>
    /// Each Emit step appends to a body Declare left empty, so each step must run exactly once per
    /// wrapper. EmitClassIdentity adds the static constructor that the other bodies depend on for
    /// the wrapper's class pointer.
    /// </summary>
    internal static void Fill(InteropRewriteContext context, InteropRectangularArraySupport.Wrapper wrapper)
    {
        var emitter = new InteropRectangularArrayRuntimeEmitter(context, wrapper);
        emitter.EmitClassIdentity();
        emitter.EmitPointerConstructor();
        emitter.EmitAllocation(wrapper.LengthConstructor, false);
        emitter.EmitAllocation(wrapper.BoundsConstructor, true);
        emitter.EmitGet();
        emitter.EmitSet();
        emitter.EmitAddressAccessor(wrapper.AddressGet, wrapper.Get);
        emitter.EmitAddressAccessor(wrapper.AddressSet, wrapper.Set);
    }

    /// <summary>
    /// Replaces whatever is in each method on the type, including the static constructor if Fill
    /// already added one, with a NotSupportedException carrying reason.
    /// </summary>
    internal static void FillUnavailable(InteropRectangularArraySupport.Wrapper wrapper, string reason)
    {
        var exception = wrapper.Type.DeclaringModule.DefaultImporter.ImportMethod(
            typeof(NotSupportedException).GetConstructor([typeof(string)])!);
        foreach (var method in wrapper.Type.Methods)
        {
            method.CilMethodBody!.Instructions.Clear();
            method.CilMethodBody.Instructions.Add(CilOpCodes.Ldstr, reason);
            method.CilMethodBody.Instructions.Add(CilOpCodes.Newobj, exception);
            method.CilMethodBody.Instructions.Add(CilOpCodes.Throw);
        }
    }

    /// <summary>
    /// Every declared method gets a body with zero-initialised locals, so Fill and FillUnavailable
    /// can assume CilMethodBody is present.
    /// </summary>
    private static MethodDefinition AddMethod(TypeDefinition owner, string name, MethodSignature signature)
    {
        var method = new MethodDefinition(name,
            MethodAttributes.Public | MethodAttributes.HideBySig,
            signature) { CilMethodBody = new CilMethodBody { InitializeLocals = true } };
        owner.Methods.Add(method);
        return method;
    }

    private static MethodDefinition AddConstructor(TypeDefinition owner, params TypeSignature[] parameters)
    {
        var constructor = AddMethod(owner, ".ctor",
            MethodSignature.CreateInstance(owner.DeclaringModule!.CorLibTypeFactory.Void, parameters));
        // Without these flags the runtime would not treat .ctor as an instance constructor.
        constructor.Attributes |= MethodAttributes.RuntimeSpecialName | MethodAttributes.SpecialName;
        return constructor;
    }

    /// <summary>
    /// References the static NativeClassPtr field of Il2CppClassPointerStore closed over the given
    /// type. The wrapper publishes its own class there and reads the element's class from there.
    /// </summary>
    private IFieldDescriptor ClassPointer(TypeSignature type) => imports.Module.DefaultImporter.ImportField(
        new MemberReference(new GenericInstanceTypeSignature(imports.Il2CppClassPointerStore.ToTypeDefOrRef(), false, type).ToTypeDefOrRef(),
            "NativeClassPtr", new FieldSignature(imports.Module.CorLibTypeFactory.IntPtr)));

    private IMethodDescriptor Runtime(string name) => imports.Module.DefaultImporter.ImportMethod(
        typeof(Il2CppInterop.Runtime.IL2CPP).GetMethod(name)!);

    /// <summary>
    /// Closes a generic InteropGenericValueSupport helper over the given type arguments.
    /// </summary>
    private IMethodDescriptor ValueBridge(string name, params TypeSignature[] arguments) =>
        ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropGenericValueSupport).GetMethod(name)!))
            .MakeGenericInstanceMethod(arguments);

    /// <summary>
    /// References an (IntPtr) instance constructor on the given type, used both to chain to base
    /// constructors and to construct native Type objects.
    /// </summary>
    private IMethodDescriptor PointerConstructor(TypeSignature type) => new MemberReference(type.ToTypeDefOrRef(), ".ctor",
        MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, imports.Module.CorLibTypeFactory.IntPtr));

    private void EmitClassIdentity()
    {
        var method = new MethodDefinition(".cctor", MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName,
            MethodSignature.CreateStatic(imports.Module.CorLibTypeFactory.Void)) { CilMethodBody = new CilMethodBody() };
        wrapper.Type.Methods.Add(method);
        var body = method.CilMethodBody.Instructions;
        // RequireNativeType runs before the element's class pointer is read. A zero pointer after
        // it still raises InvalidOperationException.
        body.Add(CilOpCodes.Call, ValueBridge("RequireNativeType", wrapper.Element));
        body.Add(CilOpCodes.Ldsfld, ClassPointer(wrapper.Element));
        // The dup/brtrue pair keeps one copy of the pointer on the stack for the next call. The
        // failing path pops that copy before throwing.
        body.Add(CilOpCodes.Dup);
        var validElement = new CilInstructionLabel();
        body.Add(CilOpCodes.Brtrue, validElement);
        body.Add(CilOpCodes.Pop);
        Throw(body, typeof(InvalidOperationException));
        // Asks the runtime for the array class of this element and rank with the bounded argument
        // set to 1, and fails the type initializer if none is returned.
        validElement.Instruction = body.Add(CilOpCodes.Ldc_I4, wrapper.Rank);
        body.Add(CilOpCodes.Ldc_I4_1);
        body.Add(CilOpCodes.Call, Runtime("il2cpp_bounded_array_class_get"));
        body.Add(CilOpCodes.Dup);
        var validArray = new CilInstructionLabel();
        body.Add(CilOpCodes.Brtrue, validArray);
        body.Add(CilOpCodes.Pop);
        Throw(body, typeof(InvalidOperationException));
        // Later bodies compare against or allocate with this stored class pointer, so it must be
        // set before any instance is built.
        validArray.Instruction = body.Add(CilOpCodes.Stsfld, ClassPointer(wrapper.Type.ToTypeSignature()));
        body.Add(CilOpCodes.Ret);
    }

    private void EmitPointerConstructor()
    {
        var body = wrapper.PointerConstructor.CilMethodBody!.Instructions;
        // The base constructor stores the pointer first, and only then is the object's native
        // class validated. A failed check throws out of construction.
        body.Add(CilOpCodes.Ldarg_0);
        body.Add(CilOpCodes.Ldarg_1);
        body.Add(CilOpCodes.Call, PointerConstructor(nativeArray));
        var classLocal = Local(wrapper.PointerConstructor, imports.Module.CorLibTypeFactory.IntPtr);
        body.Add(CilOpCodes.Ldarg_1);
        body.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_get_class.Value);
        body.Add(CilOpCodes.Stloc, classLocal);
        body.Add(CilOpCodes.Ldloc, classLocal);
        // The native rank must equal the wrapper's rank, so a 3-dimensional array cannot be
        // wrapped as a 2-dimensional one.
        body.Add(CilOpCodes.Call, Runtime("il2cpp_class_get_rank"));
        body.Add(CilOpCodes.Ldc_I4, wrapper.Rank);
        var rightRank = new CilInstructionLabel();
        body.Add(CilOpCodes.Beq, rightRank);
        Throw(body, typeof(InvalidCastException));
        rightRank.Instruction = body.Add(CilOpCodes.Ldloc, classLocal);
        body.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_class_get_type.Value);
        body.Add(CilOpCodes.Call, Runtime("il2cpp_type_get_type"));
        // The class's type kind must equal the constant 20, otherwise InvalidCastException.
        body.Add(CilOpCodes.Ldc_I4, 20);
        var rightType = new CilInstructionLabel();
        body.Add(CilOpCodes.Beq, rightType);
        Throw(body, typeof(InvalidCastException));
        rightType.Instruction = body.Add(CilOpCodes.Nop);
        // For reference-element wrappers, the native array's element class must not be a value
        // type.
        if (wrapper.IsReferenceElement)
        {
            body.Add(CilOpCodes.Ldloc, classLocal);
            body.Add(CilOpCodes.Call, Runtime("il2cpp_class_get_element_class"));
            body.Add(CilOpCodes.Call, Runtime("il2cpp_class_is_valuetype"));
            var anyElement = new CilInstructionLabel();
            body.Add(CilOpCodes.Brfalse, anyElement);
            Throw(body, typeof(InvalidCastException));
            anyElement.Instruction = body.Add(CilOpCodes.Nop);
        }
        body.Add(CilOpCodes.Ldsfld, ClassPointer(wrapper.Type.ToTypeSignature()));
        body.Add(CilOpCodes.Ldloc, classLocal);
        var valid = new CilInstructionLabel();
        // Reference-element wrappers accept any array class the runtime deems assignable to the
        // wrapper's class, so arrays of a derived element type are accepted. Value-element
        // wrappers need the exact class pointer.
        if (wrapper.IsReferenceElement)
        {
            body.Add(CilOpCodes.Call, Runtime("il2cpp_class_is_assignable_from"));
            body.Add(CilOpCodes.Brtrue, valid);
        }
        else body.Add(CilOpCodes.Beq, valid);
        Throw(body, typeof(InvalidCastException));
        valid.Instruction = body.Add(CilOpCodes.Ret);
    }

    private void EmitAllocation(MethodDefinition method, bool bounded)
    {
        var body = method.CilMethodBody!.Instructions;
        for (var index = 0; index < wrapper.Rank; index++)
        {
            // For each dimension this picks the length argument: index in the length constructor,
            // index*2+1 in the bounds constructor.
            body.Add(CilOpCodes.Ldarg, method.Parameters[bounded ? index * 2 + 1 : index]);
            body.Add(CilOpCodes.Ldc_I4_0);
            var valid = new CilInstructionLabel();
            body.Add(CilOpCodes.Bge, valid);
            // A negative length throws OverflowException before anything is allocated.
            Throw(body, typeof(OverflowException));
            valid.Instruction = body.Add(CilOpCodes.Nop);
        }
        // Rank one skips CreateInstance and allocates through il2cpp_array_new_full with the
        // wrapper's own class.
        if (wrapper.Rank == 1)
        {
            EmitBoundedRankOneAllocation(method, bounded);
            return;
        }
        // The lengths vector reads the same length arguments as the check above. The bounds vector
        // reads index*2 arguments, or zero when the constructor has no bounds.
        var lengths = EmitVector(method, dimension => body.Add(CilOpCodes.Ldarg,
            method.Parameters[bounded ? dimension * 2 + 1 : dimension]));
        var bounds = EmitVector(method, dimension =>
        {
            if (bounded)
                body.Add(CilOpCodes.Ldarg, method.Parameters[dimension * 2]);
            else body.Add(CilOpCodes.Ldc_I4_0);
        });
        var array = Local(method, nativeArray);
        var elementType = Local(method, nativeType);
        // The element's native class is turned into a runtime Type object, wrapped as a native
        // System.Type, and passed to CreateInstance.
        body.Add(CilOpCodes.Ldsfld, ClassPointer(wrapper.Element));
        body.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_class_get_type.Value);
        body.Add(CilOpCodes.Call, Runtime("il2cpp_type_get_object"));
        body.Add(CilOpCodes.Newobj, PointerConstructor(nativeType));
        body.Add(CilOpCodes.Stloc, elementType);
        body.Add(CilOpCodes.Ldloc, elementType);
        body.Add(CilOpCodes.Ldloc, lengths);
        body.Add(CilOpCodes.Ldloc, bounds);
        body.Add(CilOpCodes.Call, create);
        body.Add(CilOpCodes.Stloc, array);
        // The new array's pointer is handed to this object's pointer constructor, so it goes
        // through the same validation as an external pointer.
        body.Add(CilOpCodes.Ldarg_0);
        body.Add(CilOpCodes.Ldloc, array);
        body.Add(CilOpCodes.Call, imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value);
        body.Add(CilOpCodes.Call, wrapper.PointerConstructor);
        // These locals stay reachable until after the pointer is consumed, so their native objects
        // cannot be collected mid-constructor.
        KeepAlive(body, array);
        KeepAlive(body, elementType);
        KeepAlive(body, lengths);
        KeepAlive(body, bounds);
        body.Add(CilOpCodes.Ret);
    }

    private void EmitBoundedRankOneAllocation(MethodDefinition method, bool bounded)
    {
        var body = method.CilMethodBody!.Instructions;
        // Both values are passed by address to il2cpp_array_new_full, hence the 64-bit locals.
        var length = Local(method, imports.Module.CorLibTypeFactory.UInt64);
        var lowerBound = Local(method, imports.Module.CorLibTypeFactory.UInt64);
        body.Add(CilOpCodes.Ldarg, method.Parameters[bounded ? 1 : 0]);
        // The length was already checked non-negative. The lower bound is sign-extended, so a
        // bound of -5 stays -5 in 64 bits.
        body.Add(CilOpCodes.Conv_U8);
        body.Add(CilOpCodes.Stloc, length);
        if (bounded) body.Add(CilOpCodes.Ldarg, method.Parameters[0]);
        else body.Add(CilOpCodes.Ldc_I4_0);
        body.Add(CilOpCodes.Conv_I8);
        body.Add(CilOpCodes.Stloc, lowerBound);
        body.Add(CilOpCodes.Ldloc, lowerBound);
        body.Add(CilOpCodes.Ldloc, length);
        body.Add(CilOpCodes.Add);
        // Rejects arrays whose last index would exceed int.MaxValue. For example, lb=int.MaxValue
        // with length 2 gives MaxValue+1 and throws, lb=-5 with length 10 gives 4 and passes, and
        // length 0 with lb 0 gives -1 and passes.
        body.Add(CilOpCodes.Ldc_I8, 1L);
        body.Add(CilOpCodes.Sub);
        body.Add(CilOpCodes.Ldc_I8, (long)int.MaxValue);
        var validIndices = new CilInstructionLabel();
        body.Add(CilOpCodes.Ble, validIndices);
        Throw(body, typeof(ArgumentOutOfRangeException));
        // this is pushed first so that the returned native pointer becomes the argument of the
        // chained pointer constructor.
        validIndices.Instruction = body.Add(CilOpCodes.Ldarg_0);
        body.Add(CilOpCodes.Ldsfld, ClassPointer(wrapper.Type.ToTypeSignature()));
        body.Add(CilOpCodes.Ldloca, length);
        body.Add(CilOpCodes.Ldloca, lowerBound);
        body.Add(CilOpCodes.Call, Runtime("il2cpp_array_new_full"));
        body.Add(CilOpCodes.Call, wrapper.PointerConstructor);
        body.Add(CilOpCodes.Ret);
    }

    /// <summary>
    /// Indices go directly to the native GetValue. The returned object is converted with UnboxAny
    /// for the element type, and this, the vector and the value are kept alive until conversion
    /// ends.
    /// </summary>
    private void EmitGet()
    {
        var method = wrapper.Get;
        var body = method.CilMethodBody!.Instructions;
        var indices = EmitVector(method, dimension => body.Add(CilOpCodes.Ldarg, method.Parameters[dimension]));
        var value = Local(method, nativeObject);
        var result = Local(method, wrapper.Element);
        body.Add(CilOpCodes.Ldarg_0); body.Add(CilOpCodes.Ldloc, indices); body.Add(CilOpCodes.Call, get);
        body.Add(CilOpCodes.Stloc, value); body.Add(CilOpCodes.Ldloc, value);
        body.Add(CilOpCodes.Call, ValueBridge("UnboxAny", wrapper.Element));
        body.Add(CilOpCodes.Stloc, result);
        KeepAlive(body, value);
        KeepAlive(body, indices);
        KeepThisAlive(body);
        body.Add(CilOpCodes.Ldloc, result); body.Add(CilOpCodes.Ret);
    }

    private void EmitSet()
    {
        var method = wrapper.Set;
        var body = method.CilMethodBody!.Instructions;
        // The bounds check runs before boxing or storing, so an out-of-range index throws
        // IndexOutOfRangeException without touching the array.
        EmitBoundsCheck(method);
        var indices = EmitVector(method, dimension => body.Add(CilOpCodes.Ldarg, method.Parameters[dimension]));
        var boxed = Local(method, nativeObject);
        body.Add(CilOpCodes.Ldarg, method.Parameters[wrapper.Rank]);
        body.Add(CilOpCodes.Call, ValueBridge("Box", wrapper.Element, nativeObject));
        body.Add(CilOpCodes.Stloc, boxed);
        // Only reference elements need the store check, because the pointer constructor may have
        // accepted an array whose element class is narrower than the wrapper's.
        if (wrapper.IsReferenceElement) EmitReferenceStoreCheck(body, boxed);
        body.Add(CilOpCodes.Ldarg_0); body.Add(CilOpCodes.Ldloc, boxed); body.Add(CilOpCodes.Ldloc, indices);
        body.Add(CilOpCodes.Call, set);
        KeepAlive(body, boxed);
        KeepAlive(body, indices);
        KeepThisAlive(body);
        body.Add(CilOpCodes.Ret);
    }

    /// <summary>
    /// A null value skips the check. Otherwise, the actual array's element class must be assignable
    /// from the value's class, or ArrayTypeMismatchException is thrown.
    /// </summary>
    private void EmitReferenceStoreCheck(CilInstructionCollection body, CilLocalVariable value)
    {
        var compatible = new CilInstructionLabel();
        body.Add(CilOpCodes.Ldloc, value); body.Add(CilOpCodes.Brfalse, compatible);
        body.Add(CilOpCodes.Ldarg_0); body.Add(CilOpCodes.Call, imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value);
        body.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_get_class.Value);
        body.Add(CilOpCodes.Call, Runtime("il2cpp_class_get_element_class"));
        body.Add(CilOpCodes.Ldloc, value);
        body.Add(CilOpCodes.Call, imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value);
        body.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_get_class.Value);
        body.Add(CilOpCodes.Call, Runtime("il2cpp_class_is_assignable_from"));
        body.Add(CilOpCodes.Brtrue, compatible);
        Throw(body, typeof(ArrayTypeMismatchException));
        compatible.Instruction = body.Add(CilOpCodes.Nop);
    }

    /// <summary>
    /// After the bounds check, the object's class must equal the wrapper's class exactly, so
    /// covariantly wrapped arrays are refused here even though Get and Set accept them. All
    /// parameters are then forwarded unchanged to the accessor.
    /// </summary>
    private void EmitAddressAccessor(MethodDefinition method, MethodDefinition accessor)
    {
        var body = method.CilMethodBody!.Instructions;
        EmitBoundsCheck(method);
        body.Add(CilOpCodes.Ldarg_0); body.Add(CilOpCodes.Call, imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value);
        body.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_get_class.Value);
        body.Add(CilOpCodes.Ldsfld, ClassPointer(wrapper.Type.ToTypeSignature()));
        var valid = new CilInstructionLabel();
        body.Add(CilOpCodes.Beq, valid); Throw(body, typeof(ArrayTypeMismatchException));
        valid.Instruction = body.Add(CilOpCodes.Ldarg_0);
        foreach (var parameter in method.Parameters) body.Add(CilOpCodes.Ldarg, parameter);
        body.Add(CilOpCodes.Call, accessor);
        body.Add(CilOpCodes.Ret);
    }

    /// <summary>
    /// Computes index minus lower bound as a signed 64-bit value and compares it unsigned against
    /// the length, so one comparison catches both ends. For example, with lower bound 1 and length
    /// 3: index 0 gives -1, which is huge unsigned and throws; index 3 gives 2 and passes; index 4
    /// gives 3 and throws.
    /// </summary>
    private void EmitBoundsCheck(MethodDefinition method)
    {
        var body = method.CilMethodBody!.Instructions;
        for (var index = 0; index < wrapper.Rank; index++)
        {
            body.Add(CilOpCodes.Ldarg, method.Parameters[index]); body.Add(CilOpCodes.Conv_I8);
            body.Add(CilOpCodes.Ldarg_0); body.Add(CilOpCodes.Ldc_I4, index); body.Add(CilOpCodes.Call, getLowerBound);
            body.Add(CilOpCodes.Conv_I8); body.Add(CilOpCodes.Sub);
            body.Add(CilOpCodes.Ldarg_0); body.Add(CilOpCodes.Ldc_I4, index); body.Add(CilOpCodes.Call, getLength);
            body.Add(CilOpCodes.Conv_U8);
            var valid = new CilInstructionLabel();
            body.Add(CilOpCodes.Blt_Un, valid);
            Throw(body, typeof(IndexOutOfRangeException));
            valid.Instruction = body.Add(CilOpCodes.Nop);
        }
    }

    /// <summary>
    /// Builds an Il2CppStructArray&lt;int&gt; of rank elements and fills slot i from loadValue(i).
    /// The local is returned so callers can pass it on and keep it alive.
    /// </summary>
    private CilLocalVariable EmitVector(MethodDefinition method, Action<int> loadValue)
    {
        var int32 = imports.Module.CorLibTypeFactory.Int32;
        var vector = Local(method, new GenericInstanceTypeSignature(imports.Il2CppStructArray.ToTypeDefOrRef(), false, int32));
        var body = method.CilMethodBody!.Instructions;
        body.Add(CilOpCodes.Ldc_I8, (long)wrapper.Rank);
        body.Add(CilOpCodes.Newobj, imports.Il2CppStructArrayctor_size.Get(int32));
        body.Add(CilOpCodes.Stloc, vector);
        for (var index = 0; index < wrapper.Rank; index++)
        {
            body.Add(CilOpCodes.Ldloc, vector); body.Add(CilOpCodes.Ldc_I4, index); loadValue(index);
            body.Add(CilOpCodes.Callvirt, imports.Il2CppArrayBase_set_Item.Get(int32));
        }
        return vector;
    }

    private static CilLocalVariable Local(MethodDefinition method, TypeSignature type)
    {
        var local = new CilLocalVariable(type); method.CilMethodBody!.LocalVariables.Add(local); return local;
    }

    /// <summary>
    /// GC.KeepAlive on the local ends its managed lifetime only at this point in the emitted body.
    /// </summary>
    private void KeepAlive(CilInstructionCollection body, CilLocalVariable local)
    {
        body.Add(CilOpCodes.Ldloc, local);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(GC).GetMethod("KeepAlive")!));
    }

    private void KeepThisAlive(CilInstructionCollection body)
    {
        body.Add(CilOpCodes.Ldarg_0);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(GC).GetMethod("KeepAlive")!));
    }

    /// <summary>
    /// Uses the exception's parameterless constructor, so emitted failures carry no message.
    /// </summary>
    private void Throw(CilInstructionCollection body, Type exception)
    {
        body.Add(CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(exception.GetConstructor(Type.EmptyTypes)!));
        body.Add(CilOpCodes.Throw);
    }
}
