/*
 * Builds CIL bodies that forward rewritten managed methods to their native IL2CPP counterparts
 * through il2cpp_runtime_invoke. Each body is emitted in one pass by appending instructions in the
 * order Generate calls its steps: params-array defaults, receiver setup, a stack-allocated table
 * of argument pointers, per-argument conversion, the native call and its exception check,
 * by-reference writebacks and conversion of the returned pointer. The same emitter also builds
 * cached helper methods added to the rewritten type: a non-virtual direct-call adapter, a value
 * constructor initializer and static adapters whose chosen parameters are InteropReferenceLocation
 * values. Filling and invocation share a pin helper, a pending-writeback list and a few locals, so
 * the steps must run in that order.
 */
using System.Runtime.InteropServices;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

/// <summary>
/// One instance emits exactly one method body. All state belongs to that body and is discarded
/// after Generate.
/// </summary>
internal sealed class InteropMethodBodies {
    readonly InteropMethodContext method;
    readonly InteropTypeContext type;
    /// <summary>
    /// The method being mirrored. Its parameter count, flags and declaring type decide the argument
    /// layout and the dispatch, while target's parameter types may be wrapper types.
    /// </summary>
    readonly MethodDefinition original;
    readonly MethodDefinition target;
    readonly InteropRuntimeReferences imports;
    /// <summary>
    /// Instruction list of target. Every Emit step appends to it, so the order of calls in Generate
    /// is the order of the emitted IL.
    /// </summary>
    readonly CilInstructionCollection body;
    readonly CilLocalVariable nativeException;
    readonly CilLocalVariable arguments;
    readonly CilLocalVariable nativeResult;
    /// <summary>
    /// Added to an original parameter index to get its argument index for EmitObjectToPointer and
    /// EmitUpdateRef. It is 1 for instance originals because argument 0 is the receiver: this, or
    /// the explicit receiver parameter of a static adapter.
    /// </summary>
    readonly int argumentOffset;
    readonly bool initializeConstructor;
    readonly IFieldDescriptor? valueCallValidationField;
    /// <summary>
    /// One flag per original parameter, true when that argument arrives as an
    /// InteropReferenceLocation. It is non-null only for scoped adapters.
    /// </summary>
    readonly bool[]? nativeArguments;
    readonly bool nativeReceiver;
    readonly bool directCall;
    /// <summary>
    /// Shift from original to target parameter indexes. It is 1 only for static adapters of
    /// instance methods, whose first parameter is the explicit receiver. Example: original instance
    /// M(int a) gives adapter (receiver, a), so a is target.Parameters[1].
    /// </summary>
    readonly int parameterOffset;
    /// <summary>
    /// Holds the method pointer returned by the validated lookup. Invocation and native-reference
    /// conversion read this instead of the static pointer field.
    /// </summary>
    CilLocalVariable? validatedValueMethod;
    CilLocalVariable? referenceScope;
    /// <summary>
    /// Receiver pointer computed once when job handles are observed, so that capture and invocation
    /// use the same value.
    /// </summary>
    CilLocalVariable? observedJobReceiver;
    /// <summary>
    /// Pairs of original parameter index and the local that the native call writes into; each local
    /// is copied back to the managed argument after the call.
    /// </summary>
    readonly List<(int Index, CilLocalVariable Value)> writebacks = [];
    InteropNativeValueArgumentPins valuePins;

    InteropMethodBodies(
        InteropMethodContext method,
        InteropTypeContext type,
        InteropRuntimeReferences imports,
        MethodDefinition? initializer = null,
        IFieldDescriptor? valueCallValidationField = null,
        bool[]? nativeArguments = null,
        bool nativeReceiver = false,
        bool directCall = false) {
        this.method = method;
        this.type = type;
        this.imports = imports;
        
        original = method.OriginalMethod;
        // Adapters pass their own MethodDefinition as initializer; without one the method's main
        // replacement receives the body.
        target = initializer ?? method.NewMethod;
        // Only the main replacement constructor allocates a new native object. Adapters that
        // mirror a constructor run on an object that already exists.
        initializeConstructor = initializer == null;
        this.valueCallValidationField = valueCallValidationField;
        this.nativeArguments = nativeArguments;
        this.nativeReceiver = nativeReceiver;
        this.directCall = directCall;
        // Static adapters of instance methods gain a leading receiver parameter; instance adapters
        // and the main replacement keep the receiver in this.
        parameterOffset = nativeArguments == null || original.IsStatic ? 0 : 1;
        body = target.CilMethodBody!.Instructions;
        argumentOffset = original.IsStatic ? 0 : 1;
        // Locals shared by every step: the out slot for a native exception, the pointer to the
        // argument table, and the raw native return value.
        nativeException = new CilLocalVariable(imports.Module.CorLibTypeFactory.IntPtr);
        arguments = new CilLocalVariable(imports.Module.CorLibTypeFactory.IntPtr.MakePointerType());
        nativeResult = new CilLocalVariable(imports.Module.CorLibTypeFactory.IntPtr);
        target.CilMethodBody.LocalVariables.Add(nativeException);
        target.CilMethodBody.LocalVariables.Add(arguments);
        target.CilMethodBody.LocalVariables.Add(nativeResult);
    }

