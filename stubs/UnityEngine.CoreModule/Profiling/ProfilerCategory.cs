// Stand-in for UnityEngine.CoreModule (Unity.Profiling.ProfilerCategory): a profiler category.
namespace Unity.Profiling;

public partial struct ProfilerCategory
{
    private readonly ushort m_CategoryId;

    public ProfilerCategory(ushort category)
    {
        m_CategoryId = category;
    }

    public string Name => Names.TryGetValue(m_CategoryId, out var name) ? name : "Other";

    private static readonly Dictionary<ushort, string> Names = new()
    {
        [0] = "Render", [1] = "Scripts", [5] = "Memory", [9] = "Physics", [12] = "Internal",
    };

    public static ProfilerCategory Render => new(0);
    public static ProfilerCategory Scripts => new(1);
    public static ProfilerCategory Memory => new(5);
    public static ProfilerCategory Physics => new(9);
    public static ProfilerCategory Internal => new(12);
}
