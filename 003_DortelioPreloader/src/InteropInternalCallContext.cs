/*
 * Holds what one internal-call method needs to generate adapters: the original and target methods,
 * the delegate field and type, the owning type context, and which parameter indices keep a native
 * value reference. GetScopedAdapter creates a private static adapter on the generated type for
 * each pattern of native or managed arguments, has InteropNativeCallStubs.FillBody write its body,
 * and caches it per pattern.
 */
namespace Dortelio.Preloader;

using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

internal sealed class InteropInternalCallContext(MethodDefinition original,
    MethodDefinition target,
    FieldDefinition delegateField,
    TypeDefinition delegateType,
    InteropTypeContext type,
    HashSet<int>? inPlaceValueReferences)
{
    internal readonly MethodDefinition Original = original;
    internal readonly MethodDefinition Target = target;
    private readonly FieldDefinition delegateField = delegateField;
    private readonly TypeDefinition delegateType = delegateType;

    private readonly InteropTypeContext type = type;
    private readonly HashSet<int>? inPlaceValueReferences = inPlaceValueReferences;
    private Dictionary<string, MethodDefinition>? adapters;

    /// <summary>
    /// Returns false when no index set was supplied.
    /// </summary>
    internal bool PreservesNativeValueReference(int parameterIndex) => this.inPlaceValueReferences?.Contains(parameterIndex) ?? false;

    /// <summary>
    /// nativeArguments has one flag per Target parameter. For example, [true, false, true] gives
    /// the key "NMN", and each distinct key yields one adapter.
    /// </summary>
    internal MethodDefinition GetScopedAdapter(bool[] nativeArguments)
    {
        string key = string.Concat(nativeArguments.Select((value) => value ? "N" : "M"));
        // The cache is created on the first request.
        this.adapters ??= [];
        if (this.adapters.TryGetValue(key, out MethodDefinition? existing))
        {
            return existing;
        }

        // For example, token 0x06000012 with key "NM" gives
        // __DortelioInvokeInternalCall_06000012_NM. Underscores are appended until no existing
        // method on the generated type has that name.
        string adapterName = $"__DortelioInvokeInternalCall_{this.Original.MetadataToken.ToInt32():X8}_{key}";
        while (this.type.NewType.Methods.Any((method) => method.Name == adapterName))
        {
            adapterName += "_";
        }

        // The signature starts with only the Target return type, and parameters are appended
        // below.
        MethodDefinition adapter = new(
            adapterName,
            MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig,
            MethodSignature.CreateStatic(this.Target.Signature!.ReturnType))
        {
            CilMethodBody = new CilMethodBody()
        };

        InteropRuntimeReferences runtime = this.type.AssemblyContext.Imports;
        TypeSignature nativeValueReferenceSignature = runtime.Module.DefaultImporter.ImportTypeSignature(typeof(InteropReferenceLocation));
        // Instance originals get a receiver of the generated type first. This shifts adapter
        // parameter positions one past the Target's.
        if (!this.Original.IsStatic)
        {
            InteropMethodDeclarations.AddParameter(adapter, this.type.NewType.ToTypeSignature(), "receiver", default);
        }

        for (int index = 0; index < this.Target.Parameters.Count; index++)
        {
            Parameter targetParameter = this.Target.Parameters[index];
            // Flagged arguments become InteropReferenceLocation and drop the target's attributes
            // and default constant. Other arguments copy the type, name, attributes and constant.
            Parameter adapterParameter = InteropMethodDeclarations.AddParameter(adapter,
                nativeArguments[index] ? nativeValueReferenceSignature : targetParameter.ParameterType,
                targetParameter.Name,
                nativeArguments[index] ? default : targetParameter.Definition?.Attributes ?? default);
            if (!nativeArguments[index])
            {
                adapterParameter.Definition.Constant = targetParameter.Definition?.Constant;
            }
        }

        // The adapter is on the type before its body is generated and is cached only after, so a
        // repeat request for the same key returns this method.
        this.type.NewType.Methods.Add(adapter);
        InteropNativeCallStubs.FillBody(this.Original, adapter, this.delegateField, this.delegateType, this.type, runtime, nativeArguments, this.Target);
        this.adapters.Add(key, adapter);
        return adapter;
    }

}
