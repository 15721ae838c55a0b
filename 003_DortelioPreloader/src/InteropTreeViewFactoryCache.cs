/*
 * Decides whether one exact static field, `<>9__18_0` on the generic nested class `<>c__18`1`
 * under UnityEngine.UIElements.TreeView, matches a fully pinned-down shape, and reports the answer
 * as a bool from CanStore. CanStore checks the field, its declaring class, and the Func`1 and
 * DefaultTreeViewController`1 types both in the module and in the InteropRewriteContext. It then
 * matches the IL of the callback, both constructors and SetRootItemsInternal instruction by
 * instruction. HasCacheSequence matches the lazy-delegate sequence in SetRootItemsInternal, and
 * the small private predicates check fields, generic parameters, signatures and constructor
 * operands for it. A final scan of every method body in the module confirms the field, the `<>9`
 * singleton and the callback are referenced only at the sites already matched.
 */
namespace Dortelio.Preloader;

using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

/// <summary>
/// Stateless; every method reads only its arguments and the metadata reachable from them, so calls
/// can happen in any order.
/// </summary>
internal static class InteropTreeViewFactoryCache
{
    /// <summary>
    /// Assembly name that the cache class, the controller, the owner TreeView and the context
    /// lookups must all share.
    /// </summary>
    private const string ModuleName = "UnityEngine.UIElementsModule";
    /// <summary>
    /// Full name with arity suffix, compared against the metadata definition, the context's
    /// original type and the context's new type.
    /// </summary>
    private const string ControllerName = "UnityEngine.UIElements.DefaultTreeViewController`1";

