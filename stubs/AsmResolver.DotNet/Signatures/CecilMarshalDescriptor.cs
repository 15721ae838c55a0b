// Stand-in for AsmResolver.DotNet (Signatures.CecilMarshalDescriptor): a marshal descriptor read by Mono.Cecil, kept as read.
using C = Mono.Cecil;

namespace AsmResolver.DotNet.Signatures;

/// <summary>A marshal descriptor as Mono.Cecil read it (arrays, custom marshalers...), written back unchanged.</summary>
internal sealed partial class CecilMarshalDescriptor : MarshalDescriptor
{
    internal CecilMarshalDescriptor(C.MarshalInfo info) => Info = info;

    internal C.MarshalInfo Info { get; }

    public override NativeType NativeType => (NativeType)(byte)Info.NativeType;
}
