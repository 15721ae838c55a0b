// Stand-in for Il2CppInterop.Common (Il2CppInterop.Common.Il2CppInteropUtils): only the members Dortelio calls.
using System.Reflection;

namespace Il2CppInterop.Common;

public static partial class Il2CppInteropUtils
{
    /// <summary>
    /// The static field that holds the native method-info pointer of a generated wrapper method:
    /// generated types keep it as <c>NativeMethodInfoPtr_&lt;Name&gt;_...</c> on the declaring type.
    /// </summary>
    public static FieldInfo? GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase? method)
    {
        if (method?.DeclaringType == null)
            return null;
        var prefix = "NativeMethodInfoPtr_" + (method is ConstructorInfo ? "_ctor" : method.Name) + "_";
        var fields = method.DeclaringType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(field => field.FieldType == typeof(IntPtr) && field.Name.StartsWith(prefix, StringComparison.Ordinal))
            .ToArray();
        if (fields.Length <= 1)
            return fields.FirstOrDefault();
        // Overloads: the generator numbers them in declaration order, like the methods of the same name.
        var overloads = method.DeclaringType.GetMember(method.Name, method.MemberType,
            BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var index = Array.IndexOf(overloads, method);
        return index >= 0 && index < fields.Length ? fields[index] : fields[0];
    }
}
