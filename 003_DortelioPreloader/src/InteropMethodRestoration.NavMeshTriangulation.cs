/*
 * Builds managed replacement method bodies for two Unity APIs: the NavMesh triangulation methods
 * and the UIElementsRuntimeUtility overlay repaint event accessors. Each Try method returns false
 * when the source method is not one it handles. Otherwise it returns true, after first recording a
 * rejection on the entry that is overwritten only when a new method is emitted. Before emitting
 * anything, each one checks source and interop types, fields, tokens and signatures against one
 * exact shape, and any mismatch returns true with the rejection left in place. On success the
 * generated CIL method is added to the owner's new type and linked to its source through
 * AddRestoredManagedMethod.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;


using Il2CppInterop.Common.XrefScans;

using Microsoft.Extensions.Logging;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
  /// <summary>
  /// Restores NavMesh triangulation methods by filling the CLR-only triangulation fields from native array outputs.
  /// </summary>
  private static bool TryRestoreNavMeshTriangulation(
    MethodDefinition original,
    InteropTypeContext owner,
    InteropRuntimeReferences imports,
    InteropUnstripTypeResolver resolver,
    InteropRestorationEntry entry)
  {
    // Returns false only when the method is outside the three NavMesh names in this module, so
    // other restorers may still take it; past this point the method is claimed and every return is
    // true.
    const string navModule = "UnityEngine.AIModule";
    if (original.DeclaringModule.Assembly.Name != navModule
      || original.DeclaringType.FullName != "UnityEngine.AI.NavMesh"
      || original.Name?.Value is not ("CalculateTriangulation" or "Triangulate" or "CalculateTriangulation_Injected"))
      return false;
    // Recorded up front so each early return true below leaves this reason on the entry; the
    // success path replaces it at the end.
    entry.Set("signature-rejected", "navmesh-triangulation-contract",
              "Triangulation requires the matched source family, native NavMesh and Vector3 identities, " +
              "and exact CLR-only array fields.");
    var nav = original.DeclaringType;
    // The declaring module's MVID must equal one fixed GUID, and NavMesh must be a non-generic,
    // top-level abstract sealed class whose interop type lives in the module being written and is
    // what the resolver maps the source type to.
    if (original.DeclaringModule.Mvid != new Guid("67185cb2-d65c-4e42-8ab9-781bfee20f59")
      || nav.IsValueType || nav.IsInterface || !nav.IsAbstract || !nav.IsSealed || nav.GenericParameters.Count != 0
      || nav.DeclaringType is not null || owner.OriginalType is null || owner.ClassPointerFieldRef is null
      || owner.OriginalType.FullName != "UnityEngine.AI.NavMesh" || owner.OriginalType.IsValueType
      || owner.OriginalType.IsInterface || owner.OriginalType.GenericParameters.Count != 0
      || owner.OriginalType.DeclaringModule.Assembly.Name != navModule
      || owner.NewType.FullName != "UnityEngine.AI.NavMesh" || owner.NewType.IsValueType
      || owner.NewType.IsInterface || owner.NewType.GenericParameters.Count != 0
      || !ReferenceEquals(owner.NewType.DeclaringModule, imports.Module)
      || imports.Module.Assembly.Name != navModule
      || resolver.ResolveRaw(nav.ToTypeSignature(), true)?.Resolve() != owner.NewType) return true;
    // Exactly one top-level NavMeshTriangulation must exist in the source module, with its three
    // fields in sequential layout and at pinned tokens.
    var earlyMatches = original.DeclaringModule.TopLevelTypes.Where(type =>
      type.FullName is "UnityEngine.AI.NavMeshTriangulation").ToArray();
    if (earlyMatches.Length != 1 || !HasNavMeshTriangulationFields(earlyMatches[0], true)) return true;
    var early = earlyMatches[0];
    var earlyFields = early.Fields;
    // Field 0 must be Vector3[] from UnityEngine.CoreModule and fields 1 and 2 must be int[]. Each
    // NavMesh method must then exist once with its fixed token and exact signature:
    // CalculateTriangulation returns the struct, Triangulate takes byref arrays of the vertex and
    // index field types, and the injected form takes the struct by reference.
    if (earlyFields[0].Signature.FieldType is not SzArrayTypeSignature vertexArray
      || vertexArray.BaseType is not TypeDefOrRefSignature vertex || !vertex.IsValueType
      || vertex.FullName != "UnityEngine.Vector3" || InteropRestoredTypeSupport.GetAssemblyName(vertex) != "UnityEngine.CoreModule"
      || vertex.Resolve() is not { IsValueType: true, IsEnum: false } resolvedVertex
      || resolvedVertex.FullName != "UnityEngine.Vector3"
      || resolvedVertex.DeclaringModule.Assembly.Name != "UnityEngine.CoreModule"
      || resolvedVertex.GenericParameters.Count != 0
      || earlyFields[1].Signature.FieldType is not SzArrayTypeSignature indexArray
      || indexArray.BaseType is not CorLibTypeSignature intIndex
      || intIndex.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.I4
      || earlyFields[2].Signature.FieldType is not SzArrayTypeSignature areaArray
      || areaArray.BaseType is not CorLibTypeSignature intArea
      || intArea.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.I4
      || !HasNavMeshTriangulationMethod(nav, "CalculateTriangulation", 0x06000137, early.ToTypeSignature())
      || !HasNavMeshTriangulationMethod(nav, "Triangulate", 0x06000138,
        original.DeclaringModule.CorLibTypeFactory.Void, earlyFields[0].Signature.FieldType.MakeByReferenceType(),
        earlyFields[1].Signature.FieldType.MakeByReferenceType())
      || !HasNavMeshTriangulationMethod(nav, "CalculateTriangulation_Injected", 0x06000163,
        original.DeclaringModule.CorLibTypeFactory.Void, early.ToTypeSignature().MakeByReferenceType())) return true;
    var ctx = owner.AssemblyContext.GlobalContext;
    var triangulation = owner.AssemblyContext.TryGetTypeByName("UnityEngine.AI.NavMeshTriangulation");
    var vector = ctx.TryGetTypeByName("UnityEngine.CoreModule", "UnityEngine.Vector3");
    // The interop NavMeshTriangulation must be managed-only (no original type or class pointer)
    // with auto-layout fields in the module being written. Vector3 must be a blittable struct with
    // a class pointer, so its array can be wrapped as a struct array.
    if (triangulation is null || triangulation.OriginalType is not null
      || triangulation.ClassPointerFieldRef is not null
      || !ReferenceEquals(triangulation.NewType.DeclaringModule, imports.Module)
      || !HasNavMeshTriangulationFields(triangulation.NewType, false)
      || resolver.ResolveRaw(early.ToTypeSignature(), true)?.Resolve() != triangulation.NewType
      || vector?.OriginalType is null || vector.ClassPointerFieldRef is null
      || vector.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.BlittableStruct
      || vector.OriginalType.FullName != "UnityEngine.Vector3" || !vector.OriginalType.IsValueType
      || vector.OriginalType.IsEnum || vector.OriginalType.GenericParameters.Count != 0
      || vector.OriginalType.DeclaringModule.Assembly.Name != "UnityEngine.CoreModule"
      || vector.NewType.FullName != "UnityEngine.Vector3" || !vector.NewType.IsValueType
      || vector.NewType.IsEnum || vector.NewType.GenericParameters.Count != 0
      || vector.NewType.DeclaringModule.Assembly.Name != "UnityEngine.CoreModule"
      || resolver.ResolveRaw(vertexArray.BaseType, true)?.Resolve() != vector.NewType) return true;
    // The resolved vertex element type is used both as the wrapper's element type and as the
    // generic argument of CalculateTriangulation below.
    var vectorArray = resolver.Resolve(vertexArray.BaseType);
    var triangulationType = resolver.Resolve(early.ToTypeSignature());
    // One wrapper type per field, in field order: vertices, indices, areas.
    TypeSignature[] protectedTypes =
    [
      new GenericInstanceTypeSignature(
        imports.Il2CppStructArray.ToTypeDefOrRef(), false, [vectorArray]),
      new GenericInstanceTypeSignature(imports.Il2CppStructArray.ToTypeDefOrRef(), false,
        [imports.Module.CorLibTypeFactory.Int32]),
      new GenericInstanceTypeSignature(imports.Il2CppStructArray.ToTypeDefOrRef(), false,
        [imports.Module.CorLibTypeFactory.Int32]),
    ];
    var fields = triangulation.NewType.Fields;
    // Both the resolved source field type and the interop field type must equal the expected
    // wrapper, so a Vector3[] that resolves to anything but Il2CppStructArray of Vector3 rejects
    // the method.
    for (var index = 0; index < protectedTypes.Length; index++)
    {
      var sourceType = resolver.Resolve(earlyFields[index].Signature.FieldType);
      if (!SignatureComparer.Default.Equals(sourceType, protectedTypes[index])
        || !SignatureComparer.Default.Equals(fields[index].Signature.FieldType, protectedTypes[index])) return true;
    }
    // A null return type or parameter means the resolver could not map it, which rejects the
    // method.
    var sourceReturn = resolver.Resolve(original.Signature.ReturnType);
    var protectedParameters = original.Signature.ParameterTypes
      .Select(parameter => resolver.Resolve(parameter)).ToArray();
    if (sourceReturn is null || protectedParameters.Any(parameter => parameter is null)) return true;
    var signature = MethodSignature.CreateStatic(sourceReturn, protectedParameters!);
    // An existing method with the same name and resolved signature on the new type is never
    // replaced; the rejection stays.
    if (owner.NewType.Methods.Any(method => method.Name == original.Name
          && SignatureComparer.Default.Equals(method.Signature, signature))) return true;
    // The original's access bits are cleared and Public is set, keeping its other flags. All three
    // source methods are checked to be static. Parameters are added afterwards with their source
    // names and attributes.
    var target = new MethodDefinition(original.Name,
      (original.Attributes & ~MethodAttributes.MemberAccessMask | MethodAttributes.Public),
      MethodSignature.CreateStatic(sourceReturn))
    { ImplAttributes = MethodImplAttributes.IL, CilMethodBody = new CilMethodBody { InitializeLocals = true } };
    for (var index = 0; index < protectedParameters.Length; index++)
      InteropMethodDeclarations.AddParameter(target, protectedParameters[index]!,
        original.Parameters[index].Name, original.Parameters[index].Definition.Attributes);
    // One local per wrapper type. Their addresses are pushed in field order, so the helper call
    // receives the addresses of vertices, indices and areas in that order.
    var locals = protectedTypes.Select(array => new CilLocalVariable(array)).ToArray();
    var instructions = target.CilMethodBody.Instructions;
    foreach (var local in locals)
    {
      target.CilMethodBody.LocalVariables.Add(local);
      instructions.Add(CilOpCodes.Ldloca, local);
    }
    // The generic helper comes from this assembly's InteropNavigationSupport, is imported into the
    // module being written, and is instantiated over the resolved Vector3 type.
    var calculate = ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropNavigationSupport).GetMethod("CalculateTriangulation")!))
      .MakeGenericInstanceMethod(vectorArray);
    instructions.Add(CilOpCodes.Call, calculate);
    // Triangulate has two byref parameters, so the loop runs twice. Locals 0 and 1 are stored
    // through the vertices and indices arguments with stind.ref, and the filled areas array is
    // dropped.
    if (original.Name == "Triangulate")
    {
      for (var index = 0; index < protectedParameters.Length; index++)
      {
        instructions.Add(CilOpCodes.Ldarg, target.Parameters[index]);
        instructions.Add(CilOpCodes.Ldloc, locals[index]);
        instructions.Add(CilOpCodes.Stind_Ref);
      }
    }
    else
    {
      // The other two methods build a struct local and set each field from the matching local:
      // field 0 from locals[0], field 1 from locals[1], field 2 from locals[2].
      var local = new CilLocalVariable(triangulationType!);
      target.CilMethodBody.LocalVariables.Add(local);
      for (var index = 0; index < fields.Count; index++)
      {
        instructions.Add(CilOpCodes.Ldloca, local);
        instructions.Add(CilOpCodes.Ldloc, locals[index]);
        instructions.Add(CilOpCodes.Stfld, fields[index]);
      }
      // For the injected form, the byref argument is pushed before the struct and stobj copies the
      // whole struct through it, leaving the stack empty for ret. For CalculateTriangulation, the
      // loaded struct stays on the stack as the return value.
      if (original.Name == "CalculateTriangulation_Injected") instructions.Add(CilOpCodes.Ldarg_0);
      instructions.Add(CilOpCodes.Ldloc, local);
      if (original.Name == "CalculateTriangulation_Injected")
        instructions.Add(CilOpCodes.Stobj, triangulationType!.ToTypeDefOrRef());
    }
    instructions.Add(CilOpCodes.Ret);
    // The method is added only once its body is complete, and the entry's rejection is then
    // replaced with the adapter outcome.
    owner.NewType.Methods.Add(target);
    owner.AddRestoredManagedMethod(original, target);
    entry.Set("native-triangulation-adapter", null,
              "Protected native array outputs populate CLR-only NavMeshTriangulation fields; no native struct identity or layout copy.");
    return true;
  }

  /// <summary>
  /// Checks the struct shape: public, sealed, non-generic, top-level, deriving from
  /// System.ValueType, no explicit class layout, and exactly three plain public fields named
  /// vertices, indices and areas in that order. The source copy must use sequential layout and
  /// tokens 0x0400002D, 0x0400002E and 0x0400002F. The interop copy must use auto layout, and its
  /// tokens are not checked.
  /// </summary>
  private static bool HasNavMeshTriangulationFields(TypeDefinition type, bool source)
  {
    if (type.FullName != "UnityEngine.AI.NavMeshTriangulation" || !type.IsValueType || type.IsEnum
      || !type.IsPublic || !type.IsSealed || type.GenericParameters.Count != 0 || type.DeclaringType is not null
      || type.BaseType?.FullName != "System.ValueType" || type.Fields.Count != 3
      || (source ? !type.IsSequentialLayout : !type.IsAutoLayout) || type.ClassLayout is not null) return false;
    string[] names = ["vertices", "indices", "areas"];
    for (var index = 0; index < names.Length; index++)
    {
      var field = type.Fields[index];
      if (field.Name != names[index] || field.Attributes != FieldAttributes.Public || field.Signature is null
        || field.FieldOffset.HasValue || field.HasFieldMarshal || field.MarshalDescriptor is not null
        || field.FieldRva is not null || (source && field.MetadataToken.ToInt32() != 0x0400002D + index)) return false;
    }
    return true;
  }

  /// <summary>
  /// True only when exactly one method has the name and it matches the token and shape. The
  /// injected form must be private, an internal call and bodiless. The others must be public IL
  /// with a body. All must be static, hide-by-sig, non-generic and use the standard convention,
  /// with the given return and parameter types and no in, out or default parameters.
  /// </summary>
  private static bool HasNavMeshTriangulationMethod(
    TypeDefinition owner, string name, int token, TypeSignature returnType,
    params TypeSignature[] parameters)
  {
    var matches = owner.Methods.Where(method => method.Name == name).ToArray();
    if (matches.Length != 1) return false;
    var method = matches[0];
    var injected = name == "CalculateTriangulation_Injected";
    return method.MetadataToken.ToInt32() == token
      && method.Attributes == ((injected ? MethodAttributes.Private : MethodAttributes.Public)
        | MethodAttributes.Static | MethodAttributes.HideBySig)
      && method.ImplAttributes == (injected
        ? MethodImplAttributes.InternalCall : MethodImplAttributes.IL)
      && method.HasMethodBody != injected && method.GenericParameters.Count == 0
      && InteropDelegateContracts.HasStandardConvention(method.Signature) && !method.Signature.HasThis
      && method.Signature.GenericParameterCount == 0
      && SignatureComparer.Default.Equals(method.Signature,
        MethodSignature.CreateStatic(returnType, parameters)) && method.Parameters.Count == parameters.Length
      && method.Parameters.All(parameter => parameter.Definition is { IsIn: false, IsOut: false, HasDefault: false });
  }

  /// <summary>
  /// Builds add or remove accessors for onRepaintOverlayPanels. They use the source event's field
  /// as handler storage and keep, in a private static repaintUpdateCallback field, the native
  /// callback read back after the add path calls panels.
  /// </summary>
  private bool TryRestoreOverlayAccessor(
    MethodDefinition source, InteropTypeContext owner, InteropRuntimeReferences imports,
    InteropUnstripTypeResolver resolver, InteropRestorationEntry entry)
  {
    const string uiModule = "UnityEngine.UIElementsModule";
    if (source.DeclaringModule.Assembly.Name != uiModule
      || source.DeclaringType.FullName != "UnityEngine.UIElements.UIElementsRuntimeUtility"
      || source.Name?.Value is not ("add_onRepaintOverlayPanels" or "remove_onRepaintOverlayPanels"))
      return false;
    // Rejection reasons are set in stages so an early return names the contract that failed: first
    // the source accessor, then the native and interop pieces.
    entry.Set("signature-rejected", "overlay-event-source-contract",
              "Overlay access requires the matched event accessors and player-loop registration contract.");
    // TryGetAccessor supplies the event field, the registration member, and the runPanels and
    // registerPanel methods used below.
    if (!InteropOverlayRepaintContract.TryGetAccessor(source, out var sourceEvent,
          out var registration, out var runPanels, out var registerPanel)) return true;
    entry.Set("signature-rejected", "overlay-event-native-contract",
              "Overlay access requires native registration, callback identity and panel ownership accessors.");
    // The callback type must resolve to a reference type. storage is the new type's static
    // writable field named like the event. retainer is the restored runPanels body taking one
    // callback. panels is the new method for registerPanel, taking nothing. registered is a bool
    // getter named after the registration member. ownershipCallback is the native type's
    // UpdateRuntimePanelsCallback getter, returning the callback type.
    if (resolver.Resolve(sourceEvent.Signature.FieldType) is not { IsValueType: false } callbackType
      || owner.NewType.Fields.SingleOrDefault(candidate => candidate.Name == sourceEvent.Name)
        is not { IsStatic: true, IsInitOnly: false, IsLiteral: false, FieldRva: null } storage
      || !SignatureComparer.Default.Equals(storage.Signature.FieldType, callbackType)
      || owner.TryGetRestoredBody(runPanels) is not { } retainer
      || retainer.DeclaringType != owner.NewType || !retainer.IsStatic || retainer.IsAbstract
      || !SignatureComparer.Default.Equals(retainer.Signature,
        MethodSignature.CreateStatic(imports.Module.CorLibTypeFactory.Void, callbackType))
      || owner.TryGetMethodByUnityAssemblyMethod(registerPanel)?.NewMethod is not { } panels
      || panels.DeclaringType != owner.NewType || !panels.IsStatic || panels.IsAbstract
      || !SignatureComparer.Default.Equals(panels.Signature,
        MethodSignature.CreateStatic(imports.Module.CorLibTypeFactory.Void))
      || !TryGetOverlayStaticGetter(owner, registration.Name!, imports.Module.CorLibTypeFactory.Boolean,
        out var registered)
      || owner.AssemblyContext.TryGetTypeByName(
        "UnityEngine.UIElements.UIElementsRuntimeUtilityNative") is not { } nativeType
      || !TryGetOverlayStaticGetter(nativeType, "UpdateRuntimePanelsCallback", callbackType,
        out var ownershipCallback)) return true;
    // An existing repaintUpdateCallback, such as one added while building the other accessor, is
    // reused only if it is exactly private static with the callback type.
    var replacement = owner.NewType.Fields.SingleOrDefault(candidate =>
      candidate.Name == "repaintUpdateCallback");
    if (replacement is not null
      && (replacement.Attributes != (FieldAttributes.Private | FieldAttributes.Static)
        || !SignatureComparer.Default.Equals(replacement.Signature.FieldType, callbackType))) return true;
    var target = new MethodDefinition(source.Name,
      MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
      MethodSignature.CreateStatic(imports.Module.CorLibTypeFactory.Void))
    { CilMethodBody = new CilMethodBody() };
    InteropMethodDeclarations.AddParameter(target, callbackType, source.Parameters[0].Name, 0);
    // This conflict check runs before the field is created, so a rejected accessor leaves the
    // type's fields unchanged.
    if (owner.NewType.Methods.Any(method => method.Name == target.Name
        && SignatureComparer.Default.Equals(method.Signature, target.Signature)))
    {
      entry.Set("signature-rejected", "overlay-event-target-conflict",
                "The event adapter does not replace an existing declaration.");
      return true;
    }
    replacement ??= new FieldDefinition("repaintUpdateCallback",
      FieldAttributes.Private | FieldAttributes.Static, callbackType);
    // A newly created field has no declaring type yet and is added once; a reused one is already
    // on the type.
    if (replacement.DeclaringType is null) owner.NewType.Fields.Add(replacement);
    var instructions = target.CilMethodBody.Instructions;
    var done = new CilInstruction(CilOpCodes.Ret);
    // Add path: if storage is non-null, registered is true, or the native callback is already
    // non-null, it jumps to stored. Otherwise it calls panels, reads the native callback back and
    // saves it in repaintUpdateCallback. In every case it ends by passing the argument to
    // retainer.
    if (source.Name == "add_onRepaintOverlayPanels")
    {
      var stored = new CilInstruction(CilOpCodes.Ldarg_0);
      instructions.Add(CilOpCodes.Ldsfld, storage);
      instructions.Add(CilOpCodes.Brtrue, stored.CreateLabel());
      instructions.Add(CilOpCodes.Call, registered);
      instructions.Add(CilOpCodes.Brtrue, stored.CreateLabel());
      instructions.Add(CilOpCodes.Call, ownershipCallback);
      instructions.Add(CilOpCodes.Brtrue, stored.CreateLabel());
      instructions.Add(CilOpCodes.Call, panels);
      instructions.Add(CilOpCodes.Call, ownershipCallback);
      instructions.Add(CilOpCodes.Stsfld, replacement);
      instructions.Add(stored);
      instructions.Add(CilOpCodes.Call, retainer);
    }
    else
    {
      // Remove path: the argument goes to retainer first, then storage is read. If storage is
      // non-null or nothing was saved, it returns. If registered is true, or AreEqual reports that
      // the native callback is no longer the saved one, it only clears the saved field. Otherwise
      // it calls panels and then clears it.
      var useNative = new CilInstruction(CilOpCodes.Ldnull);
      instructions.Add(CilOpCodes.Ldarg_0);
      instructions.Add(CilOpCodes.Call, retainer);
      instructions.Add(CilOpCodes.Ldsfld, storage);
      instructions.Add(CilOpCodes.Brtrue, done.CreateLabel());
      instructions.Add(CilOpCodes.Ldsfld, replacement);
      instructions.Add(CilOpCodes.Brfalse, done.CreateLabel());
      instructions.Add(CilOpCodes.Call, registered);
      instructions.Add(CilOpCodes.Brtrue, useNative.CreateLabel());
      instructions.Add(CilOpCodes.Ldsfld, replacement);
      instructions.Add(CilOpCodes.Call, ownershipCallback);
      instructions.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(
        typeof(InteropNativeReferenceIdentity).GetMethod(nameof(InteropNativeReferenceIdentity.AreEqual))!));
      instructions.Add(CilOpCodes.Brfalse, useNative.CreateLabel());
      instructions.Add(CilOpCodes.Call, panels);
      instructions.Add(useNative);
      instructions.Add(CilOpCodes.Stsfld, replacement);
    }
    // The shared ret is also the target of the remove path's two early exits.
    instructions.Add(done);
    owner.NewType.Methods.Add(target);
    owner.AddRestoredManagedMethod(source, target);
    // Unlike the NavMesh adapter, this target is also queued in completedBodies together with its
    // entry.
    completedBodies.Add((target, entry));
    entry.Set("native-overlay-event-adapter", null,
              "Atomic event storage retained; existing panel and replacement callbacks keep their player-loop ownership.");
    return true;
  }
}
