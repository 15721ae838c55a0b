/*
 * Rebuilds the three display-layout methods of UnityEngine.Screen and UnityEngine.Device.Screen on
 * their generated interop types. TryRestoreScreenLayout claims only these three methods. It then
 * checks the source module against one fixed shape: declarations through
 * HasScreenLayoutDeclaration, IL bodies through HasScreenLayoutBody, owning types through
 * HasScreenLayoutOwner, and framework references through HasScreenLayoutFrameworkType. When every
 * check passes, the internal-call implementation becomes a call into
 * InteropScreenLayoutSupport.Fill with a generated field-by-field converter from NativeScreenInfo.
 * The public method keeps its null check and forwards to the implementation, and the Device method
 * forwards to the public one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Returns false only when source is not one of the three layout methods. For those three it
    /// always returns true, and entry records whether a replacement was actually added.
    /// </summary>
    private static bool TryRestoreScreenLayout(MethodDefinition source, InteropTypeContext owner, InteropRuntimeReferences imports,
        InteropUnstripTypeResolver resolver, InteropRestorationEntry entry)
    {
        if (source.DeclaringModule.Assembly.Name != "UnityEngine.CoreModule" ||
            (source.DeclaringType.FullName != "UnityEngine.Screen" ||
             (string?)source.Name is not ("GetDisplayLayout" or "GetDisplayLayoutImpl")) &&
            (source.DeclaringType.FullName != "UnityEngine.Device.Screen" || source.Name != "GetDisplayLayout"))
        {
            return false;
        }
        // This is set before any check, so each early return below leaves the rejection recorded.
        // It is overwritten only after the replacement has been added to the owner.
        entry.Set("signature-rejected", "screen-layout-contract", "Display layout requires matched declarations and bodies, a " +
            "CLR list and exact DisplayInfo field conversions.");
        var module = source.DeclaringModule;
        var screenType = module.TopLevelTypes.FirstOrDefault(type => type.FullName == "UnityEngine.Screen");
        var deviceType = module.TopLevelTypes.FirstOrDefault(type => type.FullName == "UnityEngine.Device.Screen");
        var displayInfoType = module.TopLevelTypes.FirstOrDefault(type => type.FullName == "UnityEngine.DisplayInfo");
        // Each of the three names must occur exactly once on its type. An overload or a missing
        // method stops the restoration.
        var screenMethods = screenType?.Methods.Where(method => method.Name == "GetDisplayLayout").ToArray();
        var screenImplMethods = screenType?.Methods.Where(method => method.Name == "GetDisplayLayoutImpl").ToArray();
        var deviceMethods = deviceType?.Methods.Where(method => method.Name == "GetDisplayLayout").ToArray();
        if (screenMethods is not { Length: 1 } || screenImplMethods is not { Length: 1 } || deviceMethods is not { Length: 1 } ||
            displayInfoType is null)
        {
            return true;
        }
        var screenLayout = screenMethods[0];
        var screenLayoutImpl = screenImplMethods[0];
        var deviceLayout = deviceMethods[0];
        // Each token pins a method to a fixed row of the one module whose MVID is checked inside
        // HasScreenLayoutDeclaration. Declarations are checked before bodies because
        // HasScreenLayoutBody reads the body without a null test, and only the non-implementation
        // declarations guarantee that a body exists.
        if (!HasScreenLayoutDeclaration(screenLayout, screenType, displayInfoType, 0x0600092E, false) ||
            !HasScreenLayoutDeclaration(screenLayoutImpl, screenType, displayInfoType, 0x06000932, true) ||
            !HasScreenLayoutDeclaration(deviceLayout, deviceType, displayInfoType, 0x06002954, false) ||
            !HasScreenLayoutBody(screenLayout, screenLayoutImpl, false) || !HasScreenLayoutBody(deviceLayout, screenLayout, true))
        {
            return true;
        }
        var globalContext = owner.AssemblyContext.GlobalContext;
        var consoleScreenOwner = globalContext.TryGetTypeByName("UnityEngine.CoreModule", screenType.FullName);
        var consoleDeviceOwner = globalContext.TryGetTypeByName("UnityEngine.CoreModule", deviceType.FullName);
        // The device owner must be a plain managed type, and the screen owner must wrap an
        // original type. The source must belong to the owner being restored, so both Screen
        // methods need owner to be the screen context.
        if (!HasScreenLayoutOwner(screenType, consoleScreenOwner, imports.Module, resolver, false) ||
            !HasScreenLayoutOwner(deviceType, consoleDeviceOwner, imports.Module, resolver, true) ||
            owner != (source == deviceLayout ? consoleDeviceOwner : consoleScreenOwner))
        {
            return true;
        }
        var consoleDisplayOwner = globalContext.TryGetTypeByName("UnityEngine.CoreModule", displayInfoType.FullName);
        // displayFields comes back in the order of the names given, so index 3 is refreshRate and
        // index 4 is workArea. The generated DisplayInfo must live in the import module, because
        // the converter writes its fields directly.
        if (!TryGetScreenFields(displayInfoType, consoleDisplayOwner, resolver, true,
                ["handle", "width", "height", "refreshRate", "workArea", "name"],
                ["System.UInt64", "System.Int32", "System.Int32", "UnityEngine.RefreshRate", "UnityEngine.RectInt", "System.String"],
                out var displayFields) || consoleDisplayOwner.NewType.DeclaringModule != imports.Module)
        {
            return true;
        }
        // The nested struct types are taken from the field signatures rather than looked up by
        // name. Both must come from the same source module as the methods.
        var refreshType = displayInfoType.Fields[3].Signature!.FieldType.Resolve();
        var rectType = displayInfoType.Fields[4].Signature!.FieldType.Resolve();
        var consoleRefreshOwner = globalContext.TryGetTypeByName("UnityEngine.CoreModule", "UnityEngine.RefreshRate");
        var consoleRectOwner = globalContext.TryGetTypeByName("UnityEngine.CoreModule", "UnityEngine.RectInt");
        if (refreshType?.DeclaringModule != module || rectType?.DeclaringModule != module ||
            !TryGetScreenFields(refreshType, consoleRefreshOwner, resolver, false, ["numerator", "denominator"],
                ["System.UInt32", "System.UInt32"], out var refreshFields) ||
            !TryGetScreenFields(rectType, consoleRectOwner, resolver, false, ["m_XMin", "m_YMin", "m_Width", "m_Height"],
                ["System.Int32", "System.Int32", "System.Int32", "System.Int32"], out var rectFields) ||
            consoleRefreshOwner.NewType.DeclaringModule != imports.Module || consoleRectOwner.NewType.DeclaringModule != imports.Module)
        {
            return true;
        }
        // Each path walks from DisplayInfo down to one leaf field and pairs by position with
        // aliases; both arrays have ten entries. For example, index 5 is workArea then m_XMin,
        // which is paired with WorkX.
        FieldDefinition[][] sourcePaths =
        [
            [displayFields[0]], [displayFields[1]], [displayFields[2]], [displayFields[3], refreshFields[0]],
            [displayFields[3], refreshFields[1]], [displayFields[4], rectFields[0]], [displayFields[4], rectFields[1]],
            [displayFields[4], rectFields[2]], [displayFields[4], rectFields[3]], [displayFields[5]]
        ];
        string[] aliases = ["Handle", "Width", "Height", "RefreshNumerator", "RefreshDenominator",
            "WorkX", "WorkY", "WorkWidth", "WorkHeight", "Name"];
        var importer = imports.Module.DefaultImporter;
        // Every alias name must exist as a public field of the native screen info type read by the
        // converter.
        var aliasReferences = aliases.Select(name => importer.ImportField(
            typeof(Il2CppInterop.Runtime.Injection.NativeScreenInfo).GetField(name)!)).ToArray();
        // Only the leaf field type is compared. Each alias must therefore have exactly the type of
        // the field it is copied into; for example, RefreshNumerator must be UInt32, like
        // numerator.
        for (var index = 0; index < sourcePaths.Length; index++)
        {
            if (!(aliasReferences[index].Signature is FieldSignature aliasSignature &&
                  SignatureComparer.Default.Equals(sourcePaths[index][^1].Signature!.FieldType, aliasSignature.FieldType)))
            {
                return true;
            }
        }
        // The list element is the generated DisplayInfo, not the source struct. signature is the
        // void method taking that list, which is the shape every restored layout method has.
        var displaySignature = consoleDisplayOwner.NewType.ToTypeSignature();
        var displayList = new GenericInstanceTypeSignature(importer.ImportType(typeof(List<>)), false, displaySignature);
        var signature = MethodSignature.CreateStatic(imports.Module.CorLibTypeFactory.Void, displayList);
        // The restoration stops, rather than adding a duplicate, in two cases. One is a slot on
        // either generated type already taken by a foreign method. The other is a converter
        // already present on this owner.
        if (Fill(consoleScreenOwner, screenLayout) || Fill(consoleScreenOwner, screenLayoutImpl) || Fill(consoleDeviceOwner, deviceLayout) ||
            owner.NewType.Methods.Any(method => method.Name == "<ConvertDisplayLayoutInfo>"))
        {
            return true;
        }
        // If the implementation was restored earlier, exactly one converter must exist, and the
        // restored body must reference it as an instruction operand. Otherwise no converter may
        // exist yet.
        var convertMethods = consoleScreenOwner.NewType.Methods.Where(method => method.Name == "<ConvertDisplayLayoutInfo>").ToArray();
        if ((consoleScreenOwner.TryGetRestoredManagedMethod(screenLayoutImpl) is { } existingConverter
                ? convertMethods.Length != 1 || existingConverter.CilMethodBody is null ||
                  !existingConverter.CilMethodBody.Instructions.Any(instruction => instruction.Operand == convertMethods[0])
                : convertMethods.Length != 0))
        {
            return true;
        }
        // The replacement keeps the source name and access attributes but clears the
        // implementation attributes. As a result, the InternalCall flag of the implementation is
        // dropped and a CIL body is supplied instead.
        var replacement = new MethodDefinition(source.Name, source.Attributes, MethodSignature.CreateStatic(imports.Module.CorLibTypeFactory.Void))
        {
            ImplAttributes = 0,
            CilMethodBody = new CilMethodBody()
        };
        InteropMethodDeclarations.AddParameter(replacement, displayList, source.Parameters[0].Name, 0);
        var instructions = replacement.CilMethodBody.Instructions;
        MethodDefinition? converter = null;
        // Only the implementation gets a converter and the call into Fill. The other two methods
        // become forwarders.
        if (source == screenLayoutImpl)
        {
            var nativeDisplay = importer.ImportTypeSignature(typeof(Il2CppInterop.Runtime.Injection.NativeScreenInfo));
            converter = new MethodDefinition("<ConvertDisplayLayoutInfo>",
                MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig,
                MethodSignature.CreateStatic(displaySignature))
            {
                ImplAttributes = 0,
                CilMethodBody = new CilMethodBody { InitializeLocals = true }
            };
            InteropMethodDeclarations.AddParameter(converter, nativeDisplay, "display", 0);
            var destination = new CilLocalVariable(displaySignature);
            converter.CilMethodBody.LocalVariables.Add(destination);
            var convert = converter.CilMethodBody.Instructions;
            // For each path the converter does four things: it loads the local's address, descends
            // through outer struct fields with ldflda, reads the matching alias from the argument,
            // and stores it into the leaf. Index 5 traces as ldloca destination, ldflda workArea,
            // ldarga display, ldfld WorkX, stfld m_XMin. InitializeLocals zeroes the local first.
            for (var index = 0; index < sourcePaths.Length; index++)
            {
                convert.Add(CilOpCodes.Ldloca, destination);
                foreach (var field in sourcePaths[index].SkipLast(1)) convert.Add(CilOpCodes.Ldflda, field);
                convert.Add(CilOpCodes.Ldarga, converter.Parameters[0]);
                convert.Add(CilOpCodes.Ldfld, aliasReferences[index]);
                convert.Add(CilOpCodes.Stfld, sourcePaths[index][^1]);
            }
            convert.Add(CilOpCodes.Ldloc, destination);
            convert.Add(CilOpCodes.Ret);
            // The delegate is built as a static one: a null target, then the converter's function
            // pointer, passed to the (object, IntPtr) constructor of Func<NativeScreenInfo,
            // DisplayInfo>. The list argument is pushed first, so it is Fill's first argument and
            // the delegate is its second.
            var listAction = new GenericInstanceTypeSignature(importer.ImportType(typeof(Func<,>)), false, nativeDisplay, displaySignature);
            instructions.Add(CilOpCodes.Ldarg_0);
            instructions.Add(CilOpCodes.Ldnull);
            instructions.Add(CilOpCodes.Ldftn, converter);
            instructions.Add(CilOpCodes.Newobj, new MemberReference(listAction.ToTypeDefOrRef(), ".ctor",
                MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, imports.Module.CorLibTypeFactory.Object,
                    imports.Module.CorLibTypeFactory.IntPtr)));
            // Fill is imported from the runtime type and instantiated with the generated
            // DisplayInfo, matching the delegate's result type.
            instructions.Add(CilOpCodes.Call, ((IMethodDefOrRef)importer.ImportMethod(typeof(InteropScreenLayoutSupport)
                    .GetMethod(nameof(InteropScreenLayoutSupport.Fill))!))
                .MakeGenericInstanceMethod(displaySignature));
        }
        else
        {
            if (source == screenLayout)
            {
                // Reproduces the public null check: a null list throws ArgumentNullException
                // before the implementation is reached. The label binds to the ldarg.0 added after
                // the throw.
                var nonNull = new CilInstructionLabel();
                instructions.Add(CilOpCodes.Ldarg_0);
                instructions.Add(CilOpCodes.Brtrue_S, nonNull);
                instructions.Add(CilOpCodes.Newobj, importer.ImportMethod(typeof(ArgumentNullException).GetConstructor(Type.EmptyTypes)!));
                instructions.Add(CilOpCodes.Throw);
                nonNull.Instruction = instructions.Add(CilOpCodes.Ldarg_0);
            }
            else instructions.Add(CilOpCodes.Ldarg_0);
            // Both forwarders call by name through the screen type. GetDisplayLayout calls the
            // implementation, and the Device method calls Screen.GetDisplayLayout, so the device
            // path also passes the null check.
            instructions.Add(CilOpCodes.Call, new MemberReference(consoleScreenOwner.NewType,
                source == screenLayout ? screenLayoutImpl.Name! : screenLayout.Name!, signature));
        }
        instructions.Add(CilOpCodes.Ret);
        // The converter goes onto the screen type, which is this owner whenever source is the
        // implementation. It is added only once both bodies are complete.
        if (converter is not null) consoleScreenOwner.NewType.Methods.Add(converter);
        owner.NewType.Methods.Add(replacement);
        // Recording the mapping lets Fill tell this method apart from foreign ones. It also lets a
        // later call find the restored implementation when checking the converter.
        owner.AddRestoredManagedMethod(source, replacement);
        entry.Set("native-screen-layout-adapter", null, "CLR List<DisplayInfo> with field-wise native snapshots and preserved " +
            "public null-check and Device forwarding.");
        return true;

        // The List<DisplayInfo> slot of a name is filled when the generated type holds a method of
        // that shape that this restoration did not add.
        bool Fill(InteropTypeContext type, MethodDefinition method) => type.NewType.Methods.Any(candidate =>
            candidate.Name == method.Name && SignatureComparer.Default.Equals(candidate.Signature, signature)
            && !ReferenceEquals(type.TryGetRestoredManagedMethod(method), candidate));
    }

    /// <summary>
    /// Accepts only one exact declaration. With implementation set, the method must be private,
    /// static and internal-call without a body; otherwise it must be public and static with a body.
    /// The single unadorned parameter must be netstandard's List`1 over one value type that
    /// resolves to display.
    /// </summary>
    private static bool HasScreenLayoutDeclaration(MethodDefinition method, TypeDefinition owner, TypeDefinition display,
        int token, bool implementation)
    {
        // The MVID and token together tie the check to one specific module and metadata row.
        if (method.DeclaringType != owner || method.DeclaringModule != display.DeclaringModule ||
            method.DeclaringModule.Mvid != new Guid("9b3c2d40-4437-435a-8a05-e8ae563b270c") || method.MetadataToken.ToInt32() != token ||
            method.Attributes != ((implementation ? MethodAttributes.Private : MethodAttributes.Public) | MethodAttributes.Static |
                MethodAttributes.HideBySig) || method.ImplAttributes != (implementation ? MethodImplAttributes.InternalCall : 0) ||
            method.HasMethodBody == implementation || method.GenericParameters.Count != 0 ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature!) || method.Signature.HasThis ||
            method.Signature.GenericParameterCount != 0 || method.Signature.ReturnType is not CorLibTypeSignature
            { ElementType: ElementType.Void } || method.Parameters.Count != 1 || method.Signature.ParameterTypes.Count != 1)
        {
            return false;
        }
        var parameter = method.Parameters[0].Definition;
        if (parameter is null || parameter.Attributes != default(ParameterAttributes) || parameter.MarshalDescriptor is not null ||
            parameter.Constant is not null || parameter.CustomAttributes.Count != 0 ||
            method.Signature.ParameterTypes[0] is not GenericInstanceTypeSignature { IsValueType: false } parameterType ||
            !HasScreenLayoutFrameworkType(parameterType.GenericType, "System.Collections.Generic.List`1") ||
            parameterType.TypeArguments.Count != 1 || parameterType.TypeArguments[0] is not TypeDefOrRefSignature { IsValueType: true } typeArgument ||
            typeArgument.Resolve() != display)
        {
            return false;
        }
        // For the public forms the body must also be available as CIL, since HasScreenLayoutBody
        // reads its instructions.
        return implementation ? method.CilMethodBody is null : method.CilMethodBody is not null;
    }

    /// <summary>
    /// Matches the IL exactly by opcode sequence. The device form is ldarg.0, call, nop, ret, with
    /// no locals. The public form stores (list == null) in a bool local, branches past the throw,
    /// and makes its call at index 10.
    /// </summary>
    private static bool HasScreenLayoutBody(MethodDefinition method, MethodDefinition callee, bool device)
    {
        var body = method.CilMethodBody;
        var instructions = body!.Instructions;
        CilCode[] expected = device ? [CilCode.Ldarg_0, CilCode.Call, CilCode.Nop, CilCode.Ret] :
            [CilCode.Nop, CilCode.Ldarg_0, CilCode.Ldnull, CilCode.Ceq, CilCode.Stloc_0, CilCode.Ldloc_0, CilCode.Brfalse_S,
             CilCode.Newobj, CilCode.Throw, CilCode.Ldarg_0, CilCode.Call, CilCode.Nop, CilCode.Ret];
        // Comparing InitializeLocals with device requires initialized locals for the public form
        // and forbids them for the device form. The call operand must be callee itself, not a
        // generic instantiation, and must have an identical signature.
        if (body.ExceptionHandlers.Count != 0 || body.InitializeLocals == device ||
            body.LocalVariables.Count != (device ? 0 : 1) || instructions.Count != expected.Length ||
            instructions.Where((instruction, index) => instruction.OpCode.Code != expected[index]).Any() ||
            instructions[device ? 1 : 10].Operand is not IMethodDescriptor operand || operand is MethodSpecification ||
            operand.Resolve() != callee || !SignatureComparer.Default.Equals(operand.Signature, callee.Signature))
        {
            return false;
        }
        if (device) return true;
        // The branch must land on the ldarg.0 at index 9. The thrown object must come from the
        // parameterless instance constructor of netstandard's ArgumentNullException.
        return body.LocalVariables[0].VariableType is CorLibTypeSignature { ElementType: ElementType.Boolean } &&
            instructions[6].Operand is CilInstructionLabel label && label.Instruction == instructions[9] &&
            instructions[7].Operand is IMethodDescriptor { DeclaringType: ITypeDefOrRef { } exceptionType } nullCheck &&
            nullCheck is not MethodSpecification && nullCheck.Name == ".ctor" &&
            HasScreenLayoutFrameworkType(exceptionType, "System.ArgumentNullException") &&
            InteropDelegateContracts.HasStandardConvention(nullCheck.Signature!) && nullCheck.Signature.HasThis &&
            nullCheck.Signature.GenericParameterCount == 0 && nullCheck.Signature.ParameterTypes.Count == 0 &&
            nullCheck.Signature.ReturnType is CorLibTypeSignature { ElementType: ElementType.Void };
    }

    private static bool HasScreenLayoutFrameworkType(ITypeDefOrRef? type, string name)
    {
        var assembly = type?.Scope?.GetAssembly();
        return type?.FullName == name && assembly?.Name == "netstandard" && assembly.Version == new Version(2, 1, 0, 0) &&
            assembly.GetPublicKeyToken() is { } token &&
            token.AsSpan().SequenceEqual((byte[])[0xcc, 0x7b, 0x13, 0xff, 0xcd, 0x2d, 0xdd, 0x51]);
    }

    /// <summary>
    /// device selects the expected shape. Device.Screen must be abstract and sealed, the form of a
    /// static class, while Screen must be sealed and not abstract. Both must be public, top-level,
    /// non-generic classes deriving from System.Object, with a generated counterpart of the same
    /// name and flags in the import module.
    /// </summary>
    private static bool HasScreenLayoutOwner(TypeDefinition source, InteropTypeContext? target, ModuleDefinition module,
        InteropUnstripTypeResolver resolver, bool device)
    {
        if (target is null || !source.IsPublic || !source.IsSealed || source.IsAbstract != device || source.IsValueType ||
            source.IsInterface || source.DeclaringType is not null || source.GenericParameters.Count != 0 ||
            source.BaseType?.FullName != "System.Object" || !target.NewType.IsPublic || !target.NewType.IsSealed ||
            target.NewType.IsAbstract != device || target.NewType.IsValueType || target.NewType.IsInterface ||
            target.NewType.DeclaringType is not null || target.NewType.GenericParameters.Count != 0 ||
            target.NewType.FullName != source.FullName || target.NewType.DeclaringModule != module ||
            resolver.ResolveRaw(source.ToTypeSignature(), true)?.Resolve() != target.NewType)
        {
            return false;
        }
        if (device)
        {
            // The device counterpart is a plain managed type with no original type or class
            // pointer, deriving from the corlib object.
            return target.OriginalType is null && target.ClassPointerFieldRef is null &&
                SignatureComparer.Default.Equals(target.NewType.BaseType?.ToTypeSignature(), module.CorLibTypeFactory.Object);
        }
        // The screen counterpart must wrap an original reference type of the same name from
        // UnityEngine.CoreModule, hold a class pointer field, and derive from Il2CppSystem.Object.
        return target.OriginalType is not null && target.ClassPointerFieldRef is not null &&
            target.OriginalType.FullName == source.FullName && !target.OriginalType.IsValueType &&
            !target.OriginalType.IsInterface && target.OriginalType.GenericParameters.Count == 0 &&
            target.OriginalType.DeclaringModule!.Assembly!.Name == "UnityEngine.CoreModule" &&
            target.NewType.BaseType?.FullName == "Il2CppSystem.Object";
    }
}
