using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Dortelio.Loader;
namespace Dortelio.Sons;
// One actor-owned temperature-volume history. It starts from the authenticated source baseline and then follows only the exact receiver on the held server carrier. No source values touch host globals.
internal sealed class PlayerSurvivalEnvironmentTemperature : IDisposable
{
    private readonly int _thread=Environment.CurrentManagedThreadId;private readonly PlayerBridge _bridge;private readonly PlayerCarrier _carrier;private readonly PlayerSurvivalSnapshot _survival;private readonly int _entityId;
    private PlayerTemperatureReceiver _receiver;private nint _receiverPointer;private History _history;internal bool IsDisposed{get;private set;}internal string FailureReason{get;private set;}
    /// <summary>
    /// Inside is whether the actor is within a temperature volume, and Temperature that volume's
    /// temperature in Celsius as the volume last reported it.
    /// </summary>
    internal readonly record struct History(bool Inside,float Temperature);
    internal bool MatchesReaderBinding(PlayerBridge bridge,PlayerCarrier carrier)=>ReferenceEquals(_bridge,bridge)&&ReferenceEquals(_carrier,carrier)&&ReferenceEquals(_survival,carrier.RestoredSurvival);
    private PlayerSurvivalEnvironmentTemperature(PlayerBridge bridge,PlayerCarrier carrier){_bridge=bridge;_carrier=carrier;_survival=carrier.RestoredSurvival;_entityId=carrier.Entity.GetInstanceID();_history=new(_survival.TemperatureVolumeBaselineInside,_survival.ReadScalar(PlayerSurvivalScalar.TemperatureVolumeTemperature));}
    /// <summary>
    /// The receiver is added to the held actor's own object, so the native temperature volumes
    /// report to it exactly as they report to that object. Prepared keeps the carrier, so a retired
    /// history can never restart it from its old baseline.
    /// </summary>
    internal static bool TryPrepare(PlayerBridge bridge,PlayerCarrier carrier,HarmonySupportSnapshot support,out PlayerSurvivalEnvironmentTemperature? owner,out string detail)
    {owner=null;detail="Temperature requires the exact held server carrier and its authenticated source temperature baseline.";if(bridge==null||carrier==null||bridge.IsDisposed||!bridge.IsServer||bridge.IsGameplayActive||carrier.IsDisposed||carrier.IsPhysicsActive||!carrier.IsSurvivalRestored||carrier.RestoredSurvival==null||Time.inFixedTimeStep)return false;PlayerSurvivalEnvironmentTemperature? result=null;try{if(Prepared.TryGetValue(carrier,out _)){detail="A retired temperature owner cannot restart this carrier from its old baseline.";return false;}result=new(bridge,carrier);if(!float.IsFinite(result._history.Temperature))throw new InvalidOperationException("The source temperature baseline is nonfinite.");
    if(!ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(PlayerTemperatureReceiver)))ClassInjector.RegisterTypeInIl2Cpp<PlayerTemperatureReceiver>();result._receiver=carrier.Entity.gameObject.AddComponent<PlayerTemperatureReceiver>();if(result._receiver==null||result._receiver.WasCollected)throw new InvalidOperationException("The actor's temperature receiver could not be created.");result._receiverPointer=result._receiver.Pointer;result._receiver.Bind(result);result.RequireCurrent();
    Prepared.Add(carrier,result._survival);bridge.Retired+=result.Dispose;owner=result;detail="Source temperature-volume baseline imported; the actor's own receiver follows native volume callbacks.";return true;}
    catch(Exception ex){result?.Dispose();detail="Server temperature preparation refused: "+ex.Message;return false;}}
    internal bool TryRead(out History history,out string detail)
    {history=default;detail=FailureReason??"Actor temperature history is unavailable.";if(IsDisposed||FailureReason!=null||Environment.CurrentManagedThreadId!=_thread||Time.inFixedTimeStep)return false;try{RequireCurrent();history=_history;detail="Actor temperature-volume history read without host substitution.";return true;}
    catch(Exception ex){Fail(ex.Message);detail=FailureReason;return false;}}
    /// <summary>
    /// A callback from any receiver but the bound one, or with a nonfinite temperature, poisons the
    /// owner and is not adopted.
    /// </summary>
    internal void Receive(nint receiver,bool inside,float temperatureCelsius){if(IsDisposed||FailureReason!=null)return;try{RequireCurrent();if(receiver!=_receiverPointer)throw new InvalidOperationException("Temperature callback is not from the exact bound actor receiver.");if(!float.IsFinite(temperatureCelsius))throw new InvalidOperationException("Nonfinite temperature-volume callback.");_history=new(inside,temperatureCelsius);}catch(Exception ex){Fail(ex.Message);}}
    internal void ReceiverDestroyed(){if(!IsDisposed)Fail("The actor's temperature receiver was destroyed.");}
    private void RequireCurrent(){if(IsDisposed||Environment.CurrentManagedThreadId!=_thread||_bridge.IsDisposed||!_bridge.IsServer||_carrier.IsDisposed||!_carrier.IsSurvivalRestored||!ReferenceEquals(_carrier.RestoredSurvival,_survival)||!_bridge.TryReadCurrentTarget(out var entity)||!PlayerSurvivalEnvironmentExposure.Same(entity,_carrier.Entity)||entity.GetInstanceID()!=_entityId||_receiver==null||_receiver.WasCollected||_receiver.Pointer!=_receiverPointer||!_receiver.IsBoundTo(this))throw new InvalidOperationException("Exact server temperature actor binding changed.");}
    /// <summary>
    /// Only the first failure is kept. Once it is set, every reader and callback refuses to act.
    /// </summary>
    internal void Fail(string detail){FailureReason??=detail;}
    /// <summary>
    /// Dispose must run on the creation thread and is idempotent. The receiver is unbound, which
    /// retires it for good, and then destroyed.
    /// </summary>
    public void Dispose(){if(Environment.CurrentManagedThreadId!=_thread)throw new InvalidOperationException("Retire temperature on its game thread.");if(IsDisposed)return;IsDisposed=true;_bridge.Retired-=Dispose;var receiver=_receiver;_receiver=null;if(receiver!=null&&!receiver.WasCollected){receiver.Unbind(this);UnityEngine.Object.Destroy(receiver);}}
    private static readonly ConditionalWeakTable<PlayerCarrier,PlayerSurvivalSnapshot> Prepared=new();
}
