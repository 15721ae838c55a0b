/*
 * Checks that one interface type, in a single-module assembly matched by name and module version
 * id, has an exact expected shape, and pairs each of its methods with the private explicit
 * implementation on the one concrete type that implements it. For a proxy type,
 * TryRestoreTransitionAnimation then emits a managed method that takes a receiver lease on `this`
 * from the Il2CppInterop runtime and calls the concrete type's implementation through the lease's
 * Value. It disposes the lease in a finally block. The runtime lease members are found by
 * reflection and held to a strict shape. A restored method is recorded in the owner's
 * restored-body and managed-method maps and in completedBodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using MethodAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Builds a reference-keyed map from each interface method to its implementing body. It returns
    /// null as soon as any check fails, so callers get either a complete map or nothing.
    /// </summary>
    private static Dictionary<MethodDefinition, MethodDefinition> GetTransitionImplementations(TypeDefinition contract)
    {
        ModuleDefinition module = contract.DeclaringModule;
        // Every structural property of the module and the interface is pinned: exactly 20 methods
        // and no fields, properties, events, nested declaration, generics or base interfaces.
        if (module.Assembly.Name != "UnityEngine.UIElementsModule"
            || module.Assembly.Modules.Count != 1
            || module.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb")
            || contract.FullName != TransitionInterface
            || !contract.IsPublic
            || !contract.IsInterface
            || !contract.IsAbstract
            || contract.DeclaringType != null
            || contract.GenericParameters.Count != 0
            || contract.Interfaces.Count != 0
            || contract.Fields.Count != 0
            || contract.Properties.Count != 0
            || contract.Events.Count != 0
            || contract.MethodImplementations.Count != 0
            || contract.Methods.Count != 20)
        {
            return null;
        }

        // The type list is materialized once because it is scanned twice, here and in the
        // implementation loop below.
        TypeDefinition[] allTypes = module.GetAllTypes().ToArray();
        TypeDefinition[] elementCandidates = allTypes.Where(type => type.FullName == TransitionElement).ToArray();
        if (elementCandidates.Length != 1)
        {
            return null;
        }

        TypeDefinition element = elementCandidates[0];
        // The concrete type must be a non-generic class that lists the interface exactly once
        // among its implemented interfaces.
        if (element.IsInterface
            || element.IsValueType
            || element.GenericParameters.Count != 0
            || element.Interfaces.Count(item => item.Interface?.Resolve() == contract) != 1)
        {
            return null;
        }

        // Reference equality keys the map by definition identity, so two distinct definitions with
        // equal names stay separate.
        var implementations = new Dictionary<MethodDefinition, MethodDefinition>(ReferenceEqualityComparer.Instance);
        foreach (TypeDefinition type in allTypes)
        {
            // The interface must have exactly one implementer; any other type that lists it makes
            // the whole result null.
            if (type != element && type.Interfaces.Any(item => item.Interface?.Resolve() == contract))
            {
                return null;
            }

            foreach (MethodImplementation methodImplementation in type.MethodImplementations)
            {
                // Method implementations for other interfaces are ignored; only those whose
                // declaration resolves to this interface are checked.
                if (methodImplementation.Declaration?.DeclaringType?.Resolve() != contract)
                {
                    continue;
                }

                MethodDefinition declaration = methodImplementation.Declaration.Resolve();
                MethodDefinition body = methodImplementation.Body?.Resolve();
                // Each body must be a private final virtual newslot method on the concrete type,
                // named with the interface prefix plus the declared name. Its signature must equal
                // the declaration's. TryAdd fails on a second body for the same declaration, so
                // duplicates reject the map.
                if (type != element
                    || declaration == null
                    || declaration.DeclaringType != contract
                    || body == null
                    || body.DeclaringType != element
                    || body.DeclaringModule != module
                    || body.Attributes != (MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot)
                    || body.ImplAttributes != 0
                    || body.CilMethodBody == null
                    || body.CilMethodBody.Instructions.Count == 0
                    || body.GenericParameters.Count != 0
                    || body.Name != (Utf8String)"UnityEngine.UIElements.Experimental.ITransitionAnimations." + declaration.Name
                    || !SignatureComparer.Default.Equals(methodImplementation.Declaration.Signature, declaration.Signature)
                    || !SignatureComparer.Default.Equals(methodImplementation.Body.Signature, body.Signature)
                    || !SignatureComparer.Default.Equals(declaration.Signature, body.Signature)
                    || !implementations.TryAdd(declaration, body))
                {
                    return null;
                }
            }
        }

        // Keys are distinct interface methods, so equal counts mean every interface method
        // received a body.
        if (implementations.Count != contract.Methods.Count)
        {
            return null;
        }

        // Each interface method's metadata token must map to a fixed body token. For example,
        // 100672805 falls in the first range and maps to 100672805 - 100672803 + 100669391 =
        // 100669393. The five arms cover 6+1+1+6+6 = 20 tokens, matching the required method
        // count, and any other token yields 0 and rejects the map.
        foreach (MethodDefinition method in contract.Methods)
        {
            int token = method.MetadataToken.ToInt32();
            int expectedBodyToken = token switch
            {
                >= 100672803 and <= 100672808 => token - 100672803 + 100669391,
                100672809 => 100669397,
                100672810 => 100669407,
                >= 100672811 and <= 100672816 => token - 100672811 + 100669398,
                >= 100672817 and <= 100672822 => token - 100672817 + 100669409,
                _ => 0
            };

            // Besides the token pairing, the interface method must be public abstract with no
            // body, a non-generic instance method with a non-void return. Every parameter needs a
            // definition row.
            if (expectedBodyToken != 0
                && implementations.TryGetValue(method, out MethodDefinition body)
                && body.MetadataToken.ToInt32() == expectedBodyToken
                && method.GenericParameters.Count == 0
                && method.Attributes == (MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Abstract)
                && method.ImplAttributes == 0
                && !method.HasMethodBody
                && InteropDelegateContracts.HasStandardConvention(method.Signature)
                && method.Signature.HasThis
                && method.Signature.GenericParameterCount == 0
                && !(method.Signature.ReturnType is CorLibTypeSignature { ElementType: ElementType.Void })
                && method.Parameters.Count == method.Signature.ParameterTypes.Count
                && !method.Parameters.Any(parameter =>
                {
                    // A parameter with flags, marshalling info or a default constant rejects the
                    // method.
                    ParameterDefinition definition = parameter.Definition;
                    return definition == null
                        || definition.Attributes != 0
                        || definition.MarshalDescriptor != null
                        || definition.Constant != null;
                }))
            {
                continue;
            }

            return null;
        }

        return implementations;
    }

    /// <summary>
    /// Each stage first records its rejection reason on the entry, so a false return leaves the
    /// reason of the stage that failed. Success overwrites it at the end.
    /// </summary>
    private bool TryRestoreTransitionAnimation(MethodDefinition source, MethodDefinition implementation, InteropTypeContext owner, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver, InteropRestorationEntry entry)
    {
        entry.Set("signature-rejected", "transition-animation-native-contract", "Forwarding requires the original native interface proxy and the exact concrete VisualElement declaration.");
        InteropTypeContext element = owner.AssemblyContext.TryGetTypeByName(TransitionElement);
        // Both the interface proxy and the concrete proxy must pass the native-type check. One
        // source method, picked by its metadata token, is always refused. A method the proxy
        // already has a generated counterpart for is also refused.
        if (!HasTransitionNativeType(owner, source.DeclaringType, imports, resolver, true)
            || !HasTransitionNativeType(element, implementation.DeclaringType, imports, resolver, false)
            || element.OriginalType.Interfaces.Count(item => item.Interface?.Resolve() == owner.OriginalType) != 1
            || source.MetadataToken.ToInt32() == 100672810
            || owner.TryGetMethodByUnityAssemblyMethod(source) != null)
        {
            return false;
        }

        InteropMethodContext implementationContext = element.TryGetMethodByUnityAssemblyMethod(implementation);
        // The forward target prefers the method generated for the implementation and falls back to
        // a restored body. When no generated context exists, originalMethod is the same
        // definition. A null target is caught in the next check before originalMethod is used.
        MethodDefinition forwardTarget = implementationContext?.NewMethod ?? element.TryGetRestoredBody(implementation);
        MethodDefinition originalMethod = implementationContext?.OriginalMethod ?? forwardTarget;
        TypeSignature returnType = resolver.Resolve(source.Signature.ReturnType);
        TypeSignature[] parameterTypes = source.Signature.ParameterTypes.Select(type => resolver.Resolve(type)).ToArray();
        // The resolver may return null for a type it cannot map, and any null return or parameter
        // type aborts. The target must be a public, non-static, non-generic member of the concrete
        // proxy whose signature equals the resolved instance signature. Its original must be final
        // virtual, matching the explicit-implementation attributes required earlier.
        if (returnType == null
            || parameterTypes.Any(parameter => parameter == null)
            || forwardTarget == null
            || forwardTarget.DeclaringType != element.NewType
            || forwardTarget.IsStatic
            || forwardTarget.IsAbstract
            || !forwardTarget.IsPublic
            || !originalMethod.IsVirtual
            || !originalMethod.IsFinal
            || originalMethod.IsStatic
            || originalMethod.IsAbstract
            || forwardTarget.GenericParameters.Count != 0
            || !InteropDelegateContracts.HasStandardConvention(forwardTarget.Signature)
            || !SignatureComparer.Default.Equals(forwardTarget.Signature, MethodSignature.CreateInstance(returnType, parameterTypes)))
        {
            return false;
        }

        entry.Set("signature-rejected", "transition-animation-runtime-contract", "The loaded Runtime must expose the typed transition receiver lease and its Value and Dispose methods.");
        if (!TryGetTransitionRuntime(out MethodInfo acquire, out MethodInfo getter, out MethodInfo dispose))
        {
            return false;
        }

        ReferenceImporter importer = imports.Module.DefaultImporter;
        // Acquire is imported and instantiated over the concrete proxy type. Its return type is
        // substituted in that context and must come out as a generic instance, which is the typed
        // receiver.
        MethodSpecification acquireCall = ((IMethodDefOrRef)importer.ImportMethod(acquire)).MakeGenericInstanceMethod(element.NewType.ToTypeSignature());
        if (acquireCall.Method.Signature.InstantiateGenericTypes(GenericContext.FromMethod(acquireCall)).ReturnType is not GenericInstanceTypeSignature receiverType)
        {
            return false;
        }

        // Value and Dispose are referenced on the instantiated receiver type, not the open
        // generic, so the calls bind to the receiver over the concrete proxy. Value must then
        // return exactly that proxy type.
        IMethodDefOrRef getterCall = new MemberReference(receiverType.ToTypeDefOrRef(), getter.Name, importer.ImportMethod(getter).Signature);
        IMethodDefOrRef disposeCall = new MemberReference(receiverType.ToTypeDefOrRef(), dispose.Name, importer.ImportMethod(dispose).Signature);
        if (!SignatureComparer.Default.Equals(getterCall.Signature.InstantiateGenericTypes(GenericContext.FromMethod(getterCall)).ReturnType, element.NewType.ToTypeSignature()))
        {
            return false;
        }

        // The new method is public final virtual newslot with the source's name. Its parameters
        // are added one by one so the source parameter names carry over.
        var target = new MethodDefinition(source.Name, MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, MethodSignature.CreateInstance(returnType))
        {
            CilMethodBody = new CilMethodBody()
        };
        for (int index = 0; index < parameterTypes.Length; index++)
        {
            InteropMethodDeclarations.AddParameter(target, parameterTypes[index], source.Parameters[index].Name, 0);
        }

        entry.Set("signature-rejected", "transition-animation-target-conflict", "A matching proxy declaration or restored mapping already exists.");
        // This check runs after the parameters are added because the name-and-signature comparison
        // needs the completed signature.
        if (owner.TryGetRestoredBody(source) != null
            || owner.TryGetRestoredManagedMethod(source) != null
            || owner.NewType.Methods.Any(method => method.Name == target.Name && SignatureComparer.Default.Equals(method.Signature, target.Signature)))
        {
            return false;
        }

        // The result is kept in a local because leaving the protected block empties the evaluation
        // stack, so the value must be reloaded after the finally.
        var receiver = new CilLocalVariable(receiverType);
        var result = new CilLocalVariable(returnType);
        target.CilMethodBody.LocalVariables.Add(receiver);
        target.CilMethodBody.LocalVariables.Add(result);
        target.CilMethodBody.InitializeLocals = true;

        CilInstructionCollection instructions = target.CilMethodBody.Instructions;
        // Acquire runs before the protected block starts, so if it throws there is no lease to
        // dispose.
        instructions.Add(CilOpCodes.Ldarg_0);
        instructions.Add(CilOpCodes.Call, (IMethodDescriptor)acquireCall);
        instructions.Add(CilOpCodes.Stloc, receiver);
        CilInstruction tryStart = instructions.Add(CilOpCodes.Ldloc, receiver);
        instructions.Add(CilOpCodes.Callvirt, (IMethodDescriptor)getterCall);
        // Every argument after `this` is passed through in order to the concrete implementation,
        // invoked with a direct call.
        foreach (Parameter parameter in target.Parameters)
        {
            instructions.Add(CilOpCodes.Ldarg, parameter);
        }
        instructions.Add(CilOpCodes.Call, (IMethodDescriptor)forwardTarget);
        instructions.Add(CilOpCodes.Stloc, result);
        // The exit instruction is created early so the leave can target it, and it is appended
        // only after endfinally.
        var exit = new CilInstruction(CilOpCodes.Ldloc, result);
        instructions.Add(CilOpCodes.Leave, exit.CreateLabel());
        CilInstruction handlerStart = instructions.Add(CilOpCodes.Ldloc, receiver);
        instructions.Add(CilOpCodes.Callvirt, (IMethodDescriptor)disposeCall);
        instructions.Add(CilOpCodes.Endfinally);
        instructions.Add(exit);
        instructions.Add(CilOpCodes.Ret);

        // The try range runs from the first Value load up to the handler, and the handler runs
        // from there until the exit load.
        target.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Finally,
            TryStart = tryStart.CreateLabel(),
            TryEnd = handlerStart.CreateLabel(),
            HandlerStart = handlerStart.CreateLabel(),
            HandlerEnd = exit.CreateLabel()
        });

        // Registering in the owner's restored-body and managed-method maps means a second attempt
        // for the same source fails the conflict check.
        owner.NewType.Methods.Add(target);
        owner.AddRestoredBody(source, target);
        owner.AddRestoredManagedMethod(source, target);
        completedBodies.Add((target, entry));
        entry.Set("restored-transition-animation-forwarder", null, "CLR forwarding to the final VisualElement implementation with a guarded native receiver lease; no native slot added.");
        return true;
    }

    /// <summary>
    /// Requires matching original and new types with the source's full name, both non-generic and
    /// non-value. The original must come from the expected assembly with the requested
    /// interface-ness. The new type must be a class in the import module even when the original is
    /// an interface, and the source must resolve back to that new type.
    /// </summary>
    private static bool HasTransitionNativeType(InteropTypeContext type, TypeDefinition source, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver, bool isInterface)
    {
        if (type?.OriginalType != null
            && type.ClassPointerFieldRef != null
            && type.OriginalType.FullName == source.FullName
            && type.OriginalType.DeclaringModule.Assembly.Name == "UnityEngine.UIElementsModule"
            && type.OriginalType.IsInterface == isInterface
            && !type.OriginalType.IsValueType
            && type.OriginalType.GenericParameters.Count == 0
            && type.NewType.GenericParameters.Count == 0
            && type.NewType.FullName == source.FullName
            && type.NewType.DeclaringModule == imports.Module
            && !type.NewType.IsInterface
            && !type.NewType.IsValueType)
        {
            return resolver.ResolveRaw(source.ToTypeSignature(), true)?.Resolve() == type.NewType;
        }

        return false;
    }

    /// <summary>
    /// Outputs are cleared first so that every false return leaves all three null.
    /// </summary>
    private static bool TryGetTransitionRuntime(out MethodInfo acquire, out MethodInfo getter, out MethodInfo dispose)
    {
        acquire = null;
        getter = null;
        dispose = null;

        // The lookup does not throw when the type is absent. The type must be public, non-generic,
        // and both abstract and sealed, which is how a static class appears through reflection.
        Type runtimeType = typeof(IL2CPP).Assembly.GetType("Il2CppInterop.Runtime.Injection.NativeTransitionAnimations", false);
        if (runtimeType == null || !runtimeType.IsPublic || !runtimeType.IsAbstract || !runtimeType.IsSealed || runtimeType.IsGenericType)
        {
            return false;
        }

        MethodInfo[] acquireMethods = runtimeType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public)
            .Where(method => method.Name == "Acquire")
            .ToArray();
        if (acquireMethods.Length != 1)
        {
            return false;
        }

        MethodInfo acquireMethod = acquireMethods[0];
        Type[] typeArguments = acquireMethod.GetGenericArguments();
        ParameterInfo[] parameters = acquireMethod.GetParameters();
        // Acquire must be the only public static method of that name. It must be a generic
        // definition with one unflagged type parameter constrained only to Il2CppObjectBase, take
        // one Il2CppObjectBase, and return a generic type over that same type parameter.
        if (!acquireMethod.IsGenericMethodDefinition
            || typeArguments.Length != 1
            || parameters.Length != 1
            || acquireMethod.CallingConvention != CallingConventions.Standard
            || typeArguments[0].GenericParameterAttributes != 0
            || !typeArguments[0].GetGenericParameterConstraints().SequenceEqual(new[] { typeof(Il2CppObjectBase) })
            || parameters[0].ParameterType != typeof(Il2CppObjectBase)
            || !acquireMethod.ReturnType.IsGenericType
            || !acquireMethod.ReturnType.GetGenericArguments().SequenceEqual(typeArguments))
        {
            return false;
        }

        Type receiverType = acquireMethod.ReturnType.GetGenericTypeDefinition();
        Type[] receiverArguments = receiverType.GetGenericArguments();
        // The receiver must be a public nested sealed concrete class of the runtime type with the
        // same single constrained parameter, implementing exactly IDisposable and no other
        // interface.
        if (receiverType.DeclaringType != runtimeType
            || receiverType.Name != "Receiver`1"
            || !receiverType.IsNestedPublic
            || !receiverType.IsClass
            || !receiverType.IsSealed
            || receiverType.IsAbstract
            || receiverArguments.Length != 1
            || receiverArguments[0].GenericParameterAttributes != 0
            || !receiverArguments[0].GetGenericParameterConstraints().SequenceEqual(new[] { typeof(Il2CppObjectBase) })
            || !receiverType.GetInterfaces().SequenceEqual(new[] { typeof(IDisposable) }))
        {
            return false;
        }

        MethodInfo[] getters = receiverType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)
            .Where(method => method.Name == "get_Value")
            .ToArray();
        MethodInfo[] disposers = receiverType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)
            .Where(method => method.Name == "Dispose")
            .ToArray();
        // Value must return the receiver's type parameter and Dispose must return void. Both must
        // be non-generic, parameterless instance methods. No parameter or return of the three
        // methods may carry flags or custom modifiers.
        if (getters.Length != 1
            || disposers.Length != 1
            || getters[0].ReturnType != receiverArguments[0]
            || disposers[0].ReturnType != typeof(void)
            || new[] { getters[0], disposers[0] }.Any(method =>
                method.IsGenericMethod
                || method.GetParameters().Length != 0
                || method.CallingConvention != (CallingConventions.Standard | CallingConventions.HasThis))
            || new[] { acquireMethod, getters[0], disposers[0] }.Any(method =>
                method.GetParameters().Append(method.ReturnParameter).Any(parameter =>
                    parameter.Attributes != 0
                    || parameter.GetRequiredCustomModifiers().Length != 0
                    || parameter.GetOptionalCustomModifiers().Length != 0)))
        {
            return false;
        }

        acquire = acquireMethod;
        getter = getters[0];
        dispose = disposers[0];
        return true;
    }
}