    /// <summary>
    /// Returns true only when every structural, contextual and IL check below passes; any mismatch
    /// yields false rather than a partial answer.
    /// </summary>
    internal static bool CanStore(InteropRewriteContext context, FieldDefinition field)
    {
        // The `||` chain is order-dependent: later clauses use pattern variables and indexers that
        // earlier clauses proved, such as GenericParameters[0] after a count of 1 or
        // CilMethodBody! after HasBody. In order, it checks identity (tokens, names, module
        // version id, owner TreeView), the class shape, and the field type
        // Func<DefaultTreeViewController<T>>. It then requires that the context knows the
        // controller, Func`1 and TreeView but not the cache class, and that both Invoke methods
        // take no arguments and return the type parameter. Last come the callback,
        // SetRootItemsInternal and the static constructor.
        if (field.MetadataToken.ToInt32() != 0x040004CC
            || field.Name != "<>9__18_0"
            || field.DeclaringType is not { } cache
            || cache.MetadataToken.ToInt32() != 0x02000139
            || cache.Name is not { } cacheName || cacheName != "<>c__18`1"
            || cache.DeclaringModule?.Assembly?.Name is not { } moduleName
            || moduleName != ModuleName
            || cache.DeclaringModule.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb")
            || cache.DeclaringType is not { FullName: "UnityEngine.UIElements.TreeView" } owner
            || owner.DeclaringType is not null
            || owner.GenericParameters.Count != 0
            || owner.IsValueType
            || cache.IsValueType
            || cache.IsInterface
            || cache.IsAbstract
            || !cache.IsSealed
            || !InteropRestoredUnmanagedDelegateSupport.IsSystemType(cache.BaseType, "System.Object")
            || cache.Interfaces.Count != 0
            || cache.Fields.Count != 2
            || cache.Methods.Count != 3
            || cache.GenericParameters.Count != 1
            || !IsUnconstrained(cache.GenericParameters[0])
            || !IsStaticStorage(field, FieldAttributes.Public | FieldAttributes.Static)
            || field.Signature?.FieldType is not GenericInstanceTypeSignature { IsValueType: false } cycle
            || cycle.GenericType.FullName != "System.Func`1"
            || cycle.TypeArguments.Count != 1
            || InteropRestoredTypeSupport.GetAssemblyName(cycle) is not ("netstandard" or "mscorlib")
            || cycle.TypeArguments[0] is not GenericInstanceTypeSignature { IsValueType: false } controller
            || controller.GenericType.FullName != ControllerName
            || controller.TypeArguments.Count != 1
            || !IsParameter(controller.TypeArguments[0], GenericParameterType.Type)
            || controller.GenericType.Resolve() is not { } controllerDefinition
            || !ReferenceEquals(controllerDefinition.DeclaringModule, cache.DeclaringModule)
            || controllerDefinition.IsValueType
            || controllerDefinition.IsInterface
            || controllerDefinition.IsAbstract
            || controllerDefinition.GenericParameters.Count != 1
            || context.TryGetTypeByName(ModuleName, cache.FullName) is { OriginalType: not null }
            || context.TryGetTypeByName(ModuleName, ControllerName) is not { } controllerType
            || controllerType.OriginalType is null
            || context.TryGetTypeByName("mscorlib", "System.Func`1") is not { } cycleType
            || cycleType.OriginalType is null
            || context.TryGetTypeByName(ModuleName, owner.FullName) is not { } ownerType
            || ownerType.OriginalType is null
            || ownerType.OriginalType.FullName != owner.FullName
            || ownerType.OriginalType.GenericParameters.Count != 0
            || controllerType.OriginalType.FullName != ControllerName
            || controllerType.OriginalType.DeclaringModule?.Assembly?.Name is not { } controllerModuleName
            || controllerModuleName != ModuleName
            || controllerType.OriginalType.IsValueType
            || controllerType.OriginalType.IsInterface
            || controllerType.OriginalType.GenericParameters.Count != 1
            || controllerType.NewType.FullName != ControllerName
            || controllerType.NewType.IsValueType
            || controllerType.NewType.IsInterface
            || controllerType.NewType.IsAbstract
            || controllerType.NewType.GenericParameters.Count != 1
            || controllerType.ClassPointerFieldRef is null
            || cycleType.OriginalType.FullName != "System.Func`1"
            || cycleType.OriginalType.DeclaringModule?.Assembly?.Name != "mscorlib"
            || cycleType.OriginalType.GenericParameters.Count != 1
            || cycleType.ClassPointerFieldRef is null
            || cycleType.NewType.FullName != "Il2CppSystem.Func`1"
            || cycle.GenericType.Resolve() is not { } cycleDefinition
            || cycleDefinition.GenericParameters.Count != 1
            || !InteropDelegateContracts.CanStoreNativeDelegate(cycleDefinition,
                cycleType.NewType)
            || cycleType.NewType.Methods.Single(method => method.Name == "Invoke").Signature
                is not { } gameCallbackSignature
            || cycleDefinition.Methods.Single(method => method.Name == "Invoke")
                .Signature is not { } unityCallbackSignature
            || gameCallbackSignature.ParameterTypes.Count != 0
            || !IsParameter(gameCallbackSignature.ReturnType, GenericParameterType.Type)
            || unityCallbackSignature.ParameterTypes.Count != 0
            || !IsParameter(unityCallbackSignature.ReturnType, GenericParameterType.Type)
            || cache.Fields.SingleOrDefault(candidate =>
                candidate.MetadataToken.ToInt32() == 0x040004CB) is not { } singleton
            || cache.Methods.SingleOrDefault(method =>
                    method.MetadataToken.ToInt32() == 0x06000A00) is not { } callback
            || owner.Methods.SingleOrDefault(method =>
                    method.MetadataToken.ToInt32() == 0x060009F1) is not { } unityCache
            || cache.Methods.SingleOrDefault(method => method.Name == ".cctor") is not { } cctor
            || cache.Methods.SingleOrDefault(method => method.Name == ".ctor") is not { } instanceConstructor
            || cache.MakeGenericInstanceType(new GenericParameterSignature(
                GenericParameterType.Type,
                0)) is not { } cachePrototype
            || singleton.Name != "<>9"
            || !IsStaticStorage(singleton, FieldAttributes.Public | FieldAttributes.Static
                | FieldAttributes.InitOnly)
            || !SignatureComparer.Default.Equals(singleton.Signature!.FieldType, cachePrototype)
            || callback.Name != "<SetRootItemsInternal>b__18_0"
            || !HasBody(callback, true, 0, 0)
            || !SignatureComparer.Default.Equals(callback.Signature!.ReturnType, controller)
            || callback.CilMethodBody!.Instructions.Count != 2
            || callback.CilMethodBody.Instructions[0] is not
            {
                // The callback body must be exactly `newobj
                // DefaultTreeViewController<!0>::.ctor()` followed by `ret`; the matched
                // constructor is later mapped to its counterpart through the controller's context
                // entry.
                OpCode.Code: CilCode.Newobj,
                Operand: var constructorOperand,
            }
            || !MatchesConstructor(constructorOperand, controller, 0, out var nestedController)
            || callback.CilMethodBody.Instructions[1] is not
            {
                // Any second instruction other than ret, or any count other than two, fails the
                // match.
                OpCode.Code: CilCode.Ret,
            }
            || controllerType.TryGetMethodByUnityAssemblyMethod(nestedController)?.NewMethod
                is not { } controllerConstructor
            || !controllerConstructor.IsConstructor
            || !controllerConstructor.IsPublic
            || controllerConstructor.IsStatic
            || !IsVoidSignature(controllerConstructor.Signature!, true, 0, 0)
            || !HasBody(instanceConstructor, true, 0, 0)
            || !IsVoidSignature(instanceConstructor.Signature!, true, 0, 0)
            || unityCache.Name != "SetRootItemsInternal"
            || !HasBody(unityCache, true, 1, 1)
            || !IsUnconstrained(unityCache.GenericParameters[0])
            || !IsVoidSignature(unityCache.Signature!, true, 1, 1)
            || ownerType.TryGetMethodByUnityAssemblyMethod(unityCache) is not null
            || !HasCacheSequence(unityCache, field, singleton, callback, cycle, controller)
            || !HasBody(cctor, false, 0, 0)
            || !IsVoidSignature(cctor.Signature!, false, 0, 0)
            || cctor.CilMethodBody!.Instructions.Count != 3
            || cctor.CilMethodBody.Instructions[0] is not
            {
                // The static constructor must build the class itself via `newobj
                // <>c__18`1<!0>::.ctor()`, and that constructor must be the same definition as
                // instanceConstructor.
                OpCode.Code: CilCode.Newobj,
                Operand: var cacheConstructorOperand,
            }
            || !MatchesConstructor(cacheConstructorOperand, cachePrototype, 0, out var
                nestedCacheConstructor)
            || !ReferenceEquals(nestedCacheConstructor, instanceConstructor)
            || cctor.CilMethodBody.Instructions[1] is not
            {
                // The new instance must go straight into `<>9`, referenced through the open
                // prototype `<>c__18`1<!0>` rather than through a closed instantiation.
                OpCode.Code: CilCode.Stsfld,
                Operand: var singletonOperand,
            }
            || !MatchesField(singletonOperand, singleton, cachePrototype)
            || cctor.CilMethodBody.Instructions[2] is not
            {
                // Three instructions in total, so the static constructor has no other side effect.
                OpCode.Code: CilCode.Ret,
            })
        {
            // One false covers every failed clause; callers cannot tell which check failed.
            return false;
        }

        // The instance constructor was shape-checked above but its body was not; it must be
        // `ldarg.0; call object::.ctor(); nop; ret`.
        var constructorInstructions = instanceConstructor.CilMethodBody!.Instructions;
        // MatchesConstructor with 0 parameters against the base type, which was already proven to
        // be System.Object.
        if (constructorInstructions.Count != 4
            || constructorInstructions[0].OpCode.Code != CilCode.Ldarg_0
            || constructorInstructions[1].OpCode.Code != CilCode.Call
            || !MatchesConstructor(constructorInstructions[1].Operand,
                cache.BaseType!.ToTypeSignature(), 0, out _)
            || constructorInstructions[2].OpCode.Code != CilCode.Nop
            || constructorInstructions[3].OpCode.Code != CilCode.Ret)
        {
            // An instance constructor that does anything beyond calling the base constructor is
            // rejected.
            return false;
        }

        // HasCacheSequence has already proven this list holds exactly 15 instructions, so the
        // fixed indexes 3, 7, 8 and 11 used below are in range.
        var unityInstructions = unityCache.CilMethodBody!.Instructions;

        // Scans every type (GetAllTypes, nested ones included) and every method body in the
        // module, so references from anywhere other than the matched sites are caught.
        foreach (var type in cache.DeclaringModule!.GetAllTypes())
        foreach (var method in type.Methods)
        if (method.CilMethodBody is { } body)
        foreach (var instruction in body.Instructions)
        {
            // Field references are matched by name and resolved declaring type. Only four sites
            // are allowed: the ldsfld of the field at index 3, the ldsfld of `<>9` at index 7, the
            // stsfld of the field at index 11, and the stsfld of `<>9` in the static constructor.
            if (instruction.Operand is IFieldDescriptor fieldReference
                && (fieldReference.Name == field.Name || fieldReference.Name == singleton.Name)
                && ReferenceEquals(fieldReference.DeclaringType?.Resolve(), cache)
                && !ReferenceEquals(instruction, unityInstructions[3])
                && !ReferenceEquals(instruction, unityInstructions[7])
                && !ReferenceEquals(instruction, unityInstructions[11])
                && !ReferenceEquals(instruction, cctor.CilMethodBody.Instructions[1]))
            {
                // A field access from any other instruction, even inside the same methods, rejects
                // the field.
                return false;
            }

            // The callback may be referenced only by the ldftn at index 8 of SetRootItemsInternal.
            if (instruction.Operand is IMethodDescriptor callbackReference
                && callbackReference.Name == callback.Name
                && ReferenceEquals(callbackReference.DeclaringType?.Resolve(), cache)
                && !ReferenceEquals(instruction, unityInstructions[8]))
            {
                return false;
            }
        }

        // Reached only when the scan finds no outside reference to the field, the singleton or the
        // callback.
        return true;
    }

