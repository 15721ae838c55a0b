/*
 * Rewrites IL that takes a pointer into an array and hands it to one call, so that the translated
 * body pins the array through InteropNativeArrayBuffer and releases it on every exit.
 * TryFindFixedPointerCall and TryFindInstancedBufferOffset match the original IL and fill a
 * FixedNativeArrayBuffer plan. InitializeFixedArrayBuffer adds the locals the plan needs and
 * stores the plan in the fixedArrayBuffer field, which the later steps read.
 * TryTranslateFixedArrayBuffer is then asked about each instruction and substitutes the pin,
 * offset, output and clear sequences. CompleteFixedArrayBuffer runs after all emission and wraps
 * the emitted body in a try/finally that repeats the release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Allocates the plan's working locals: the array owner, its index, the handle returned by Pin
    /// and the data pointer that Pin writes through its address.
    /// </summary>
    private void InitializeFixedArrayBuffer(InteropMethodTranslator.FixedNativeArrayBuffer plan)
    {
      plan.Owner = AddArrayLocal(plan.OwnerType);
      plan.Index = AddArrayLocal(imports.Module.CorLibTypeFactory.Int32);
      plan.Handle = AddArrayLocal(imports.Module.CorLibTypeFactory.IntPtr);
      plan.Data = AddArrayLocal(imports.Module.CorLibTypeFactory.IntPtr);
      if (plan.OutputAddress != null)
      {
        // When an output element's address is taken, the source pin local is retyped to IntPtr and
        // a pinned by-ref local of the output element type is added to hold that address.
        locals[plan.SourcePin].VariableType = imports.Module.CorLibTypeFactory.IntPtr;
        plan.OutputPin = AddArrayLocal(((ITypeDescriptor) ((ITypeDescriptor) plan.OutputElement).MakeByReferenceType()).MakePinnedType());
      }
      // Zeroed locals matter because the finally added by CompleteFixedArrayBuffer releases Handle
      // and Owner even on exits reached before the producer has set them.
      target.CilMethodBody.InitializeLocals = true;
      fixedArrayBuffer = plan;
    }

    /// <summary>
    /// True only for a method generic parameter of sourceMethod whose constraints match the way C#
    /// encodes the unmanaged constraint. That means the struct flag plus a ValueType constraint
    /// carrying a required UnmanagedType modifier from one of the listed core assemblies. Type
    /// generic parameters and out-of-range indexes return false.
    /// </summary>
    private bool ProvesUnmanagedBufferElement(GenericParameterSignature signature)
    {
      if (signature.ParameterType != GenericParameterType.Method || signature.Index >= sourceMethod.GenericParameters.Count)
        return false;
      GenericParameter genericParameter = sourceMethod.GenericParameters[signature.Index];
      return (genericParameter.Attributes & AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.NotNullableValueTypeConstraint) != 0 && genericParameter.Constraints.Any<GenericParameterConstraint>(constraint => constraint.Constraint?.ToTypeSignature() is CustomModifierTypeSignature modifierTypeSignature && modifierTypeSignature.IsRequired && InteropRestoredGenericSupport.GetIntrinsicConstraint(modifierTypeSignature.BaseType) == typeof (ValueType) && modifierTypeSignature.ModifierType.FullName == "System.Runtime.InteropServices.UnmanagedType" && InteropRestoredTypeSupport.GetAssemblyName(modifierTypeSignature.ModifierType.ToTypeSignature()) is "mscorlib" or "netstandard" or "System.Runtime.InteropServices" or "System.Runtime" or "System.Private.CoreLib");
    }

    /// <summary>
    /// Checks that the pointer local is stored at assignment and read exactly once after it, then
    /// finds the call that consumes that read and returns the call's index in callPosition.
    /// </summary>
    private bool TryFindFixedPointerCall(
      CilMethodBody original,
      int assignment,
      CilLocalVariable pointer,
      TypeSignature element,
      HashSet<CilInstruction> entries,
      InteropMethodTranslator.FixedNativeArrayBuffer plan,
      out int callPosition)
    {
      callPosition = -1;
      CilInstructionCollection instructions = original.Instructions;
      int load = -1;
      for (int index = 0; index < instructions.Count; ++index)
      {
        // Every reference to the local must be the single later ldloc, the store at assignment, or
        // a store of zero written as ldc.i4 0; conv.i or conv.u; stloc. Any other use rejects the
        // match, including a second load or taking the local's address.
        if (instructions[index].Operand == pointer)
        {
          if (instructions[index].OpCode.Code == CilCode.Ldloc)
          {
            if (load >= 0 || index <= assignment)
              return false;
            load = index;
          }
          else if (instructions[index].OpCode.Code != CilCode.Stloc || index != assignment && (index < 2 || instructions[index - 1].OpCode.Code is not (CilCode.Conv_I or CilCode.Conv_U) || instructions[index - 2]?.OpCode.Code != CilCode.Ldc_I4 || !(instructions[index - 2].Operand is int operand) || operand != 0))
            return false;
        }
      }
      if (load < 0)
        return false;
      // The instanced-render shape is tried first because its conv.i, sizeof, mul and add are not
      // in the opcode list allowed by the walk below.
      if (InteropMethodTranslator.TryFindInstancedBufferOffset(original, load, element, entries, plan, out callPosition))
        return true;
      // Plans with a generic element are accepted only through that instanced-render shape.
      if (plan.GenericElement)
        return false;
      // depth counts the values pushed above the pointer since its load. For ldloc p; ldarg n;
      // call F(T*, int), depth is 1 at the call, which matches F's two parameters.
      int depth = 0;
      for (int position = load + 1; position < instructions.Count; ++position)
      {
        CilInstruction instruction = instructions[position];
        if (entries.Contains(instruction))
          return false;
        if (instruction.OpCode.Code == CilCode.Call && instruction.Operand is IMethodDescriptor method)
        {
          // The first call reached must be static and use the standard convention, with exactly
          // the pointer plus the values pushed since, so the pointer lands in its first parameter.
          if (!InteropDelegateContracts.HasStandardConvention(method.Signature) || method.Signature.HasThis || method.Signature.ParameterTypes.Count != depth + 1)
            return false;
          GenericContext generic = GenericContext.FromMethod(method);
          // After instantiation the first parameter must be void* or a pointer to element. The
          // return type and every other parameter must not be a pointer, a by-ref or a function
          // pointer.
          if (method.Signature.ParameterTypes[0].InstantiateGenericTypes(generic) is PointerTypeSignature pointerTypeSignature && (pointerTypeSignature.BaseType.ElementType == ElementType.Void || SignatureComparer.Default.Equals(pointerTypeSignature.BaseType, element)))
          {
            TypeSignature returnType = method.Signature.ReturnType.InstantiateGenericTypes(generic);
            if (!(returnType is PointerTypeSignature) && !(returnType is ByReferenceTypeSignature) && !(returnType is FunctionPointerTypeSignature) && !method.Signature.ParameterTypes.Skip<TypeSignature>(1).Any<TypeSignature>(type =>
            {
              TypeSignature instantiated = type.InstantiateGenericTypes(generic);
              return instantiated is PointerTypeSignature || instantiated is ByReferenceTypeSignature || instantiated is FunctionPointerTypeSignature;
            }))
            {
              callPosition = position;
              return true;
            }
          }
          return false;
        }
        // Between the load and the call, only nop, constant and argument or local loads, the
        // listed integer conversions and ldlen are allowed.
        switch (instruction.OpCode.Code)
        {
          case CilCode.Nop:
          case CilCode.Ldnull:
          case CilCode.Ldc_I4:
          case CilCode.Ldc_I8:
          case CilCode.Ldc_R4:
          case CilCode.Ldc_R8:
          case CilCode.Conv_I4:
          case CilCode.Conv_I8:
          case CilCode.Conv_U4:
          case CilCode.Conv_U8:
          case CilCode.Ldlen:
          case CilCode.Ldarg:
          case CilCode.Ldloc:
            break;
          default:
            return false;
        }
        int popCount = instruction.GetStackPopCount(original);
        int pushCount = instruction.GetStackPushCount();
        // An unknown stack effect, or a pop that would reach the pointer itself, ends the match.
        if (popCount < 0 || pushCount < 0 || popCount > depth)
          return false;
        depth += pushCount - popCount;
      }
      return false;
    }

    /// <summary>
    /// Matches ten instructions starting at the pointer load: ldarg of an int32 parameter, conv.i,
    /// sizeof element, mul, add, IntPtr.op_Explicit(void*), a RenderInstancedDataLayout local, a
    /// uint32 count local, and then a static Graphics.Internal_RenderMeshInstanced from
    /// UnityEngine.CoreModule with the six listed parameter types. In effect, pointer + index *
    /// sizeof(element) is passed as the IntPtr argument.
    /// </summary>
    private static bool TryFindInstancedBufferOffset(
      CilMethodBody original,
      int load,
      TypeSignature element,
      HashSet<CilInstruction> entries,
      InteropMethodTranslator.FixedNativeArrayBuffer plan,
      out int callPosition)
    {
      callPosition = -1;
      CilInstructionCollection instructions = original.Instructions;
      // load + 9 must be a valid index so that the whole window exists.
      if (load + 9 < instructions.Count)
      {
        CilInstruction indexLoad = instructions[load + 1];
        if (indexLoad != null && indexLoad.OpCode.Code == CilCode.Ldarg && indexLoad.Operand is Parameter parameter && parameter.ParameterType.ElementType == ElementType.I4 && instructions[load + 2].OpCode.Code == CilCode.Conv_I && instructions[load + 3] is CilInstruction sizeOf && sizeOf.OpCode.Code == CilCode.Sizeof && sizeOf.Operand is ITypeDefOrRef sizeType && SignatureComparer.Default.Equals(sizeType.ToTypeSignature(), element) && instructions[load + 4].OpCode.Code == CilCode.Mul && instructions[load + 5].OpCode.Code == CilCode.Add && instructions[load + 6] is CilInstruction conversion && conversion.OpCode.Code == CilCode.Call && conversion.Operand is IMethodDescriptor conversionMethod && !(conversionMethod.DeclaringType.FullName != "System.IntPtr") && !(conversionMethod.Name != "op_Explicit") && !conversionMethod.Signature.HasThis && conversionMethod.Signature.ParameterTypes.Count == 1 && !(conversionMethod.Signature.ReturnType.FullName != "System.IntPtr") && conversionMethod.Signature.ParameterTypes[0] is PointerTypeSignature pointerTypeSignature && pointerTypeSignature.BaseType is TypeSignature baseType && baseType.ElementType == ElementType.Void && instructions[load + 7] is CilInstruction layoutLoad && layoutLoad.OpCode.Code == CilCode.Ldloc && layoutLoad.Operand is CilLocalVariable layout && !(layout.VariableType.FullName != "UnityEngine.RenderInstancedDataLayout") && instructions[load + 8] is CilInstruction countLoad && countLoad.OpCode.Code == CilCode.Ldloc && countLoad.Operand is CilLocalVariable count && count.VariableType.ElementType == ElementType.U4 && instructions[load + 9] is CilInstruction renderCall && renderCall.OpCode.Code == CilCode.Call && renderCall.Operand is IMethodDescriptor renderMethod && !(renderMethod.DeclaringType.FullName != "UnityEngine.Graphics") && !(renderMethod.Name != "Internal_RenderMeshInstanced") && !(InteropRestoredTypeSupport.GetAssemblyName(renderMethod.DeclaringType.ToTypeSignature()) != "UnityEngine.CoreModule") && !renderMethod.Signature.HasThis && InteropDelegateContracts.HasStandardConvention(renderMethod.Signature) && renderMethod.Signature.ReturnType.ElementType == ElementType.Void && renderMethod.Signature.ParameterTypes.Select<TypeSignature, string>(type => type.FullName).SequenceEqual<string>(new string[6]
        {
          "UnityEngine.RenderParams",
          "UnityEngine.Mesh",
          "System.Int32",
          "System.IntPtr",
          "UnityEngine.RenderInstancedDataLayout",
          "System.UInt32"
        }))
        {
          // Any instruction from entries inside the window rejects the match.
          for (int index = load + 1; index <= load + 9; ++index)
          {
            if (entries.Contains(instructions[index]))
              return false;
          }
          // The load will become an ElementAddress call, and the six instructions from ldarg
          // through op_Explicit will become nops. The layout load, count load and render call are
          // left to normal translation.
          plan.OffsetLoad = instructions[load];
          plan.OffsetParameter = parameter;
          plan.OffsetCount = count;
          for (int index = load + 1; index <= load + 6; ++index)
            plan.OffsetOperations.Add(instructions[index]);
          callPosition = load + 9;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns true with copy set to the first emitted instruction when instruction belongs to the
    /// plan. Returns false otherwise, including when there is no plan.
    /// </summary>
    private bool TryTranslateFixedArrayBuffer(CilInstruction instruction, out CilInstruction copy)
    {
      copy = null;
      if (fixedArrayBuffer == null)
        return false;
      // Only the opcode of the pointer conversion is copied; its operand is dropped.
      if (instruction == fixedArrayBuffer.PointerConversion)
      {
        copy = body.Add(instruction.OpCode);
        return true;
      }
      // The output address is stored into the pinned OutputPin and reloaded as an unmanaged
      // pointer with conv.u. It stays pinned until EmitFixedArrayRelease zeroes OutputPin.
      if (instruction == fixedArrayBuffer.OutputAddress)
      {
        copy = body.Add(CilOpCodes.Stloc, fixedArrayBuffer.OutputPin);
        body.Add(CilOpCodes.Ldloc, fixedArrayBuffer.OutputPin);
        body.Add(CilOpCodes.Conv_U);
        return true;
      }
      // Emits ElementAddress<element>(Handle, mapped index parameter, count local). This leaves
      // one value, as the removed pointer-plus-offset sequence did after op_Explicit.
      if (instruction == fixedArrayBuffer.OffsetLoad)
      {
        copy = body.Add(CilOpCodes.Ldloc, fixedArrayBuffer.Handle);
        body.Add(CilOpCodes.Ldarg, TargetParameter(fixedArrayBuffer.OffsetParameter));
        body.Add(CilOpCodes.Ldloc, locals[fixedArrayBuffer.OffsetCount]);
        body.Add(CilOpCodes.Call, ((IMethodDefOrRef) imports.Module.DefaultImporter.ImportMethod(typeof (InteropNativeArrayBuffer).GetMethod("ElementAddress"))).MakeGenericInstanceMethod(fixedArrayBuffer.Element));
        return true;
      }
      // Each offset instruction still yields a copy, a nop, so that the caller receives an
      // instruction for it.
      if (fixedArrayBuffer.OffsetOperations.Contains(instruction))
      {
        copy = body.Add(CilOpCodes.Nop);
        return true;
      }
      // The stack holds the array with the index on top, so Index is stored before Owner. After
      // the bounds check, Pin fills Data through its address and returns the handle, and Data is
      // pushed in place of the original value.
      if (instruction == fixedArrayBuffer.Producer)
      {
        copy = body.Add(CilOpCodes.Stloc, fixedArrayBuffer.Index);
        body.Add(CilOpCodes.Stloc, fixedArrayBuffer.Owner);
        EmitArrayBoundsCheck(fixedArrayBuffer.Owner, fixedArrayBuffer.Index);
        body.Add(CilOpCodes.Ldloc, fixedArrayBuffer.Owner);
        body.Add(CilOpCodes.Ldloca, fixedArrayBuffer.Data);
        // PinGeneric is used instead of Pin when the plan's GenericElement flag is set.
        body.Add(CilOpCodes.Call, ((IMethodDefOrRef) imports.Module.DefaultImporter.ImportMethod(typeof (InteropNativeArrayBuffer).GetMethod(fixedArrayBuffer.GenericElement ? "PinGeneric" : "Pin"))).MakeGenericInstanceMethod(fixedArrayBuffer.Element));
        body.Add(CilOpCodes.Stloc, fixedArrayBuffer.Handle);
        body.Add(CilOpCodes.Ldloc, fixedArrayBuffer.Data);
        return true;
      }
      // A clear stores its value into the mapped source pin local and then releases the pin at
      // once.
      if (!fixedArrayBuffer.Clears.Contains(instruction))
        return false;
      copy = body.Add(CilOpCodes.Stloc, locals[fixedArrayBuffer.SourcePin]);
      EmitFixedArrayRelease(fixedArrayBuffer);
      return true;
    }

    /// <summary>
    /// Returns the first emitted instruction so CompleteFixedArrayBuffer can start its finally
    /// there. Handle is released and reset to zero, and Owner is passed to EmitAddressKeepAlive and
    /// then nulled. OutputPin, when present, is zeroed. Because a clear and the finally can both
    /// run this sequence, the second run sees zeroed and null locals.
    /// </summary>
    private CilInstruction EmitFixedArrayRelease(
      InteropMethodTranslator.FixedNativeArrayBuffer plan)
    {
      CilInstruction first = body.Add(CilOpCodes.Ldloc, plan.Handle);
      body.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof (InteropNativeValueStorage).GetMethod("ReleaseArgument")));
      body.Add(CilOpCodes.Ldc_I4_0);
      body.Add(CilOpCodes.Conv_I);
      body.Add(CilOpCodes.Stloc, plan.Handle);
      EmitAddressKeepAlive(plan.Owner);
      body.Add(CilOpCodes.Ldnull);
      body.Add(CilOpCodes.Stloc, plan.Owner);
      if (plan.OutputPin != null)
      {
        body.Add(CilOpCodes.Ldc_I4_0);
        body.Add(CilOpCodes.Conv_U);
        body.Add(CilOpCodes.Stloc, plan.OutputPin);
      }
      return first;
    }

    private void CompleteFixedArrayBuffer()
    {
      if (fixedArrayBuffer == null)
        return;
      // ret is not allowed inside a try block. A non-void result is therefore saved in a new
      // local, and each ret becomes leave to exit, preceded by stloc when there is a value.
      CilLocalVariable result = target.Signature.ReturnType.ElementType != ElementType.Void ? AddArrayLocal(target.Signature.ReturnType) : null;
      CilInstructionLabel exit = new CilInstructionLabel();
      // tryStart is taken from body[0] before the handler is appended, so the try covers
      // everything emitted so far.
      CilInstructionLabel tryStart = new CilInstructionLabel(body[0]);
      // The rets are snapshotted with ToArray because the loop inserts into body.
      foreach (CilInstruction ret in body.Where<CilInstruction>(item => item.OpCode.Code == CilCode.Ret).ToArray<CilInstruction>())
      {
        if (result == null)
        {
          ret.OpCode = CilOpCodes.Leave;
          ret.Operand = exit;
        }
        else
        {
          ret.OpCode = CilOpCodes.Stloc;
          ret.Operand = result;
          body.Insert(body.IndexOf(ret) + 1, new CilInstruction(CilOpCodes.Leave, exit));
        }
      }
      // The handler starts at the first release instruction, which also ends the try. The code
      // after endfinally loads the result, if there is one, and returns; it is both the handler's
      // end and the target of every leave.
      CilInstructionLabel handlerStart = new CilInstructionLabel(EmitFixedArrayRelease(fixedArrayBuffer));
      body.Add(CilOpCodes.Endfinally);
      exit.Instruction = result != null ? body.Add(CilOpCodes.Ldloc, result) : body.Add(CilOpCodes.Nop);
      body.Add(CilOpCodes.Ret);
      target.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler()
      {
        HandlerType = CilExceptionHandlerType.Finally,
        TryStart = tryStart,
        TryEnd = handlerStart,
        HandlerStart = handlerStart,
        HandlerEnd = exit
      });
    }
}
