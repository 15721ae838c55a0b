/*
 * Recreates types that exist in the original Unity assemblies but have no generated counterpart,
 * and registers each one with its assembly context. Restore works in passes. The first walks every
 * top-level type and its nested types, declaring the delegates, enums and other types the plan
 * allows, and collects the restored generic types. Later passes bind the planned managed base
 * types, copy generic constraints, and declare members for restored interfaces and managed
 * delegates. Because of this order, base types, constraints and members are bound only after every
 * restored type has been registered. A failure in any binding pass throws rather than leaving a
 * half-bound type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;
using BepInEx.Logging;


namespace Dortelio.Preloader;

internal static class InteropTypeRestoration
{
    internal static void Restore(InteropRewriteContext context)
    {
        // The plan decides which missing types may be restored and which restored types get a
        // managed base or hold managed-only storage.
        var plan = InteropRestorationPlan.For(context);
        var restored = 0;
        // Generic types restored in the first pass wait here until constraints can be copied,
        // since constraints may name other restored types.
        var genericTypes = new List<(TypeDefinition Original, TypeDefinition New, InteropRuntimeReferences Imports)>();
        foreach (AssemblyDefinition original in context.UnityAssemblies.Assemblies)
        {
            // An assembly with no generated counterpart gets an empty one, so that its types can
            // still be restored into it. It joins the generated assemblies' shared resolver, so calls
            // into it resolve.
            InteropAssemblyContext? assembly = context.TryGetAssemblyByName(original.Name!);
            if (assembly is null)
            {
                assembly = new InteropAssemblyContext(context, original, new(original.Name, original.Version)
                {
                    Modules = { new ModuleDefinition(original.ManifestModule!.Name) }
                });
                context.AddAssemblyContext(original.Name!, assembly);
                var shared = context.CorLib.NewAssembly.ManifestModule!.MetadataResolver;
                shared.AssemblyResolver.AddToCache(assembly.NewAssembly, assembly.NewAssembly);
                assembly.NewAssembly.ManifestModule!.MetadataResolver = shared;
            }
            // Nested types are reached through recursion inside RestoreType, so only top-level
            // types start a walk.
            foreach (TypeDefinition type in original.ManifestModule!.TopLevelTypes)
            {
                RestoreType(assembly, type, null, assembly.Imports, plan, genericTypes, ref restored);
            }
        }

        foreach (var managedBase in plan.ManagedBases())
        {
            var original = managedBase.Original;
            var declared = managedBase.BaseType;
            var assembly = context.TryGetAssemblyByName(original.DeclaringModule!.Assembly!.Name!)!;
            var typeContext = assembly.GetTypeByName(original.FullName);
            var binder = new InteropUnstripTypeResolver(context, assembly.Imports);
            var resolved = binder.Resolve(declared.ToTypeSignature());

            // Each planned base must belong to a restored type (no original interop type) and
            // resolve to a reference type the plan also sees as managed. Any mismatch throws.
            if (typeContext.OriginalType != null || resolved is null || resolved.IsValueType || !plan.IsManagedReference(declared.ToTypeSignature()))
            {
                throw new InvalidOperationException("A planned managed base could not be bound: " + original.FullName);
            }
            // This replaces the placeholder Object or Exception base chosen in RestoreType.
            typeContext.NewType.BaseType = resolved.ToTypeDefOrRef();
        }

        foreach (var copy in genericTypes)
        {
            if (!InteropRestoredGenericSupport.TryCopyTypeConstraints(
                copy.Original,
                copy.New,
                new InteropUnstripTypeResolver(context, copy.Imports),
                out string? reason))
            {
                // The resolver's reason is appended so the failing constraint can be traced.
                throw new InvalidOperationException("A planned generic helper constraint could not be bound: " + copy.Original.FullName + ": " + reason);
            }
        }

        foreach (AssemblyDefinition original in context.UnityAssemblies.Assemblies)
        {
            // GetAllTypes includes nested types, so nested interfaces and delegates get members
            // too.
            foreach (TypeDefinition type in original.ManifestModule!.GetAllTypes().Where(type => type.IsInterface || type.BaseType?.FullName == "System.MulticastDelegate"))
            {
                InteropTypeContext? current = context.TryGetAssemblyByName(original.Name!)?.TryGetTypeByName(type.FullName);
                // Only interfaces restored here (no original interop type) get members declared;
                // generated interfaces already have theirs.
                if (current?.OriginalType is null && current?.NewType.IsInterface == true)
                {
                    InteropRestoredInterfaceSupport.DeclareMembers(
                        type,
                        current.NewType,
                        new InteropUnstripTypeResolver(context, current.AssemblyContext.Imports));
                }
                else if (InteropRestoredManagedDelegateSupport.IsRestored(current))
                {
                    InteropRestoredManagedDelegateSupport.DeclareMembers(
                        type,
                        current.NewType,
                        new InteropUnstripTypeResolver(context, current.AssemblyContext.Imports));
                }
            }
        }

        // The count covers delegates, enums and other types declared in the first pass.
        InteropGenerationDiagnostics.Log(LogLevel.Debug, $"Unstripped {restored} types");
    }

    private static void RestoreType(
        InteropAssemblyContext assembly,
        TypeDefinition original,
        TypeDefinition? enclosingType,
        InteropRuntimeReferences imports,
        InteropRestorationPlan plan,
        List<(TypeDefinition Original, TypeDefinition New, InteropRuntimeReferences Imports)> genericTypes,
        ref int restored)
    {
        // The module pseudo-type is never restored.
        if (original.Name == "<Module>")
        {
            return;
        }
        var module = assembly.NewAssembly.ManifestModule!;
        // A generated type is found by full name. A nested one may also be found by simple name
        // among the enclosing type's nested types.
        TypeDefinition? type = assembly.TryGetTypeByName(original.FullName)?.NewType;
        if (type is null && enclosingType is not null)
        {
            type = enclosingType.NestedTypes.SingleOrDefault(type => type.Name == original.Name);
        }

        // A missing type the plan rejects is skipped together with all of its nested types.
        if (type is null && !plan.CanRestore(original))
        {
            return;
        }

        // Delegates that already exist are left as they are, and their nested types are not
        // visited. A new delegate is unmanaged when TryDescribe accepts its shape and managed
        // otherwise.
        if (((IFullNameProvider?)original.BaseType)?.FullName == "System.MulticastDelegate")
        {
            if (type is not null)
            {
                return;
            }
            TypeDefinition newType = InteropRestoredUnmanagedDelegateSupport.TryDescribe(original, out _, out _, out _)
                ? InteropRestoredUnmanagedDelegateSupport.Declare(assembly, original)
                : InteropRestoredManagedDelegateSupport.Declare(assembly, original);
            if (enclosingType is null)
            {
                module.TopLevelTypes.Add(newType);
            }
            else
            {
                enclosingType.NestedTypes.Add(newType);
            }
            if (newType.GenericParameters.Count != 0)
            {
                genericTypes.Add((original, newType, imports));
            }
            // A null original type marks the context as restored; later passes test for exactly
            // this.
            assembly.RegisterTypeRewrite(new InteropTypeContext(assembly, null, newType), original.FullName);
            restored++;
            return;
        }

        // Enums follow the same path: existing ones are kept, missing ones are cloned and
        // registered, and nested types are not visited.
        if (original.IsEnum)
        {
            if (type is not null)
            {
                return;
            }

            restored++;
            var value = CloneEnum(original, imports);
            if (enclosingType is null)
            {
                module.TopLevelTypes.Add(value);
            }
            else
            {
                enclosingType.NestedTypes.Add(value);
            }
            assembly.RegisterTypeRewrite(new InteropTypeContext(assembly, null, value), original.FullName);
            return;
        }

        if (type is null)
        {
            restored++;
            var isValueType = original.IsValueType(); // value type -> value type, interface -> null, everything else -> class
            // Interfaces get no base, structs get ValueType, and managed exceptions get Exception.
            // Everything else starts as Object, which the managed-base pass may later replace.
            var baseType = original.IsInterface
                ? null
                : isValueType
                    ? module.DefaultImporter.ImportTypeSignature(typeof(ValueType)).ToTypeDefOrRef()
                    : InteropRestoredTypeSupport.IsManagedException(original)
                        ? module.DefaultImporter.ImportTypeSignature(typeof(Exception)).ToTypeDefOrRef()
                        : module.DefaultImporter.ImportTypeSignature(typeof(object)).ToTypeDefOrRef();
            var value = new TypeDefinition(original.Namespace, original.Name!, ForcePublic(original.Attributes), baseType);

            foreach (var param in original.GenericParameters)
            {
                // Parameter names are made valid in source and attributes are copied; constraints
                // are filled in later from the genericTypes list.
                value.GenericParameters.Add(new GenericParameter(
                    InteropNaming.MakeValidInSource(param.Name!),
                    param.Attributes));
            }
            if (value.GenericParameters.Count != 0)
            {
                genericTypes.Add((original, value, imports));
            }

            // A struct that holds managed-only storage cannot keep the original native layout, so
            // it is forced to auto layout. Other structs keep the original packing and size.
            bool containsManagedOnlyStorage = plan.ContainsManagedOnlyStorage(original.ToTypeSignature());
            if (isValueType && !containsManagedOnlyStorage && original.ClassLayout is not null) // copy value type struct pack/size
            {
                value.ClassLayout = new(original.ClassLayout.PackingSize, original.ClassLayout.ClassSize);
            }
            if (isValueType && containsManagedOnlyStorage)
            {
                value.IsSequentialLayout = default;
                value.IsExplicitLayout = default;
                value.IsAutoLayout = true;
            }
            if (enclosingType is null)
            {
                module.TopLevelTypes.Add(value);
            }
            else
            {
                enclosingType.NestedTypes.Add(value);
            }
            // The check uses the new definition, whose base was just chosen, rather than the
            // original.
            if (!value.IsValueType())
            {
                // struct can't be a reference type
                if (value.IsExplicitLayout || value.IsSequentialLayout)
                {
                    value.IsSequentialLayout = default;
                    value.IsExplicitLayout = default;
                    value.IsAutoLayout = true;
                }
            }
            assembly.RegisterTypeRewrite(new InteropTypeContext(assembly, null, value), original.FullName);
            type = value;
        }

        // Nested types recurse with the existing or newly created definition as their enclosing
        // type.
        foreach (TypeDefinition child in original.NestedTypes)
        {
            RestoreType(assembly, child, type, imports, plan, genericTypes, ref restored);
        }
    }

    /// <summary>
    /// Builds an enum deriving from System.Enum. Its value__ field takes the runtime corlib type of
    /// the same name (for example System.Int32); every other field is typed as the enum itself and
    /// keeps its constant.
    /// </summary>
    private static TypeDefinition CloneEnum(TypeDefinition original, InteropRuntimeReferences imports)
    {
        var originalCorlib = typeof(string).Assembly;
        // Imports go through the runtime-references module rather than the target assembly's
        // module.
        ModuleDefinition module = imports.Module;
        var baseType = module.DefaultImporter.ImportTypeSignature(typeof(Enum)).ToTypeDefOrRef();
        var value = new TypeDefinition(original.Namespace, original.Name!, ForcePublic(original.Attributes), baseType);

        foreach (FieldDefinition field in original.Fields)
        {
            value.Fields.Add(new FieldDefinition(field.Name, field.Attributes, new FieldSignature(field.Name == "value__"
                ? module.DefaultImporter.ImportTypeSignature(originalCorlib.GetType(field.Signature!.FieldType.FullName!)!)
                : value.ToTypeSignature()))
            {
                Constant = field.Constant,
            });
        }
        return value;
    }

    private static TypeAttributes ForcePublic(TypeAttributes attributes)
    {
        TypeAttributes visibility = attributes & TypeAttributes.VisibilityMask;
        // Top-level types that are public or not public become Public. Any nested visibility is
        // cleared and replaced with NestedPublic, so NestedPrivate becomes NestedPublic.
        return visibility == TypeAttributes.NotPublic || visibility == TypeAttributes.Public ? attributes | TypeAttributes.Public : attributes & ~TypeAttributes.VisibilityMask | TypeAttributes.NestedPublic;
    }
}
