/*
 * Rebuilds constructors from the original Unity assemblies as new constructors on the generated
 * interop reference types. A new constructor is accepted only when the original is a chain of
 * `this(...)` calls that pass arguments or constants. The chain has to end at a constructor that
 * already has native method info. Certain known types are sent to their own builders first.
 * WWWForm gets a special builder that allocates a native object and defers the original body to a
 * private initializer, which is finished later through the shared `pendingBodies` queue. The
 * remaining static helpers are small shape checks on signatures, parameters, instruction loads and
 * runtime types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Dortelio.Preloader
{
    internal sealed partial class InteropMethodRestoration
    {
        /// <summary>
        /// Fills the empty `constructor` with a body that calls an existing native constructor of
        /// `type.NewType`, adds it to that type and records it; returns false and leaves a reason
        /// in `entry` when no such body can be built.
        /// </summary>
        private bool TryRestoreReferenceConstructor(
            MethodDefinition original,
            MethodDefinition constructor,
            InteropTypeContext type,
            InteropRuntimeReferences imports,
            InteropUnstripTypeResolver resolver,
            InteropRestorationEntry entry)
        {
            // Sets the default rejection first, so every plain `return false` below reports it
            // without setting its own reason.
            entry.Set(
                "signature-rejected",
                "native-reference-constructor-delegation",
                "The source must delegate through only argument or constant loads to an existing same-type native constructor.");
            // Only non-generic reference types with a class pointer qualify, and the original
            // declaring type must resolve to exactly this generated type.
            if (type.OriginalType == null ||
                type.OriginalType.IsValueType ||
                type.NewType.IsValueType ||
                type.NewType.IsInterface ||
                type.ClassPointerFieldRef == null ||
                type.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.ReferenceType ||
                original.DeclaringType.GenericParameters.Count != 0 ||
                type.OriginalType.GenericParameters.Count != 0 ||
                type.NewType.GenericParameters.Count != 0 ||
                resolver.Resolve(original.DeclaringType.ToTypeSignature())?.Resolve() != type.NewType)
            {
                return false;
            }

            // A single native-int parameter matches the pointer-wrapping constructor shape, so
            // such a signature is refused here.
            var constructorParameters = constructor.Signature!.ParameterTypes;
            if (constructorParameters is { Count: 1 } &&
                constructorParameters[0] is CorLibTypeSignature { ElementType: ElementType.I })
            {
                entry.Set(
                    "signature-rejected",
                    "native-pointer-constructor-reserved",
                    "The IntPtr constructor is reserved for wrapping an existing native object.");
                return false;
            }

            // An existing constructor with the same signature would clash with the one being
            // added.
            if (type.NewType.Methods.Any(method =>
                    method.Name == ".ctor" &&
                    SignatureComparer.Default.Equals(method.Signature, constructor.Signature)))
            {
                entry.Set(
                    "signature-rejected",
                    "native-reference-constructor-collision",
                    "A generated constructor already uses the restored signature.");
                return false;
            }

            // Type-specific builders take over before the generic chain walk; each one sets its
            // own outcome in `entry`.
            if (InteropNativeStyleEnumType.IsPrepared(type.OriginalType))
                return TryRestoreStyleEnumConstructor(original, constructor, type, imports, resolver, entry);
            if (InteropNativeMovieTextureType.IsPrepared(type.OriginalType))
                return TryRestoreMovieTextureConstructor(original, constructor, type, imports, resolver, entry);
            if (InteropNativeWwwType.IsPrepared(type.OriginalType))
                return TryRestoreWwwConstructor(original, constructor, type, imports, resolver, entry);
            if (InteropWebFormFields.IsOwner(original.DeclaringType))
                return TryRestoreWebFormConstructor(original, constructor, type, imports, resolver, entry);
            if (InteropTilemapConstruction.IsOwner(original.DeclaringType))
                return TryRestoreTilemapConstructor(original, constructor, type, imports, resolver, entry);
            if (InteropVfxSpawnerConstruction.IsOwner(original.DeclaringType))
                return TryRestoreVfxSpawnerConstructor(original, constructor, type, imports, resolver, entry);
            if (InteropWebRequestConstruction.IsOwner(original.DeclaringType))
                return TryRestoreWebRequestConstructor(original, constructor, type, imports, resolver, entry);
            if (InteropNativeEventDebuggerTypes.IsPrepared(type.OriginalType) ||
                InteropEventDebuggerFields.IsOwner(original.DeclaringType))
                return TryRestoreEventTraceConstructor(original, constructor, type, imports, resolver, entry);
            // The PropagationPaths copy constructor, whose single parameter is its own type, is
            // handled by a separate builder.
            if (original.DeclaringModule!.Assembly!.Name == "UnityEngine.UIElementsModule" &&
                original.DeclaringType.FullName == "UnityEngine.UIElements.PropagationPaths" &&
                original.Signature!.ParameterTypes.Count == 1 &&
                SignatureComparer.Default.Equals(
                    original.Signature.ParameterTypes[0],
                    original.DeclaringType.ToTypeSignature()))
                return TryRestorePropagationPathsCopy(original, constructor, type, imports, resolver, entry);

            // `loads` always holds one load per parameter of the current `source`, given in terms
            // of the new constructor's own arguments. It starts as a plain pass-through of those
            // arguments and is rewritten at each hop.
            var loads = constructor.Parameters
                .Select(parameter => new CilInstruction(CilOpCodes.Ldarg, parameter))
                .ToArray();
            // Reference identity on definitions makes a revisited constructor stop the walk, which
            // catches cycles.
            var visited = new HashSet<MethodDefinition>(ReferenceEqualityComparer.Instance);
            var source = original;
            var plan = InteropRestorationPlan.For(type.AssemblyContext.GlobalContext);
            // The walk ends after at most 32 hops or at the first repeat; falling out of the loop
            // means the chain was cyclic or too long.
            for (int hop = 0; hop < 32 && visited.Add(source); hop++)
            {
                // Every constructor in the chain must be a plain instance constructor of the same
                // declaring type, with parameters of simple kinds that the restoration plan does
                // not reject.
                if (!IsReferenceConstructorDeclaration(source) ||
                    !ReferenceEquals(source.DeclaringType, original.DeclaringType) ||
                    source.Signature.ParameterTypes.Any(parameter =>
                        !IsReferenceConstructorParameter(parameter) ||
                        plan.GetNativeIdentityRejection(parameter) != null))
                    return false;

                // A hit means this link already has a generated native counterpart, so the chain
                // can end here.
                var classConstructor = type.TryGetMethodByUnityAssemblyMethod(source);
                if (classConstructor != null)
                {
                    var native = classConstructor.NewMethod;
                    var expectedSignature = source.Signature.ParameterTypes
                        .Select(parameter => resolver.Resolve(parameter))
                        .ToArray();
                    // The native target must have method info, live on the new type, and be a
                    // plain constructor whose signature is exactly void plus the resolved source
                    // parameters. It must also be the only constructor with that signature.
                    if (classConstructor.NonGenericMethodInfoPointerField == null ||
                        !ReferenceEquals(native.DeclaringType, type.NewType) ||
                        !IsReferenceConstructorDeclaration(native) ||
                        expectedSignature.Any(parameter => parameter == null) ||
                        !SignatureComparer.Default.Equals(
                            native.Signature,
                            MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, expectedSignature)) ||
                        type.NewType.Methods.Count(method =>
                            method.Name == ".ctor" &&
                            SignatureComparer.Default.Equals(method.Signature, native.Signature)) != 1)
                        return false;

                    // The emitted body is `ldarg.0`, then the composed loads, then a call to the
                    // native constructor and `ret`. Each load is copied, so that no instruction
                    // object is shared between positions when an argument is passed more than
                    // once.
                    var instructions = constructor.CilMethodBody!.Instructions;
                    instructions.Add(CilOpCodes.Ldarg_0);
                    foreach (var load in loads)
                        instructions.Add(new CilInstruction(load.OpCode, load.Operand));
                    instructions.Add(
                        CilOpCodes.Call,
                        imports.Module.DefaultImporter.ImportMethod(native));
                    instructions.Add(CilOpCodes.Ret);
                    // Default values of the original parameters are carried over by position; the
                    // new constructor is assumed to have a parameter definition for each
                    // parameter.
                    for (int parameter = 0; parameter < constructor.Parameters.Count; parameter++)
                    {
                        constructor.Parameters[parameter].Definition!.Constant =
                            original.Parameters[parameter].Definition?.Constant;
                    }
                    type.NewType.Methods.Add(constructor);
                    type.AddRestoredReferenceConstructor(original, constructor, null);
                    entry.Set("native-reference-constructor-adapter", null, null);
                    return true;
                }

                // A link without a native counterpart must be pure delegation. That means no
                // locals and no handlers, with nops ignored.
                if (!source.HasMethodBody ||
                    source.CilMethodBody!.ExceptionHandlers.Count != 0 ||
                    source.CilMethodBody.LocalVariables.Count != 0)
                    return false;
                var body = source.CilMethodBody.Instructions
                    .Where(instruction => instruction.OpCode.Code != CilCode.Nop)
                    .ToArray();
                // The expected shape is `ldarg.0`, one load per target parameter, `call` to
                // another non-generic constructor of the same type, then `ret`. A two-parameter
                // target therefore needs exactly 5 instructions.
                if (body.Length < 3 ||
                    ReferenceConstructorArgumentIndex(body[0]) != 0 ||
                    body[body.Length - 1].OpCode.Code != CilCode.Ret ||
                    body[body.Length - 2].OpCode.Code != CilCode.Call ||
                    body[body.Length - 2].Operand is not IMethodDescriptor descriptor ||
                    descriptor is MethodSpecification ||
                    descriptor.DeclaringType?.Resolve() != original.DeclaringType ||
                    descriptor.Resolve() is not MethodDefinition next ||
                    !IsReferenceConstructorDeclaration(next) ||
                    !SignatureComparer.Default.Equals(descriptor.Signature, next.Signature) ||
                    body.Length != next.Signature!.ParameterTypes.Count + 3)
                    return false;

                // Each argument of the next constructor becomes either one of the current `loads`,
                // picked by the source argument index, or a recreated constant.
                var delegatedLoads = new CilInstruction[next.Signature.ParameterTypes.Count];
                for (int load = 0; load < delegatedLoads.Length; load++)
                {
                    var instruction = body[load + 1];
                    var parameter = next.Signature.ParameterTypes[load];
                    // Indexes count `this` as 0, so `ldarg.1` picks `loads[0]`. The source
                    // parameter type must match the target parameter type exactly.
                    int index = ReferenceConstructorArgumentIndex(instruction);
                    if (index > 0 && index <= loads.Length)
                    {
                        if (!SignatureComparer.Default.Equals(source.Signature.ParameterTypes[index - 1], parameter))
                            return false;
                        delegatedLoads[load] = loads[index - 1];
                    }
                    else if (!TryReferenceConstructorConstant(source, instruction, parameter, resolver, out delegatedLoads[load]))
                        return false;
                }
                // As an example, `Foo(int a) : this(a, "x")` turns `[ldarg a]` into `[ldarg a,
                // ldstr "x"]`, and the walk continues with `Foo(int, string)`.
                loads = delegatedLoads;
                source = next;
            }
            // Only reached when the hop limit is hit or a constructor repeats.
            entry.Set("signature-rejected", "native-reference-constructor-chain", "The delegation chain is cyclic or exceeds 32 constructors.");
            return false;
        }

        /// <summary>
        /// Gives WWWForm a fresh native object through its pointer constructor, then runs the
        /// source body in a private initializer that is restored later through pendingBodies.
        /// </summary>
        private bool TryRestoreWebFormConstructor(MethodDefinition source, MethodDefinition constructor, InteropTypeContext owner, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver, InteropRestorationEntry entry)
        {
            // This reason stays in place for every early `return false` in this method.
            entry.Set("signature-rejected", "web-form-constructor-contract", "WWWForm requires its original constructor, native fields and a native pointer constructor.");
            // The required pointer constructor has the shape `void .ctor(IntPtr)`, and exactly one
            // public constructor of that shape must exist.
            var pointerSignature = MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, imports.Module.CorLibTypeFactory.IntPtr);
            // The new constructor must still be empty, with no instructions, locals or handlers,
            // because its whole body is written below.
            if (!InteropWebFormFields.HasOwner(source.DeclaringType!, owner, imports, resolver) ||
                !IsReferenceConstructorDeclaration(constructor) || owner.ClassPointerFieldRef == null ||
                constructor.CilMethodBody is not { Instructions.Count: 0, LocalVariables.Count: 0 } ||
                constructor.CilMethodBody.ExceptionHandlers.Count != 0 ||
                owner.NewType.Methods.Where(method => method.Name == ".ctor" && SignatureComparer.Default.Equals(method.Signature, pointerSignature))
                    .ToArray() is not [{ IsPublic: true } pointerConstructor])
                return false;
            // The name is built from the source metadata token in eight hex digits. For example,
            // token 0x06000123 gives `__InitializeWebForm_06000123`.
            string name = "__InitializeWebForm_" + source.MetadataToken.ToInt32().ToString("X8");
            // Refuses if the initializer name is taken or the source was already restored as a
            // body or a constructor, so the registrations below happen only once.
            if (owner.NewType.Methods.Any(method => method.Name == name) ||
                owner.TryGetRestoredBody(source) != null || owner.TryGetRestoredReferenceConstructor(source) != null)
                return false;
            // The initializer mirrors the constructor's parameters, so the constructor can forward
            // every argument unchanged.
            var initializer = new MethodDefinition(name, MethodAttributes.Private | MethodAttributes.HideBySig, MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void)) { CilMethodBody = new CilMethodBody() };
            foreach (var sourceParameter in constructor.Parameters)
                InteropMethodDeclarations.AddParameter(initializer, sourceParameter.ParameterType, sourceParameter.Name, sourceParameter.Definition?.Attributes ?? default(ParameterAttributes));
            // Both methods are registered and the initializer is queued in `pendingBodies`. The
            // source IL is later placed in the initializer, which is why `entry` reads
            // body-pending.
            owner.NewType.Methods.Add(constructor);
            owner.NewType.Methods.Add(initializer);
            owner.AddRestoredReferenceConstructor(source, constructor, initializer);
            owner.AddRestoredBody(source, constructor);
            referenceConstructorBodies.Add(constructor, initializer);
            pendingBodies.Add((source, initializer, owner, imports, entry));
            entry.Set("body-pending", null, null);
            // The body allocates a native object from the class pointer, then passes its pointer
            // to the IntPtr constructor on `this`. Only after that does it call the initializer
            // with all arguments, so the original body runs on an object that already has its
            // native pointer.
            var instructions = constructor.CilMethodBody.Instructions;
            instructions.Add(CilOpCodes.Ldarg_0);
            instructions.Add(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef);
            instructions.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_new.Value);
            instructions.Add(CilOpCodes.Call, pointerConstructor);
            instructions.Add(CilOpCodes.Ldarg_0);
            foreach (var sourceParameter in constructor.Parameters) instructions.Add(CilOpCodes.Ldarg, sourceParameter);
            instructions.Add(CilOpCodes.Call, initializer);
            instructions.Add(CilOpCodes.Ret);
            return true;
        }

        /// <summary>
        /// Accepts only ordinary instance constructors. They must be non-generic, non-virtual,
        /// return void, use the standard convention, and have IL, managed, non-synchronized,
        /// non-internal-call implementation flags.
        /// </summary>
        private static bool IsReferenceConstructorDeclaration(MethodDefinition method)
        {
            return method.Name == ".ctor" &&
                   method.IsConstructor &&
                   !method.IsStatic &&
                   !method.IsAbstract &&
                   !method.IsVirtual &&
                   !method.IsPInvokeImpl &&
                   method.Signature!.HasThis &&
                   method.GenericParameters.Count == 0 &&
                   method.Signature.GenericParameterCount == 0 &&
                   method.Signature.ReturnType.ElementType == ElementType.Void &&
                   InteropDelegateContracts.HasStandardConvention(method.Signature) &&
                   (method.ImplAttributes &
                    (MethodImplAttributes.CodeTypeMask |
                     MethodImplAttributes.ManagedMask |
                     MethodImplAttributes.Synchronized |
                     MethodImplAttributes.InternalCall)) == 0;
        }

        /// <summary>
        /// Allowed parameter kinds are corlib primitives, native ints, string and object. A type
        /// reference also passes when it resolves to a non-generic class that is not an interface.
        /// Anything unresolvable, such as arrays or generic instances, is refused.
        /// </summary>
        private static bool IsReferenceConstructorParameter(TypeSignature parameter)
        {
            if (parameter is CorLibTypeSignature corLib)
            {
                switch (corLib.ElementType)
                {
                    case ElementType.Boolean:
                    case ElementType.Char:
                    case ElementType.I1:
                    case ElementType.U1:
                    case ElementType.I2:
                    case ElementType.U2:
                    case ElementType.I4:
                    case ElementType.U4:
                    case ElementType.I8:
                    case ElementType.U8:
                    case ElementType.R4:
                    case ElementType.R8:
                    case ElementType.I:
                    case ElementType.U:
                    case ElementType.String:
                    case ElementType.Object:
                        return true;
                }
            }
            // `TypeDefOrRefSignature` excludes arrays, pointers, by-refs and generic instances
            // before the resolved type is checked.
            return parameter is TypeDefOrRefSignature &&
                   parameter.Resolve() is
                   {
                       IsValueType: false,
                       IsInterface: false,
                       GenericParameters.Count: 0
                   };
        }

        /// <summary>
        /// Returns the signature index of an argument load, with `this` as 0, or -1 when the
        /// instruction is not an argument load.
        /// </summary>
        private static int ReferenceConstructorArgumentIndex(CilInstruction instruction)
        {
            switch (instruction.OpCode.Code)
            {
                case CilCode.Ldarg_0: return 0;
                case CilCode.Ldarg_1: return 1;
                case CilCode.Ldarg_2: return 2;
                case CilCode.Ldarg_3: return 3;
                // For the long forms the index comes from the `Parameter` operand; any other
                // operand counts as not an argument.
                case CilCode.Ldarg or CilCode.Ldarg_S:
                    return instruction.Operand is Parameter parameter
                        ? parameter.MethodSignatureIndex
                        : -1;
            }
            return -1;
        }

        /// <summary>
        /// Rebuilds a constant load from a delegating constructor as a fresh instruction that is
        /// valid for the target parameter type. Returns false when the load is not a supported
        /// constant for that type.
        /// </summary>
        private static bool TryReferenceConstructorConstant(
            MethodDefinition method,
            CilInstruction load,
            TypeSignature parameter,
            InteropUnstripTypeResolver resolver,
            out CilInstruction? constant)
        {
            constant = null;
            // An unresolvable parameter type cannot be checked, so it is refused.
            var resolved = resolver.Resolve(parameter);
            if (resolved == null)
                return false;
            // `ldnull` is kept only for parameters that are references both before and after
            // resolution.
            if (load.OpCode.Code == CilCode.Ldnull &&
                !parameter.IsValueType &&
                !resolved.IsValueType &&
                IsReferenceConstructorParameter(parameter))
            {
                constant = new CilInstruction(CilOpCodes.Ldnull);
            }
            else if (parameter is CorLibTypeSignature expectedString &&
                     expectedString.ElementType == ElementType.String &&
                     resolved is CorLibTypeSignature actualString &&
                     actualString.ElementType == ElementType.String)
            {
                // A string literal is copied with its text.
                if (load.OpCode.Code == CilCode.Ldstr && load.Operand is string text)
                    constant = new CilInstruction(CilOpCodes.Ldstr, text);
                else if (load.OpCode.Code == CilCode.Ldsfld &&
                         load.Operand is IFieldDescriptor stringField &&
                         stringField.Name == "Empty" &&
                         SignatureComparer.Default.Equals(
                             stringField.DeclaringType,
                             method.DeclaringModule!.CorLibTypeFactory.String.Type) &&
                         SignatureComparer.Default.Equals(
                             stringField.Signature?.FieldType,
                             method.DeclaringModule.CorLibTypeFactory.String))
                {
                    // A load of `String.Empty` from the core library is rewritten as `ldstr ""`,
                    // so the new body does not depend on that field reference.
                    constant = new CilInstruction(CilOpCodes.Ldstr, string.Empty);
                }
            }
            else if (parameter is CorLibTypeSignature &&
                     SignatureComparer.Default.Equals(parameter, resolved))
            {
                // A numeric constant must match a primitive parameter that resolves to itself. The
                // `ldc.i4` forms cover Boolean through U4, since those element types are
                // contiguous, and `ldc.i8` covers I8 and U8. Native ints accept no constant at
                // all.
                bool compatible = load.OpCode.Code switch
                {
                    CilCode.Ldc_I4_0 or CilCode.Ldc_I4_1 or CilCode.Ldc_I4_2 or
                    CilCode.Ldc_I4_3 or CilCode.Ldc_I4_4 or CilCode.Ldc_I4_5 or
                    CilCode.Ldc_I4_6 or CilCode.Ldc_I4_7 or CilCode.Ldc_I4_8 or
                    CilCode.Ldc_I4_M1 or CilCode.Ldc_I4_S or CilCode.Ldc_I4 =>
                        parameter.ElementType is >= ElementType.Boolean and <= ElementType.U4,
                    CilCode.Ldc_I8 => parameter.ElementType is ElementType.I8 or ElementType.U8,
                    CilCode.Ldc_R4 => parameter.ElementType == ElementType.R4,
                    CilCode.Ldc_R8 => parameter.ElementType == ElementType.R8,
                    _ => false,
                };
                // Opcode and operand are copied, so short forms such as `ldc.i4.s` keep their
                // operand.
                if (compatible)
                    constant = new CilInstruction(load.OpCode, load.Operand);
            }
            // A null result means the load shape or the type did not match.
            return constant != null;
        }

        /// <summary>
        /// Looks up a public static helper in the module that defines the imported `IL2CPP` type,
        /// going by the full type name.
        /// </summary>
        private static MethodDefinition? FindRuntimeStaticMethod(
            InteropRuntimeReferences imports,
            string typeName,
            string methodName)
        {
            // Importing and resolving `IL2CPP` leads to its defining module, whose top-level types
            // are then searched by full name.
            var owner = imports.Module.DefaultImporter.ImportType(typeof(IL2CPP))
                .Resolve()?.DeclaringModule?.TopLevelTypes
                .FirstOrDefault(candidate => candidate.FullName == typeName);
            // Abstract plus sealed is how a static class is encoded in metadata, so only
            // non-generic public static classes are used.
            if (owner == null ||
                !owner.IsPublic ||
                !owner.IsAbstract ||
                !owner.IsSealed ||
                owner.GenericParameters.Count != 0)
                return null;
            var targets = owner.Methods
                .Where(method => method.Name == methodName && method.IsPublic && method.IsStatic)
                .ToArray();
            // Returns null when the name is missing or overloaded, because a unique match is
            // required.
            return targets.Length == 1 ? targets[0] : null;
        }

        /// <summary>
        /// Checks that a method has the default calling convention, the given generic and parameter
        /// counts, and no custom modifiers on parameters or the return type. It also requires every
        /// parameter definition to carry no attribute flags.
        /// </summary>
        private static bool HasPlainSignature(
            MethodDefinition method,
            int genericParameters,
            int parameters)
        {
            var signature = method.Signature;
            // The generic count is compared both on the signature and on the method's own generic
            // parameter list, so the two must agree.
            return signature != null &&
                   signature.CallingConvention == CallingConventionAttributes.Default &&
                   signature.GenericParameterCount == genericParameters &&
                   method.GenericParameters.Count == genericParameters &&
                   signature.ParameterTypes.Count == parameters &&
                   signature.ParameterTypes.Append(signature.ReturnType)
                       .All(type => type is not CustomModifierTypeSignature) &&
                   method.ParameterDefinitions.All(parameter =>
                       parameter.Attributes == 0);
        }

        /// <summary>
        /// True for a generic parameter with no variance or constraint flags and exactly one
        /// constraint. That constraint must be `Il2CppObjectBase` and come from the same module as
        /// the parameter.
        /// </summary>
        private static bool IsObjectBaseParameter(GenericParameter parameter)
        {
            return parameter.Attributes == 0 &&
                   parameter.Constraints.Count == 1 &&
                   parameter.Constraints[0].Constraint?.Resolve() is { } constraint &&
                   ReferenceEquals(constraint.DeclaringModule, parameter.DeclaringModule) &&
                   constraint.FullName == typeof(Il2CppObjectBase).FullName;
        }

        /// <summary>
        /// Matches by full name, and also requires the type's scope to be one of the core library
        /// assemblies, so a same-named type elsewhere does not count.
        /// </summary>
        private static bool IsCorLibType(ITypeDefOrRef? type, string fullName)
        {
            bool matched = type?.FullName == fullName;
            return matched &&
                   type!.Scope?.GetAssembly()?.Name?.Value is
                       "System.Runtime" or "System.Private.CoreLib" or "mscorlib" or "netstandard";
        }

        /// <summary>
        /// True only for a method-level generic parameter with the given position, such as `!!0`
        /// for index 0; type-level parameters never match.
        /// </summary>
        private static bool IsMethodParameter(TypeSignature type, int index)
        {
            return type is GenericParameterSignature
            {
                ParameterType: GenericParameterType.Method,
                Index: var actualIndex,
            } && actualIndex == index;
        }
    }
}
