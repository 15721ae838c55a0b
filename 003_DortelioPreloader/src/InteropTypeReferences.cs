/*
 * Maps type signatures from the original game assemblies onto types in the generated interop
 * assemblies, and sorts a signature into a storage category. Rewrite recurses through arrays,
 * by-refs, pointers and generic instances. It sends primitives, void, string, object and Attribute
 * to fixed targets, and any other named type to the generated type the global context keeps for
 * its resolved original. Classify settles primitives, pointers and composite shapes by form alone,
 * and only resolves plain named types to read the specifics computed for their generated type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal static class InteropTypeReferences
{
    private static bool IsPrimitive(TypeSignature type) => type is CorLibTypeSignature coreType && (coreType.ElementType >= ElementType.Boolean && coreType.ElementType <= ElementType.R8 || coreType.ElementType is (ElementType.I or ElementType.U));
    internal static bool IsValueType(this ITypeDescriptor type)
    {
        // System.Enum is excluded by name, so here it counts as a reference type even if the
        // descriptor reports a value type.
        return type.IsValueType && type.FullName != "System.Enum";
    }

    /// <summary>
    /// Drops the value-type constraint and both variance flags, keeping every other generic
    /// parameter attribute.
    /// </summary>
    internal static GenericParameterAttributes StripValueTypeConstraint(this GenericParameterAttributes attributes) => attributes & ~(GenericParameterAttributes.NotNullableValueTypeConstraint | GenericParameterAttributes.Covariant | GenericParameterAttributes.Contravariant);

    internal static ITypeDefOrRef Rewrite(InteropAssemblyContext assembly, ITypeDescriptor? type)
    {
        // A null descriptor reaches the signature overload as null and so becomes
        // Il2CppObjectBase.
        return Rewrite(assembly, type?.ToTypeSignature()).ToTypeDefOrRef();
    }

    internal static TypeSignature Rewrite(InteropAssemblyContext assembly, TypeSignature? type)
    {
        var imports = assembly.Imports;
        if (type is null)
        {
            // With no signature to map, the generic interop object base is the result.
            return imports.Il2CppObjectBase;
        }

        ModuleDefinition module = assembly.NewAssembly.ManifestModule;

        if (type is ArrayBaseTypeSignature arr)
        {
            if (arr is not SzArrayTypeSignature szarr)
            {
                // Multi-dimensional arrays are handed off whole; only single-dimension arrays are
                // wrapped below.
                return InteropRectangularArraySupport.RewriteNativeOrOpaque(
                    assembly.GlobalContext,
                    imports,
                    arr);
            }

            var elementType = szarr.BaseType;
            if (elementType.FullName == "System.String")
            {
                // string[] maps straight to the string array wrapper without rewriting its
                // element.
                return imports.Il2CppStringArray;
            }

            var newElementType = Rewrite(assembly, elementType);

            // The wrapper depends on the element. An open generic parameter may be either kind, so
            // it gets the base array type; a rewritten value type gets the struct array, anything
            // else the reference array. For example, int[] becomes the struct array of Int32.
            return new GenericInstanceTypeSignature(
                (elementType is GenericParameterSignature
                    ? imports.Il2CppArrayBase
                    : newElementType.IsValueType()
                        ? imports.Il2CppStructArray
                        : imports.Il2CppReferenceArray).ToTypeDefOrRef(),
               false,
                newElementType);
        }

        if (type is GenericParameterSignature gp)
        {
            // Same kind and index, rebound to the new module.
            return new GenericParameterSignature(module, gp.ParameterType, gp.Index);
        }

        if (type is ByReferenceTypeSignature bts)
        {
            return new ByReferenceTypeSignature(Rewrite(assembly, bts.BaseType));
        }

        if (type is PointerTypeSignature pts)
        {
            return new PointerTypeSignature(Rewrite(assembly, pts.BaseType)); // pointers are blittable, so no changes
        }

        if (type is GenericInstanceTypeSignature gis)
        {
            var newType = Rewrite(assembly, gis.GenericType);
            // The value-type flag comes from the rewritten generic type, not the original one.
            var ts = new GenericInstanceTypeSignature(newType, IsValueType(newType));
            foreach (var arg in gis.TypeArguments)
            {
                ts.TypeArguments.Add(Rewrite(assembly, arg));
            }

            return ts;
        }

        if (IsPrimitive(type) || type.FullName == "System.TypedReference")
        {
            // Reflects the type of the same full name out of the running corlib (for example
            // System.Int32) and imports it into the new module.
            return module.DefaultImporter.ImportTypeSignature(typeof(string).Assembly.GetType(type.FullName));
        }

        if (type.FullName == "System.Void")
        {
            return imports.Module.CorLibTypeFactory.Void;
        }
        if (type.FullName == "System.String")
        {
            return imports.Module.CorLibTypeFactory.String;
        }

        if (type.FullName == "System.Object" || type.FullName == "System.Attribute")
        {
            // Object and Attribute map to the types generated for mscorlib, not to the runtime
            // corlib.
            var originalType = assembly.GlobalContext.GetAssemblyByName("mscorlib").GetTypeByName(type.FullName).NewType;
            return module.DefaultImporter.ImportType(originalType).ToTypeSignature();
        }

        var resolvedType = type.Resolve();
        if (resolvedType is null)
        {
            // Types forwarded through netstandard are looked up in the netstandard assembly held
            // by the global context.
            if (type.Scope?.GetAssembly()?.Name == "netstandard")
            {
                resolvedType = assembly.GlobalContext.TryGetTypeByName("netstandard", type.FullName)?.OriginalType;
            }
        }

        if (resolvedType is null)
        {
            throw new InvalidDataException($"Cannot resolve interop type {type.FullName} from {type.Scope} while rewriting {assembly.OriginalAssembly.Name}.");
        }
        // Locates the generated assembly for the original's declaring assembly, then the generated
        // type for the original inside it.
        var newTypeDef = assembly.GlobalContext.GetNewAssemblyForOriginal(resolvedType.DeclaringModule!.Assembly!).GetContextForOriginalType(resolvedType).NewType;
        return module.DefaultImporter.ImportType(newTypeDef).ToTypeSignature();
    }

    internal static InteropTypeContext.TypeSpecifics Classify(InteropRewriteContext context, TypeSignature type)
    {
        if (IsPrimitive(type) || type is PointerTypeSignature || type.FullName == "System.TypedReference")
        {
            // Primitives, pointers and TypedReference count as blittable structs.
            return InteropTypeContext.TypeSpecifics.BlittableStruct;
        }

        // Strings, objects, arrays, by-refs, generic parameters and generic instances all count as
        // references, with no resolution needed.
        if (type is CorLibTypeSignature corlib && (corlib.ElementType == ElementType.String || corlib.ElementType == ElementType.Object) || type is ArrayBaseTypeSignature or ByReferenceTypeSignature or GenericParameterSignature or GenericInstanceTypeSignature)
        {
            return InteropTypeContext.TypeSpecifics.ReferenceType;
        }

        // Only plain named types reach this point; one that will not resolve is a hard error.
        TypeDefinition resolved = type.Resolve() ?? throw new Exception("Could not resolve " + type.FullName);
        InteropTypeContext newType = context.GetNewTypeForOriginal(resolved);

        return newType.ComputedTypeSpecifics;
    }
}
