/*
 * Plans and emits the rewrite of a `call` to `IntPtr.ToInt32` whose receiver comes from a tracked
 * reference location. The planning method checks the source call, the reference location, the
 * translated `IntPtr` type and exactly one matching `ToInt32` method, and records the location and
 * target in a `ReferenceUse`. The emit method then stores the location, reads the native pointer
 * through it, bit-casts that pointer to the translated struct, and calls the translated `ToInt32`
 * on its address.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Cloning;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.IO;
using AsmResolver.PE;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using AsmResolver.PE.Exports;
using AsmResolver.PE.File;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns false with `use` left null whenever any check fails, so the caller can fall back to
    /// other plans; only a fully matched call yields a `ReferenceCall`.
    /// </summary>
    private bool TryPlanIntPtrReferenceToInt32(CilInstruction instruction,
        IMethodDescriptor method, ReferenceOrigins[] consumed, out ReferenceUse? use)
    {
        use = null;
        var signature = method.Signature;
        var source = sourceMethod.DeclaringModule!.CorLibTypeFactory;
        var gameReference = imports.Module.CorLibTypeFactory;
        // Matches only on a 64-bit host, and only a plain `call` to the parameterless instance
        // `int ToInt32()` of the source corlib's `IntPtr`. Exactly one consumed origin is allowed,
        // and its location must map source `IntPtr` to game `IntPtr`. That location must also be
        // readable by native value access, by array element or by getter.
        if (IntPtr.Size != 8 || instruction.OpCode.Code != CilCode.Call ||
            method.Name != nameof(IntPtr.ToInt32) ||
            (method.DeclaringType?.ToTypeSignature() as CorLibTypeSignature)?.ElementType !=
                ElementType.I ||
            !SignatureComparer.Default.Equals(method.DeclaringType!, source.IntPtr.Type) ||
            !InteropDelegateContracts.HasStandardConvention(signature) || !signature.HasThis ||
            signature.GenericParameterCount != 0 || signature.ParameterTypes.Count != 0 ||
            (signature.ReturnType as CorLibTypeSignature)?.ElementType != ElementType.I4 ||
            !SignatureComparer.Default.Equals(signature.ReturnType.ToTypeDefOrRef(),
                source.Int32.Type) || consumed.Length != 1 ||
            !TryGetReferenceLocation(consumed[0], out var location, out _) ||
            !SignatureComparer.Default.Equals(location.SourceElement,
                (TypeSignature)source.IntPtr) ||
            !SignatureComparer.Default.Equals(location.Element,
                (TypeSignature)gameReference.IntPtr) ||
            (!location.UsesNativeValueAccess && !location.IsArray && location.Getter == null))
        {
            return false;
        }

        // The translated `IntPtr` must be a non-generic, explicit-layout blittable value type
        // whose declared size, if any, equals the pointer size, so the later bit-cast keeps every
        // byte.
        var sourceIntPtr = context.CorLib.TryGetTypeByName(typeof(IntPtr).FullName!);
        if (sourceIntPtr?.OriginalType == null || !sourceIntPtr.NewType.IsValueType ||
            !sourceIntPtr.NewType.IsExplicitLayout ||
            sourceIntPtr.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.BlittableStruct ||
            sourceIntPtr.NewType.GenericParameters.Count != 0 ||
            (sourceIntPtr.NewType.ClassLayout is { ClassSize: > 0 } sourceLayout &&
                sourceLayout.ClassSize != (uint)IntPtr.Size))
        {
            return false;
        }

        // Exactly one instance field, at offset 0 and of the game's `IntPtr` type, so the struct's
        // bits are exactly one native pointer.
        var fields = sourceIntPtr.NewType.Fields.Where(field => !field.IsStatic).ToArray();
        if (fields.Length != 1 || fields[0].FieldOffset != 0 ||
            !SignatureComparer.Default.Equals(fields[0].Signature?.FieldType,
                (TypeSignature)gameReference.IntPtr))
        {
            return false;
        }

        // Scans for the lone translated parameterless instance `ToInt32` returning `int`; virtual
        // and abstract overloads are skipped.
        InteropMethodContext? target = null;
        foreach (var candidate in sourceIntPtr.Methods)
        {
            var definition = candidate.OriginalMethod;
            if (definition.Name != nameof(IntPtr.ToInt32) || definition.IsStatic ||
                definition.IsVirtual || definition.IsAbstract ||
                !InteropDelegateContracts.HasStandardConvention(definition.Signature) ||
                !definition.Signature.HasThis || definition.Signature.GenericParameterCount != 0 ||
                definition.Signature.ParameterTypes.Count != 0 ||
                (definition.Signature.ReturnType as CorLibTypeSignature)?.ElementType !=
                    ElementType.I4)
            {
                continue;
            }

            // A second match makes the target ambiguous, so planning gives up rather than pick
            // one.
            if (target != null)
                return false;
            target = candidate;
        }
        // The target needs a method-info pointer field and a nonzero RVA, and its new signature
        // must be a public instance method returning the game's `Int32`.
        if (target?.NonGenericMethodInfoPointerField == null || target.Rva == 0 ||
            target.NewMethod.IsStatic || !target.NewMethod.IsPublic ||
            !target.NewMethod.Signature!.HasThis ||
            target.NewMethod.Signature.GenericParameterCount != 0 ||
            target.NewMethod.Signature.ParameterTypes.Count != 0 ||
            !SignatureComparer.Default.Equals(target.NewMethod.Signature.ReturnType,
                (TypeSignature)gameReference.Int32))
        {
            return false;
        }

        use = new ReferenceUse
        {
            Call = new ReferenceCall
            {
                IntPtrToInt32Location = location,
                IntPtrToInt32Method = target.NewMethod,
            },
        };
        return true;
    }

    /// <summary>
    /// Expects the location value on the evaluation stack and leaves the `int` result there.
    /// </summary>
    private CilInstruction EmitIntPtrReferenceToInt32(ReferenceCall call)
    {
        var importer = imports.Module.DefaultImporter;
        var sourceElement = importer.ImportTypeSignature(
            call.IntPtrToInt32Method.DeclaringType!.ToTypeSignature());
        // One local holds the location for `EmitReferenceAccess`; the other holds the struct so
        // its address can serve as `this`.
        var locationLocal = AddArrayLocal(
            importer.ImportTypeSignature(typeof(InteropReferenceLocation)));
        var elementLocal = AddArrayLocal(sourceElement);

        // This `stloc` is the first emitted instruction and is what the method returns.
        var firstInstruction = body.Add(CilOpCodes.Stloc, locationLocal);
        EmitReferenceAccess(call.IntPtrToInt32Location, locationLocal, null);

        // `Unsafe.BitCast` reinterprets the native `IntPtr` as the translated struct; the size and
        // layout checks during planning make both sides the same width.
        var bitCast = (IMethodDefOrRef)importer.ImportMethod(
            typeof(Unsafe).GetMethod(nameof(Unsafe.BitCast))!);
        body.Add(CilOpCodes.Call, bitCast.MakeGenericInstanceMethod(
            imports.Module.CorLibTypeFactory.IntPtr, sourceElement));
        body.Add(CilOpCodes.Stloc, elementLocal);
        // The struct is stored and then loaded by address, because an instance method on a value
        // type takes a managed pointer as `this`.
        body.Add(CilOpCodes.Ldloca, elementLocal);
        body.Add(CilOpCodes.Call, importer.ImportMethod(call.IntPtrToInt32Method));
        return firstInstruction;
    }
}
