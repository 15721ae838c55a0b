// Stand-in for SUI (SUI.EBackground): only the members Dortelio calls.
namespace SUI;

/// <summary>The background sprites SUI ships.</summary>
public enum EBackground
{
    DarkGrey,
    klei_btn_ui_hover
}
