// Stand-in for AsmResolver.DotNet (MethodImplementation): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

/// <summary>An explicit override: Body implements Declaration.</summary>
public readonly partial struct MethodImplementation : IEquatable<MethodImplementation>
{
    public MethodImplementation(IMethodDefOrRef? declaration, IMethodDefOrRef? body)
    {
        Declaration = declaration;
        Body = body;
    }

    public IMethodDefOrRef? Declaration { get; }

    public IMethodDefOrRef? Body { get; }

    public bool Equals(MethodImplementation other) => Equals(Declaration, other.Declaration) && Equals(Body, other.Body);

    public override bool Equals(object? obj) => obj is MethodImplementation other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Declaration, Body);

    public override string ToString() => $".override {Declaration} with {Body}";
}
