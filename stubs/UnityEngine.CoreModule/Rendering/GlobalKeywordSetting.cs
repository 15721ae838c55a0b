// Stand-in engine object (no Unity type of this name) that keeps a global shader keyword in a field, as the render pipelines' passes keep theirs: the keyword's name, and the name a keyword made from a text reports.
namespace UnityEngine.Rendering;

public sealed class GlobalKeywordSetting
{
    public GlobalKeyword keyword;

    public string name => keyword.name;

    public static string NameOf(string text)
    {
        var made = new GlobalKeyword(text);
        return made.name;
    }
}
