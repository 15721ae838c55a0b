// Stand-in for SonsSdk (SonsSdk.Building.ScrewStructureRegistration): only the members Dortelio calls.
using UnityEngine;

namespace SonsSdk.Building;

/// <summary>One custom screw structure: the prefab it builds, its recipe id and recipe name.</summary>
public partial class ScrewStructureRegistration
{
    public ScrewStructureRegistration(GameObject prefab, int recipeId, string recipeName)
    {
        this.prefab = prefab;
        this.recipeId = recipeId;
        this.recipeName = recipeName;
    }

    public GameObject prefab;

    public int recipeId;

    public string recipeName;
}
