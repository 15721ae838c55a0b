using AsmResolver.DotNet;

namespace Dortelio.Preloader;

/// <summary>
/// One field of an original type, exposed on the interop type through a property named
/// UnmangledName and read through the native field pointer in PointerField.
/// </summary>
internal sealed class InteropFieldContext
{
    internal InteropFieldContext(InteropTypeContext declaringType, FieldDefinition originalField, string unmangledName)
    {
        DeclaringType = declaringType;
        OriginalField = originalField;
        UnmangledName = unmangledName;
    }

    internal InteropTypeContext DeclaringType { get; }

    internal FieldDefinition OriginalField { get; }

    internal string UnmangledName { get; }

    internal IFieldDescriptor? PointerField { get; set; }
}