    /// <summary>
    /// Matches SetRootItemsInternal against the lazy-delegate sequence. Here `cache` is the Func`1
    /// field type and `controller` its type argument, both written in terms of the class's type
    /// parameter !0.
    /// </summary>
    private static bool HasCacheSequence(
        MethodDefinition factory,
        FieldDefinition field,
        FieldDefinition singleton,
        MethodDefinition callback,
        GenericInstanceTypeSignature cache,
        GenericInstanceTypeSignature controller)
    {
        var instructions = factory.CilMethodBody!.Instructions;
        // Inside the generic method the class's parameter appears as method parameter !!0, so the
        // checks compare against signatures built on `!!0`.
        var elementParameter = new GenericParameterSignature(GenericParameterType.Method, 0);
        // `<>c__18`1<!!0>`, which is how the method must reference the field, the singleton and
        // the callback owner.
        var ownerPrototype = field.DeclaringType!.MakeGenericInstanceType(elementParameter);
        // A context whose type argument 0 is !!0; instantiating with it rewrites !0 to !!0.
        var context = GenericContext.FromType(ownerPrototype);
        // For example, Func<DefaultTreeViewController<!0>> becomes
        // Func<DefaultTreeViewController<!!0>>; this is the type that the newobj at index 9 and
        // SetRootItems's third parameter must use.
        var cacheState = cache.InstantiateGenericTypes(context);
        // DefaultTreeViewController<!!0>, which must be the second type argument of
        // TreeViewHelpers`2.
        var controllerState = controller.InstantiateGenericTypes(context);

        // The single parameter must be IList<TreeViewItemData<!!0>>, with IList`1 from netstandard
        // or mscorlib and TreeViewItemData`1 a value type defined in the same module as the
        // method.
        return factory.Signature!.ParameterTypes[0] is GenericInstanceTypeSignature
                   listArgument
               && !listArgument.IsValueType
               && listArgument.GenericType.FullName == "System.Collections.Generic.IList`1"
               && listArgument.TypeArguments.Count == 1
               && InteropRestoredTypeSupport.GetAssemblyName(listArgument) is "netstandard"
                   or "mscorlib"
               && listArgument.TypeArguments[0] is GenericInstanceTypeSignature
               {
                   // The element type must be a value type whose definition resolves into the
                   // factory's own module.
                   IsValueType: true,
                   GenericType.FullName: "UnityEngine.UIElements.TreeViewItemData`1",
               } treeElement
               && ReferenceEquals(treeElement.GenericType.Resolve()?.DeclaringModule,
                   factory.DeclaringModule)
               && treeElement.TypeArguments.Count == 1
               && IsParameter(treeElement.TypeArguments[0], GenericParameterType.Method)
               && instructions.Count == 15
               && instructions[0] is
               {
                   // The body starts with nop, then pushes `this` and the list, which become
                   // SetRootItems's first two arguments.
                   OpCode.Code: CilCode.Nop,
               }
               && instructions[1] is
               {
                   // ldarg.0 is `this`, valid because HasBody was called with hasThis true.
                   OpCode.Code: CilCode.Ldarg_0,
               }
               && instructions[2] is
               {
                   // ldarg.1 is the only declared parameter, the IList.
                   OpCode.Code: CilCode.Ldarg_1,
               }
               && instructions[3].Offset == 3
               && instructions[3] is
               {
                   // The offset of 3 follows from the three one-byte instructions before it.
                   // Loading the cached field leaves [this, list, cached] on the stack.
                   OpCode.Code: CilCode.Ldsfld,
                   Operand: var singletonOperand,
               }
               && MatchesField(singletonOperand, field, ownerPrototype)
               && instructions[4] is
               {
                   // dup gives the brtrue.s a copy to test, so the original stays as the third
                   // argument if it is non-null.
                   OpCode.Code: CilCode.Dup,
               }
               && instructions[5] is
               {
                   // Short form with a one-byte displacement; a non-null cached value jumps
                   // straight to the call at index 12.
                   OpCode.Code: CilCode.Brtrue_S,
                   Operand: CilInstructionLabel
                   {
                       // The target is compared by reference with instructions[12], so it must be
                       // the same instruction object.
                       Instruction: { } secondIfTarget,
                   },
               }
               && ReferenceEquals(secondIfTarget, instructions[12])
               && instructions[6] is
               {
                   // On the null path the null copy is discarded before a new delegate is built.
                   OpCode.Code: CilCode.Pop,
               }
               && instructions[7] is
               {
                   // The `<>9` instance becomes the delegate's target object.
                   OpCode.Code: CilCode.Ldsfld,
                   Operand: var singletonAlias,
               }
               && MatchesField(singletonAlias, singleton, ownerPrototype)
               && instructions[8] is
               {
                   // A plain method reference, not a MethodSpecification, that resolves to the
                   // callback and is declared on `<>c__18`1<!!0>`.
                   OpCode.Code: CilCode.Ldftn,
                   Operand: IMethodDescriptor callbackReference,
               }
               && callbackReference is not MethodSpecification
               && ReferenceEquals(callbackReference.Resolve(), callback)
               && SignatureComparer.Default.Equals(callbackReference.Signature, callback.Signature)
               && SignatureComparer.Default.Equals(callbackReference.DeclaringType?.ToTypeSignature(),
                   ownerPrototype)
               && instructions[9] is
               {
                   // Two-parameter Func constructor (target, function pointer) on cacheState,
                   // whose definition must be Func`1 itself.
                   OpCode.Code: CilCode.Newobj,
                   Operand: var controllerConstructorOperand,
               }
               && MatchesConstructor(controllerConstructorOperand, cacheState, 2,
                   out var controllerConstructor)
               && ReferenceEquals(controllerConstructor.DeclaringType,
                   cache.GenericType.Resolve())
               && instructions[10] is
               {
                   // dup keeps one copy for the call while the other is stored.
                   OpCode.Code: CilCode.Dup,
               }
               && instructions[11].Offset == 29
               && instructions[11] is
               {
                   // Offset 29 = 3 + ldsfld 5 + dup 1 + brtrue.s 2 + pop 1 + ldsfld 5 + ldftn 6 +
                   // newobj 5 + dup 1, which fixes every operand to its expected encoding size.
                   OpCode.Code: CilCode.Stsfld,
                   Operand: var callbackField,
               }
               && MatchesField(callbackField, field, ownerPrototype)
               && instructions[12].Offset == 34
               && instructions[12] is
               {
                   // Offset 34 = 29 + 5 bytes of stsfld; both paths meet here with [this, list,
                   // delegate] on the stack.
                   OpCode.Code: CilCode.Call,
                   Operand: IMethodDescriptor unityCache,
               }
               && unityCache is not MethodSpecification
               && unityCache.Name == "SetRootItems"
               && unityCache.Resolve() is { } setRootItems
               && ReferenceEquals(setRootItems.DeclaringModule, factory.DeclaringModule)
               && setRootItems.DeclaringType!.FullName == "UnityEngine.UIElements.TreeViewHelpers`2"
               && setRootItems.DeclaringType.GenericParameters.Count == 2
               && SignatureComparer.Default.Equals(unityCache.Signature, setRootItems.Signature)
               && IsVoidSignature(unityCache.Signature!, false, 0, 3)
               && unityCache.DeclaringType?.ToTypeSignature() is GenericInstanceTypeSignature
               {
                   // SetRootItems must be a static void method with three parameters, defined on
                   // TreeViewHelpers`2 in the same module and called on TreeViewHelpers`2<!!0,
                   // DefaultTreeViewController<!!0>>.
                   IsValueType: false,
               } unityCacheType
               && ReferenceEquals(unityCacheType.GenericType.Resolve(),
                   setRootItems.DeclaringType)
               && unityCacheType.TypeArguments.Count == 2
               && IsParameter(unityCacheType.TypeArguments[0], GenericParameterType.Method)
               && SignatureComparer.Default.Equals(unityCacheType.TypeArguments[1],
                   controllerState)
               && instructions[13] is
               {
                   // nop then ret, so nothing follows the call and the method returns no value.
                   OpCode.Code: CilCode.Nop,
               }
               && instructions[14] is
               {
                   // The callee's signature is instantiated with the helper's type arguments. Its
                   // parameters must then be BaseTreeView (equal to the base type of the factory's
                   // declaring type), the factory's own IList parameter, and cacheState, so the
                   // three stacked values match exactly.
                   OpCode.Code: CilCode.Ret,
               }
               && unityCache.Signature!.InstantiateGenericTypes(
                       GenericContext.FromType(unityCacheType)) is MethodSignature rootSignature
               && rootSignature.ParameterTypes[0] is { } treeKey
               && treeKey.FullName == "UnityEngine.UIElements.BaseTreeView"
               && ReferenceEquals(treeKey.Resolve()?.DeclaringModule, factory.DeclaringModule)
               && SignatureComparer.Default.Equals(factory.DeclaringType!.BaseType?.ToTypeSignature(),
                   treeKey)
               && SignatureComparer.Default.Equals(rootSignature.ParameterTypes[1],
                   factory.Signature.ParameterTypes[0])
               && SignatureComparer.Default.Equals(rootSignature.ParameterTypes[2], cacheState);
    }
    /// <summary>
    /// Requires the attribute flags to equal the given set exactly, with no constant, data RVA,
    /// marshalling, explicit offset or thread-static marking, and a signature without `this`.
    /// </summary>
    private static bool IsStaticStorage(FieldDefinition field, FieldAttributes attributes)
    {
        return field.Attributes == attributes
            && field.Constant is null
            && field.FieldRva is null
            && field.MarshalDescriptor is null
            && !field.FieldOffset.HasValue
            && !InteropFieldRestoration.IsThreadStatic(field)
            && field.Signature?.HasThis == false;
    }

