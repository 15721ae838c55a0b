using System.Text;
using System.Text.RegularExpressions;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

/// <summary>
/// Stable names for the types whose names ObfuscatedNamesRegex matches, made from what the type
/// shows: its first unobfuscated base type (and how far below it the type sits), its visibility
/// and modifiers, and the uniquifier's prefixes of its field and property types and names.
/// Types that get the same name in one namespace or enclosing type are numbered in order; a lone
/// one ends in "Unique".
/// </summary>
internal static class InteropTypeDeobfuscation
{
    private static readonly string[] Visibility =
        ["Private", "Public", "NPublic", "NPrivate", "NProtected", "NInternal", "NFamAndAssem", "NFamOrAssem"];

    internal static Dictionary<TypeDefinition, string> Rename(InteropGenerationOptions options, IEnumerable<AssemblyDefinition> assemblies)
    {
        var names = new Dictionary<TypeDefinition, string>();
        if (options.ObfuscatedNamesRegex is not { } regex)
            return names;
        var groups = assemblies.SelectMany(assembly => assembly.ManifestModule!.GetAllTypes())
            .Where(type => regex.IsMatch(type.Name!))
            .GroupBy(type => ((object?)type.DeclaringType ?? type.Namespace?.Value ?? "", NameBase(options, regex, type), type.GenericParameters.Count));
        foreach (var group in groups)
        {
            var types = group.ToList();
            foreach (var type in types)
                names[type] = group.Key.Item2 + (types.Count == 1 ? "Unique" : types.IndexOf(type).ToString())
                    + (group.Key.Item3 == 0 ? "" : "`" + group.Key.Item3);
        }
        return names;
    }

    private static string NameBase(InteropGenerationOptions options, Regex regex, TypeDefinition type)
    {
        var depth = 0;
        var baseType = type.BaseType;
        while (baseType is not null && regex.IsMatch(baseType.Name!))
        {
            baseType = baseType.Resolve()?.BaseType;
            depth++;
        }
        var name = new StringBuilder(baseType is null
            ? type.IsInterface ? "Interface" : type.IsValueType ? "Struct" : "Class"
            : InteropNaming.MakeValidInSource(baseType.Name).Replace("`", ""));
        if (depth > 0)
            name.Append(depth);
        name.Append(Visibility[(int)(type.Attributes & TypeAttributes.VisibilityMask)]);
        if (type.IsAbstract)
            name.Append("Abstract");
        if (type.IsSealed)
            name.Append("Sealed");
        // Obfuscated member and type names change between builds, so they add nothing.
        var uniquifier = new InteropNameUniquifier(options);
        void Push(string? value)
        {
            if (value is not null && !regex.IsMatch(value))
                uniquifier.Push(value);
        }
        foreach (var field in type.Fields)
        {
            if (!type.IsEnum)
                Push(field.Signature?.FieldType.Name);
            Push(field.Name);
            if (uniquifier.CheckFull())
                break;
        }
        if (type.IsEnum)
            uniquifier.Push(type.Fields.Count + "v");
        foreach (var property in type.Properties)
        {
            Push(property.Signature?.ReturnType.Name);
            Push(property.Name);
            if (uniquifier.CheckFull())
                break;
        }
        return name.Append(uniquifier.GetTop()).ToString();
    }
}
