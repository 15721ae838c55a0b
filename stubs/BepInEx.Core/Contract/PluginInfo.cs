// Stand-in for BepInEx.Core (BepInEx.PluginInfo): only the members Dortelio calls.
using BepInEx.Bootstrap;

namespace BepInEx;

/// <summary>What is known of one plugin: its metadata, where it lives and, once loaded, its instance.</summary>
public partial class PluginInfo : ICacheable
{
    public BepInPlugin Metadata { get; set; } = null!;

    public IEnumerable<BepInProcess> Processes { get; set; } = Array.Empty<BepInProcess>();

    public IEnumerable<BepInDependency> Dependencies { get; set; } = Array.Empty<BepInDependency>();

    public IEnumerable<BepInIncompatibility> Incompatibilities { get; set; } = Array.Empty<BepInIncompatibility>();

    public string Location { get; set; } = "";

    public object? Instance { get; set; }

    public string TypeName { get; set; } = "";

    public Version TargettedBepInExVersion { get; set; } = new();

    public void Save(BinaryWriter bw)
    {
        bw.Write(TypeName);
        bw.Write(Location);
        bw.Write(Metadata.GUID);
        bw.Write(Metadata.Name);
        bw.Write(Metadata.Version?.ToString() ?? "");
        WriteList(bw, Processes.Select(process => process.ProcessName));
        var dependencies = Dependencies.ToList();
        bw.Write(dependencies.Count);
        foreach (var dependency in dependencies)
        {
            bw.Write(dependency.DependencyGUID);
            bw.Write((int)dependency.Flags);
            bw.Write(dependency.VersionRange?.ToString() ?? "");
        }
        WriteList(bw, Incompatibilities.Select(incompatibility => incompatibility.IncompatibilityGUID));
        bw.Write(TargettedBepInExVersion.ToString());
    }

    public void Load(BinaryReader br)
    {
        TypeName = br.ReadString();
        Location = br.ReadString();
        Metadata = new BepInPlugin(br.ReadString(), br.ReadString(), br.ReadString());
        Processes = ReadList(br).Select(name => new BepInProcess(name)).ToList();
        var dependencies = new List<BepInDependency>();
        for (var count = br.ReadInt32(); count > 0; count--)
        {
            var guid = br.ReadString();
            var flags = (BepInDependency.DependencyFlags)br.ReadInt32();
            var range = br.ReadString();
            dependencies.Add(range.Length == 0 ? new BepInDependency(guid, flags) : new BepInDependency(guid, range));
        }
        Dependencies = dependencies;
        Incompatibilities = ReadList(br).Select(guid => new BepInIncompatibility(guid)).ToList();
        TargettedBepInExVersion = Version.Parse(br.ReadString());
    }

    public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";

    private static void WriteList(BinaryWriter bw, IEnumerable<string> values)
    {
        var list = values.ToList();
        bw.Write(list.Count);
        foreach (var value in list)
            bw.Write(value);
    }

    private static List<string> ReadList(BinaryReader br)
    {
        var list = new List<string>();
        for (var count = br.ReadInt32(); count > 0; count--)
            list.Add(br.ReadString());
        return list;
    }
}
