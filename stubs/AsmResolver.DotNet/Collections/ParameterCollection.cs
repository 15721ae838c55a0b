// Stand-in for AsmResolver.DotNet (Collections.ParameterCollection): only the members Dortelio's Preloader calls, over Mono.Cecil.
using System.Collections;
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet.Collections;

/// <summary>
/// The parameters of a method, built from its signature. The same Parameter objects stay in use while the
/// signature keeps its shape; they follow it when the signature changes (PullUpdatesFromMethodSignature).
/// </summary>
public partial class ParameterCollection : IReadOnlyList<Parameter>
{
    private readonly List<Parameter> _parameters = new();
    private Parameter? _thisParameter;
    private Parameter? _returnParameter;
    private MethodSignature? _syncedSignature;
    private int _syncedCount = -1;
    private bool _syncedHasThis;

    internal ParameterCollection(MethodDefinition method) => Method = method;

    internal MethodDefinition Method { get; }

    public Parameter? ThisParameter
    {
        get
        {
            Sync();
            return _thisParameter;
        }
    }

    public Parameter ReturnParameter
    {
        get
        {
            Sync();
            return _returnParameter ??= new Parameter(this, -1, -2);
        }
    }

    public int Count
    {
        get
        {
            Sync();
            return _parameters.Count;
        }
    }

    public Parameter this[int index]
    {
        get
        {
            Sync();
            return _parameters[index];
        }
    }

    /// <summary>Rebuilds the list from the current signature, keeping the Parameter objects it already had.</summary>
    public void PullUpdatesFromMethodSignature()
    {
        var signature = Method.Signature;
        var hasThis = signature?.HasThis == true && !signature.ExplicitThis;
        var count = signature?.ParameterTypes.Count ?? 0;
        _syncedSignature = signature;
        _syncedCount = count;
        _syncedHasThis = hasThis;
        var offset = hasThis ? 1 : 0;
        if (hasThis)
        {
            _thisParameter ??= new Parameter(this, 0, -1);
            _thisParameter.Index = 0;
        }
        else
        {
            _thisParameter = null;
        }

        while (_parameters.Count > count) _parameters.RemoveAt(_parameters.Count - 1);
        for (var i = 0; i < count; i++)
        {
            if (i < _parameters.Count)
            {
                _parameters[i].Index = i + offset;
                _parameters[i].MethodSignatureIndex = i;
            }
            else
            {
                _parameters.Add(new Parameter(this, i + offset, i));
            }
        }
    }

    private void Sync()
    {
        var signature = Method.Signature;
        var hasThis = signature?.HasThis == true && !signature.ExplicitThis;
        if (!ReferenceEquals(signature, _syncedSignature) || (signature?.ParameterTypes.Count ?? 0) != _syncedCount || hasThis != _syncedHasThis)
            PullUpdatesFromMethodSignature();
    }

    /// <summary>The parameter at the signature index (-1 for "this").</summary>
    public Parameter GetBySignatureIndex(int index)
    {
        Sync();
        return index == -1 ? _thisParameter ?? throw new ArgumentOutOfRangeException(nameof(index)) : _parameters[index];
    }

    /// <summary>The parameter that ldarg addresses with the index (0 is "this" in an instance method), if any.</summary>
    public Parameter? GetByIndex(int index)
    {
        Sync();
        if (_thisParameter is not null)
        {
            if (index == 0) return _thisParameter;
            index--;
        }

        return index >= 0 && index < _parameters.Count ? _parameters[index] : null;
    }

    internal TypeSignature GetParameterType(Parameter parameter)
    {
        var signature = Method.Signature ?? throw new InvalidOperationException("The method has no signature.");
        return parameter.MethodSignatureIndex switch
        {
            -2 => signature.ReturnType,
            -1 => GetThisType(),
            var index => signature.ParameterTypes[index],
        };
    }

    internal void SetParameterType(Parameter parameter, TypeSignature type)
    {
        var signature = Method.Signature ?? throw new InvalidOperationException("The method has no signature.");
        switch (parameter.MethodSignatureIndex)
        {
            case -2:
                signature.ReturnType = type;
                break;
            case -1:
                throw new InvalidOperationException("The type of this follows the declaring type.");
            default:
                signature.ParameterTypes[parameter.MethodSignatureIndex] = type;
                break;
        }
    }

    /// <summary>The declaring type as "this" sees it: by reference for a value type, instantiated over its own parameters.</summary>
    private TypeSignature GetThisType()
    {
        var declaring = Method.DeclaringType ?? throw new InvalidOperationException("The method is not added to a type.");
        TypeSignature type = declaring.GenericParameters.Count > 0
            ? new GenericInstanceTypeSignature(declaring, declaring.IsValueType,
                declaring.GenericParameters.Select((_, index) => (TypeSignature)new GenericParameterSignature(declaring.DeclaringModule, GenericParameterType.Type, index)))
            : declaring.ToTypeSignature();
        return declaring.IsValueType ? new ByReferenceTypeSignature(type) : type;
    }

    public IEnumerator<Parameter> GetEnumerator()
    {
        Sync();
        return _parameters.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
