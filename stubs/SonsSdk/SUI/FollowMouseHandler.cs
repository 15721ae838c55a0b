// Stand-in for SUI (SUI.FollowMouseHandler): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

/// <summary>Keeps its object at the pointer, as the tooltip card is.</summary>
public partial class FollowMouseHandler : MonoBehaviour
{
}
