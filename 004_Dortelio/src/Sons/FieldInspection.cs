/*
 * Finds exactly one field or property declared directly on a non-generic type by ordinal name,
 * staticness, exact type and, for properties, positional index parameter types, and copies its
 * metadata into an immutable declaration object. Both inspectors scan the declared members with
 * the shared DeclarationFlags, fail as Ambiguous on a second match and reject custom modifiers
 * before building a result. Outcomes are reported through FieldInspectionStatus, and any exception
 * raised during the scan becomes InspectionFailed.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace Dortelio.Sons;

/// <summary>Assembly-backed field and property metadata for the target API boundary. Inspection is metadata-only; it never invokes accessors or member initializers.</summary>
public static class FieldInspection
{
    /// <summary>
    /// Checked before cloning or scanning, so 33 index types return SignatureLimitExceeded without
    /// touching reflection.
    /// </summary>
    public const int MaximumIndexParameterCount = 32;
    /// <summary>
    /// DeclaredOnly with both visibilities and both storage kinds finds private and static members
    /// but skips inherited ones; the loops also compare DeclaringType.
    /// </summary>
    private const BindingFlags DeclarationFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    public static bool TryInspectField(Type? declaringType, string name, bool isStatic, Type fieldType, out FieldDeclaration? declaration, out FieldInspectionStatus status)
    {
        // Status starts as InvalidSignature so the null and empty-name guard on the next line
        // reports that value.
        declaration = null; status = FieldInspectionStatus.InvalidSignature;
        if (declaringType is null || string.IsNullOrEmpty(name) || fieldType is null) return false;
        try
        {
            // IsGenericType also rejects closed constructed types such as a List of int, not only
            // open definitions.
            if (declaringType.IsGenericType || declaringType.ContainsGenericParameters || fieldType.ContainsGenericParameters) { status = FieldInspectionStatus.UnsupportedSignature; return false; }
            FieldInfo? candidate = null;
            // The scan continues past the first match so that a duplicate is reported as Ambiguous
            // instead of returning whichever field came first.
            foreach (FieldInfo field in declaringType.GetFields(DeclarationFlags))
            {
                if (field.DeclaringType != declaringType || !string.Equals(field.Name, name, StringComparison.Ordinal) || field.IsStatic != isStatic || field.FieldType != fieldType) continue;
                if (candidate is not null) { status = FieldInspectionStatus.Ambiguous; return false; }
                candidate = field;
            }
            if (candidate is null) { status = FieldInspectionStatus.MemberMissing; return false; }
            // Any required or optional modifier on the field, such as the required modifier
            // emitted for volatile, makes the signature unsupported.
            if (candidate.GetRequiredCustomModifiers().Length != 0 || candidate.GetOptionalCustomModifiers().Length != 0) { status = FieldInspectionStatus.UnsupportedSignature; return false; }
            declaration = new FieldDeclaration(candidate); status = FieldInspectionStatus.Inspected; return true;
        }
        catch (Exception) { status = FieldInspectionStatus.InspectionFailed; return false; }
    }

    public static bool TryInspectProperty(Type? declaringType, string name, bool isStatic, Type propertyType, Type[]? indexParameterTypes, out PropertyDeclaration? declaration, out FieldInspectionStatus status)
    {
        declaration = null; status = FieldInspectionStatus.InvalidSignature;
        if (declaringType is null || string.IsNullOrEmpty(name) || propertyType is null || indexParameterTypes is null) return false;
        if (indexParameterTypes.Length > MaximumIndexParameterCount) { status = FieldInspectionStatus.SignatureLimitExceeded; return false; }
        try
        {
            // Matching runs against a private copy, so the caller changing the array after this
            // point does not affect the comparison.
            Type[] expectedIndexes = (Type[])indexParameterTypes.Clone();
            // A null element returns with the initial InvalidSignature status.
            foreach (Type index in expectedIndexes) if (index is null) return false;
            if (declaringType.IsGenericType || declaringType.ContainsGenericParameters || propertyType.ContainsGenericParameters) { status = FieldInspectionStatus.UnsupportedSignature; return false; }
            foreach (Type index in expectedIndexes) if (index.ContainsGenericParameters) { status = FieldInspectionStatus.UnsupportedSignature; return false; }
            PropertyInfo? candidate = null; MethodInfo? getter = null, setter = null; ParameterInfo[] candidateIndexes = Array.Empty<ParameterInfo>();
            foreach (PropertyInfo property in declaringType.GetProperties(DeclarationFlags))
            {
                if (property.DeclaringType != declaringType || !string.Equals(property.Name, name, StringComparison.Ordinal) || property.PropertyType != propertyType) continue;
                ParameterInfo[] indexes = property.GetIndexParameters();
                if (indexes.Length != expectedIndexes.Length) continue;
                bool matches = true;
                // Types are compared by position and exact identity; for expected (int, string), a
                // property indexed by (string, int) fails.
                for (int i = 0; i < expectedIndexes.Length; i++) matches &= indexes[i].ParameterType == expectedIndexes[i];
                if (!matches) continue;
                MethodInfo? readAccessor = property.GetGetMethod(true), writeAccessor = property.GetSetMethod(true);
                // This rejection fires for any property matching name, type and indexes, before
                // the staticness filter, so a malformed property fails even when isStatic would
                // have excluded it.
                if ((readAccessor is null && writeAccessor is null) || (readAccessor is not null && writeAccessor is not null && readAccessor.IsStatic != writeAccessor.IsStatic)) { status = FieldInspectionStatus.UnsupportedSignature; return false; }
                // Staticness is read from the accessor, preferring the getter, because
                // PropertyInfo exposes no IsStatic of its own.
                if ((readAccessor ?? writeAccessor)!.IsStatic != isStatic) continue;
                if (candidate is not null) { status = FieldInspectionStatus.Ambiguous; return false; }
                candidate = property; getter = readAccessor; setter = writeAccessor; candidateIndexes = indexes;
            }
            if (candidate is null) { status = FieldInspectionStatus.MemberMissing; return false; }
            // Accessors are checked only after a unique match, so an unsupported accessor on the
            // chosen property fails the whole inspection.
            if (candidate.GetRequiredCustomModifiers().Length != 0 || candidate.GetOptionalCustomModifiers().Length != 0 || HasUnsupportedAccessor(getter) || HasUnsupportedAccessor(setter)) { status = FieldInspectionStatus.UnsupportedSignature; return false; }
            foreach (ParameterInfo parameter in candidateIndexes) if (HasModifiers(parameter)) { status = FieldInspectionStatus.UnsupportedSignature; return false; }
            declaration = new PropertyDeclaration(candidate, getter, setter, candidateIndexes); status = FieldInspectionStatus.Inspected; return true;
        }
        catch (Exception) { status = FieldInspectionStatus.InspectionFailed; return false; }
    }

    private static bool HasModifiers(ParameterInfo parameter) => parameter.GetRequiredCustomModifiers().Length != 0 || parameter.GetOptionalCustomModifiers().Length != 0;

    private static bool HasUnsupportedAccessor(MethodInfo? method)
    {
        if (method is null) return false;
        // Generic or varargs accessors and modifiers on the return value each count as
        // unsupported.
        if (method.IsGenericMethod || (method.CallingConvention & CallingConventions.VarArgs) != 0 || HasModifiers(method.ReturnParameter)) return true;
        foreach (ParameterInfo parameter in method.GetParameters()) if (HasModifiers(parameter)) return true;
        return false;
    }
}

public sealed class FieldDeclaration
{
    internal FieldDeclaration(FieldInfo field)
    {
        // DeclaringType is non-null here because inspection matched it against the requested type.
        DeclaringType = field.DeclaringType!; Name = field.Name; FieldType = field.FieldType; Attributes = field.Attributes;
        // The module version id together with the metadata token identifies the field within one
        // specific build of its module.
        ModuleVersionId = field.Module.ModuleVersionId; ManagedMetadataToken = field.MetadataToken;
    }
    public Type DeclaringType { get; }
    public string Name { get; }
    public Type FieldType { get; }
    public FieldAttributes Attributes { get; }
    /// <summary>
    /// These flags are derived from the captured Attributes and do not query reflection again.
    /// </summary>
    public bool IsStatic => (Attributes & FieldAttributes.Static) != 0;
    public bool IsInitOnly => (Attributes & FieldAttributes.InitOnly) != 0;
    public bool IsLiteral => (Attributes & FieldAttributes.Literal) != 0;
    public Guid ModuleVersionId { get; }
    public int ManagedMetadataToken { get; }
}

public sealed class PropertyDeclaration
{
    internal PropertyDeclaration(PropertyInfo property, MethodInfo? getter, MethodInfo? setter, ParameterInfo[] parameters)
    {
        DeclaringType = property.DeclaringType!; Name = property.Name; PropertyType = property.PropertyType; Attributes = property.Attributes;
        // Inspection guarantees at least one accessor, so the getter, or the setter when there is
        // none, supplies staticness.
        IsStatic = (getter ?? setter)!.IsStatic; GetterAttributes = getter?.Attributes; SetterAttributes = setter?.Attributes;
        // Only the parameter types are kept, which detaches the declaration from the ParameterInfo
        // objects.
        Type[] expected = new Type[parameters.Length]; for (int i = 0; i < parameters.Length; i++) expected[i] = parameters[i].ParameterType;
        // Callers receive a read-only view over an array that nothing else references.
        IndexParameterTypes = Array.AsReadOnly(expected); ModuleVersionId = property.Module.ModuleVersionId; ManagedMetadataToken = property.MetadataToken;
    }
    public Type DeclaringType { get; }
    public string Name { get; }
    public Type PropertyType { get; }
    public PropertyAttributes Attributes { get; }
    public bool IsStatic { get; }
    /// <summary>
    /// Non-public accessors count here as well, because inspection requests them with nonPublic set
    /// to true.
    /// </summary>
    public bool CanRead => GetterAttributes is not null;
    public bool CanWrite => SetterAttributes is not null;
    public MethodAttributes? GetterAttributes { get; }
    public MethodAttributes? SetterAttributes { get; }
    public IReadOnlyList<Type> IndexParameterTypes { get; }
    public Guid ModuleVersionId { get; }
    public int ManagedMetadataToken { get; }
}
