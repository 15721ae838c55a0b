// Stand-in for SUI (SUI.TooltipInfo): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

/// <summary>The tooltip text an element carries; the tooltip driver shows it on hover.</summary>
public partial class TooltipInfo : MonoBehaviour
{
    public string Text { get; set; } = string.Empty;
}
