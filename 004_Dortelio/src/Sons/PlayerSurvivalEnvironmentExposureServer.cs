/*
 * Tracks one server player's environmental exposure (wetness, rain, retained snow, cave and area
 * membership), starting from a captured source baseline and bound to one exact bridge, carrier,
 * climate and stats object. TryPrepare matches the baseline's wetness overrides to loaded scene
 * objects and builds a PlayerExposureGraph. It then registers the instance in static maps keyed by
 * stats and collider pointers so trigger callbacks can reach it. Contact callbacks feed the graph
 * after checking the collider, and reads combine the graph's selected override with the captured
 * climate. Every entry point re-checks the binding; the first failure is latched in FailureReason,
 * after which contacts, reads and snow observation do nothing. Dispose must run on the creating
 * thread and removes both registrations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Endnight.Utilities;
using TheForest.Utils;
using TheForest.World;
using UnityEngine;
using Sons.Areas;
using Sons.Gameplay;
using Sons.Physics;
using Dortelio.Loader;
namespace Dortelio.Sons;
// One authenticated source history, explicit override resolution, exact collider callbacks and disposable snow tracking. No source values touch host globals.
internal sealed class PlayerSurvivalEnvironmentExposureServer : IDisposable
{
    /// <summary>
    /// _thread is the creating thread; reads, observation folding and Dispose compare against it,
    /// and RequireCurrent throws on any other thread.
    /// </summary>
    private readonly int _thread=Environment.CurrentManagedThreadId;PlayerBridge _bridge;PlayerCarrier _carrier;PlayerSurvivalEnvironmentClimate _climate;PlayerSurvivalSnapshot _survival;PlayerStats _stats;
    /// <summary>
    /// Pointers and instance ids captured at construction are compared again later, so a different
    /// native object behind the bound references fails the binding check.
    /// </summary>
    private nint _statsPointer,_colliderPointer;private int _statsId,_entityId,_colliderId;private bool _registered,_spatialRegistered;internal bool IsDisposed{get;private set;}internal string FailureReason{get;private set;}
    /// <summary>
    /// _history is the last acknowledged source snapshot; _weatherSequence counts snow
    /// reclassifications; _snowing starts from the baseline's retained snow flag.
    /// </summary>
    private PlayerExposureSnapshot _history;private ResolvedOverride[] _overrides;private PlayerExposureGraph _graph;private ulong _weatherSequence;private bool _snowing;
    /// <summary>
    /// The snow candidate is computed at most once per frame, and -1 means none yet; _known maps
    /// each source identity to its last description so Resolve can reject reused identities.
    /// </summary>
    private bool _snowCandidate;private int _snowCandidateFrame=-1;private readonly Dictionary<ulong,PlayerExposureOverride> _known=new();
/// <summary>
/// True only when all three references match and the carrier's restored survival is still the
/// snapshot captured at construction.
/// </summary>
internal bool MatchesReaderBinding(PlayerBridge bridge,PlayerCarrier carrier,PlayerSurvivalEnvironmentClimate climate)=>ReferenceEquals(_bridge,bridge)&&ReferenceEquals(_carrier,carrier)&&ReferenceEquals(_climate,climate)&&ReferenceEquals(_survival,carrier.RestoredSurvival);
    /// <summary>
    /// If another instance already owns this collider pointer, TryAdd fails and the throw leaves
    /// _spatialRegistered false, so RetireSpatial will not remove the other owner's entry.
    /// </summary>
    private void RegisterSpatial(){_colliderPointer=_carrier.PrimaryCollider.Pointer;_colliderId=_carrier.PrimaryCollider.GetInstanceID();if(!SpatialOwners.TryAdd(_colliderPointer,this))throw new InvalidOperationException("The exact actor collider already owns an exposure continuation.");_spatialRegistered=true;}
    /// <summary>
    /// The collider must match by wrapper, native pointer, instance id and attached rigidbody,
    /// after the general binding check.
    /// </summary>
    private void RequireCollider(Collider collider){RequireCurrent();if(!PlayerSurvivalEnvironmentExposure.Same(collider,_carrier.PrimaryCollider)||collider.Pointer!=_colliderPointer||collider.GetInstanceID()!=_colliderId||!PlayerSurvivalEnvironmentExposure.Same(collider.attachedRigidbody,_carrier.Body))throw new InvalidOperationException("Exposure callback is not from the exact registered actor body/collider.");}
    /// <summary>
    /// Filters the graph does not track return true so the host handles them; tracked ones always
    /// return false, even after failure. The method name maps OnTriggerExit to 1, OnTriggerStay to
    /// 2 and any other name, such as OnTriggerEnter, to 0.
    /// </summary>
    internal bool FilterContact(FilterTriggerCollider filter,Collider? collider,string method){if(filter==null||!_graph.HasFilter(filter.Pointer))return true;try{if(IsDisposed||FailureReason!=null)return false;RequireCollider(collider!);_graph.FilterContact(filter,method=="OnTriggerExit"?1:method=="OnTriggerStay"?2:0);}catch(Exception ex){Fail(ex.Message);}return false;}
    /// <summary>
    /// Errors from the collider check or the graph are latched via Fail rather than thrown back to
    /// the trigger.
    /// </summary>
    internal void AreaContact(LocalPlayerAreaMaskTrigger trigger,Collider? collider,bool enter){if(IsDisposed||FailureReason!=null)return;try{RequireCollider(collider!);_graph.AreaContact(trigger,enter);}catch(Exception ex){Fail(ex.Message);}}
    /// <summary>
    /// Same convention as FilterContact, applied to trigger proxies the graph tracks.
    /// </summary>
    internal bool ProxyContact(TriggerProxy proxy,Collider? collider,string method){if(proxy==null||!_graph.HasProxy(proxy.Pointer))return true;try{if(IsDisposed||FailureReason!=null)return false;RequireCollider(collider!);_graph.ProxyContact(proxy,method=="OnTriggerExit"?1:method=="OnTriggerStay"?2:0);}catch(Exception ex){Fail(ex.Message);}return false;}
    internal void ExtentContact(CaveSystem cave,Collider? collider,TriggerProxy extent,bool exit){if(IsDisposed||FailureReason!=null)return;try{RequireCollider(collider!);_graph.ExtentContact(cave,extent,exit);}catch(Exception ex){Fail(ex.Message);}}
    /// <summary>
    /// A direction trigger takes precedence; the cave is used only when direction is null, and with
    /// both null only the binding is checked.
    /// </summary>
    internal void SpatialLate(DirectionalTrigger? direction,CaveSystem? cave){if(IsDisposed||FailureReason!=null)return;try{RequireCurrent();if(direction!=null)_graph.DirectionLate(direction);else if(cave!=null)_graph.CaveLate(cave);}catch(Exception ex){Fail(ex.Message);}}
    private void RetireSpatial(){if(_spatialRegistered)SpatialOwners.TryRemove(_colliderPointer,out _);_spatialRegistered=false;}
    /// <summary>
    /// History and snow start from the restored survival's exposure baseline; the graph and
    /// overrides are filled later by TryPrepare.
    /// </summary>
    private PlayerSurvivalEnvironmentExposureServer(PlayerBridge bridge,PlayerCarrier carrier,PlayerSurvivalEnvironmentClimate climate,PlayerStats stats){_bridge=bridge;_carrier=carrier;_climate=climate;_stats=stats;_statsPointer=stats.Pointer;_statsId=stats.GetInstanceID();_entityId=carrier.Entity.GetInstanceID();_survival=carrier.RestoredSurvival;_history=_survival.ExposureBaseline;_snowing=_history.Snowing;}
    /// <summary>
    /// Refuses unless the carrier is on a live server bridge, gameplay and physics are inactive,
    /// survival is restored with a baseline, and the call is outside a fixed step. A carrier
    /// present in Prepared was already prepared once and is refused even after disposal. Overrides
    /// are resolved and remembered before the graph is built, and the stats pointer must be
    /// unowned.
    /// </summary>
    internal static bool TryPrepare(PlayerBridge bridge,PlayerCarrier carrier,PlayerSurvivalEnvironmentClimate climate,HarmonySupportSnapshot support,out PlayerSurvivalEnvironmentExposureServer? owner,out string detail)
    {owner=null;detail="Exposure requires the exact held server carrier and its authenticated source exposure baseline.";if(bridge==null||carrier==null||climate==null||bridge.IsDisposed||!bridge.IsServer||bridge.IsGameplayActive||carrier.IsDisposed||carrier.IsPhysicsActive||!carrier.IsSurvivalRestored||carrier.RestoredSurvival?.ExposureBaseline==null||Time.inFixedTimeStep)return false;PlayerSurvivalEnvironmentExposureServer? result=null;try{if(Prepared.TryGetValue(carrier,out _)){detail="A retired exposure owner cannot restart this carrier from its old baseline.";return false;}if(!carrier.TryReadRestoredServerStats(out var stats)||!PlayerSurvivalEnvironmentExposure.EnsureExposureHooks(support,out detail))return false;result=new(bridge,carrier,climate,stats);result.RequireCurrent();result._overrides=result.Resolve(result._history);result.Remember(result._history);var weatherOverrides=new List<WeatherSystemWetnessOverride>(result._overrides.Length);foreach(var resolved in result._overrides)weatherOverrides.Add(resolved.Value);result._graph=PlayerExposureGraph.Create(carrier.PrimaryCollider,weatherOverrides,result._history.CopyGraph(),out var normalized);if(!Owners.TryAdd(result._statsPointer,result))throw new InvalidOperationException("The exact stat receiver already owns exposure history.");
    // _registered is set right after the Owners insert so Dispose removes it if RegisterSpatial
    // throws; the catch disposes the partial instance. Prepared is written only on success, so a
    // failed attempt can be retried, and Dispose is hooked to the bridge's Retired event.
    result._registered=true;result.RegisterSpatial();Prepared.Add(carrier,result._survival);bridge.Retired+=result.Dispose;owner=result;detail="Exact source graph mapped to loaded server definitions; actor collider history, cave state and retained snow imported.";return true;}
    catch(Exception ex){result?.Dispose();detail="Server exposure preparation refused: "+ex.Message;return false;}}
    /// <summary>
    /// A repeat of the current sequence succeeds only if it is the identical observation. Otherwise
    /// the capture and source network ids must match, the sequence must be exactly one higher, the
    /// source frame must not go back, and the override count and graph bytes must be unchanged.
    /// Example: with history at 7, 8 may fold, 9 and 6 are refused, and 7 passes only as an exact
    /// duplicate. ulong.MaxValue is refused before the +1 can wrap.
    /// </summary>
    internal bool TryFoldSourceObservation(PlayerExposureSnapshot? next,out string detail)
    {detail="Exposure observations require the same capture and the next exact source sequence.";if(next==null||IsDisposed||FailureReason!=null||Environment.CurrentManagedThreadId!=_thread)return false;try{RequireCurrent();if(next.Sequence==_history.Sequence)
    {var same=_history.SameObservation(next);if(same)detail="Exact exposure observation already folded; duplicate acknowledgement may be resent.";return same;}if(next.CaptureId!=_history.CaptureId||next.SourceNetworkId!=_history.SourceNetworkId||_history.Sequence==ulong.MaxValue||next.Sequence!=_history.Sequence+1||next.SourceFrame<_history.SourceFrame||next.OverrideCount!=_history.OverrideCount||!next.CopyGraph().AsSpan().SequenceEqual(_history.CopyGraph()))return false;
    // Each override must equal the stored one at the same index; any difference is refused.
    for(var i=0;i<next.OverrideCount;i++)if(next.OverrideAt(i)!=_history.OverrideAt(i))
        {detail="Client activation observations cannot replace server collider-qualified exposure history.";return false;}
    // Only _history advances; the graph, resolved overrides and snow state stay untouched.
    // Exceptions here are reported through detail but not latched via Fail.
    _history=next;detail="Source observation acknowledged without replacing server actor activation or climate.";return true;
    }catch(Exception ex){detail="Exposure observation refused: "+ex.Message;return false;}}
    /// <summary>
    /// Delegates to TryReadExposure with no extra checks.
    /// </summary>
    internal bool TryRead(out PlayerExposureReading reading,out string detail)=>TryReadExposure(out reading,out detail);
    /// <summary>
    /// Refused on a foreign thread or inside a fixed step; any exception inside latches
    /// FailureReason.
    /// </summary>
    internal bool TryReadLocation(out PlayerExposureLocation location,out string detail)
    {location=default;detail=FailureReason??"Actor location history is unavailable.";if(IsDisposed||FailureReason!=null||Environment.CurrentManagedThreadId!=_thread||Time.inFixedTimeStep)return false;try
    {
        RequireCurrent();_graph.RequireCurrent();var position=_carrier.Entity.transform.position;if(!float.IsFinite(position.x)||!float.IsFinite(position.y)||!float.IsFinite(position.z))throw new InvalidOperationException("Nonfinite actor location.");
        // The location is stamped with the current frame and the graph revision so consumers can
        // order readings.
        location=new(Time.frameCount,position,_graph.AreaMask,_graph.InCaves,_graph.InDeepCaves,_graph.Revision);detail="Exact actor location and native cave/area history read without host substitution.";return true;
    }
    catch(Exception ex){Fail(ex.Message);detail=FailureReason;return false;}
    }
    internal bool TryReadExposure(out PlayerExposureReading reading,out string detail)
    {
        reading=default;detail=FailureReason??"Actor exposure is unavailable.";if(IsDisposed||FailureReason!=null||Environment.CurrentManagedThreadId!=_thread||Time.inFixedTimeStep)return false;try
        {
        // Climate wetness and rain intensity are the defaults; when the graph selects a live
        // override, its wetness and rain replace both values.
        RequireCurrent();var climate=_climate.Capture();var wetness=climate.Wetness;var rain=PlayerSurvivalEnvironmentExposure.ReadRainIntensity(_climate.Weather);var selected=_graph.Selected();if(PlayerSurvivalEnvironmentExposure.Alive(selected)){wetness=selected._wetnessOverride;rain=selected._rainOverride;}var position=_carrier.Entity.transform.position;if(!float.IsFinite(position.x)||!float.IsFinite(position.y)||!float.IsFinite(position.z)||!float.IsFinite(wetness)||!float.IsFinite(rain))throw new InvalidOperationException("Nonfinite actor exposure reading.");
        // The reading carries both the source sequence and the weather sequence, so a consumer can
        // tell which observation and snow step it reflects.
        reading=new(_history.Sequence,_weatherSequence,wetness,rain,climate.CloudState==3,_snowing,Time.frameCount,position,_graph.AreaMask,_graph.InCaves,_graph.InDeepCaves,_graph.Revision);
        detail="Actor native graph exposure and cave history read against server climate; no host location or stat writes.";return true;
        }
        catch(Exception ex){Fail(ex.Message);detail=FailureReason;return false;}
    }
    /// <summary>
    /// Ignores other weather objects. The first call in a frame classifies snow at the actor's
    /// height and cave state and bumps _weatherSequence; later calls that frame reuse the
    /// candidate. Example: two calls in frame 100, the first with applyToRetainedSnow false and the
    /// second true, raise the sequence once and set _snowing on the second. The checked increment
    /// throws on overflow, latching failure.
    /// </summary>
    internal void ObserveSnowClassification(nint weather,bool applyToRetainedSnow)
    {if(IsDisposed||FailureReason!=null||weather!=_climate.Weather.Pointer)return;try{RequireCurrent();if(_snowCandidateFrame==Time.frameCount){if(applyToRetainedSnow)_snowing=_snowCandidate;return;}var climate=_climate.Capture();var position=_carrier.Entity.transform.position;if(!float.IsFinite(position.x)||!float.IsFinite(position.y)||!float.IsFinite(position.z))throw new InvalidOperationException("Actor precipitation position is nonfinite.");_graph.RequireCurrent();_snowCandidate=_climate.WouldSnowAt(position.y,_graph.InCaves,climate);_snowCandidateFrame=Time.frameCount;_weatherSequence=checked(_weatherSequence+1);if(applyToRetainedSnow)_snowing=_snowCandidate;}catch(Exception ex){Fail(ex.Message);}}
    /// <summary>
    /// Stores the matched object with its instance id and scene handle as seen at resolution.
    /// </summary>
    private readonly record struct ResolvedOverride(WeatherSystemWetnessOverride Value,int InstanceId,int Scene);
    /// <summary>
    /// An empty override list returns without scanning. Each stored override must match exactly one
    /// live object in a loaded scene with the same path, hierarchy and component index, and that
    /// object's full description must equal the stored one.
    /// </summary>
    private ResolvedOverride[] Resolve(PlayerExposureSnapshot snapshot)
    {var result=new ResolvedOverride[snapshot.OverrideCount];if(result.Length==0)return result;var all=Resources.FindObjectsOfTypeAll<WeatherSystemWetnessOverride>();for(var i=0;i<result.Length;i++)
    {var stored=snapshot.OverrideAt(i);if(_known.TryGetValue(stored.Identity,out var old)&&(old.ScenePath!=stored.ScenePath||old.Hierarchy!=stored.Hierarchy||old.ComponentIndex!=stored.ComponentIndex))throw new InvalidOperationException("A source override identity was reused for a different object.");
    // A second candidate or a differing description throws, as does two identities resolving to
    // the same native pointer.
    foreach(var candidate in all){if(!PlayerSurvivalEnvironmentExposure.Alive(candidate))continue;var scene=candidate.gameObject.scene;if(!scene.IsValid()||!scene.isLoaded||scene.path!=stored.ScenePath)continue;var actual=PlayerSurvivalEnvironmentExposure.Describe(candidate,stored.Identity);if(actual.Hierarchy!=stored.Hierarchy||actual.ComponentIndex!=stored.ComponentIndex)continue;if(result[i].Value!=null||actual!=stored)throw new InvalidOperationException("Override scene identity is ambiguous or its server definition differs.");result[i]=new(candidate,candidate.GetInstanceID(),scene.handle);}if(result[i].Value==null)throw new InvalidOperationException("The captured override has no matching loaded server object.");for(var j=0;j<i;j++)if(result[j].Value!.Pointer==result[i].Value!.Pointer)throw new InvalidOperationException("Multiple source identities resolved to one override.");}
    return result;}
    /// <summary>
    /// Records every identity so later Resolve calls can detect one being reused for a different
    /// object; a repeated identity keeps the last description.
    /// </summary>
    private void Remember(PlayerExposureSnapshot snapshot){for(var i=0;i<snapshot.OverrideCount;i++){var item=snapshot.OverrideAt(i);_known[item.Identity]=item;}}
    /// <summary>
    /// Throws if the bridge, carrier, restored survival, current target entity or stats object
    /// changed in any way, then defers to the climate's own check.
    /// </summary>
    private void RequireCurrent(){if(IsDisposed||Environment.CurrentManagedThreadId!=_thread||_bridge.IsDisposed||!_bridge.IsServer||_carrier.IsDisposed||!_carrier.IsSurvivalRestored||!ReferenceEquals(_carrier.RestoredSurvival,_survival)||!_bridge.TryReadCurrentTarget(out var entity)||!PlayerSurvivalEnvironmentExposure.Same(entity,_carrier.Entity)||entity.GetInstanceID()!=_entityId||!_carrier.TryReadRestoredServerStats(out var stats)||!PlayerSurvivalEnvironmentExposure.Same(stats,_stats)||stats.GetInstanceID()!=_statsId)throw new InvalidOperationException("Exact server exposure actor binding changed.");_climate.RequireCurrent();}
    /// <summary>
    /// Only the first failure reason is kept.
    /// </summary>
    internal void Fail(string detail){FailureReason??=detail;}
    /// <summary>
    /// Only verifies the binding; a mismatch latches failure.
    /// </summary>
    internal void ObserveHeldWetness(){try{RequireCurrent();}catch(Exception ex){Fail(ex.Message);}}
    /// <summary>
    /// Any direct snow set on the bound weather object latches failure; _snowing is not changed.
    /// </summary>
    internal void ObserveDirectSnowSet(nint weather){if(!IsDisposed&&weather==_climate.Weather.Pointer)Fail("A direct shared snow setter requires an actor-qualified transition; host value was not adopted.");}
    /// <summary>
    /// Throws off the creating thread and is idempotent. It removes both map entries but leaves
    /// Prepared, so the carrier cannot be prepared again.
    /// </summary>
    public void Dispose(){if(Environment.CurrentManagedThreadId!=_thread)throw new InvalidOperationException("Retire exposure on its game thread.");if(IsDisposed)return;IsDisposed=true;_bridge.Retired-=Dispose;RetireSpatial();if(_registered)Owners.TryRemove(_statsPointer,out _);_registered=false;}
    /// <summary>
    /// Owners is keyed by stats pointer and SpatialOwners by collider pointer; Prepared holds
    /// carriers weakly, so it does not keep them alive.
    /// </summary>
    internal static readonly ConcurrentDictionary<nint,PlayerSurvivalEnvironmentExposureServer> Owners=new();internal static readonly ConcurrentDictionary<nint,PlayerSurvivalEnvironmentExposureServer> SpatialOwners=new();private static readonly ConditionalWeakTable<PlayerCarrier,PlayerSurvivalSnapshot> Prepared=new();
}
