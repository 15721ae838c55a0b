/*
 * Recognises two kinds of IL for the interop translator: one fixed-shape Unity byte-array hashing
 * routine, and calls made against CLR collection contracts such as List, Stack, Queue, enumerators
 * and IDisposable. FindFixedHashArrayBuffer matches the hashing body instruction by instruction
 * and reports which instructions and locals pin and address the array, or null on any mismatch.
 * For collections, TryTranslateManagedCollectionConstrainedCall handles a constrained prefix and
 * records the contract for the call it guards in constrainedCollectionCalls.
 * TryTranslateManagedCollectionMethod then finds that call through currentInstruction, so the
 * prefix must be processed first for the recorded contract to apply. IsManagedCollectionMember is
 * the shared allow-list of names and arities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
namespace Dortelio.Preloader;
internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns null unless sourceMethod and its body match exactly, so a caller can treat null as
    /// "not this routine" rather than as an error.
    /// </summary>
    private FixedNativeArrayBuffer FindFixedHashArrayBuffer(CilMethodBody original)
    {
        MethodSignature signature=sourceMethod.Signature;
        // Both parameter lookups are guarded by the count of two, so indexing never runs on
        // another arity; with any other count both come out null and the gate below rejects.
        SzArrayTypeSignature hashArray=signature?.ParameterTypes.Count==2?signature.ParameterTypes[0] as SzArrayTypeSignature:null;
        TypeSignature element=hashArray?.BaseType;
        ByReferenceTypeSignature hashOutput=signature?.ParameterTypes.Count==2?signature.ParameterTypes[1] as ByReferenceTypeSignature:null;
        if(sourceMethod.Name!="ComputeHash128" || !sourceMethod.IsStatic || sourceMethod.GenericParameters.Count!=0
            || sourceMethod.DeclaringType.FullName!="UnityEngine.HashUtilities" || sourceMethod.DeclaringModule.Assembly.Name!="UnityEngine.CoreModule"
            || !InteropDelegateContracts.HasStandardConvention(signature) || signature.ReturnType.ElementType!=ElementType.Void
            || hashArray is null || element is null || element.ElementType!=ElementType.U1 || signature.ParameterTypes.Count!=2
            || hashOutput is null || hashOutput.BaseType.FullName!="UnityEngine.Hash128"
            || InteropRestoredTypeSupport.GetAssemblyName(hashOutput.BaseType)!="UnityEngine.CoreModule" || original.ExceptionHandlers.Count!=0
            || original.LocalVariables.Count!=4 || (sourceMethod.ImplAttributes & (MethodImplAttributes.CodeTypeMask|MethodImplAttributes.Synchronized))!=0)
            return null;
        // Nops are dropped before matching, so the fixed positions used below (2, 5, 13, 21 and so
        // on) line up with the pattern however many nops the body holds.
        CilInstruction[] source=original.Instructions.Where(instruction=>instruction.OpCode.Code!=CilCode.Nop).ToArray();
        // The pattern pins &array[0], converts it to a pointer, stores the array length as a
        // 64-bit value, takes the address of the hash argument, calls the hash routine with
        // pointer, length and output address, and finally stores zero to release the pin.
        CilCode[] pattern={CilCode.Ldarg,CilCode.Ldc_I4,CilCode.Ldelema,CilCode.Stloc,CilCode.Ldloc,CilCode.Conv_U,CilCode.Stloc,CilCode.Ldarg,CilCode.Ldlen,CilCode.Conv_I4,CilCode.Conv_I8,CilCode.Stloc,CilCode.Ldarg,CilCode.Call,CilCode.Stloc,CilCode.Ldloc,CilCode.Ldloc,CilCode.Ldloc,CilCode.Call,CilCode.Ldc_I4,CilCode.Conv_U,CilCode.Stloc,CilCode.Ret};
        if(source.Length!=pattern.Length || source.Where((instruction,index)=>instruction.OpCode.Code!=pattern[index]).Any())
            return null;
        CorLibTypeFactory factory=sourceMethod.DeclaringModule.CorLibTypeFactory;
        // Local 0 is the byte pointer, local 1 the pinned byref, local 2 the ulong length and
        // local 3 the hash pointer; each UsesLocal call lists the store and load positions that
        // must touch that local and no other.
        if(!HasLocalType(0,hashArray.BaseType.MakePointerType()) || !HasLocalType(1,hashArray.BaseType.MakeByReferenceType().MakePinnedType())
            || !HasLocalType(2,factory.UInt64) || !HasLocalType(3,hashOutput.BaseType.MakePointerType())
            || !UsesLocal(0,6,15) || !UsesLocal(1,3,4,21) || !UsesLocal(2,11,16) || !UsesLocal(3,14,17)
            || source[0].Operand!=sourceMethod.Parameters[0] || source[7].Operand!=sourceMethod.Parameters[0]
            || source[12].Operand!=sourceMethod.Parameters[1] || source[1].Operand is not int storeFalseFirst || storeFalseFirst!=0
            || source[19].Operand is not int storeFalseSecond || storeFalseSecond!=0
            || source[2].Operand is not ITypeDefOrRef targetArray || !SignatureComparer.Default.Equals(targetArray.ToTypeSignature(),hashArray.BaseType)
            || source[13].Operand is not IMethodDescriptor addressGet || !TryGetValueAddressIntrinsic(addressGet,out TypeSignature addressTarget)
            || !SignatureComparer.Default.Equals(addressTarget,hashOutput.BaseType) || source[18].Operand is not IMethodDescriptor computeMethod
            || !IsHashBufferConsumer(computeMethod,hashOutput.BaseType))
            return null;
        // Each unresolvable type or wrong resolved shape rejects. The byte array must resolve to
        // Il2CppStructArray of exactly the resolved byte element, and the hash type must allow
        // stack address layout.
        TypeSignature managedSourceType=resolver.Resolve(hashArray.BaseType);
        TypeSignature managedHashType=resolver.Resolve(hashOutput.BaseType);
        TypeSignature target=resolver.Resolve(hashArray);
        if(managedSourceType is null || managedSourceType.ElementType!=ElementType.U1 || managedHashType is null
            || !HasStackAddressLayout(hashOutput.BaseType,managedHashType,new HashSet<TypeDefinition>())
            || !SignatureComparer.Default.Equals(GetEmittedAddressReceiverType(source[12]),managedHashType.MakeByReferenceType())
            || target is not GenericInstanceTypeSignature structArray || structArray.TypeArguments.Count!=1
            || !SignatureComparer.Default.Equals(structArray.GenericType,imports.Il2CppStructArray.ToTypeDefOrRef())
            || !SignatureComparer.Default.Equals(structArray.TypeArguments[0],managedSourceType))
            return null;
        // Producer is the ldelema at 2, PointerConversion the conv.u at 5, OutputAddress the
        // address call at 13, and Clears holds the stloc at 21 that writes zero into the pinned
        // local.
        return new FixedNativeArrayBuffer
        {
            Producer=source[2],
            PointerConversion=source[5],
            SourcePin=original.LocalVariables[1],
            OwnerType=target,
            Element=managedSourceType,
            OutputAddress=source[13],
            OutputElement=managedHashType,
            Clears={source[21]}
        };

        // Indexing is safe here because the gate above already required exactly four locals.
        bool HasLocalType(int index,TypeSignature type)
            =>SignatureComparer.Default.Equals(original.LocalVariables[index].VariableType,type);
        // Compares operand identity, so every listed position must reference this exact local
        // object.
        bool UsesLocal(int index,params int[] positions)
            =>positions.All(position=>source[position].Operand==original.LocalVariables[index]);
    }

    private bool IsHashBufferConsumer(IMethodDescriptor method, TypeSignature hashType)
    {
        CorLibTypeFactory factory=sourceMethod.DeclaringModule.CorLibTypeFactory;
        // Accepts only a static void method taking (void*, ulong, hashType*), which is the
        // consumer the pattern passes pointer, length and output address to.
        return method.Name=="ComputeHash128" && method.DeclaringType.FullName=="UnityEngine.HashUnsafeUtilities"
            && InteropRestoredTypeSupport.GetAssemblyName(method.DeclaringType.ToTypeSignature())=="UnityEngine.CoreModule"
            && SignatureComparer.Default.Equals(method.Signature,MethodSignature.CreateStatic(factory.Void,[factory.Void.MakePointerType(),factory.UInt64,hashType.MakePointerType()]));
    }
    private bool TryTranslateManagedCollectionMethod(CilOpCode code,IMethodDescriptor method,out CilInstruction translated)
    {
        translated=null;
        TypeSignature declaring=method.DeclaringType?.ToTypeSignature();
        // A call preceded by a constrained prefix was already vetted, so it is translated against
        // the recorded contract without further receiver checks. An open generic contract passes
        // no imported type.
        if(constrainedCollectionCalls.TryGetValue(currentInstruction,out Type constrainedContract))
        {
            bool constructor=IsManagedCollectionMember(constrainedContract,method);
            translated=TranslatePublicClrContractMethod(code,method,constrainedContract,
                constructor,"managed-collection-method-unavailable",
                constrainedContract.IsGenericTypeDefinition?null:imports.Module.DefaultImporter.ImportTypeSignature(constrainedContract));
            return true;
        }
        if(InteropManagedCollectionLowering.TryGetStorage(context,declaring,out TypeSignature storage,out Type contract))
        {
            // These four members compare elements, and storage that needs native equality would
            // give different matches under CLR equality, so a failure instruction is emitted
            // instead.
            if((string)method.Name is "Contains" or "Remove" or "IndexOf" or "LastIndexOf" && InteropManagedDictionaryLowering.NeedsNativeEquality(context,storage))
            {
                translated=FailInstruction("managed-collection-native-element-equality",
                    "Element equality needs native key comparison; CLR wrapper equality would change lookup semantics.");
                return true;
            }
            // The receiver sits beneath the arguments, so it is read at a depth equal to the
            // parameter count. Value-type contracts need a byref to the declaring type. Reference
            // contracts accept null or an assignable type. Constructors have no receiver and skip
            // this check.
            if(code.Code!=CilCode.Newobj && (!TryGetStackValue(currentInstruction,method.Signature?.ParameterTypes.Count??0,out StackValue value)
                    || (contract.IsValueType ? value.Type is not ByReferenceTypeSignature storeAddress
                        || !SignatureComparer.Default.Equals(storeAddress.BaseType,declaring)
                        : !value.IsNull && !InteropManagedCollectionLowering.CanAssign(context,value.Type,declaring!))))
                return RejectManagedCollectionCall(out translated);
            bool constructor=IsManagedCollectionMember(contract,method);
            translated=TranslatePublicClrContractMethod(code,method,contract,
                constructor,"managed-collection-method-unavailable",null);
            return true;
        }
        // Covers non-generic IEnumerator or IDisposable calls whose receiver on the stack is a
        // managed collection contract.
        if(method.Signature is {HasThis:true} && TryGetStackValue(currentInstruction,method.Signature.ParameterTypes.Count,out StackValue enumeratorReceiver)
            && InteropManagedCollectionLowering.TryGetContract(context,enumeratorReceiver.Type,out _,out Type enumeratorContract)
            && (method.DeclaringType?.FullName is "System.Collections.IEnumerator" or "System.IDisposable"))
        {
            // Only a generic enumerator receiver is accepted here, and only when the declaring
            // interface has a source contract; anything else fails through
            // RejectManagedCollectionCall.
            if(enumeratorContract!=typeof(IEnumerator<>) || !InteropArraySegmentLowering.HasSourceContract(declaring.ToTypeDefOrRef()))
                return RejectManagedCollectionCall(out translated);
            Type clrContract=method.DeclaringType.FullName=="System.IDisposable"?typeof(IDisposable):typeof(IEnumerator);
            translated=TranslatePublicClrContractMethod(code,method,clrContract,
                IsManagedCollectionMember(clrContract,method),"managed-collection-method-unavailable",
                imports.Module.DefaultImporter.ImportTypeSignature(clrContract));
            return true;
        }
        return false;

        // A receiver outside the proven CLR contract fails the call.
        bool RejectManagedCollectionCall(out CilInstruction translated)
        {
            // Whatever failure TryPrepareCollectionReference yields becomes the translation, and
            // true is returned so the caller treats the call as handled, not as unrecognised.
            TryPrepareCollectionReference(out CilInstruction? failure);
            translated = failure!;
            return true;
        }
    }
    private static bool IsManagedCollectionMember(Type contract,IMethodDescriptor method)
    {
        MethodSignature signature=method.Signature;
        // Only non-generic instance methods qualify, so static members and generic methods are
        // never treated as contract members.
        if(signature is null || !signature.HasThis || signature.GenericParameterCount!=0)
            return false;
        int count=signature.ParameterTypes.Count;
        // Contracts that IsEnumerator accepts are checked before the concrete collections and
        // allow only parameterless get_Current, MoveNext and Dispose.
        if(InteropManagedCollectionLowering.IsEnumerator(contract))
            return count==0 && (string)method.Name is "get_Current" or "MoveNext" or "Dispose";
        // Contracts are compared by reference with open generic definitions, so the caller must
        // pass typeof(Queue<>) rather than a closed type. Queue allows only a parameterless
        // constructor.
        if(contract==typeof(Queue<>))
            return ((string)method.Name) switch
            {
                ".ctor" or "get_Count" or "Dequeue"=>count==0,
                "Enqueue"=>count==1,
                _=>false
            };
        if(contract==typeof(Stack<>))
            return ((string)method.Name) switch
            {
                ".ctor"=>count is 0 or 1,
                "get_Count" or "Clear" or "Pop" or "Peek" or "ToArray" or "TrimExcess" or "GetEnumerator"=>count==0,
                "Push" or "Contains" or "TryPop" or "TryPeek" or "EnsureCapacity"=>count==1,
                "CopyTo"=>count==2,
                _=>false
            };
        // Arities follow List overloads; for example IndexOf allows 1 to 3 arguments (item; item
        // and index; item, index and count), and CopyTo allows 1, 2 or 4.
        if(contract==typeof(List<>))
            return ((string)method.Name) switch
            {
                ".ctor"=>count is 0 or 1,
                "get_Count" or "Clear" or "ToArray" or "GetEnumerator" or "TrimExcess" or "get_Capacity"=>count==0,
                "Add" or "AddRange" or "Contains" or "Remove" or "RemoveAt" or "EnsureCapacity" or "get_Item" or "set_Capacity"=>count==1,
                "set_Item" or "Insert" or "GetRange" or "InsertRange" or "RemoveRange"=>count==2,
                "IndexOf" or "LastIndexOf"=>count is >=1 and <=3,
                "Reverse"=>count is 0 or 2,
                "CopyTo"=>count is 1 or 2 or 4,
                _=>false
            };
        // The remaining contracts each allow a single parameterless member, except IEnumerator,
        // which allows both MoveNext and Reset.
        if(count==0 && contract==typeof(IEnumerable<>) && method.Name=="GetEnumerator") return true;
        if(count==0 && contract==typeof(IEnumerator<>) && method.Name=="get_Current") return true;
        if(count==0 && contract==typeof(IEnumerator) && (string)method.Name is "MoveNext" or "Reset") return true;
        return count==0 && contract==typeof(IDisposable) && method.Name=="Dispose";
    }
    private bool TryTranslateManagedCollectionConstrainedCall(CilInstruction prefix,TypeSignature receiver,IMethodDescriptor method,CilInstruction call,out CilInstruction translated)
    {
        translated=null;
        TypeSignature declaring=method.DeclaringType?.ToTypeSignature();
        // A declaring type that is not a managed contract is only considered when the receiver is
        // a generic parameter or a collection or dictionary enumerator.
        bool managedContract=InteropManagedCollectionLowering.TryGetContract(context,declaring,out _,out Type contract);
        bool enumeratorReceiver=InteropManagedCollectionLowering.TryGetStorage(context,receiver,out _,out Type enumeratorType)
            && InteropManagedCollectionLowering.IsEnumerator(enumeratorType)
            || InteropManagedDictionaryLowering.TryGetStorage(context,receiver,out _,out _,out Type dictionaryEnumeratorType)
            && InteropManagedDictionaryLowering.IsEnumerator(dictionaryEnumeratorType);
        if(!managedContract)
        {
            // Returning false leaves the prefix to other translators; only IEnumerator and
            // IDisposable are mapped for this fallback.
            if(receiver is not GenericParameterSignature && !enumeratorReceiver || declaring is null
                || !InteropArraySegmentLowering.HasSourceContract(declaring.ToTypeDefOrRef()))
                return false;
            contract=declaring.FullName=="System.Collections.IEnumerator"?typeof(IEnumerator):
                declaring.FullName=="System.IDisposable"?typeof(IDisposable):null;
            if(contract is null)
                return false;
        }
        TypeSignature resolvedReceiver=resolver.Resolve(receiver);
        TypeSignature resolvedContract=managedContract?resolver.Resolve(declaring):imports.Module.DefaultImporter.ImportTypeSignature(contract);
        // For a generic parameter, ownership needs a proven managed base from the resolved
        // receiver to the resolved contract. Otherwise it holds for an enumerator receiver outside
        // a managed contract, or when the receiver's boxed contract equals the declaring type.
        bool storageOwner=receiver is GenericParameterSignature
            ? resolvedReceiver is not null && resolvedContract is not null
                && ProvesManagedBase(resolvedReceiver,resolvedContract,new HashSet<string>(),0,true)
            : !managedContract && enumeratorReceiver
                || InteropManagedCollectionLowering.TryGetBoxContract(context,receiver,out TypeSignature boxedContract)
                && SignatureComparer.Default.Equals(boxedContract,declaring);
        // Without a managed contract or proven ownership the prefix is not claimed, but a managed
        // contract that lacks ownership falls into the failure below.
        if(!managedContract && !storageOwner)
            return false;
        // Generic method instances are rejected. The value on the stack must be a byref to the
        // unresolved receiver type, as a constrained call requires.
        if(method is MethodSpecification
            || !InteropDelegateContracts.HasStandardConvention(method.Signature)
            || !IsManagedCollectionMember(contract,method)
            || !storageOwner || resolvedReceiver is null
            || !TryGetStackValue(prefix,method.Signature.ParameterTypes.Count,out StackValue receiverAddress)
            || receiverAddress.Type is not ByReferenceTypeSignature emittedReceiver
            || !SignatureComparer.Default.Equals(emittedReceiver.BaseType,receiver))
        {
            translated=FailInstruction("managed-collection-constrained-call",
                "The constrained receiver does not prove the exact CLR collection interface.");
            return true;
        }
        // The recorded contract is keyed by the call instruction, so the call's own translation
        // can pick it up; the prefix is re-emitted with the resolved receiver type.
        constrainedCollectionCalls.Add(call,contract);
        translated=body.Add(CilOpCodes.Constrained,resolvedReceiver.ToTypeDefOrRef());
        return true;
    }
}
