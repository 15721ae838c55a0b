using System;

namespace Dortelio.Sons;

/// <summary>A named descriptor entry with a value this binding can read.</summary>
public sealed class BoltField
{
    private readonly Lazy<Func<IntPtr, object?>?> _reader;

    internal BoltField(string name, string typeName, string valueKind,
        Lazy<Func<IntPtr, object?>?> reader)
    {
        Name = name;
        TypeName = typeName;
        ValueKind = valueKind;
        _reader = reader;
    }

    public string Name { get; }
    public string TypeName { get; }
    public string ValueKind { get; }

    /// <summary>Whether the binding knows a reader for this entry.</summary>
    public bool CanRead => _reader != null && (!_reader.IsValueCreated || _reader.Value != null);
    /// <summary>
    /// Reading this runs the lazy factory, after which CanRead gives a definite answer.
    /// </summary>
    internal Func<IntPtr, object?>? Reader => _reader?.Value;
}
