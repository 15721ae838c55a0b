// Stand-in for SonsSdk (SonsSdk.SonsMod): only the members Dortelio calls.
using System.Reflection;
using RedLoader;
using SonsSdk.Attributes;
using SUI;

namespace SonsSdk;

public abstract partial class SonsMod : ModTypeBase<SonsMod>
{
    /// <summary>The manifest the host read for this mod.</summary>
    public ManifestData? Manifest { get; set; }

    private static readonly Dictionary<string, string> _reports = new(StringComparer.Ordinal);

    /// <summary>The last problem reported for each mod id, as the mod manager lists it.</summary>
    public static IReadOnlyDictionary<string, string> ModReports
    {
        get { lock (_reports) return new Dictionary<string, string>(_reports); }
    }

    /// <summary>Records a problem (or a note) for a mod id; a later report replaces it.</summary>
    public static void ReportMod(string id, string reason)
    {
        lock (_reports) _reports[id ?? string.Empty] = reason ?? string.Empty;
    }

    /// <summary>Loads the mod's addressables catalogs, as a coroutine; the host sets it.</summary>
    public Func<SonsMod, System.Collections.IEnumerator>? CatalogLoader { get; set; }

    /// <summary>The mod's [AssetBundle] classes, linked to their references by the host.</summary>
    public List<AssetBundleAttribute> AssetBundleAttrs { get; set; } = new();

    /// <summary>
    /// The mod's [ModPanelAction] methods, each taking the clicked button, keyed by the attribute's
    /// name or else the method name.
    /// </summary>
    public Dictionary<string, Action<SBgButtonOptions>> GetModPanelActions()
    {
        var actions = new Dictionary<string, Action<SBgButtonOptions>>(StringComparer.Ordinal);
        foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            var attribute = method.GetCustomAttribute<ModPanelActionAttribute>(true);
            ParameterInfo[] parameters = method.GetParameters();
            if (attribute == null || method.ReturnType != typeof(void) || parameters.Length != 1
                || !parameters[0].ParameterType.IsAssignableFrom(typeof(SBgButtonOptions)))
            {
                continue;
            }

            string name = string.IsNullOrWhiteSpace(attribute.Name) ? method.Name : attribute.Name;
            actions.TryAdd(name, button => method.Invoke(this, [button]));
        }

        return actions;
    }
}