    /// <summary>
    /// Parameter 0 named T with no variance and no constraint flags (NonVariant is zero, so
    /// equality means no flags at all) and no constraint types.
    /// </summary>
    private static bool IsUnconstrained(GenericParameter parameter)
    {
        return parameter.Number == 0
            && parameter.Name == "T"
            && parameter.Attributes == GenericParameterAttributes.NonVariant
            && parameter.Constraints.Count == 0;
    }

    /// <summary>
    /// True only for index 0 of the given kind, so !0 and !!0 are told apart.
    /// </summary>
    private static bool IsParameter(TypeSignature signature, GenericParameterType kind)
    {
        return signature is GenericParameterSignature
        {
            ParameterType: var actualKind,
            Index: 0,
        } && actualKind == kind;
    }

    /// <summary>
    /// Checks a concrete managed method with a body: not abstract or P/Invoke, static-ness opposite
    /// to hasThis, the expected generic arity on both the definition and the signature, and the
    /// expected parameter count.
    /// </summary>
    private static bool HasBody(
        MethodDefinition method,
        bool hasThis,
        int arity,
        int parameters)
    {
        return !method.IsAbstract
            && !method.IsPInvokeImpl
            && method.IsStatic == !hasThis
            && method.GenericParameters.Count == arity
            && InteropDelegateContracts.HasStandardConvention(method.Signature)
            && method.Signature!.HasThis == hasThis
            && method.Signature.GenericParameterCount == arity
            && method.Signature.ParameterTypes.Count == parameters
            && method.CilMethodBody is
            {
                // The body must have no exception handlers and no locals; a missing body fails the
                // pattern and returns false.
                ExceptionHandlers.Count: 0,
                LocalVariables.Count: 0,
            };
    }

