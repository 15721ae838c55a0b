/*
 * Builds read-only field metadata for a generated Bolt event wrapper type and reads those fields
 * from a raw native event pointer. Create reflects over the type's declared public instance
 * properties in ordinal name order, classifies each by value kind, and attaches a lazily compiled
 * reader that wraps the pointer in the event type and calls a getter. TryRead looks a field up by
 * exact name, runs its reader and reports every outcome as a status code instead of an exception.
 * MatchesNativeClass compares a class pointer with one resolved lazily from Il2CppInterop's class
 * pointer store for the wrapper type.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Dortelio.Sons;

/// <summary>Read-only metadata for a concrete generated Bolt event type.</summary>
public sealed class BoltEventSchema
{
    private const BindingFlags DeclaredPublicInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
    /// <summary>
    /// TryRead reports strings longer than this many characters as TooLarge and does not return
    /// them.
    /// </summary>
    private const int MaximumStringLength = 1024;
    private readonly Dictionary<string, BoltField> _fields;
    private readonly Lazy<nint> _nativeClass;

    private BoltEventSchema(Type generatedEventType, BoltField[] fields)
    {
        Name = generatedEventType.FullName!;
        Fields = Array.AsReadOnly(fields);
        // Ordinal comparison makes field lookup exact and case-sensitive.
        _fields = fields.ToDictionary(static field => field.Name, StringComparer.Ordinal);
        // The class pointer is resolved on first use by one thread only; with
        // ExecutionAndPublication a thrown exception is cached and rethrown on later reads, which
        // MatchesNativeClass turns into false.
        _nativeClass = new Lazy<nint>(() =>
        {
            // Runs the wrapper's static constructor so the store's pointer field is read only
            // after the type has been initialized.
            RuntimeHelpers.RunClassConstructor(generatedEventType.TypeHandle);
            var storeType = typeof(Il2CppInterop.Runtime.Il2CppClassPointerStore<>).MakeGenericType(generatedEventType);
            var classField = storeType.GetField("NativeClassPtr", BindingFlags.Static | BindingFlags.Public) ??
                throw new MissingFieldException(storeType.FullName, "NativeClassPtr");
            return (nint)classField.GetValue(null)!;
        }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Runtime event-type name.</summary>
    public string Name { get; }

    /// <summary>Public declared read-only members in deterministic order.</summary>
    public IReadOnlyList<BoltField> Fields { get; }

    /// <summary>
    /// A zero argument, a zero expected pointer, or any failure while resolving the expected
    /// pointer all count as no match.
    /// </summary>
    internal bool MatchesNativeClass(nint actualClass)
    {
        if (actualClass == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var expectedClass = _nativeClass.Value;
            return expectedClass != IntPtr.Zero && expectedClass == actualClass;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static BoltEventSchema Create(Type generatedEventType)
    {
        ArgumentNullException.ThrowIfNull(generatedEventType);
        // Only concrete, non-generic classes from the assembly that holds PickupRequest and that
        // derive from Bolt.Event are accepted.
        if (generatedEventType.Assembly != typeof(PickupRequest).Assembly ||
            !generatedEventType.IsClass || generatedEventType.IsAbstract ||
            generatedEventType.ContainsGenericParameters ||
            !generatedEventType.IsSubclassOf(typeof(Bolt.Event)))
        {
            throw new ArgumentException("Expected a concrete generated Bolt event wrapper.", nameof(generatedEventType));
        }

        // Every reader wraps the raw pointer through this IntPtr constructor, so a type without
        // one is rejected here rather than failing at read time.
        var constructor = generatedEventType.GetConstructor([typeof(IntPtr)]) ??
            throw new MissingMethodException(generatedEventType.FullName, ".ctor(IntPtr)");
        var fields = new List<BoltField>();
        // Ordinal name ordering gives Fields the same order on every run, whatever order
        // reflection returns.
        foreach (var property in generatedEventType.GetProperties(DeclaredPublicInstance)
                     .OrderBy(static property => property.Name, StringComparer.Ordinal))
        {
            var declaredReader = property.GetGetMethod();
            // Properties without a public getter, and indexers, are left out of the schema
            // entirely.
            if (declaredReader is null || declaredReader.IsStatic || property.GetIndexParameters().Length != 0)
            {
                continue;
            }
            var propertyType = property.PropertyType;
            var valueKind = GetValueKind(propertyType);
            MethodInfo readerMethod = declaredReader;
            // BoltEntity properties are read through a companion method instead: a property named
            // Target uses GetTargetNetworkIdValue, and if that method is missing or does not
            // return Bolt.NetworkId the field stays listed but as Unsupported.
            if (valueKind == "NetworkId")
            {
                readerMethod = generatedEventType.GetMethod("Get" + property.Name + "NetworkIdValue", DeclaredPublicInstance, null, Type.EmptyTypes, null)!;
                if (readerMethod is null || readerMethod.ContainsGenericParameters || readerMethod.ReturnType != typeof(Bolt.NetworkId))
                {
                    valueKind = "Unsupported";
                }
            }
            // Unsupported fields get no reader, which TryRead reports as UnsupportedType; the
            // others compile their expression only on first read.
            Lazy<Func<nint, object?>>? reader = valueKind == "Unsupported" ? null : new(() => CompileReader(constructor, readerMethod), LazyThreadSafetyMode.ExecutionAndPublication);
            fields.Add(new BoltField(property.Name, propertyType.FullName ?? propertyType.Name, valueKind, reader));
        }
        return new BoltEventSchema(generatedEventType, [.. fields]);
    }

    internal bool TryRead(nint eventPointer, string? fieldName, out object? value, out BoltFieldReadStatus status)
    {
        value = null;
        // The name is checked before the pointer, so a bad name with a zero pointer still reports
        // UnknownField.
        if (fieldName is null || !_fields.TryGetValue(fieldName, out var field))
        {
            status = BoltFieldReadStatus.UnknownField;
            return false;
        }
        var reader = field.Reader;
        if (reader is null)
        {
            status = BoltFieldReadStatus.UnsupportedType;
            return false;
        }
        if (eventPointer == IntPtr.Zero)
        {
            status = BoltFieldReadStatus.Failed;
            return false;
        }
        try
        {
            var result = reader(eventPointer);
            // For example, a 2000-character string gives TooLarge and leaves value null.
            if (result is string text && text.Length > MaximumStringLength)
            {
                status = BoltFieldReadStatus.TooLarge;
                return false;
            }
            value = result;
            status = BoltFieldReadStatus.Success;
            return true;
        }
        catch (Exception)
        {
            // Exceptions from compiling, wrapping or reading all surface as Failed.
            status = BoltFieldReadStatus.Failed;
            return false;
        }
    }

    /// <summary>
    /// Matches exact types only, so an enum or a nullable number falls through to Unsupported.
    /// </summary>
    private static string GetValueKind(Type type)
    {
        if (type == typeof(bool)) return "Boolean";
        if (type == typeof(string)) return "String";
        if (type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) ||
            type == typeof(ushort) || type == typeof(int) || type == typeof(uint) ||
            type == typeof(long) || type == typeof(ulong) || type == typeof(float) ||
            type == typeof(double) || type == typeof(decimal)) return "Number";
        if (type == typeof(UnityEngine.Vector2)) return "Vector2";
        if (type == typeof(UnityEngine.Vector3)) return "Vector3";
        if (type == typeof(UnityEngine.Quaternion)) return "Quaternion";
        // NetworkId is the kind Create redirects to the companion getter.
        if (type == typeof(BoltEntity)) return "NetworkId";
        return "Unsupported";
    }

    // Wraps the pointer in the generated event type and reads through the getter;
    // Unity value types and network ids are copied to plain values before boxing.
    private static Func<nint, object?>? CompileReader(ConstructorInfo constructor, MethodInfo getter)
    {
        try
        {
            var pointer = Expression.Parameter(typeof(nint), "pointer");
            // Builds new T(pointer).getter() as one expression.
            Expression read = Expression.Call(Expression.New(constructor, pointer), getter);
            var returnType = getter.ReturnType;
            var copyMethod = returnType == typeof(UnityEngine.Vector2) ? "CopyVector2" :
                returnType == typeof(UnityEngine.Vector3) ? "CopyVector" :
                returnType == typeof(UnityEngine.Quaternion) ? "CopyQuaternion" :
                returnType == typeof(Bolt.NetworkId) ? "CopyNetworkId" : null;
            if (copyMethod is not null)
            {
                // Wraps the read in a copy method, so callers get a System.Numerics value or a
                // packed ulong instead of a game type.
                read = Expression.Call(typeof(BoltEventSchema).GetMethod(copyMethod, BindingFlags.Static | BindingFlags.NonPublic)!, read);
            }
            // The conversion to object boxes value-type results.
            return Expression.Lambda<Func<nint, object?>>(Expression.Convert(read, typeof(object)), pointer).Compile();
        }
        catch (Exception)
        {
            // A build or compile failure yields a null reader.
            return null;
        }
    }

    private static System.Numerics.Vector2 CopyVector2(UnityEngine.Vector2 value) => new(value.x, value.y);

    private static System.Numerics.Vector3 CopyVector(UnityEngine.Vector3 value) => new(value.x, value.y, value.z);

    private static System.Numerics.Quaternion CopyQuaternion(UnityEngine.Quaternion value) => new(value.x, value.y, value.z, value.w);

    /// <summary>
    /// The network id is reduced to its packed numeric form.
    /// </summary>
    private static ulong CopyNetworkId(Bolt.NetworkId value) => value.PackedValue;
}
