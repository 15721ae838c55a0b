/*
 * Rewrites the Unity ProfilerRecorder.ToArray method into a generated method body, but only when
 * its IL matches one known shape. The guards check the method's identity, its five locals, a fixed
 * 39-opcode sequence with its operands and branch targets, and the three recorder methods it
 * calls. When every guard passes, the new body allocates the result through the imports
 * struct-array constructor and pins it with InteropNativeArrayBuffer.Pin. It then passes the
 * pinned pointer to the generated CopyTo_Pointer and releases the pin in a finally block. Any
 * mismatch returns false before the target's locals are touched.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns true only after replacing the target's locals and emitting the new body through
    /// body; each earlier false return leaves the target's locals as they were.
    /// </summary>
    private bool TryTranslateProfilerRecorderArray(CilMethodBody original)
    {
        // The check for exactly five locals matters because the Operand checks below index locals
        // 0 to 4 directly.
        if (sourceMethod.Name != "ToArray" || sourceMethod.IsStatic || sourceMethod.GenericParameters.Count != 0 ||
            sourceMethod.Signature!.ParameterTypes.Count != 0 || sourceMethod.DeclaringModule!.Assembly!.Name != "UnityEngine.CoreModule" ||
            sourceMethod.DeclaringType!.FullName != "Unity.Profiling.ProfilerRecorder" || ownerType.OriginalType is null ||
            ownerType.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.BlittableStruct ||
            sourceMethod.Signature.ReturnType is not SzArrayTypeSignature { BaseType.FullName: "Unity.Profiling.ProfilerRecorderSample" } array ||
            original.ExceptionHandlers.Count != 0 || original.LocalVariables.Count != 5)
        {
            return false;
        }

        TypeSignature? elementType = resolver.Resolve(array.BaseType);
        // Only a resolved value type with a definition can go on; a null or reference element type
        // yields a null definition and a false return.
        TypeDefinition? definition = elementType?.IsValueType == true ? elementType.Resolve() : null;

        // The target must already declare the resolved array as its return type, because the
        // result local and the final ldloc use that type.
        if (definition is null ||
            context.GetContextForNewType(definition).ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.BlittableStruct ||
            !SignatureComparer.Default.Equals(target.Signature!.ReturnType, resolver.Resolve(array)))
        {
            return false;
        }

        // Nops are dropped so the positions below do not depend on debug padding; Branch maps jump
        // targets back across the dropped nops.
        CilInstruction[] source = original.Instructions.Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
        // This is the fixed-statement shape. Positions 0 to 8 check initialization, read the count
        // and allocate the array; positions 9 to 24 pick a null pointer for a null or empty array,
        // or else the address of element 0. Positions 25 to 31 call the copy and discard its
        // result, and positions 32 to 38 unpin and return the array.
        CilCode[] pattern =
        [
            CilCode.Ldarg, CilCode.Call, CilCode.Ldarg, CilCode.Call, CilCode.Stloc, CilCode.Ldloc, CilCode.Newarr, CilCode.Stloc, CilCode.Ldloc,
            CilCode.Dup, CilCode.Stloc, CilCode.Brfalse, CilCode.Ldloc, CilCode.Ldlen, CilCode.Conv_I4, CilCode.Brtrue, CilCode.Ldc_I4,
            CilCode.Conv_U, CilCode.Stloc, CilCode.Br, CilCode.Ldloc, CilCode.Ldc_I4, CilCode.Ldelema, CilCode.Conv_U, CilCode.Stloc,
            CilCode.Ldarg, CilCode.Ldobj, CilCode.Ldloc, CilCode.Ldloc, CilCode.Ldc_I4, CilCode.Call, CilCode.Pop, CilCode.Ldnull, CilCode.Stloc,
            CilCode.Ldloc, CilCode.Stloc, CilCode.Br, CilCode.Ldloc, CilCode.Ret
        ];

        // The local roles are 0 for the count, 1 for the array, 2 for the element pointer, 3 for
        // the pinned array and 4 for the return value. For example, Same(3, 10, 12, 20, 33)
        // requires the dup store, both pinned-array loads and the ldnull store to use the pinned
        // local.
        if (source.Length != pattern.Length || source.Where((_, i) => source[i].OpCode.Code != pattern[i]).Any() ||
            !Operand(0, sourceMethod.DeclaringModule.CorLibTypeFactory.Int32) || !Operand(1, array) ||
            !Operand(2, array.BaseType.MakePointerType()) || !Operand(3, array.MakePinnedType()) || !Operand(4, array) ||
            !Same(0, 4, 5, 28) || !Same(1, 7, 8, 34) || !Same(2, 18, 24, 27) || !Same(3, 10, 12, 20, 33) || !Same(4, 35, 37) ||
            source[0].Operand != sourceMethod.Parameters.ThisParameter || source[2].Operand != sourceMethod.Parameters.ThisParameter ||
            source[25].Operand != sourceMethod.Parameters.ThisParameter || source[16].Operand is not 0 || source[21].Operand is not 0 ||
            source[29].Operand is not 0 || !Type(6, array.BaseType) || !Type(22, array.BaseType) ||
            !Type(26, sourceMethod.DeclaringType.ToTypeSignature()) || !Branch(11, 16) || !Branch(15, 20) || !Branch(19, 25) || !Branch(36, 37))
        {
            return false;
        }

        CorLibTypeFactory factory = sourceMethod.DeclaringModule.CorLibTypeFactory;

        // Each callee is swapped for the counterpart that ownerType generated; CopyTo_Pointer must
        // be static, taking the recorder, an element pointer, an int and a bool, and returning an
        // int.
        if (!Method(1, "CheckInitializedAndThrow", MethodSignature.CreateInstance(factory.Void), out IMethodDescriptor ensure) ||
            !Method(3, "get_Count", MethodSignature.CreateInstance(factory.Int32), out IMethodDescriptor count) ||
            !Method(30, "CopyTo_Pointer", MethodSignature.CreateStatic(factory.Int32, sourceMethod.DeclaringType.ToTypeSignature(),
                array.BaseType.MakePointerType(), factory.Int32, factory.Boolean), out IMethodDescriptor copy))
        {
            return false;
        }

        target.CilMethodBody!.LocalVariables.Clear();
        target.CilMethodBody.InitializeLocals = true;
        CilLocalVariable length = AddArrayLocal(imports.Module.CorLibTypeFactory.Int32);
        CilLocalVariable result = AddArrayLocal(target.Signature.ReturnType);
        CilLocalVariable stored = AddArrayLocal(imports.Module.CorLibTypeFactory.IntPtr);
        CilLocalVariable names = AddArrayLocal(imports.Module.CorLibTypeFactory.IntPtr);
        ReferenceImporter importer = imports.Module.DefaultImporter;
        body.Add(CilOpCodes.Ldarg_0);
        body.Add(CilOpCodes.Call, ensure);
        body.Add(CilOpCodes.Ldarg_0);
        body.Add(CilOpCodes.Call, count);
        body.Add(CilOpCodes.Stloc, length);
        body.Add(CilOpCodes.Ldloc, length);
        body.Add(CilOpCodes.Conv_I8);
        // The count is widened with conv.i8 before it becomes the constructor's size argument.
        body.Add(CilOpCodes.Newobj, importer.ImportMethod(imports.Il2CppStructArrayctor_size.Get(elementType)));
        body.Add(CilOpCodes.Stloc, result);

        // The try block starts here, so the finally block covers the pin and the copy but not the
        // allocation.
        CilInstructionLabel start = new(body.Add(CilOpCodes.Ldloc, result));
        body.Add(CilOpCodes.Ldloca, names);
        // Pin receives the result and the address of names; its return value is kept in stored for
        // release, and names then serves as the destination pointer.
        body.Add(CilOpCodes.Call, ((IMethodDefOrRef)importer.ImportMethod(typeof(InteropNativeArrayBuffer).GetMethod(nameof(InteropNativeArrayBuffer.Pin))!))
            .MakeGenericInstanceMethod(elementType));
        body.Add(CilOpCodes.Stloc, stored);
        body.Add(CilOpCodes.Ldarg_0);
        // The recorder is passed by value, just as the original ldobj passed it to CopyTo_Pointer.
        body.Add(CilOpCodes.Ldobj, target.DeclaringType);
        body.Add(CilOpCodes.Ldloc, names);
        body.Add(CilOpCodes.Conv_U);
        body.Add(CilOpCodes.Ldloc, length);
        // Zero is the bool argument, matching the original ldc.i4 0 at position 29; the int result
        // is popped.
        body.Add(CilOpCodes.Ldc_I4_0);
        body.Add(CilOpCodes.Call, copy);
        body.Add(CilOpCodes.Pop);

        CilInstructionLabel normal = new();
        body.Add(CilOpCodes.Leave, normal);
        // The finally block releases the pinned storage and then keeps result reachable until that
        // point.
        CilInstructionLabel cleanup = new(body.Add(CilOpCodes.Ldloc, stored));
        body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(InteropNativeValueStorage).GetMethod(nameof(InteropNativeValueStorage.ReleaseArgument))!));
        body.Add(CilOpCodes.Ldloc, result);
        body.Add(CilOpCodes.Call, importer.ImportMethod(typeof(GC).GetMethod(nameof(GC.KeepAlive))!));
        body.Add(CilOpCodes.Endfinally);
        // The return sits after endfinally, so leave reaches it only once cleanup has run.
        normal.Instruction = body.Add(CilOpCodes.Ldloc, result);
        body.Add(CilOpCodes.Ret);
        // TryEnd and HandlerEnd are exclusive, so the try block ends just before cleanup and the
        // handler ends just before normal.
        target.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Finally, TryStart = start, TryEnd = cleanup, HandlerStart = cleanup, HandlerEnd = normal
        });
        return true;

        // Local index has the exact type.
        bool Operand(int local, TypeSignature type) =>
            SignatureComparer.Default.Equals(original.LocalVariables[local].VariableType, type);

        // Every listed position uses the same local.
        bool Same(int local, params int[] positions) =>
            positions.All(position => ReferenceEquals(source[position].Operand, original.LocalVariables[local]));

        // Used for the newarr and ldelema element type and for the ldobj recorder type.
        bool Type(int position, TypeSignature type) =>
            source[position].Operand is ITypeDefOrRef operand && SignatureComparer.Default.Equals(operand.ToTypeSignature(), type);

        // The jump lands on the filtered position, after any nops the filter dropped.
        bool Branch(int position, int destination)
        {
            if (source[position].Operand is not CilInstructionLabel { Instruction: { } landing })
                return false;
            // A landing instruction that is not in the original list gives -1 and fails the bounds
            // check.
            int index = original.Instructions.IndexOf(landing);
            // For instance, a brfalse whose label points at a nop just before ldc.i4 still matches
            // position 16 after that nop is skipped.
            while (index >= 0 && index < original.Instructions.Count && original.Instructions[index].OpCode.Code == CilCode.Nop)
                index++;
            return index >= 0 && index < original.Instructions.Count && ReferenceEquals(original.Instructions[index], source[destination]);
        }

        // The callee is the declaring type's own method; the new body calls its generated counterpart.
        bool Method(int position, string name, MethodSignature signature, out IMethodDescriptor method)
        {
            method = null!;
            // Names are compared on the declaring type's full name, and the definition must
            // resolve before ownerType can map it to a generated method.
            if (source[position].Operand is not IMethodDescriptor callee || callee.Name != name
                    || callee.DeclaringType?.FullName != sourceMethod.DeclaringType!.FullName
                    || !SignatureComparer.Default.Equals(callee.Signature, signature)
                    || callee.Resolve() is not { } definition || ownerType.TryGetMethodByUnityAssemblyMethod(definition) is not { } generated)
                return false;
            method = generated.NewMethod;
            return true;
        }
    }
}