    /// <summary>
    /// Same calling-convention, this, arity and parameter-count checks as HasBody, plus a void
    /// return, on a signature alone.
    /// </summary>
    private static bool IsVoidSignature(
        MethodSignature signature,
        bool hasThis,
        int arity,
        int parameters)
    {
        return InteropDelegateContracts.HasStandardConvention(signature)
            && signature.HasThis == hasThis
            && signature.GenericParameterCount == arity
            && signature.ParameterTypes.Count == parameters
            && signature.ReturnType is CorLibTypeSignature
            {
                // The void return is matched by element type on a corlib signature.
                ElementType: AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void,
            };
    }

    /// <summary>
    /// Requires the operand to resolve to this exact field definition and to reference it through
    /// the given owner instantiation, such as `&lt;&gt;c__18`1&lt;!0&gt;` versus
    /// `&lt;&gt;c__18`1&lt;!!0&gt;`.
    /// </summary>
    private static bool MatchesField(
        object? operand,
        FieldDefinition field,
        TypeSignature owner)
    {
        // Comparing the signature as well as the resolved definition rejects references whose
        // field type differs from the definition.
        return operand is IFieldDescriptor descriptor
            && descriptor.Resolve() is { } resolved
            && ReferenceEquals(resolved, field)
            && SignatureComparer.Default.Equals(descriptor.Signature, field.Signature)
            && SignatureComparer.Default.Equals(descriptor.DeclaringType?.ToTypeSignature(), owner);
    }

