// Stand-in for AsmResolver.DotNet (Cloning.MemberCloner): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Code.Cil;

namespace AsmResolver.DotNet.Cloning;

/// <summary>
/// Copies types (with their members and nested types) from other modules for a target module. References to
/// included members point at their copies; every other reference is imported into the target. The copies are not
/// added to the target: the caller adds them where it wants them.
/// </summary>
public partial class MemberCloner
{
    private readonly List<TypeDefinition> _types = new();
    private readonly List<IMemberDefinition> _members = new();

    public MemberCloner(ModuleDefinition targetModule) => TargetModule = targetModule;

    public ModuleDefinition TargetModule { get; }

    /// <summary>Includes the type, its members and (by default) its nested types.</summary>
    public MemberCloner Include(TypeDefinition type) => Include(type, true);

    public MemberCloner Include(TypeDefinition type, bool recursive)
    {
        if (!_types.Contains(type)) _types.Add(type);
        if (recursive)
            foreach (var nested in type.NestedTypes) Include(nested, true);
        return this;
    }

    public MemberCloner Include(IEnumerable<TypeDefinition> types)
    {
        foreach (var type in types) Include(type, true);
        return this;
    }

    public MemberCloner Include(MethodDefinition method) => IncludeMember(method);

    public MemberCloner Include(FieldDefinition field) => IncludeMember(field);

    public MemberCloner Include(PropertyDefinition property) => IncludeMember(property);

    public MemberCloner Include(EventDefinition @event) => IncludeMember(@event);

    private MemberCloner IncludeMember(IMemberDefinition member)
    {
        if (!_members.Contains(member)) _members.Add(member);
        return this;
    }

    public MemberCloneResult Clone()
    {
        var context = new MemberCloneContext(TargetModule);
        var topLevel = new List<TypeDefinition>();
        foreach (var type in _types)
        {
            var clone = new TypeDefinition(type.Namespace, type.Name, type.Attributes);
            context.Map(type, clone);
        }

        foreach (var type in _types)
        {
            var clone = (TypeDefinition)context.Clones[type];
            if (type.DeclaringType is not null && context.Clones.TryGetValue(type.DeclaringType, out var declaring))
                ((TypeDefinition)declaring).NestedTypes.Add(clone);
            else
                topLevel.Add(clone);
            foreach (var parameter in type.GenericParameters) clone.GenericParameters.Add(context.CloneGenericParameterShell(parameter));
        }

        var standaloneMembers = new List<IMemberDefinition>(_members);
        foreach (var type in _types)
        {
            var clone = (TypeDefinition)context.Clones[type];
            foreach (var field in type.Fields) clone.Fields.Add(context.CreateFieldShell(field));
            foreach (var method in type.Methods) clone.Methods.Add(context.CreateMethodShell(method));
        }

        foreach (var member in standaloneMembers)
        {
            switch (member)
            {
                case FieldDefinition field when !context.Clones.ContainsKey(field):
                    context.CreateFieldShell(field);
                    break;
                case MethodDefinition method when !context.Clones.ContainsKey(method):
                    context.CreateMethodShell(method);
                    break;
            }
        }

        // With every shell mapped, signatures, bodies and attributes can point at the copies.
        foreach (var type in _types) context.FillType(type, (TypeDefinition)context.Clones[type]);
        foreach (var member in standaloneMembers)
        {
            switch (member)
            {
                case FieldDefinition field when field.DeclaringType is null || !_types.Contains(field.DeclaringType):
                    context.FillField(field);
                    break;
                case MethodDefinition method when method.DeclaringType is null || !_types.Contains(method.DeclaringType):
                    context.FillMethod(method);
                    break;
                case PropertyDefinition property:
                    context.CloneProperty(property);
                    break;
                case EventDefinition @event:
                    context.CloneEvent(@event);
                    break;
            }
        }

        return new MemberCloneResult(context.Clones, topLevel);
    }
}
