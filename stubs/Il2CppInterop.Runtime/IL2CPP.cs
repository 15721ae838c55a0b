// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.IL2CPP): only the members Dortelio calls.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

/// <summary>The il2cpp_* exports of the game's native GameAssembly library.</summary>
public static unsafe partial class IL2CPP
{
    private const string GameAssembly = "GameAssembly";

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_domain_get();

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_get_corlib();

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_register_log_callback(IntPtr method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_runtime_class_init(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_object_new(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_object_get_class(IntPtr obj);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_object_get_virtual_method(IntPtr obj, IntPtr method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_object_unbox(IntPtr obj);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_object_header_size();

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_value_box(IntPtr klass, IntPtr data);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_gchandle_new(IntPtr obj, [MarshalAs(UnmanagedType.I1)] bool pinned);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_gchandle_new_weakref(IntPtr obj, [MarshalAs(UnmanagedType.I1)] bool trackResurrection);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_gchandle_get_target(IntPtr gchandle);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_gchandle_free(IntPtr gchandle);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_gc_wbarrier_set_field(IntPtr obj, IntPtr targetAddress, IntPtr gcObj);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_array_new(IntPtr elementTypeInfo, ulong length);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_array_new_full(IntPtr arrayClass, ref ulong lengths, ref ulong lowerBounds);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_bounded_array_class_get(IntPtr elementClass, uint rank, [MarshalAs(UnmanagedType.I1)] bool bounded);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_array_length(IntPtr array);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_array_element_size(IntPtr arrayClass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_array_object_header_size();

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_from_name(IntPtr image, [MarshalAs(UnmanagedType.LPUTF8Str)] string ns,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_from_type(IntPtr type);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_get_type(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_get_image(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_get_name(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_get_namespace(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_get_element_class(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_class_get_rank(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_class_get_flags(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_class_get_data_size(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_get_static_field_data(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_class_instance_size(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_class_value_size(IntPtr klass, ref uint align);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_class_array_element_size(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_valuetype(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_generic(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_inflated(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_has_references(IntPtr klass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_class_is_assignable_from(IntPtr klass, IntPtr oklass);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_get_fields(IntPtr klass, ref IntPtr iter);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_get_field_from_name(IntPtr klass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_get_method_from_name(IntPtr klass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int argsCount);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_method_get_name(IntPtr method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_method_get_class(IntPtr method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_method_get_return_type(IntPtr method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_method_get_param_count(IntPtr method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_method_get_param(IntPtr method, uint index);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_method_get_flags(IntPtr method, ref uint iflags);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_method_get_token(IntPtr method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_method_is_generic(IntPtr method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_method_is_inflated(IntPtr method);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_field_get_name(IntPtr field);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_field_get_parent(IntPtr field);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_field_get_type(IntPtr field);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_field_get_flags(IntPtr field);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_field_get_offset(IntPtr field);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_field_get_value(IntPtr obj, IntPtr field, void* value);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_field_get_value_object(IntPtr field, IntPtr obj);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_field_set_value(IntPtr obj, IntPtr field, void* value);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_field_static_get_value(IntPtr field, void* value);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_field_static_set_value(IntPtr field, void* value);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_type_get_type(IntPtr type);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool il2cpp_type_is_byref(IntPtr type);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_type_get_object(IntPtr type);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_type_get_class_or_element_class(IntPtr type);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_string_new_utf16(char* text, int length);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_string_length(IntPtr str);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern char* il2cpp_string_chars(IntPtr str);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_resolve_icall([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_assembly_get_image(IntPtr assembly);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_domain_assembly_open(IntPtr domain, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_class_get_nested_types(IntPtr klass, ref IntPtr iter);

    public static string? il2cpp_method_get_name_(IntPtr method) => Marshal.PtrToStringUTF8(il2cpp_method_get_name(method));

    public static string? il2cpp_class_get_name_(IntPtr klass) => Marshal.PtrToStringUTF8(il2cpp_class_get_name(klass));

    public static string? il2cpp_class_get_namespace_(IntPtr klass) => Marshal.PtrToStringUTF8(il2cpp_class_get_namespace(klass));

    public static string? il2cpp_field_get_name_(IntPtr field) => Marshal.PtrToStringUTF8(il2cpp_field_get_name(field));

    public static IntPtr Il2CppObjectBaseToPtr(Il2CppObjectBase? obj) => obj?.Pointer ?? IntPtr.Zero;

    public static IntPtr Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase? obj) =>
        obj?.Pointer ?? throw new NullReferenceException("The IL2CPP object is null.");

    public static IntPtr ManagedStringToIl2Cpp(string? str)
    {
        if (str == null)
            return IntPtr.Zero;
        fixed (char* chars = str)
            return il2cpp_string_new_utf16(chars, str.Length);
    }

    public static string? Il2CppStringToManaged(IntPtr il2CppString) =>
        il2CppString == IntPtr.Zero ? null : new string(il2cpp_string_chars(il2CppString), 0, il2cpp_string_length(il2CppString));

    /// <summary>The class of an assembly file ("UnityEngine.CoreModule.dll"), or zero when there is none.</summary>
    public static IntPtr GetIl2CppClass(string assemblyName, string namespaceName, string className)
    {
        var assembly = il2cpp_domain_assembly_open(il2cpp_domain_get(), assemblyName);
        if (assembly == IntPtr.Zero)
            return IntPtr.Zero;
        return il2cpp_class_from_name(il2cpp_assembly_get_image(assembly), namespaceName, className);
    }

    /// <summary>The field of that name on the class, or zero.</summary>
    public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName) =>
        clazz == IntPtr.Zero ? IntPtr.Zero : il2cpp_class_get_field_from_name(clazz, fieldName);

    /// <summary>
    /// The method of that name on the class taking as many parameters as argTypes names, or zero. The
    /// runtime's lookup by name tells overloads apart by their parameter count only; the generic flag
    /// and the type names say which method the generated code means.
    /// </summary>
    public static IntPtr GetIl2CppMethod(IntPtr clazz, bool isGeneric, string methodName, string returnTypeName, params string[] argTypes) =>
        clazz == IntPtr.Zero ? IntPtr.Zero : il2cpp_class_get_method_from_name(clazz, methodName, argTypes.Length);

    /// <summary>The nested class of that name, or zero.</summary>
    public static IntPtr GetIl2CppNestedType(IntPtr enclosingType, string nestedTypeName)
    {
        if (enclosingType == IntPtr.Zero)
            return IntPtr.Zero;
        var iterator = IntPtr.Zero;
        for (var nested = il2cpp_class_get_nested_types(enclosingType, ref iterator); nested != IntPtr.Zero;
             nested = il2cpp_class_get_nested_types(enclosingType, ref iterator))
            if (il2cpp_class_get_name_(nested) == nestedTypeName)
                return nested;
        return IntPtr.Zero;
    }

    /// <summary>The engine's internal call of that signature ("UnityEngine.Transform::SetAsLastSibling").</summary>
    public static T ResolveICall<T>(string signature) where T : Delegate
    {
        var pointer = il2cpp_resolve_icall(signature);
        if (pointer == IntPtr.Zero)
            throw new EntryPointNotFoundException("The internal call was not found: " + signature);
        return Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    /// <summary>
    /// The value at a pointer: a wrapper for objects (the known managed wrapper when the pointer is one
    /// of ours), a string for strings, the raw value for value types (unboxed first when boxed).
    /// A field pointer points at the slot that holds the object pointer.
    /// </summary>
    public static T? PointerToValueGeneric<T>(IntPtr objectPointer, bool isFieldPointer, bool valueTypeWouldBeBoxed)
    {
        if (isFieldPointer && !typeof(T).IsValueType)
            objectPointer = *(IntPtr*)objectPointer;
        if (typeof(T) == typeof(string))
            return (T?)(object?)Il2CppStringToManaged(objectPointer);
        if (!typeof(T).IsValueType)
        {
            if (objectPointer == IntPtr.Zero)
                return default;
            if (Il2CppObjectBase.FromPointer(objectPointer) is T known)
                return known;
            return (T)Activator.CreateInstance(typeof(T), objectPointer)!;
        }
        if (valueTypeWouldBeBoxed && !isFieldPointer)
            objectPointer = il2cpp_object_unbox(objectPointer);
        return Unsafe.Read<T>((void*)objectPointer);
    }
}