    /// <summary>
    /// Matches a non-generic instance constructor reference whose declaring type equals owner both
    /// as a signature and as a resolved definition; `parameters` fixes its argument count.
    /// </summary>
    private static bool MatchesConstructor(
        object? operand,
        TypeSignature owner,
        int parameters,
        out MethodDefinition definition)
    {
        // On failure the out value is null!, and callers read it only after a true result.
        definition = null!;

        // A MethodSpecification or a name other than .ctor is rejected before resolution is
        // attempted.
        if (operand is not IMethodDescriptor descriptor
            || descriptor is MethodSpecification
            || descriptor.Name != ".ctor"
            || !SignatureComparer.Default.Equals(descriptor.DeclaringType?.ToTypeSignature(), owner)
            || descriptor.Resolve() is not { } resolved
            || !resolved.IsConstructor
            || resolved.IsStatic
            || !ReferenceEquals(resolved.DeclaringType, owner.Resolve())
            || resolved.GenericParameters.Count != 0
            || !SignatureComparer.Default.Equals(descriptor.Signature, resolved.Signature)
            || !IsVoidSignature(resolved.Signature!, true, 0, parameters))
        {
            // Any mismatch leaves definition null.
            return false;
        }

        // The resolved definition lets callers compare it by reference, as with
        // instanceConstructor, or map it through the context.
        definition = resolved;
        return true;
    }
}
