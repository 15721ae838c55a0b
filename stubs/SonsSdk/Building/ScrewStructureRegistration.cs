// Stand-in for SonsSdk (SonsSdk.Building.ScrewStructureRegistration): only the members Dortelio calls.
using UnityEngine;

namespace SonsSdk.Building;

/// <summary>A custom blueprint: the built structure's object and the recipe made for it.</summary>
public partial class ScrewStructureRegistration(GameObject prefab, int recipeId, string recipeName)
{
    public GameObject prefab = prefab;

    public int recipeId = recipeId;

    public string recipeName = recipeName;
}
