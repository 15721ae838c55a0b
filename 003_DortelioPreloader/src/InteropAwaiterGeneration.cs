/*
 * Gives each non-interface type whose original implements
 * System.Runtime.CompilerServices.INotifyCompletion a real implementation of that interface on its
 * generated type. It looks for a generated instance OnCompleted that returns void and takes one
 * parameter of the type returned by the CorLib System.Action op_Implicit. It then adds a public
 * OnCompleted(Action) that converts its argument with that operator and forwards to the match.
 * Types without such a method are logged at Info level and skipped. On generic types the call goes
 * through the type instantiated over its own parameters.
 */
namespace Dortelio.Preloader;

using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using BepInEx.Logging;

using System.Runtime.CompilerServices;

internal static class InteropAwaiterGeneration
{
    internal static void Generate(InteropRewriteContext context)
    {
        // Single throws unless System.Action has exactly one op_Implicit. Its parameter gives the
        // managed Action type for the new method, and its return type is the wrapper type the
        // generated OnCompleted must accept.
        MethodDefinition actionImplicitConversion = context.CorLib.GetTypeByName("System.Action").NewType.Methods.Single(
            (method) => method.Name == "op_Implicit");
        foreach (InteropAssemblyContext assembly in context.Assemblies)
        {
            foreach (InteropTypeContext? type in assembly.Types)
            {
                TypeDefinition takenType = type.OriginalType;
                // A cheap filter before the interface search below, which only runs on types
                // listing at least one interface.
                if (takenType.IsInterface || takenType.Interfaces.Count == 0)
                {
                    continue;
                }

                // Matching uses the namespace and name of the runtime INotifyCompletion. An entry
                // with a null Interface yields a null namespace and never matches; SingleOrDefault
                // throws if the interface is listed twice.
                if (takenType.Interfaces.SingleOrDefault((implementation) => implementation.Interface?.Namespace == typeof(INotifyCompletion).Namespace &&
                    implementation.Interface.Name == nameof(INotifyCompletion)) == null)
                {
                    continue;
                }

                ModuleDefinition module = assembly.NewAssembly.ManifestModule!;
                // All same-named candidates are kept so their count can go into the log message
                // when none fits.
                MethodDefinition[] onCompletedMethods = type.Methods
                    .Where((method) => method.OriginalMethod.Name == nameof(INotifyCompletion.OnCompleted))
                    .Select(method => method.NewMethod)
                    .ToArray();
                // The first candidate wins when several fit the shape.
                MethodDefinition? onCompleted = onCompletedMethods
                    .FirstOrDefault((method) => !method.IsStatic &&
                        method.Parameters.Count == 1 &&
                        method.Signature != null &&
                        SignatureComparer.Default.Equals(method.Signature.ReturnType, module.CorLibTypeFactory.Void) &&
                        SignatureComparer.Default.Equals(method.Signature.ParameterTypes[0], actionImplicitConversion.Signature?.ReturnType));
                if (onCompleted == null)
                {
                    InteropGenerationDiagnostics.Log(LogLevel.Info, $"Type {takenType.FullName} was found to implement INotifyCompletion, but no suitable method was found. {onCompletedMethods.Length} method(s) were found with the required name.");
                    continue;
                }

                TypeSignature actionType = module.DefaultImporter.ImportTypeSignature(actionImplicitConversion.Parameters[0].ParameterType);
                // Virtual, Final and NewSlot let the method serve as the interface implementation
                // in its own vtable slot; the body is filled in after the generic call target is
                // worked out.
                MethodDefinition conversion = new(
                    nameof(INotifyCompletion.OnCompleted),
                    MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                    MethodSignature.CreateInstance(module.CorLibTypeFactory.Void, actionType))
                {
                    CilMethodBody = new CilMethodBody()
                };
                conversion.Parameters[0].GetOrCreateDefinition().Name = "continuation";
                type.NewType.Methods.Add(conversion);
                // The interface is imported from the INotifyCompletion the preloader itself runs
                // against, not from the rewritten CorLib.
                type.NewType.Interfaces.Add(new InterfaceImplementation(module.DefaultImporter.ImportType(typeof(INotifyCompletion))));
                IMethodDefOrRef callTarget = onCompleted;
                // A generic type's own methods must be called through its instantiation. For a
                // type with two generic parameters this builds Type<!0,!1> and references
                // OnCompleted on it by name and signature.
                if (type.NewType.GenericParameters.Count != 0)
                {
                    TypeSignature[] genericArguments = Enumerable.Range(0, type.NewType.GenericParameters.Count)
                        .Select((index) => new GenericParameterSignature(GenericParameterType.Type, index))
                        .ToArray();
                    callTarget = new MemberReference(type.NewType.MakeGenericInstanceType(genericArguments).ToTypeDefOrRef(), onCompleted.Name, onCompleted.Signature);
                }

                CilInstructionCollection instructions = conversion.CilMethodBody.Instructions;
                // Stack before the final call: this, then the continuation converted by
                // op_Implicit, matching onCompleted's single parameter.
                instructions.Add(CilOpCodes.Ldarg_0);
                instructions.Add(CilOpCodes.Ldarg_1);
                instructions.Add(CilOpCodes.Call, module.DefaultImporter.ImportMethod(actionImplicitConversion));
                instructions.Add(CilOpCodes.Call, callTarget);
                instructions.Add(CilOpCodes.Ret);
            }
        }
    }
}