    /// <summary>
    /// Builds one emitter per method with default flags (no initializer, no native arguments), so
    /// each method's main replacement receives its body.
    /// </summary>
    internal static void Generate(InteropRewriteContext context) {
        foreach (var assembly in context.Assemblies) {
            foreach (var type in assembly.Types) {
                foreach (var method in type.Methods) {
                    new InteropMethodBodies(method, type, assembly.Imports).Generate();
                }
            }
        }
    }

    /// <summary>
    /// Appends the complete body in a fixed order. Earlier steps create locals and pins that later
    /// steps load, for example referenceScope and validatedValueMethod, which FillArguments and
    /// EmitInvocation use.
    /// </summary>
    void Generate() {
        // These handlers fill the whole body themselves; when either succeeds, no generic
        // invocation code is emitted.
        if (InteropAtomicBridge.TryFillBody(original, target, imports)) {
            return;
        }
        // The shared-static path is tried only for plain bodies, not for scoped adapters.
        if (nativeArguments == null &&
            !nativeReceiver &&
            InteropSharedStaticSupport.TryFillBody(original, target, type, imports)) {
            return;
        }

        InitializeParamsArrays();
        InitializeInstance();
        AllocateArguments();
        valuePins = new InteropNativeValueArgumentPins(target, imports);
        valuePins.PinValueReceiver();
        // For static adapters whose receiver is a managed self-typed parameter, that parameter is
        // handed to the pin helper to be retained for the call.
        if (parameterOffset != 0 && !nativeReceiver) {
            valuePins.RetainReference(target.Parameters[0]);
        }
        if (valueCallValidationField != null) {
            InitializeValueCallMetadata();
        }
        // The scope has room for one location per native argument plus one for a native receiver.
        // Example: flags [true,false,true] with a native receiver gives 3.
        if (nativeArguments != null) {
            referenceScope = valuePins.CreateReferenceScope(
                nativeArguments.Count(value => value) + (nativeReceiver ? 1 : 0));
        }
        FillArguments();
        var jobHandles = InteropJobHandleObservation.TryCreate(original, target, type, imports, valuePins, false);
        // The receiver pointer is resolved before invocation and stored, so the same pointer can
        // be given to the job-handle capture and reused by EmitInvocation.
        if (jobHandles is not null && !original.IsStatic) {
            observedJobReceiver = new CilLocalVariable(imports.Module.CorLibTypeFactory.IntPtr);
            target.CilMethodBody.LocalVariables.Add(observedJobReceiver);
            if (nativeReceiver) {
                EmitNativeReferenceReceiver();
            }
            else if (!valuePins.EmitValueReceiver()) {
                // In a static adapter whose receiver is a value-type parameter, the parameter's
                // own address serves as a stable receiver pointer.
                if (target.IsStatic && parameterOffset == 1 &&
                    InteropTypeReferences.IsValueType(target.Parameters[0].ParameterType)) {
                    body.Add(CilOpCodes.Ldarga, target.Parameters[0]);
                    body.Add(CilOpCodes.Conv_I);
                }
                else {
                    // Raised while the method is being rewritten, not at run time, when no stable
                    // receiver address can be produced.
                    throw new InvalidOperationException(
                        "Job completion observation requires a stable value receiver.");
                }
            }

            body.Add(CilOpCodes.Stloc, observedJobReceiver);
        }

        // Capture code is emitted after the argument table is filled, so it can read the
        // arguments.
        jobHandles?.CaptureInvocation(arguments, () => body.Add(CilOpCodes.Ldloc, observedJobReceiver!));
        EmitInvocation();
        WriteBackReferences();
        // Converts nativeResult to the managed return type of target; the following code expects
        // any converted value on the stack.
        InteropNativeValues.EmitPointerToObject(
            body,
            original.Signature.ReturnType,
            target.Signature.ReturnType,
            type,
            nativeResult);

        if (jobHandles is not null) {
            CilLocalVariable? invocationResult = null;
            // The return value is parked in a local so that the success notification can be
            // emitted and the value reloaded before ret.
            if (target.Signature.ReturnType.ElementType != ElementType.Void) {
                invocationResult = new CilLocalVariable(target.Signature.ReturnType);
                target.CilMethodBody.LocalVariables.Add(invocationResult);
                body.Add(CilOpCodes.Stloc, invocationResult);
            }

            jobHandles.InvocationSucceeded(
                arguments,
                invocationResult);
            if (invocationResult is not null) {
                body.Add(CilOpCodes.Ldloc, invocationResult);
            }
        }

        body.Add(CilOpCodes.Ret);
        // The pin helper is finished only after ret, once every instruction that refers to it has
        // been appended.
        valuePins.Complete();
    }

