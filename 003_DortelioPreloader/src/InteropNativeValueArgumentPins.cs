/*
 * Generates CIL, through AsmResolver, that turns a method's arguments into native-callable
 * addresses and later releases everything those steps acquired. Only instructions appended after
 * construction are covered by the generated handlers. The emit methods each push one address and
 * record their handles, pinned locals, kept-alive parameters, scopes and by-reference argument
 * state in shared fields. MarkInvocation sets a runtime flag, and Complete must run last, once the
 * body ends in its ret. Complete wraps the covered instructions in a try/finally that writes
 * changed reference slots back, releases handles, disposes scopes, unpins locals and keeps objects
 * reachable. When reference arguments or a job scope exist, it catches cleanup exceptions so later
 * steps still run.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using static Il2CppInterop.Runtime.Injection.NativeJobHandles;

namespace Dortelio.Preloader;

/// <summary>
/// Holds per-method emission state, so use one instance for each target method body.
/// </summary>
internal sealed class InteropNativeValueArgumentPins
{
    private readonly MethodDefinition target;
    private readonly InteropRuntimeReferences imports;
    /// <summary>
    /// Instructions are appended to this collection directly, so call order decides instruction
    /// order.
    /// </summary>
    private readonly CilInstructionCollection body;
    /// <summary>
    /// Index of the first instruction emitted after construction, which starts every protected
    /// region Complete builds.
    /// </summary>
    private readonly int startIndex;
    /// <summary>
    /// Pinned managed reference to a value-type receiver; it stays null for static methods and
    /// reference-type receivers.
    /// </summary>
    private CilLocalVariable? valueReceiver;
    private CilLocalVariable? referenceScope;
    private CilLocalVariable? jobScope;
    private CilLocalVariable? invocationStarted;
    /// <summary>
    /// IntPtr locals holding pin handles; cleanup releases them in reverse order of creation.
    /// </summary>
    private readonly List<CilLocalVariable> handles = [];
    /// <summary>
    /// Pinned locals that cleanup sets back to zero so the GC stops treating their targets as
    /// pinned.
    /// </summary>
    private readonly List<CilLocalVariable> managedPins = [];
    /// <summary>
    /// Parameters passed to GC.KeepAlive during cleanup, so their objects stay reachable until the
    /// native work is over.
    /// </summary>
    private readonly List<Parameter> keepAlive = [];
    /// <summary>
    /// One entry per by-reference argument that may be written back after the call; later entries
    /// also compare their runtime location against earlier ones.
    /// </summary>
    private readonly List<ReferenceArgument> referenceArguments = [];

    /// <summary>
    /// Captures the current body length as the protected-region start. A reference-type instance
    /// receiver is queued for KeepAlive here, since it is never pinned.
    /// </summary>
    internal InteropNativeValueArgumentPins(
        MethodDefinition target,
        InteropRuntimeReferences imports)
    {
        this.target = target;
        this.imports = imports;
        body = target.CilMethodBody!.Instructions;
        startIndex = body.Count;

        if (!target.IsStatic && !target.DeclaringType!.IsValueType)
        {
            keepAlive.Add(target.Parameters.ThisParameter);
        }
    }

    /// <summary>
    /// Pins the receiver of a value-type instance method. That receiver arrives as a managed
    /// reference, so it is loaded with ldarg rather than having its address taken.
    /// </summary>
    internal void PinValueReceiver()
    {
        if (target.IsStatic || !target.DeclaringType!.IsValueType)
        {
            return;
        }

        var receiver = target.Parameters.ThisParameter;
        valueReceiver = PinArgumentLocation(receiver, byReference: true);
    }

    /// <summary>
    /// Pushes the pinned receiver as a native int. The result tells the caller whether a receiver
    /// argument was pushed at all.
    /// </summary>
    internal bool EmitValueReceiver()
    {
        if (valueReceiver is null)
        {
            return false;
        }

        body.Add(CilOpCodes.Ldloc, valueReceiver);
        body.Add(CilOpCodes.Conv_I);
        return true;
    }

    internal void RetainReference(Parameter parameter)
    {
        keepAlive.Add(parameter);
    }

    /// <summary>
    /// Only declares the Scope local, and the caller must store into it. Its presence makes
    /// Complete add the catch that records the body's exception, and cleanup disposes it last when
    /// it is non-null.
    /// </summary>
    internal CilLocalVariable CreateJobScope()
    {
        jobScope = AddArgumentLocal(imports.Module.DefaultImporter.ImportTypeSignature(typeof(Scope)));
        return jobScope;
    }

    /// <summary>
    /// Emits construction of an InteropNativeReferenceScope with the given capacity into a new
    /// local. Cleanup skips disposal if that local is still null, for example when an exception
    /// occurred before the store ran.
    /// </summary>
    internal CilLocalVariable CreateReferenceScope(int capacity)
    {
        referenceScope = AddArgumentLocal(
            imports.Module.DefaultImporter.ImportTypeSignature(typeof(InteropNativeReferenceScope)));
        body.Add(CilOpCodes.Ldc_I4, capacity);
        body.Add(
            CilOpCodes.Newobj,
            imports.Module.DefaultImporter.ImportMethod(
                typeof(InteropNativeReferenceScope).GetConstructor([typeof(int)])!));
        body.Add(CilOpCodes.Stloc, referenceScope);
        return referenceScope;
    }

    /// <summary>
    /// Picks an emission strategy from the native-side type and the managed parameter and pushes
    /// one address for it. When it returns false, nothing has been emitted, though the parameter
    /// may already be queued for KeepAlive.
    /// </summary>
    internal bool TryEmit(
        TypeSignature sourceType,
        Parameter parameter,
        bool allowByValue = false)
    {
        // native means the native side takes the argument by reference; row and managed are the
        // element types with one by-ref layer removed.
        var native = sourceType is ByReferenceTypeSignature;
        var row = sourceType is ByReferenceTypeSignature reference
            ? reference.BaseType
            : sourceType;
        var managed = parameter.ParameterType is ByReferenceTypeSignature parameterReference
            ? parameterReference.BaseType
            : parameter.ParameterType;

        // A plain string on both sides goes through the dedicated string pin.
        if (!native && row is CorLibTypeSignature {
                ElementType: ElementType.String,
            } && managed is CorLibTypeSignature
            {
                ElementType: ElementType.String,
            })
        {
            EmitStringArgument(parameter);
            return true;
        }

        // Non-native, non-generic reference-type arguments are kept alive even if a later branch
        // rejects the argument. TypedByRef is excluded because it cannot be loaded as an object.
        var objectArgument = !native &&
            row is not GenericParameterSignature &&
            !InteropTypeReferences.IsValueType(row) &&
            !InteropTypeReferences.IsValueType(managed) &&
            managed is not GenericParameterSignature
            and not PointerTypeSignature
            and not FunctionPointerTypeSignature
            and not ByReferenceTypeSignature
            and not CustomModifierTypeSignature
            and not PinnedTypeSignature
            and not SentinelTypeSignature;
        if (objectArgument &&
            managed.ElementType != ElementType.TypedByRef)
        {
            keepAlive.Add(parameter);
        }

        // By-reference generic or reference-type arguments need the runtime kind switch and
        // possible writeback.
        if (native &&
            parameter.ParameterType is ByReferenceTypeSignature &&
            (row is GenericParameterSignature ||
                !InteropTypeReferences.IsValueType(row)) &&
            row is not PointerTypeSignature and not FunctionPointerTypeSignature)
        {
            EmitReferenceArgument(parameter, managed);
            return true;
        }

        // A by-value generic argument is resolved at run time by ArgumentKind.
        if (allowByValue && !native && row is GenericParameterSignature)
        {
            EmitGenericValueArgument(parameter, managed);
            return true;
        }

        // Rejection rule: by-value use requires allowByValue, the by-ref shape must match on both
        // sides, and the native element must be a value type. Note that && binds tighter than ||
        // here.
        if (!native && !allowByValue ||
            native != parameter.ParameterType is ByReferenceTypeSignature ||
            !InteropTypeReferences.IsValueType(row) ||
            managed is GenericParameterSignature
                or PointerTypeSignature
                or FunctionPointerTypeSignature)
        {
            return false;
        }

        // Example: a ref int parameter against a native int& passes every check above and ends up
        // pinned directly, with its address pushed as a native int.
        if (InteropTypeReferences.IsValueType(managed))
        {
            // By-value value types are not handled here even when allowByValue is set.
            if (!native)
            {
                return false;
            }

            var value = PinArgumentLocation(parameter, byReference: true);
            body.Add(CilOpCodes.Ldloc, value);
            body.Add(CilOpCodes.Conv_I);
            return true;
        }

        // The native element is a value type but the managed one is not, so the value is converted
        // and pinned through InteropNativeValueStorage.
        var handle = AddArgumentHandle();
        // A by-ref parameter already holds an address, so ldarg is used; a by-value one needs
        // ldarga.
        body.Add(native ? CilOpCodes.Ldarg : CilOpCodes.Ldarga, parameter);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter
            .ImportMethod(typeof(InteropNativeValueStorage).GetMethod(
                "PinArgument"))
            .MakeGenericInstanceMethod(managed));
        EmitPinnedAddress(handle, value: true);
        return true;
    }

    /// <summary>
    /// Converts the body's final ret into a leave and appends the cleanup handlers. If nothing was
    /// acquired, the body is left untouched.
    /// </summary>
    internal void Complete()
    {
        if (handles.Count == 0 && managedPins.Count == 0 &&
            keepAlive.Count == 0 && referenceScope is null &&
            jobScope is null)
        {
            return;
        }

        // Only the last instruction is rewritten, and it must lie after startIndex so the try
        // region is not empty.
        if (body.Count <= startIndex ||
            body[body.Count - 1].OpCode.Code != CilCode.Ret)
        {
            throw new InvalidOperationException(
                "Native argument cleanup requires a single generated return.");
        }

        // Zero-initialised locals let cleanup test unset scopes, handles, flags and failure locals
        // safely when an exception skipped their stores.
        target.CilMethodBody!.InitializeLocals = true;
        var leaveExit = new CilInstructionLabel();
        var ret = body[body.Count - 1];
        CilLocalVariable? result = null;
        // A value cannot stay on the stack across leave, so a non-void result is stored in a local
        // and reloaded after the finally.
        if (target.Signature!.ReturnType.ElementType != ElementType.Void)
        {
            result = AddArgumentLocal(target.Signature.ReturnType);
            ret.OpCode = CilOpCodes.Stloc;
            ret.Operand = result;
            body.Add(CilOpCodes.Leave, leaveExit);
        }
        else
        {
            ret.OpCode = CilOpCodes.Leave;
            ret.Operand = leaveExit;
        }

        CilLocalVariable? failure = null;
        CilInstructionLabel? filterStart = null;
        // The catch stores the body's exception as the primary failure and rethrows, so cleanup
        // can report it alongside its own failures.
        if (referenceArguments.Count > 0 || jobScope is not null)
        {
            failure = AddArgumentLocal(imports.Module.DefaultImporter
                .ImportTypeSignature(typeof(Exception)));
            // This instruction ends the inner try and starts its handler. The handler ends at
            // cleanupStart, keeping the catch nested inside the finally's try.
            filterStart = new(body.Add(CilOpCodes.Stloc, failure));
            body.Add(CilOpCodes.Rethrow);
        }

        // The nop marks where the finally handler begins.
        var cleanupStart = new CilInstructionLabel(body.Add(CilOpCodes.Nop));
        if (filterStart is not null)
        {
            target.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler
            {
                HandlerType = CilExceptionHandlerType.Exception,
                TryStart = new CilInstructionLabel(body[startIndex]),
                TryEnd = filterStart,
                HandlerStart = filterStart,
                HandlerEnd = cleanupStart,
                ExceptionType = imports.Module.DefaultImporter
                    .ImportType(typeof(Exception)),
            });
        }

        // Reference writeback includes its own pin cleanup, so only one branch runs.
        if (referenceArguments.Count > 0)
        {
            EmitReferenceCleanup(failure!);
        }
        else if (jobScope is not null)
        {
            // A separate local collects job-cleanup exceptions, leaving the primary failure intact
            // for EmitCleanupFailure.
            var jobFailure = AddArgumentLocal(imports.Module.DefaultImporter
                .ImportTypeSignature(typeof(Exception)));
            EmitPinCleanup(jobFailure);
            EmitCleanupFailure(failure!, jobFailure);
        }
        else
        {
            EmitPinCleanup();
        }

        // leaveExit follows endfinally, so both the normal path and the rewritten return reach it
        // after the handler.
        body.Add(CilOpCodes.Endfinally);
        leaveExit.Instruction = result is null
            ? body.Add(CilOpCodes.Ret)
            : body.Add(CilOpCodes.Ldloc, result);
        if (result is not null)
        {
            body.Add(CilOpCodes.Ret);
        }

        // Added after the inner handlers, which lie inside this region.
        target.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Finally,
            TryStart = new CilInstructionLabel(body[startIndex]),
            TryEnd = cleanupStart,
            HandlerStart = cleanupStart,
            HandlerEnd = leaveExit,
        });
    }

    /// <summary>
    /// Releases resources in a fixed order: handles, the reference scope, managed pins, kept-alive
    /// parameters, then the job scope. A non-null failure wraps the throwing steps so one failure
    /// does not skip the rest.
    /// </summary>
    private void EmitPinCleanup(CilLocalVariable? failure = null)
    {
        var releaseGeneric = imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropNativeValueStorage).GetMethod("ReleaseArgument")!);
        // A handle whose pin step never ran is still zero, because locals are zero-initialised,
        // and is passed to ReleaseArgument as zero.
        for (var index = handles.Count - 1; index >= 0; index--)
        {
            var handle = handles[index];
            EmitCleanupStep(failure, () =>
            {
                body.Add(CilOpCodes.Ldloc, handle);
                body.Add(CilOpCodes.Call, releaseGeneric);
            });
        }
        // The null check sits outside the guarded step, so a scope that was never created is
        // skipped rather than caught.
        if (referenceScope is not null)
        {
            var dispose = new CilInstructionLabel();
            body.Add(CilOpCodes.Ldloc, referenceScope);
            body.Add(CilOpCodes.Brfalse, dispose);
            EmitCleanupStep(failure, () =>
            {
                body.Add(CilOpCodes.Ldloc, referenceScope);
                body.Add(CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(
                    typeof(InteropNativeReferenceScope).GetMethod("Dispose")!));
            });
            dispose.Instruction = body.Add(CilOpCodes.Nop);
        }
        // Storing a null pointer into each pinned local ends its pin.
        foreach (var pin in managedPins)
        {
            body.Add(CilOpCodes.Ldc_I4_0);
            body.Add(CilOpCodes.Conv_U);
            body.Add(CilOpCodes.Stloc, pin);
        }

        // Runs after the handles are released, so the parameters stay reachable until then.
        var keepAliveMethod = imports.Module.DefaultImporter.ImportMethod(
            typeof(GC).GetMethod("KeepAlive")!);
        foreach (var parameter in keepAlive)
        {
            body.Add(CilOpCodes.Ldarg, parameter);
            body.Add(CilOpCodes.Call, keepAliveMethod);
        }
        // Disposed last, after every other release.
        if (jobScope is not null)
        {
            var dispose = new CilInstructionLabel();
            body.Add(CilOpCodes.Ldloc, jobScope);
            body.Add(CilOpCodes.Brfalse, dispose);
            EmitCleanupStep(failure, () =>
            {
                body.Add(CilOpCodes.Ldloc, jobScope);
                body.Add(CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(
                    typeof(Scope).GetMethod("Dispose")!));
            });
            dispose.Instruction = body.Add(CilOpCodes.Nop);
        }
    }

    /// <summary>
    /// Appends a local; its index follows from the order of calls.
    /// </summary>
    private CilLocalVariable AddArgumentLocal(TypeSignature type)
    {
        var local = new CilLocalVariable(type);
        target.CilMethodBody!.LocalVariables.Add(local);
        return local;
    }

    /// <summary>
    /// Every handle local created here is released by cleanup, whichever runtime branch fills it.
    /// </summary>
    private CilLocalVariable AddArgumentHandle()
    {
        var handle = AddArgumentLocal(imports.Module.CorLibTypeFactory.IntPtr);
        handles.Add(handle);
        return handle;
    }

    /// <summary>
    /// With byReference true, the parameter already has a by-ref type; otherwise its type is
    /// wrapped in a by-ref and its address is taken. Either way, the pinned local keeps the target
    /// in place until cleanup zeroes it.
    /// </summary>
    private CilLocalVariable PinArgumentLocation(Parameter parameter, bool byReference)
    {
        var pointerType = byReference
            ? parameter.ParameterType
            : parameter.ParameterType.MakeByReferenceType();
        var pin = AddArgumentLocal(pointerType.MakePinnedType());
        managedPins.Add(pin);
        // ldarg loads the managed pointer a by-ref parameter holds; ldarga takes the address of a
        // by-value argument.
        body.Add(byReference ? CilOpCodes.Ldarg : CilOpCodes.Ldarga, parameter);
        body.Add(CilOpCodes.Stloc, pin);
        return pin;
    }

    /// <summary>
    /// Looks up an InteropGenericValueSupport method by name and instantiates it over the element
    /// type.
    /// </summary>
    private void EmitArgumentCall(string name, TypeSignature element)
    {
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter
            .ImportMethod(typeof(InteropGenericValueSupport).GetMethod(name)!)
            .MakeGenericInstanceMethod(element));
    }

    /// <summary>
    /// Expects a handle on the stack. The handle is stored for cleanup, then turned into the
    /// address left on the stack; value picks the value-storage variant over the reference-support
    /// variant.
    /// </summary>
    private void EmitPinnedAddress(CilLocalVariable handle, bool value)
    {
        body.Add(CilOpCodes.Stloc, handle);
        body.Add(CilOpCodes.Ldloc, handle);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
            value
                ? typeof(InteropNativeValueStorage)
                    .GetMethod(nameof(InteropNativeValueStorage.PinnedArgumentAddress))!
                : typeof(InteropGenericValueSupport)
                    .GetMethod(
                        nameof(InteropGenericValueSupport.PinnedReferenceArgumentAddress))!));
    }

    /// <summary>
    /// Emits a runtime three-way choice over ArgumentKind. Kind 0 passes the pinned storage address
    /// itself, and kind 1 pins the value generically. Any other kind passes the address of a local
    /// slot that native code may overwrite; that slot is recorded for writeback.
    /// </summary>
    private void EmitReferenceArgument(Parameter parameter, TypeSignature element)
    {
        var factory = imports.Module.CorLibTypeFactory;
        var location = PinArgumentLocation(parameter, byReference: true);
        var state = new ReferenceArgument(
            element,
            location,
            AddArgumentLocal(factory.Int32),
            AddArgumentLocal(factory.IntPtr),
            AddArgumentLocal(factory.IntPtr),
            AddArgumentLocal(factory.IntPtr),
            AddArgumentLocal(factory.Boolean));
        var handle = AddArgumentHandle();
        var value = new CilInstructionLabel();
        var generic = new CilInstructionLabel();
        var join = new CilInstructionLabel();

        // Kind is kept in a local because later reference arguments and cleanup read it again.
        EmitArgumentCall(nameof(InteropGenericValueSupport.ArgumentKind), element);
        body.Add(CilOpCodes.Stloc, state.Kind);
        body.Add(CilOpCodes.Ldloc, state.Kind);
        body.Add(CilOpCodes.Brfalse, value);
        body.Add(CilOpCodes.Ldloc, state.Kind);
        body.Add(CilOpCodes.Ldc_I4_1);
        body.Add(CilOpCodes.Beq, generic);

        // If an earlier argument of kind 2 points at the same storage, this one reuses that
        // address. OwnsSlot then stays false, so only the first writes back.
        foreach (var previous in referenceArguments)
        {
            var next = new CilInstructionLabel();
            body.Add(CilOpCodes.Ldloc, previous.Kind);
            body.Add(CilOpCodes.Ldc_I4_2);
            body.Add(CilOpCodes.Bne_Un, next);
            body.Add(CilOpCodes.Ldloc, location);
            body.Add(CilOpCodes.Conv_I);
            body.Add(CilOpCodes.Ldloc, previous.Location);
            body.Add(CilOpCodes.Conv_I);
            body.Add(CilOpCodes.Bne_Un, next);
            body.Add(CilOpCodes.Ldloc, previous.Address);
            body.Add(CilOpCodes.Stloc, state.Address);
            body.Add(CilOpCodes.Br, join);
            next.Instruction = body.Add(CilOpCodes.Nop);
        }

        // The current value is read through the pinned reference and pinned to obtain a reference
        // address.
        body.Add(CilOpCodes.Ldloc, location);
        body.Add(CilOpCodes.Ldobj, element.ToTypeDefOrRef());
        EmitArgumentCall(nameof(InteropGenericValueSupport.PinReferenceArgument), element);
        EmitPinnedAddress(handle, value: false);
        // The pinned address is both the slot's content and its initial value. Writeback later
        // runs only if the slot differs.
        body.Add(CilOpCodes.Dup);
        body.Add(CilOpCodes.Stloc, state.InitialValue);
        body.Add(CilOpCodes.Stloc, state.Slot);
        // Native code receives a pointer to the Slot local, not the value itself.
        body.Add(CilOpCodes.Ldloca, state.Slot);
        body.Add(CilOpCodes.Conv_I);
        body.Add(CilOpCodes.Stloc, state.Address);
        body.Add(CilOpCodes.Ldc_I4_1);
        body.Add(CilOpCodes.Stloc, state.OwnsSlot);
        body.Add(CilOpCodes.Br, join);

        // Kind 0: the pinned managed location is passed directly.
        value.Instruction = body.Add(CilOpCodes.Ldloc, location);
        body.Add(CilOpCodes.Conv_I);
        body.Add(CilOpCodes.Stloc, state.Address);
        body.Add(CilOpCodes.Br, join);

        // Kind 1: the location is pinned through PinValueArgument.
        generic.Instruction = body.Add(CilOpCodes.Ldloc, location);
        EmitArgumentCall(nameof(InteropGenericValueSupport.PinValueArgument), element);
        EmitPinnedAddress(handle, value: true);
        body.Add(CilOpCodes.Stloc, state.Address);
        // Every path stores Address before the join, which pushes it as the argument.
        join.Instruction = body.Add(CilOpCodes.Ldloc, state.Address);
        referenceArguments.Add(state);
    }

    /// <summary>
    /// The string is pinned by InteropGenericValueSupport, and its handle is kept for release.
    /// </summary>
    private void EmitStringArgument(Parameter parameter)
    {
        var handle = AddArgumentHandle();
        body.Add(CilOpCodes.Ldarg, parameter);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropGenericValueSupport).GetMethod(
                nameof(InteropGenericValueSupport.PinStringArgument))!));
        EmitPinnedAddress(handle, value: false);
    }

    /// <summary>
    /// Like the reference case but for by-value generic arguments, so there is no writeback: kind 0
    /// passes the argument's own address, kind 1 pins the value, and every other kind pins it as a
    /// reference.
    /// </summary>
    private void EmitGenericValueArgument(Parameter parameter, TypeSignature element)
    {
        var location = PinArgumentLocation(parameter, byReference: false);
        var handle = AddArgumentHandle();
        var value = new CilInstructionLabel();
        var generic = new CilInstructionLabel();
        var unsupported = new CilInstructionLabel();
        var join = new CilInstructionLabel();
        EmitArgumentCall(nameof(InteropGenericValueSupport.ArgumentKind), element);
        // switch consumes the kind; values outside 0 to 2 fall through to the same third path.
        body.Add(CilOpCodes.Switch, value, generic, unsupported);
        body.Add(CilOpCodes.Br, unsupported);

        value.Instruction = body.Add(CilOpCodes.Ldloc, location);
        body.Add(CilOpCodes.Conv_I);
        body.Add(CilOpCodes.Br, join);

        generic.Instruction = body.Add(CilOpCodes.Ldloc, location);
        EmitArgumentCall(nameof(InteropGenericValueSupport.PinValueArgument), element);
        EmitPinnedAddress(handle, value: true);
        body.Add(CilOpCodes.Br, join);

        // Loads the argument value through the pinned address before pinning it as a reference.
        unsupported.Instruction = body.Add(CilOpCodes.Ldloc, location);
        body.Add(CilOpCodes.Ldobj, element.ToTypeDefOrRef());
        EmitArgumentCall(nameof(InteropGenericValueSupport.PinReferenceArgument), element);
        EmitPinnedAddress(handle, value: false);
        join.Instruction = body.Add(CilOpCodes.Nop);
    }

    /// <summary>
    /// Emits a runtime flag telling reference cleanup that the invocation was reached. Nothing is
    /// emitted without reference arguments.
    /// </summary>
    internal void MarkInvocation()
    {
        if (referenceArguments.Count == 0)
        {
            return;
        }

        // One local is shared, so repeated calls all set the same flag.
        invocationStarted ??= AddArgumentLocal(
            imports.Module.CorLibTypeFactory.Boolean);
        body.Add(CilOpCodes.Ldc_I4_1);
        body.Add(CilOpCodes.Stloc, invocationStarted);
    }

    /// <summary>
    /// Builds try { writeback } finally { pin cleanup }, then reports collected failures together
    /// with the primary one.
    /// </summary>
    private void EmitReferenceCleanup(CilLocalVariable primaryFailure)
    {
        // MarkInvocation must have run after EmitReferenceArgument, or no flag exists to test.
        if (invocationStarted is null)
        {
            throw new InvalidOperationException(
                "Native reference writeback requires an invocation boundary.");
        }
        var failure = AddArgumentLocal(imports.Module.DefaultImporter
            .ImportTypeSignature(typeof(Exception)));
        // Writeback is skipped when the body failed before the invocation, so unchanged pinned
        // values are not written back.
        var tryStart = new CilInstructionLabel(body.Add(CilOpCodes.Ldloc, invocationStarted));
        var after = new CilInstructionLabel();
        var done = new CilInstructionLabel();
        body.Add(CilOpCodes.Brfalse, after);

        // Each write is guarded by EmitCleanupStep, so one failure still leaves later arguments
        // written.
        foreach (var state in referenceArguments)
        {
            var next = new CilInstructionLabel();
            // Skips aliased arguments, non-slot kinds, and slots native code left unchanged.
            body.Add(CilOpCodes.Ldloc, state.OwnsSlot);
            body.Add(CilOpCodes.Brfalse, next);
            body.Add(CilOpCodes.Ldloc, state.Slot);
            body.Add(CilOpCodes.Ldloc, state.InitialValue);
            body.Add(CilOpCodes.Beq, next);
            EmitCleanupStep(failure, () =>
            {
                body.Add(CilOpCodes.Ldloc, state.Location);
                body.Add(CilOpCodes.Ldloc, state.Slot);
                EmitArgumentCall(
                    nameof(InteropGenericValueSupport.WriteReferenceArgument),
                    state.Element);
            });
            next.Instruction = body.Add(CilOpCodes.Nop);
        }
        // leave runs the nested finally before continuing at done.
        after.Instruction = body.Add(CilOpCodes.Leave, done);
        var cleanupStart = new CilInstructionLabel(body.Add(CilOpCodes.Nop));

        // Pin cleanup shares the writeback failure local, so all cleanup exceptions collect in one
        // place.
        EmitPinCleanup(failure);
        body.Add(CilOpCodes.Endfinally);
        done.Instruction = body.Add(CilOpCodes.Nop);
        target.CilMethodBody!.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Finally,
            TryStart = tryStart,
            TryEnd = cleanupStart,
            HandlerStart = cleanupStart,
            HandlerEnd = done,
        });
        // Runs after the nested finally, once every cleanup step has been attempted.
        EmitCleanupFailure(primaryFailure, failure);
    }

    /// <summary>
    /// Called only when a cleanup exception was collected. It passes the body's exception, which is
    /// null when the body succeeded, the cleanup exception, and the method's full name to
    /// FinishNativeCleanup.
    /// </summary>
    private void EmitCleanupFailure(
        CilLocalVariable primaryFailure,
        CilLocalVariable failure)
    {
        var noFailure = new CilInstructionLabel();
        body.Add(CilOpCodes.Ldloc, failure);
        body.Add(CilOpCodes.Brfalse, noFailure);
        body.Add(CilOpCodes.Ldloc, primaryFailure);
        body.Add(CilOpCodes.Ldloc, failure);
        body.Add(CilOpCodes.Ldstr, target.FullName);
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropExceptionSupport).GetMethod(
                nameof(InteropExceptionSupport.FinishNativeCleanup))!));
        noFailure.Instruction = body.Add(CilOpCodes.Nop);
    }

    /// <summary>
    /// Without a failure local, the step runs unguarded and its exception propagates. With one, a
    /// catch hands the exception to CollectNativeCleanupFailure and execution continues after the
    /// step.
    /// </summary>
    private void EmitCleanupStep(CilLocalVariable? failure, Action emit)
    {
        if (failure is null)
        {
            emit();
            return;
        }

        var tryStart = new CilInstructionLabel(body.Add(CilOpCodes.Nop));
        var done = new CilInstructionLabel();
        emit();
        body.Add(CilOpCodes.Leave, done);
        // At handler entry the caught exception is already on the stack, so the call receives it
        // followed by a reference to the failure local.
        var handlerStart = new CilInstructionLabel(
            body.Add(CilOpCodes.Ldloca, failure));
        body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
            typeof(InteropExceptionSupport).GetMethod(
                nameof(InteropExceptionSupport.CollectNativeCleanupFailure))!));
        body.Add(CilOpCodes.Leave, done);
        done.Instruction = body.Add(CilOpCodes.Nop);
        target.CilMethodBody!.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Exception,
            TryStart = tryStart,
            TryEnd = handlerStart,
            HandlerStart = handlerStart,
            HandlerEnd = done,
            ExceptionType = imports.Module.DefaultImporter
                .ImportType(typeof(Exception)),
        });
    }

    /// <summary>
    /// Locals for one by-reference argument. Kind and Address are filled on every path; Slot,
    /// InitialValue and OwnsSlot only when a separate slot is used.
    /// </summary>
    private sealed record ReferenceArgument(
        TypeSignature Element,
        CilLocalVariable Location,
        CilLocalVariable Kind,
        CilLocalVariable Address,
        CilLocalVariable Slot,
        CilLocalVariable InitialValue,
        CilLocalVariable OwnsSlot);
}
