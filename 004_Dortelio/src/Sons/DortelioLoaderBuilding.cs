/*
 * Defines the immutable data types that carry Sons of the Forest building state: blueprint
 * directories, registered blueprint definitions, discovered blueprint files, plan verdicts, action
 * results and a whole-service snapshot, plus the runtime objects for native blueprints, footprint
 * boxes, book pages and GLTF file imports. Every snapshot constructor is internal, so only this
 * assembly builds them, and most replace null strings with "" and clamp counts and ids to zero or
 * above. Outside code therefore reads them without null checks or negative values.
 * BlueprintFileImport is the one mutable holder: it tracks an asynchronous GLTF load until Release
 * drops the importer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Sons.Crafting;
using Sons.Crafting.Structures;
using SonsSdk.Building;
using Il2CppInterop.Runtime;
using UnityGLTF;
using UnityEngine;
namespace Dortelio.Sons;
/// <summary>
/// Locates one mod's blueprint directory. A null id or path becomes "", and Exists is taken as
/// passed rather than checked against the disk when the object is built.
/// </summary>
public sealed class ModBlueprintPath { internal ModBlueprintPath(string modId, string normalizedModId, string directory, bool exists) { ModId = modId ?? ""; NormalizedModId = normalizedModId ?? ""; Directory = directory ?? ""; Exists = exists; } public string ModId { get; } public string NormalizedModId { get; } public string Directory { get; } public bool Exists { get; } }
/// <summary>
/// Records one registered blueprint. RecipeId is clamped with Math.Max, so a recipe id of -5 is
/// stored as 0. RegisteredUtc stays the string the caller formatted and is never parsed here.
/// </summary>
public sealed class BlueprintDefinitionSnapshot { internal BlueprintDefinitionSnapshot(string modId,string blueprintId,int recipeId,string displayName,string sourceRelativePath,string registeredUtc){ ModId=modId??""; BlueprintId=blueprintId??""; RecipeId=Math.Max(0,recipeId); DisplayName=displayName??""; SourceRelativePath=sourceRelativePath??""; RegisteredUtc=registeredUtc??""; } public string ModId{get;} public string BlueprintId{get;} public int RecipeId{get;} public string DisplayName{get;} public string SourceRelativePath{get;} public string RegisteredUtc{get;} }
/// <summary>
/// Describes one blueprint file found on disk. A negative size is stored as 0, and null path parts
/// become "", so an empty FullPath means no path was supplied.
/// </summary>
public sealed class BlueprintFileSnapshot { internal BlueprintFileSnapshot(string source,string modId,string relativePath,string fullPath,string fileName,string extension,long sizeBytes,string lastWriteUtc){ Source=source??""; ModId=modId??""; RelativePath=relativePath??""; FullPath=fullPath??""; FileName=fileName??""; Extension=extension??""; SizeBytes=Math.Max(0,sizeBytes); LastWriteUtc=lastWriteUtc??""; } public string Source{get;} public string ModId{get;} public string RelativePath{get;} public string FullPath{get;} public string FileName{get;} public string Extension{get;} public long SizeBytes{get;} public string LastWriteUtc{get;} }
/// <summary>
/// Holds the verdict for one plan request. Accepted, CanPlaceNow and the two runtime flags are
/// independent booleans stored as given, so a plan can be accepted while placement is off. Item and
/// recipe ids are clamped to zero or above.
/// </summary>
public sealed class BuildingPlan { internal BuildingPlan(BuildingPlanKind planKind,string planKindName,string modId,string blueprintId,int blueprintItemId,int recipeId,string relativePath,bool accepted,bool canPlaceNow,bool runtimePlacementEnabled,bool runtimeBookIntegrationEnabled,string status,string reasonCode,string detail,string generatedUtc){ PlanKind=planKind; PlanKindName=planKindName??""; ModId=modId??""; BlueprintId=blueprintId??""; BlueprintItemId=Math.Max(0,blueprintItemId); RecipeId=Math.Max(0,recipeId); RelativePath=relativePath??""; Accepted=accepted; CanPlaceNow=canPlaceNow; RuntimePlacementEnabled=runtimePlacementEnabled; RuntimeBookIntegrationEnabled=runtimeBookIntegrationEnabled; Status=status??""; ReasonCode=reasonCode??""; Detail=detail??""; GeneratedUtc=generatedUtc??""; } public BuildingPlanKind PlanKind{get;} public string PlanKindName{get;} public string ModId{get;} public string BlueprintId{get;} public int BlueprintItemId{get;} public int RecipeId{get;} public string RelativePath{get;} public bool Accepted{get;} public bool CanPlaceNow{get;} public bool RuntimePlacementEnabled{get;} public bool RuntimeBookIntegrationEnabled{get;} public string Status{get;} public string ReasonCode{get;} public string Detail{get;} public string GeneratedUtc{get;} }
/// <summary>
/// Gives a point-in-time view of the whole building service: scene, item catalog, blueprint
/// directories, files, registrations, feature flags, limits, plan counters and the last plan's
/// fields.
/// </summary>
public sealed class BuildingSnapshot {
    internal BuildingSnapshot(string serviceKey,string generatedUtc,bool ready,string status,string detail,string sceneName,string sceneKind,bool isInWorld,bool itemCatalogReady,string itemCatalogStatus,int itemCatalogPublishedCount,string dortelioBlueprintDirectory,string dortelioModBlueprintDirectory,string legacyBlueprintDirectory,bool dortelioBlueprintDirectoryExists,bool dortelioModBlueprintDirectoryExists,bool legacyBlueprintDirectoryExists,IReadOnlyList<BlueprintFileSnapshot> blueprintFiles,IReadOnlyList<BlueprintDefinitionSnapshot> registeredBlueprints,bool planningEnabled,bool runtimePlacementEnabled,bool runtimeBookIntegrationEnabled,IReadOnlyList<string> supportedPlanKinds,IReadOnlyList<string> supportedBlueprintFileExtensions,int maxBlueprintDefinitionCount,int maxBlueprintIdLength,int planRequestCount,int acceptedPlanCount,int rejectedPlanCount,string lastPlanKind,string lastPlanStatus,string lastPlanDetail,string lastPlanReason,string lastPlanModId,string lastPlanBlueprintId,int lastPlanBlueprintItemId,int lastPlanRecipeId,string lastPlanRelativePath){
        // Each incoming list is copied with ToArray before it is wrapped read-only, so later
        // changes to the caller's list do not reach the snapshot. A null list becomes empty.
        // BlueprintFileCount and RegisteredBlueprintCount are read from the copies, so they always
        // match the exposed lists. A null service key falls back to the same literal CreateUnknown
        // uses.
        ServiceKey=serviceKey??"solmerel.sons.building"; GeneratedUtc=generatedUtc??""; Ready=ready; Status=status??""; Detail=detail??""; SceneName=sceneName??""; SceneKind=sceneKind??""; IsInWorld=isInWorld; ItemCatalogReady=itemCatalogReady; ItemCatalogStatus=itemCatalogStatus??""; ItemCatalogPublishedCount=Math.Max(0,itemCatalogPublishedCount); DortelioBlueprintDirectory=dortelioBlueprintDirectory??""; DortelioModBlueprintDirectory=dortelioModBlueprintDirectory??""; LegacyBlueprintDirectory=legacyBlueprintDirectory??""; DortelioBlueprintDirectoryExists=dortelioBlueprintDirectoryExists; DortelioModBlueprintDirectoryExists=dortelioModBlueprintDirectoryExists; LegacyBlueprintDirectoryExists=legacyBlueprintDirectoryExists; BlueprintFiles=Array.AsReadOnly((blueprintFiles??Array.Empty<BlueprintFileSnapshot>()).ToArray()); BlueprintFileCount=BlueprintFiles.Count; RegisteredBlueprints=Array.AsReadOnly((registeredBlueprints??Array.Empty<BlueprintDefinitionSnapshot>()).ToArray()); RegisteredBlueprintCount=RegisteredBlueprints.Count; PlanningEnabled=planningEnabled; RuntimePlacementEnabled=runtimePlacementEnabled; RuntimeBookIntegrationEnabled=runtimeBookIntegrationEnabled; SupportedPlanKinds=Array.AsReadOnly((supportedPlanKinds??Array.Empty<string>()).ToArray()); SupportedBlueprintFileExtensions=Array.AsReadOnly((supportedBlueprintFileExtensions??Array.Empty<string>()).ToArray()); MaxBlueprintDefinitionCount=Math.Max(0,maxBlueprintDefinitionCount); MaxBlueprintIdLength=Math.Max(0,maxBlueprintIdLength); PlanRequestCount=Math.Max(0,planRequestCount); AcceptedPlanCount=Math.Max(0,acceptedPlanCount); RejectedPlanCount=Math.Max(0,rejectedPlanCount); LastPlanKind=lastPlanKind??""; LastPlanStatus=lastPlanStatus??""; LastPlanDetail=lastPlanDetail??""; LastPlanReason=lastPlanReason??""; LastPlanModId=lastPlanModId??""; LastPlanBlueprintId=lastPlanBlueprintId??""; LastPlanBlueprintItemId=Math.Max(0,lastPlanBlueprintItemId); LastPlanRecipeId=Math.Max(0,lastPlanRecipeId); LastPlanRelativePath=lastPlanRelativePath??"";
    }
    /// <summary>
    /// Returns the constant 1 on every instance and is not passed through the constructor.
    /// </summary>
    public int Schema => 1;
    public string ServiceKey{get;} public string GeneratedUtc{get;} public bool Ready{get;} public string Status{get;} public string Detail{get;} public string SceneName{get;} public string SceneKind{get;} public bool IsInWorld{get;} public bool ItemCatalogReady{get;} public string ItemCatalogStatus{get;} public int ItemCatalogPublishedCount{get;} public string DortelioBlueprintDirectory{get;} public string DortelioModBlueprintDirectory{get;} public string LegacyBlueprintDirectory{get;} public bool DortelioBlueprintDirectoryExists{get;} public bool DortelioModBlueprintDirectoryExists{get;} public bool LegacyBlueprintDirectoryExists{get;} public IReadOnlyList<BlueprintFileSnapshot> BlueprintFiles{get;} public int BlueprintFileCount{get;} public IReadOnlyList<BlueprintDefinitionSnapshot> RegisteredBlueprints{get;} public int RegisteredBlueprintCount{get;} public bool PlanningEnabled{get;} public bool RuntimePlacementEnabled{get;} public bool RuntimeBookIntegrationEnabled{get;} public IReadOnlyList<string> SupportedPlanKinds{get;} public IReadOnlyList<string> SupportedBlueprintFileExtensions{get;} public int MaxBlueprintDefinitionCount{get;} public int MaxBlueprintIdLength{get;} public int PlanRequestCount{get;} public int AcceptedPlanCount{get;} public int RejectedPlanCount{get;} public string LastPlanKind{get;} public string LastPlanStatus{get;} public string LastPlanDetail{get;} public string LastPlanReason{get;} public string LastPlanModId{get;} public string LastPlanBlueprintId{get;} public int LastPlanBlueprintItemId{get;} public int LastPlanRecipeId{get;} public string LastPlanRelativePath{get;}
    /// <summary>
    /// The obsolete SolmeRel names forward to the Dortelio properties and always return the same
    /// values.
    /// </summary>
    [Obsolete("Use DortelioBlueprintDirectory.")] public string SolmeRelBlueprintDirectory => DortelioBlueprintDirectory;
    [Obsolete("Use DortelioModBlueprintDirectory.")] public string SolmeRelModBlueprintDirectory => DortelioModBlueprintDirectory;
    [Obsolete("Use DortelioBlueprintDirectoryExists.")] public bool SolmeRelBlueprintDirectoryExists => DortelioBlueprintDirectoryExists;
    [Obsolete("Use DortelioModBlueprintDirectoryExists.")] public bool SolmeRelModBlueprintDirectoryExists => DortelioModBlueprintDirectoryExists;
    /// <summary>
    /// Builds the placeholder shown before the first refresh. Status is "PENDING", counts are zero,
    /// the limits are 512 definitions and 96 id characters, planning is on, and the last plan is
    /// "none". The runtime flags and supported kinds and extensions are read from Building when
    /// this is called, and the timestamp uses the "O" round-trip format.
    /// </summary>
    internal static BuildingSnapshot CreateUnknown()=>new("solmerel.sons.building",DateTimeOffset.UtcNow.ToString("O"),false,"PENDING","Sons building planning has not refreshed yet.","","",false,false,"PENDING",0,"","","",false,false,false,Array.Empty<BlueprintFileSnapshot>(),Array.Empty<BlueprintDefinitionSnapshot>(),true,Building.RuntimePlacementEnabled,Building.RuntimeBookIntegrationEnabled,Building.SupportedPlanKinds,Building.SupportedBlueprintFileExtensions,512,96,0,0,0,"none","INFO","No building plan has been validated.","none","","",0,0,"");
}
/// <summary>
/// Reports the outcome of one building action. Unlike the snapshots, it stores its arguments
/// exactly as given, without replacing nulls or clamping the recipe id. NativeCallAttempted tells
/// whether the game call was reached.
/// </summary>
public sealed class BuildingActionResult { internal BuildingActionResult(BuildingActionStatus status,int recipeId,bool attempted,string detail){ Status=status; RecipeId=recipeId; NativeCallAttempted=attempted; Detail=detail; } public BuildingActionStatus Status{get;} public int RecipeId{get;} public bool NativeCallAttempted{get;} public string Detail{get;} }
/// <summary>
/// Pairs a mod's blueprint id with its native screw-structure registration and footprint. Recipe,
/// NativeProfile and Prepared are filled in later by code inside the assembly.
/// </summary>
public sealed class RuntimeBlueprint {
    /// <summary>
    /// Array.AsReadOnly wraps the given array without copying it, so later writes to that array
    /// show through Footprint. A null footprint makes Array.AsReadOnly throw ArgumentNullException.
    /// </summary>
    internal RuntimeBlueprint(string mod,string id,string displayName,ScrewStructureRegistration registration,BlueprintFootprintBox[] footprint){ ModId=mod; BlueprintId=id; DisplayName=displayName; Registration=registration; Footprint=Array.AsReadOnly(footprint); }
    /// <summary>
    /// RecipeId is read from Registration on each access, so it follows any change to the
    /// registration's recipeId field instead of keeping a copy.
    /// </summary>
    public string ModId{get;} public string BlueprintId{get;} public string DisplayName{get;} public int RecipeId=>Registration.recipeId; internal ScrewStructureRegistration Registration{get;} internal StructureRecipe? Recipe{get;set;} public BuildingNativeProfile? NativeProfile{get;internal set;} public IReadOnlyList<BlueprintFootprintBox> Footprint{get;} internal bool Prepared{get;set;}
}
/// <summary>
/// An axis-aligned box given by its center and full size in Unity units. Being a readonly struct,
/// it is copied by value and cannot change once built.
/// </summary>
public readonly struct BlueprintFootprintBox { public BlueprintFootprintBox(Vector3 center,Vector3 size){Center=center;Size=size;} public Vector3 Center{get;} public Vector3 Size{get;} }
/// <summary>
/// Links a mod's page id to the native book and page data objects. The native references stay
/// internal, so outside callers see only the ids.
/// </summary>
public sealed class BuildingBookPage { internal BuildingBookPage(string mod,string id,BlueprintBookPages book,BlueprintBookPageData page){ModId=mod;PageId=id;Book=book;Page=page;} public string ModId{get;} public string PageId{get;} internal BlueprintBookPages Book{get;} internal BlueprintBookPageData Page{get;} }
/// <summary>
/// Tracks a single blueprint file import: its definition, its footprint boxes, and the GLTF
/// importer with its load task. The importer is released after loading.
/// </summary>
public sealed class BlueprintFileImport {
    /// <summary>
    /// Boxes is stored by reference, and the loader may be null.
    /// </summary>
    internal BlueprintFileImport(BlueprintDefinitionSnapshot definition,BlueprintFootprintBox[] boxes,GLTFSceneImporter? loader){ Definition=definition; Boxes=boxes; Loader=loader; }
    /// <summary>
    /// IsLoadCompleted is true only when LoadTask has been set and has finished. A null task reads
    /// as false, and so does a task that has not yet completed. A faulted or cancelled task counts
    /// as completed.
    /// </summary>
    public string ModId => Definition.ModId; public string BlueprintId => Definition.BlueprintId; public int RecipeId => Definition.RecipeId; public string SourceRelativePath => Definition.SourceRelativePath; public bool IsLoadCompleted=>LoadTask?.IsCompleted==true; public bool IsReleased { get; private set; } public string? CleanupFailure { get; private set; }
    /// <summary>
    /// LoadTask is set after construction by code inside the assembly. Only Release can change
    /// Loader.
    /// </summary>
    internal BlueprintDefinitionSnapshot Definition { get; } internal BlueprintFootprintBox[] Boxes { get; } internal GLTFSceneImporter? Loader { get; private set; } internal Task? LoadTask { get; set; }
    /// <summary>
    /// Drops the importer reference and marks the import released. LoadTask, Definition and Boxes
    /// are left in place. A null argument records no failure. Each call overwrites CleanupFailure,
    /// so after repeated calls only the last message remains.
    /// </summary>
    internal void Release(string? cleanupFailure){ Loader=null; IsReleased=true; CleanupFailure=cleanupFailure; }
}