    /// <summary>
    /// Blittable structs and native-receiver adapters skip this step, because their receiver is not
    /// a managed object wrapper.
    /// </summary>
    void InitializeInstance() {
        if (type.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.BlittableStruct ||
            nativeReceiver) {
            return;
        }

        // The new native object of the type's class is passed to the type's own .ctor(IntPtr) on
        // this. This binds the wrapper to the object before any argument or the call uses it.
        if (original.IsConstructor && initializeConstructor) {
            body.Add(CilOpCodes.Ldarg_0);
            body.Add(CilOpCodes.Ldsfld, type.ClassPointerFieldRef);
            body.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_new.Value);
            var ctor = new MemberReference(
                type.SelfSubstitutedRef,
                new Utf8String(".ctor"),
                MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, imports.Module.CorLibTypeFactory.IntPtr));
            body.Add(CilOpCodes.Call, ctor);
        }
        else if (!original.IsStatic) {
            // Instance methods, including constructors mirrored by adapters, call
            // Il2CppObjectBaseToPtrNotNull on this. The pointer is popped, because EmitInvocation
            // loads the receiver again.
            body.Add(CilOpCodes.Ldarg_0);
            body.Add(CilOpCodes.Call, imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value);
            body.Add(CilOpCodes.Pop);
        }
    }

    /// <summary>
    /// With no parameters the table pointer is null. Otherwise count pointer-sized slots are
    /// allocated on the stack; for example, 3 parameters on a 64-bit process take 24 bytes.
    /// </summary>
    void AllocateArguments() {
        if (original.Parameters.Count == 0) {
            body.Add(CilOpCodes.Ldc_I4_0);
            body.Add(CilOpCodes.Conv_U);
        }
        else {
            EmitPointerOffset(original.Parameters.Count);
            body.Add(CilOpCodes.Localloc);
        }

        body.Add(CilOpCodes.Stloc, arguments);
    }

    /// <summary>
    /// Pushes count multiplied by sizeof(IntPtr) as an unsigned native int, using an
    /// overflow-checked multiply. Used both for the allocation size and for slot offsets.
    /// </summary>
    void EmitPointerOffset(int count) {
        body.Add(CilOpCodes.Ldc_I4, count);
        body.Add(CilOpCodes.Conv_U);
        body.Add(CilOpCodes.Sizeof, imports.Module.CorLibTypeFactory.IntPtr.ToTypeDefOrRef());
        body.Add(CilOpCodes.Mul_Ovf_Un);
    }

    /// <summary>
    /// Slot i lives at arguments + i * sizeof(IntPtr). The slot address is pushed first and the
    /// value second, and then stind.i stores it; slot 0 skips the add.
    /// </summary>
    void FillArguments() {
        for (int i = 0; i < original.Parameters.Count; i++) {
            body.Add(CilOpCodes.Ldloc, arguments);
            if (i > 0) {
                EmitPointerOffset(i);
                body.Add(CilOpCodes.Add);
            }

            var parameter = target.Parameters[i + parameterOffset];
            // A native argument is resolved by the scope from the location, the validated method
            // pointer and the parameter index; the result is stored as the slot value.
            if (nativeArguments != null && nativeArguments[i]) {
                body.Add(CilOpCodes.Ldloc, referenceScope!);
                body.Add(CilOpCodes.Ldarg, parameter);
                body.Add(CilOpCodes.Ldloc, validatedValueMethod!);
                body.Add(CilOpCodes.Ldc_I4, i);
                body.Add(CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(
                    typeof(InteropNativeReferenceScope).GetMethod(nameof(InteropNativeReferenceScope.MethodArgument))!));
                body.Add(CilOpCodes.Stind_I);
                continue;
            }

            var originalType = original.Parameters[i].ParameterType;
            // The pin helper handles the argument when it can. By-reference arguments whose
            // element is generic or a value type are recorded as referring to the caller's storage
            // in place.
            if (valuePins.TryEmit(originalType, parameter, true)) {
                if (originalType is ByReferenceTypeSignature byReference &&
                    (byReference.BaseType is GenericParameterSignature ||
                     InteropTypeReferences.IsValueType(byReference.BaseType))) {
                    method.RecordInPlaceNativeValueReference(i);
                }
                body.Add(CilOpCodes.Stind_I);
                continue;
            }

            var elementType = GetElementType(parameter.ParameterType);
            // Out parameters with a reference or generic element get a zeroed local whose address
            // the native side fills; the local is then copied back by WriteBackReferences.
            if (parameter.ParameterType is ByReferenceTypeSignature &&
                parameter.Definition!.IsOut &&
                !InteropTypeReferences.IsValueType(elementType)) {
                var pointer = new CilLocalVariable(imports.Module.CorLibTypeFactory.IntPtr);
                target.CilMethodBody!.LocalVariables.Add(pointer);
                // For a generic element, whether it is a value type is decided at run time. Value
                // types pass the managed reference itself, so the native side writes straight into
                // the caller's storage.
                if (elementType is GenericParameterSignature) {
                    EmitIsValueType(elementType);
                    var valueType = new CilInstructionLabel();
                    var done = new CilInstructionLabel();
                    body.Add(CilOpCodes.Brtrue, valueType);
                    EmitOutputPointer(pointer);
                    body.Add(CilOpCodes.Br_S, done);
                    valueType.Instruction = body.Add(CilOpCodes.Nop);
                    body.Add(CilOpCodes.Ldarg, parameter);
                    done.Instruction = body.Add(CilOpCodes.Nop);
                }
                else {
                    EmitOutputPointer(pointer);
                }
                writebacks.Add((i, pointer));
            }
            else {
                // All other arguments are converted from their managed form at argument index
                // argumentOffset + i. When the conversion reports a copy local, the native call
                // writes into that copy and it is written back later.
                InteropNativeValues.EmitObjectToPointer(
                    body,
                    originalType,
                    parameter.ParameterType,
                    method.DeclaringType,
                    argumentOffset + i,
                    false,
                    true,
                    true,
                    false,
                    out var copy);
                if (copy != null) {
                    writebacks.Add((i, copy));
                }
            }
            body.Add(CilOpCodes.Stind_I);
        }
    }

    /// <summary>
    /// Zeroes the local and pushes its address as a native int, so the slot points at storage the
    /// native call can overwrite.
    /// </summary>
    void EmitOutputPointer(CilLocalVariable pointer) {
        body.Add(CilOpCodes.Ldc_I4, 0);
        body.Add(CilOpCodes.Stloc, pointer);
        body.Add(CilOpCodes.Ldloca, pointer);
        body.Add(CilOpCodes.Conv_I);
    }

    /// <summary>
    /// Runs after the native call and its exception check, so nothing is written back when the call
    /// raised an exception.
    /// </summary>
    void WriteBackReferences() {
        foreach (var (index, value) in writebacks) {
            var parameter = target.Parameters[index + parameterOffset];
            var elementType = GetElementType(parameter.ParameterType);
            CilInstructionLabel? skip = null;
            // Generic out parameters that are value types at run time were passed by their managed
            // reference and already hold the result, so the update is branched over.
            if (parameter.Definition!.IsOut && elementType is GenericParameterSignature) {
                EmitIsValueType(elementType);
                skip = new CilInstructionLabel();
                body.Add(CilOpCodes.Brtrue, skip);
            }

            InteropNativeValues.EmitUpdateRef(body, parameter, index + argumentOffset, value, imports);
            if (skip != null) {
                skip.Instruction = body.Add(CilOpCodes.Nop);
            }
        }
    }

    /// <summary>
    /// Pushes typeof(T).IsValueType for the given type through ldtoken, Type.GetTypeFromHandle and
    /// the IsValueType getter.
    /// </summary>
    void EmitIsValueType(TypeSignature element) {
        var module = imports.Module;
        var systemType = module.DefaultImporter.ImportTypeSignature(typeof(Type));
        var typeHandle = module.DefaultImporter.ImportTypeSignature(typeof(RuntimeTypeHandle));
        body.Add(CilOpCodes.Ldtoken, element.ToTypeDefOrRef());
        body.Add(CilOpCodes.Call, new MemberReference(systemType.ToTypeDefOrRef(), "GetTypeFromHandle",
            MethodSignature.CreateStatic(systemType, typeHandle)));
        body.Add(CilOpCodes.Callvirt, new MemberReference(systemType.ToTypeDefOrRef(), "get_IsValueType",
            MethodSignature.CreateInstance(module.CorLibTypeFactory.Boolean)));
    }

    /// <summary>
    /// Strips one level of type specification. Example: ref T yields T; a plain type is returned as
    /// it is.
    /// </summary>
    static TypeSignature GetElementType(TypeSignature type) {
        return type is TypeSpecificationSignature specification ? specification.BaseType : type;
    }

    /// <summary>
    /// Emits a call to the InteropNativeValueStorage entry for this kind of method, instantiated
    /// over the self-substituted type. The pointer it returns is stored in validatedValueMethod;
    /// the validation field's address is passed as well.
    /// </summary>
    void InitializeValueCallMetadata() {
        validatedValueMethod = new CilLocalVariable(imports.Module.CorLibTypeFactory.IntPtr);
        target.CilMethodBody!.LocalVariables.Add(validatedValueMethod);

        // Methods with a generic-instantiation store first push that store's Pointer field; this
        // is the only case that uses ClosedGenericStaticMethod.
        bool closedGenericStatic = method.GenericInstantiationsStoreSelfSubstMethodRef != null;
        if (closedGenericStatic) {
            body.Add(CilOpCodes.Ldsfld, new MemberReference(
                method.GenericInstantiationsStoreSelfSubstMethodRef!,
                "Pointer",
                new FieldSignature(imports.Module.CorLibTypeFactory.IntPtr)));
        }
        body.Add(CilOpCodes.Ldsfld, method.NonGenericMethodInfoPointerField!);
        // Constructors push no name, so the arguments pushed differ by entry point.
        if (!original.IsConstructor) {
            body.Add(CilOpCodes.Ldstr, original.Name!.Value);
        }
        body.Add(CilOpCodes.Ldc_I4, original.Parameters.Count);
        body.Add(CilOpCodes.Ldsflda, valueCallValidationField!);

        // The first matching case wins: closed generic store, then constructor, then static, then
        // instance method on a value type, and otherwise instance method on a reference type.
        string entrypoint = closedGenericStatic
            ? nameof(InteropNativeValueStorage.ClosedGenericStaticMethod)
            : original.IsConstructor
                ? nameof(InteropNativeValueStorage.Constructor)
                : original.IsStatic
                    ? nameof(InteropNativeValueStorage.StaticMethod)
                    : InteropTypeReferences.IsValueType(original.DeclaringType)
                        ? nameof(InteropNativeValueStorage.Method)
                        : nameof(InteropNativeValueStorage.ReferenceMethod);
        body.Add(CilOpCodes.Call, ((IMethodDefOrRef) imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropNativeValueStorage).GetMethod(entrypoint)!)).MakeGenericInstanceMethod(
                ((ITypeDescriptor)type.SelfSubstitutedRef).ToTypeSignature()));
        body.Add(CilOpCodes.Stloc, validatedValueMethod);
    }

    void EmitInvocation() {
        // Dispatch is virtual only when it is not a direct call, the type is not sealed, the
        // method is not final, and the method is either virtual on a reference type or abstract.
        var virtualCall = !directCall && !original.DeclaringType!.IsSealed && !original.IsFinal &&
            ((original.IsVirtual && !InteropTypeReferences.IsValueType(original.DeclaringType)) ||
            original.IsAbstract);
        // For virtual dispatch the object pointer is pushed first;
        // il2cpp_object_get_virtual_method then combines it with the method pointer pushed next to
        // pick the override.
        if (virtualCall) {
            body.Add(CilOpCodes.Ldarg_0);
            body.Add(CilOpCodes.Call, imports.IL2CPP_Il2CppObjectBaseToPtr.Value);
        }

        IFieldDescriptor method = this.method.GenericInstantiationsStoreSelfSubstRef != null
            ? new MemberReference(
                this.method.GenericInstantiationsStoreSelfSubstMethodRef!,
                "Pointer",
                new FieldSignature(imports.Module.CorLibTypeFactory.IntPtr))
            : this.method.NonGenericMethodInfoPointerField!;
        // The validated pointer, when present, replaces the static field as the method to invoke.
        if (validatedValueMethod != null) {
            body.Add(CilOpCodes.Ldloc, validatedValueMethod);
        }
        else {
            body.Add(CilOpCodes.Ldsfld, method);
        }

        if (virtualCall) {
            body.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_get_virtual_method.Value);
        }

        // The receiver pushed depends on the case: null for static methods, the stored job
        // receiver, a native location, a pinned value receiver, or a conversion of this.
        if (original.IsStatic) {
            body.Add(CilOpCodes.Ldc_I4_0);
        }
        else if (observedJobReceiver is not null) {
            body.Add(CilOpCodes.Ldloc, observedJobReceiver);
        }
        else if (nativeReceiver) {
            EmitNativeReferenceReceiver();
        }
        else if (!valuePins.EmitValueReceiver()) {
            InteropNativeValues.EmitObjectToPointer(
                body,
                original.DeclaringType!.ToTypeSignature(),
                target.DeclaringType!.ToTypeSignature(),
                type,
                0,
                true,
                false,
                true,
                true,
                out _);
        }
        // il2cpp_runtime_invoke receives the method, receiver, argument table and the address of
        // the exception slot, in that order.
        body.Add(CilOpCodes.Ldloc, arguments);
        body.Add(CilOpCodes.Ldloca, nativeException);
        // The pin helper marks this point right before the call instruction is appended.
        valuePins.MarkInvocation();
        body.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_runtime_invoke.Value);
        body.Add(CilOpCodes.Stloc, nativeResult);

        // A non-zero exception slot is rethrown in managed code before any writeback or result
        // conversion.
        body.Add(CilOpCodes.Ldloc, nativeException);
        body.Add(CilOpCodes.Call, imports.Il2CppException_RaiseExceptionIfNecessary.Value);
    }

    /// <summary>
    /// Converts argument 0 (the adapter's InteropReferenceLocation receiver) through the reference
    /// scope and the validated method pointer.
    /// </summary>
    void EmitNativeReferenceReceiver() {
        body.Add(CilOpCodes.Ldloc, referenceScope!);
        body.Add(CilOpCodes.Ldarg_0);
        body.Add(CilOpCodes.Ldloc, validatedValueMethod!);
        body.Add(CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropNativeReferenceScope).GetMethod(nameof(InteropNativeReferenceScope.ValueReceiver))!));
    }

    /// <summary>
    /// Returns the cached adapter when one exists. Otherwise it builds a public instance method
    /// whose body never dispatches virtually.
    /// </summary>
    internal static MethodDefinition? GetDirectCallAdapter(InteropMethodContext method) {
        if (method.DirectCallAdapter is not null) {
            return method.DirectCallAdapter;
        }

        var type = method.DeclaringType;
        var original = method.OriginalMethod;
        var replacement = method.NewMethod;
        // Null is returned for static, constructor or abstract methods, any generic method or
        // type, non-standard conventions, non-reference types, or a missing method-info field;
        // nothing is cached then.
        if (original.IsStatic || original.IsConstructor || original.IsAbstract ||
            !original.Signature!.HasThis ||
            !InteropDelegateContracts.HasStandardConvention(original.Signature) ||
            original.GenericParameters.Count != 0 || replacement.GenericParameters.Count != 0 ||
            original.Signature.GenericParameterCount != 0 ||
            replacement.Signature!.GenericParameterCount != 0 ||
            type.OriginalType.GenericParameters.Count != 0 ||
            type.NewType.GenericParameters.Count != 0 ||
            type.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.ReferenceType ||
            method.NonGenericMethodInfoPointerField is null) {
            return null;
        }

        // The name comes from the original metadata token in eight hex digits; for example, token
        // 0x06000012 gives __InvokeDirect_06000012. Underscores are appended until no method on
        // the type has the name.
        var name = "__InvokeDirect_" + original.MetadataToken.ToInt32().ToString("X8");
        while (type.NewType.Methods.Any(candidate => candidate.Name == name)) {
            name += "_";
        }

        var adapter = new MethodDefinition(
            name,
            MethodAttributes.Public | MethodAttributes.HideBySig,
            MethodSignature.CreateInstance(replacement.Signature!.ReturnType)) {
            CilMethodBody = new CilMethodBody()
        };
        // Parameters are copied with their attributes and default constants, so the adapter can be
        // called just like the replacement.
        foreach (var parameter in replacement.Parameters) {
            var added = InteropMethodDeclarations.AddParameter(
                adapter,
                parameter.ParameterType,
                parameter.Name,
                parameter.Definition?.Attributes ?? default);
            added.Definition!.Constant = parameter.Definition?.Constant;
        }

        type.NewType.Methods.Add(adapter);
        // directCall is set so that EmitInvocation calls this method's own native implementation,
        // not an override.
        new InteropMethodBodies(
                method,
                type,
                type.AssemblyContext.Imports,
                adapter,
                directCall: true)
            .Generate();
        return method.DirectCallAdapter = adapter;
    }

    /// <summary>
    /// A null params argument is replaced by an empty wrapper array before argument conversion, so
    /// the native side always receives an array.
    /// </summary>
    void InitializeParamsArrays() {
        for (int i = 0; i < original.Parameters.Count; i++) {
            var parameter = original.Parameters[i];
            if (!InteropMethodDeclarations.IsParamsArray(parameter)) {
                continue;
            }

            var replacement = target.Parameters[i + parameterOffset];
            var alreadyInitialized = new CilInstructionLabel();
            body.Add(CilOpCodes.Ldarg, replacement);
            body.Add(CilOpCodes.Brtrue, alreadyInitialized);

            var elementType = ((SzArrayTypeSignature) parameter.ParameterType).BaseType;
            if (elementType is GenericParameterSignature) {
                EmitEmptyGenericArray((GenericInstanceTypeSignature) replacement.ParameterType);
            }
            else {
                // Pushes a long zero as the size argument for the array wrapper constructor chosen
                // below.
                body.Add(CilOpCodes.Ldc_I4_0);
                body.Add(CilOpCodes.Conv_I8);
                // The element type decides the wrapper: strings use the string array, value types
                // the struct array and every other type the reference array, each with the
                // replacement's element type argument.
                var constructor = elementType.FullName == "System.String"
                    ? imports.Il2CppStringArrayctor_size.Value
                    : InteropTypeReferences.IsValueType(elementType)
                        ? imports.Il2CppStructArrayctor_size.Get(((GenericInstanceTypeSignature) replacement.ParameterType).TypeArguments[0])
                        : imports.Il2CppRefrenceArrayctor_size.Get(((GenericInstanceTypeSignature) replacement.ParameterType).TypeArguments[0]);
                body.Add(CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(constructor));
            }

            body.Add(CilOpCodes.Starg, replacement);
            alreadyInitialized.Instruction = body.Add(CilOpCodes.Nop);
        }
    }

    /// <summary>
    /// Creates a zero-length native array for a generic element and wraps it in the replacement's
    /// array type. If the element class pointer is zero, ArgumentException is thrown; if allocation
    /// returns zero, NullReferenceException is thrown.
    /// </summary>
    void EmitEmptyGenericArray(GenericInstanceTypeSignature arrayType) {
        var module = imports.Module;
        var corLibrary = module.CorLibTypeFactory;
        var element = arrayType.TypeArguments[0];

        var classStore = imports.Il2CppClassPointerStore.MakeGenericInstanceType(element).ToTypeDefOrRef();
        body.Add(CilOpCodes.Ldsfld, new MemberReference(
            module.DefaultImporter.ImportType(classStore),
            "NativeClassPtr",
            new FieldSignature(corLibrary.IntPtr)));
        // dup keeps the pointer for the success path; the failure path pops its copy before
        // throwing.
        body.Add(CilOpCodes.Dup);
        var classPointerAvailable = new CilInstructionLabel();
        body.Add(CilOpCodes.Brtrue, classPointerAvailable);
        body.Add(CilOpCodes.Pop);
        body.Add(CilOpCodes.Ldstr,
            "Cannot initialize a params array without a native element class.");
        var argumentException = module.DefaultImporter.ImportTypeSignature(typeof(ArgumentException)).ToTypeDefOrRef();
        body.Add(CilOpCodes.Newobj, new MemberReference(argumentException, ".ctor",
            MethodSignature.CreateInstance(corLibrary.Void, corLibrary.String)));
        body.Add(CilOpCodes.Throw);
        // The class pointer left on the stack becomes the first argument of il2cpp_array_new, with
        // an element count of zero.
        classPointerAvailable.Instruction = body.Add(CilOpCodes.Ldc_I4_0);
        body.Add(CilOpCodes.Conv_U8);
        body.Add(CilOpCodes.Call, module.DefaultImporter.ImportMethod(
            new MemberReference(imports.Il2Cpp.ToTypeDefOrRef(),
                "il2cpp_array_new",
                MethodSignature.CreateStatic(corLibrary.IntPtr, corLibrary.IntPtr, corLibrary.UInt64))));

        body.Add(CilOpCodes.Dup);
        var arrayAvailable = new CilInstructionLabel();
        body.Add(CilOpCodes.Brtrue, arrayAvailable);
        body.Add(CilOpCodes.Pop);
        var nullReference = module.DefaultImporter.ImportTypeSignature(typeof(NullReferenceException)).ToTypeDefOrRef();
        body.Add(CilOpCodes.Newobj, new MemberReference(nullReference, ".ctor",
            MethodSignature.CreateInstance(corLibrary.Void)));
        body.Add(CilOpCodes.Throw);
        arrayAvailable.Instruction = body.Add(CilOpCodes.Nop);

        // The return type is written against the array type's own first generic parameter, which
        // matches the declared signature of WrapNativeGenericArrayPointer.
        var arrayBase = imports.Il2CppArrayBase.MakeGenericInstanceType(
            new GenericParameterSignature(GenericParameterType.Type, 0));
        body.Add(CilOpCodes.Call, module.DefaultImporter.ImportMethod(new MemberReference(
            arrayType.ToTypeDefOrRef(),
            "WrapNativeGenericArrayPointer",
            MethodSignature.CreateStatic(arrayBase, corLibrary.IntPtr))));
    }

    /// <summary>
    /// Built once per method and cached on the context: an instance adapter with no native
    /// arguments that mirrors the original, constructors included.
    /// </summary>
    internal static MethodDefinition GetValueConstructorInitializer(InteropMethodContext method) {
        return method.ValueConstructorInitializer ??=
            CreateNativeCallAdapter(method);
    }

    internal static MethodDefinition GetScopedNativeCallAdapter(
        InteropMethodContext method,
        bool nativeReceiver,
        bool[] nativeArguments) {
        // One character for the receiver and then one per argument, N for native and M otherwise.
        // Example: a native receiver with flags [false,true] gives NMN and the suffix
        // _Locations_NMN.
        var key = (nativeReceiver ? "N" : "M") +
            string.Concat(nativeArguments.Select(value => value ? "N" : "M"));
        method.ScopedNativeCallAdapters ??= new Dictionary<string, MethodDefinition>();
        if (method.ScopedNativeCallAdapters.TryGetValue(key, out var existing)) {
            return existing;
        }

        var adapter = CreateNativeCallAdapter(
            method,
            nativeArguments,
            nativeReceiver,
            "_Locations_" + key);
        method.ScopedNativeCallAdapters.Add(key, adapter);
        return adapter;
    }

    static MethodDefinition CreateNativeCallAdapter(
        InteropMethodContext method,
        bool[]? nativeArguments = null,
        bool nativeReceiver = false,
        string suffix = "") {
        var declaringType = method.DeclaringType;
        var imports = declaringType.AssemblyContext.Imports;
        // The prefix reflects the kind of original method: value constructor, static, value-type
        // instance or reference-type instance.
        string prefix = method.OriginalMethod.IsConstructor
            ? "__DortelioInvokeValueConstructor_"
            : method.OriginalMethod.IsStatic 
                ? "__DortelioInvokeStaticMethod_"
                : InteropTypeReferences.IsValueType(method.OriginalMethod.DeclaringType)
                    ? "__DortelioInvokeValueMethod_"
                    : "__DortelioInvokeObjectMethod_";
        
        
        string name = prefix + method.OriginalMethod.MetadataToken.ToInt32().ToString("X8") + suffix;
        while (declaringType.NewType.Methods.Any(candidate => candidate.Name == name)) {
            name += "_";
        }

        var attributes = MethodAttributes.Public | MethodAttributes.HideBySig;
        // Adapters with native arguments are static and take the receiver as an explicit first
        // parameter; the others remain instance methods.
        if (nativeArguments != null) {
            attributes |= MethodAttributes.Static;
        }
        var value_initializer = new MethodDefinition(
            name,
            attributes,
            nativeArguments == null
                ? MethodSignature.CreateInstance(
                    method.NewMethod.Signature!.ReturnType,
                    method.NewMethod.GenericParameters.Count)
                : MethodSignature.CreateStatic(
                    method.NewMethod.Signature!.ReturnType,
                    method.NewMethod.GenericParameters.Count)) {
            CilMethodBody = new CilMethodBody()
        };
        // Generic parameters are copied with their names, attributes and constraints, so the
        // copied parameter and return types still resolve.
        foreach (var genericParameter in method.NewMethod.GenericParameters) {
            var generic = new GenericParameter(genericParameter.Name, genericParameter.Attributes);
            foreach (var constraint in genericParameter.Constraints) {
                generic.Constraints.Add(new GenericParameterConstraint(constraint.Constraint));
            }
            value_initializer.GenericParameters.Add(generic);
        }

        var referenceLocation = imports.Module.DefaultImporter.ImportTypeSignature(
            typeof(InteropReferenceLocation));
        // The explicit receiver is an InteropReferenceLocation when it is native, and otherwise
        // the self-substituted declaring type.
        if (nativeArguments != null && !method.OriginalMethod.IsStatic) {
            InteropMethodDeclarations.AddParameter(
                value_initializer,
                nativeReceiver ? referenceLocation : ((ITypeDescriptor) declaringType.SelfSubstitutedRef).ToTypeSignature(),
                "receiver",
                default);
        }
        for (int i = 0; i < method.NewMethod.Parameters.Count; i++) {
                var parameter = method.NewMethod.Parameters[i];
            // Native positions take an InteropReferenceLocation with no attributes or default
            // constant; the other positions are copied as they are.
            if (nativeArguments != null && nativeArguments[i]) {
                InteropMethodDeclarations.AddParameter(
                    value_initializer,
                    referenceLocation,
                    parameter.Name,
                    default);
                continue;
            }
            var added = InteropMethodDeclarations.AddParameter(
                value_initializer,
                parameter.ParameterType,
                parameter.Name,
                parameter.Definition?.Attributes ?? default);
            added.Definition!.Constant = parameter.Definition?.Constant;
        }

        declaringType.NewType.Methods.Add(value_initializer);
        // One validation field per method is shared by all of its adapters. It is placed on the
        // generic-instantiation store with assembly visibility when one exists, and otherwise on
        // the type as private.
        if (method.ValueCallValidationField == null) {
            var metadataType = method.GenericInstantiationsStore ?? declaringType.NewType;
            var owner = method.GenericInstantiationsStoreSelfSubstMethodRef ?? declaringType.SelfSubstitutedRef;
            string fieldName = name + "_ValidatedMethod";
            while (metadataType.Fields.Any(candidate => candidate.Name == fieldName)) {
                fieldName += "_";
            }

            var fieldAttributes = method.GenericInstantiationsStore == null
                ? FieldAttributes.Private
                : FieldAttributes.Assembly;
            var field = new FieldDefinition(
                fieldName,
                fieldAttributes | FieldAttributes.Static,
                imports.Module.CorLibTypeFactory.IntPtr);
            metadataType.Fields.Add(field);
            method.ValueCallValidationField = new MemberReference(owner, field.Name, field.Signature);
        }

        // The adapter is passed as initializer, so a mirrored constructor runs on an existing
        // object instead of allocating one.
        new InteropMethodBodies(
                method,
                declaringType,
                imports,
                value_initializer,
                method.ValueCallValidationField,
                nativeArguments,
                nativeReceiver)
            .Generate();
        return value_initializer;
    }
}
