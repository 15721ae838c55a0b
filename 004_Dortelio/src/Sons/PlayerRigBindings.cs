/*
 * Records the local player's retained rig and the caches that point at its original locally owned
 * Bolt player entity, then later rewrites those caches to a replacement entity that the server
 * owns and this client controls. TryCapture runs while the original is attached and owned, and
 * verifies everything it read a second time before returning. TryRebind then runs on the same
 * thread after the original has detached. It rechecks the connection, the retirement, the
 * replacement and the cache population, writes behaviour, stats, voice and LocalPlayer caches in
 * that order, and reads everything back. A thread-static busy flag blocks nesting, and nothing is
 * rolled back: Rejected means no write happened, Unconfirmed means writes were attempted, Applied
 * means readback matched.
 */
namespace Dortelio.Sons;

using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class PlayerRigBindings{
   /// <summary>
   /// Per-thread flags: a nested capture or rebind on the same thread sets _reentered, which the
   /// outer call checks after its reads or writes so that the outer call fails too.
   /// </summary>
   [ThreadStatic] static bool _busy,_reentered;
   readonly BoltEntity _original;
   readonly Bolt.Entity _attachment;
   readonly IPlayerState _state;
   readonly Bolt.UniqueId _serializer;
   readonly BoltConnection _server;
   readonly UdpKit.UdpConnection _transport;
   readonly UdpKit.UdpSocket _socket;
   /// <summary>
   /// Connection id read at construction; MatchesRun requires both the server connection and its
   /// UDP connection to still carry it.
   /// </summary>
   readonly uint _connectionId;
   /// <summary>
   /// Thread that built the capture; TryRebind rejects calls from any other managed thread.
   /// </summary>
   readonly int _thread=Environment.CurrentManagedThreadId;
   /// <summary>
   /// Rig slots filled by CaptureRig; MatchesCaches requires each slot to still resolve to the same
   /// object under the same parent.
   /// </summary>
   readonly List<ObjectSlot>_rig=new();
   readonly List<BehaviourCache>_behaviours=new();
   readonly List<StatsCache>_stats=new();
   readonly List<VoiceCaches>_voices=new();
   /// <summary>
   /// Set once a TryRebind passes its thread, role and reentry checks, so even a rejected rebind
   /// consumes the capture.
   /// </summary>
   bool _used;
   public GameObject Root{get;}
   public BoltEntity OriginalEntity=>_original;
   public ulong OriginalNetworkId{get;}
   public int CapturedEntityCacheCount=>_behaviours.Count;
   public int CapturedStatsCount=>_stats.Count;
   /// <summary>
   /// Number of distinct live voice buffers claimed across all captured voice tables, counted by
   /// native pointer.
   /// </summary>
   public int CapturedVoiceBufferCount{get;private set;}
   /// <summary>
   /// Assigned only on the capture path that reaches the final verification.
   /// </summary>
   public IReadOnlyList<string>MigrationBlockers{get;private set;}
   /// <summary>
   /// If there is no server connection, the transport and socket are null and the id is 0;
   /// MatchesRun then fails on Live, so MatchesOriginal rejects the capture.
   /// </summary>
   PlayerRigBindings(BoltEntity original){
      _original=original;_attachment=original._entity;_state=original.GetState<IPlayerState>();
      _serializer=original.serializerGuid;OriginalNetworkId=original.networkId.PackedValue;
      Root=TheForest.Utils.LocalPlayer.GameObject;_server=BoltNetwork.server;_transport=_server?._udp;
      _socket=_transport?.Socket;_connectionId=_server?.ConnectionId??0;}
   public static bool TryCapture(BoltEntity original,out PlayerRigBindings bindings,out string detail){
      bindings=null;detail="Retained-rig capture requires the initialized player-role game thread.";
      if(!PlayerRoles.IsAvailable)return false;
      // A nested call fails here and also marks _reentered, so the outer capture fails at its
      // final check.
      if(_busy){_reentered=true;detail="Rig capture/rebind cannot re-enter.";return false;}
      _busy=true;_reentered=false;
      try{
         // The entity must be the exact LocalPlayer entity on the LocalPlayer GameObject, and must
         // be an attached, owned PlayerNetwork.
         if(!Alive(original)||!original.isAttached||!original.isOwner||
            original.prefabId!=BoltPrefabs.PlayerNetwork||!Same(TheForest.Utils.LocalPlayer.Entity,original)||
            !Same(original.gameObject,TheForest.Utils.LocalPlayer.GameObject)){
            detail="The exact attached, locally owned LocalPlayer PlayerNetwork root is required.";return false;}
         var b=new PlayerRigBindings(original);
         // Identity and connection are verified before CaptureRig, whose slot constructors throw
         // (and land in the catch) when an object is missing.
         if(!b.MatchesOriginal()){detail="Original player attachment/state or server connection is inconsistent.";return false;}
         b.CaptureRig();
         var migration=false;
         // FindObjectsOfTypeAll also returns inactive objects. A behaviour with a null _entity is
         // still captured when its nearest parent BoltEntity, inactive parents included, is the
         // original.
         Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Bolt.EntityBehaviour>behaviours=Resources.FindObjectsOfTypeAll<Bolt.EntityBehaviour>();
         foreach(var component in behaviours)
            if(Alive(component)){
               var entity=component._entity;
               if(Same(entity,original)||(entity==null&&Same(component.GetComponentInParent<BoltEntity>(true),original))){
                  b._behaviours.Add(new BehaviourCache(component,entity));
                  // A captured mecanim replicator only adds an extra blocker message; it does not
                  // stop the capture.
                  if(component.TryCast<CoopMecanimReplicator>()!=null)migration=true;}
            }
         Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<PlayerStats>stats=Resources.FindObjectsOfTypeAll<PlayerStats>();
         var selected=false;
         foreach(var component in stats)
            if(Alive(component)){
               // A stats component is selected if it is LocalPlayer.Stats, caches the original
               // entity, or caches the original state. All others are skipped.
               if(!Same(component,TheForest.Utils.LocalPlayer.Stats)&&!Same(component._playerEntityCache,original)&&
                  !Same(component._playerStateCache,b._state))continue;
               var entity=component._playerEntityCache;
               var state=component._playerStateCache;
               // Null caches are accepted and recorded as null. For example, LocalPlayer.Stats
               // with a null entity cache is captured with Entity null, and a later rebind
               // overwrites that null.
               if((entity!=null&&!Same(entity,original))||(state!=null&&!Same(state,b._state))){
                  detail="A selected PlayerStats cache already refers to a different player.";return false;}
               b._stats.Add(new StatsCache(component,entity,state));
               if(Same(component,TheForest.Utils.LocalPlayer.Stats))selected=true;}
         // Maps a buffer's native pointer to its claim, so one buffer shared by two owners, or
         // claimed with different removal flags, is caught.
         var voiceClaims=new Dictionary<nint,VoiceClaim>();
         Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<CoopSteamVoicePlayer>voices=
            Resources.FindObjectsOfTypeAll<CoopSteamVoicePlayer>();
         foreach(var component in voices)
            if(Alive(component)){
               // Every live voice player is captured, not only those holding the original id, so
               // that later table-count changes on any of them are detected.
               var voice=new VoiceCaches(component,b._state,b.OriginalNetworkId);
               if(!voice.TryClaimBuffers(voiceClaims)){
                  detail="A captured voice buffer has conflicting ownership or retirement aliases.";return false;}
               b._voices.Add(voice);}
         b.CapturedVoiceBufferCount=voiceClaims.Count;
         // At least one behaviour and the local stats component are required.
         if(b._behaviours.Count==0||!selected){detail="The original rig has no captured behaviour or stats caches.";return false;}
         var blockers=new List<string>{
            "Detached subscriptions and callback registrations are not repaired; LocalAttached is never replayed.",
            "Cache repair does not provide authoritative locomotion, input/state publication, or migration enablement."};
         if(migration)blockers.Add("CoopMecanimReplicator.Detached cancels delayed sends through native StopAllCoroutines. The migration kernel verifies those callbacks complete; the adapter must still preserve animation state and restart publication after rebinding. This cache helper does neither.");
         b.MigrationBlockers=blockers.AsReadOnly();
         // Second full verification against the live objects. Together with the reentry flag, it
         // rejects captures whose inputs changed during the scans above.
         if(!b.MatchesOriginal()||!b.MatchesCaches(false,null,null,out detail)||_reentered){
            detail="Capture changed while reading: "+detail;return false;}
         bindings=b;detail="Captured exact retained-rig identities and cache expectations; migration blockers remain unresolved.";
         return true;
      }catch(Exception ex){detail="Rig capture rejected ("+ex.GetType().Name+").";return false;}
      finally{_busy=false;}
   }
   /// <summary>
   /// Rebinds captured caches to the replacement entity. It expects the original to be detached and
   /// expectedNewNetworkId to be the replacement's packed id.
   /// </summary>
   public BoltMigrationMutationResult TryRebind(BoltEntity replacement,ulong expectedNewNetworkId,out string detail){
      detail="Rig rebind requires its captured player-role game thread.";
      if(Environment.CurrentManagedThreadId!=_thread||!PlayerRoles.IsAvailable)return BoltMigrationMutationResult.Rejected;
      if(_busy){_reentered=true;detail="Rig capture/rebind cannot re-enter.";return BoltMigrationMutationResult.Rejected;}
      if(_used){detail="This cache capture has already been consumed; do not replay it.";return BoltMigrationMutationResult.Rejected;}
      _used=true;_busy=true;_reentered=false;
      // Becomes true immediately before the first write and decides whether an exception yields
      // Unconfirmed or Rejected.
      var attempted=false;
      try{
         if(!MatchesRetired()||!MatchesReplacement(replacement,expectedNewNetworkId,out var state)){
            detail="Original is not detached, or replacement is not the exact controlled server PlayerNetwork.";
            return BoltMigrationMutationResult.Rejected;}
         // Looks for uncaptured owners that now reference the old entity or state; any such owner
         // aborts before writing.
         if(!MatchesCachePopulation(out detail))return BoltMigrationMutationResult.Rejected;
         // Pre-write check with retired true: voice entries removed on detach must already be
         // gone, and all other caches must still hold their captured values.
         if(!MatchesCaches(false,replacement,state,out detail,true)||_reentered)return BoltMigrationMutationResult.Rejected;
         // Recheck after rediscovery/readback.
         if(!MatchesRetired()||!MatchesReplacement(replacement,expectedNewNetworkId,out var current)||!Same(current,state)||
            _reentered){detail="Player lifetime/control changed during cache rediscovery.";return BoltMigrationMutationResult.Rejected;}
         // Each behaviour is rechecked immediately before its own write, so a change made between
         // items throws rather than being silently overwritten.
         foreach(var item in _behaviours){
            if(!item.Matches(item.Expected))throw new InvalidOperationException("Behaviour cache changed.");
            attempted=true;item.Component._entity=replacement;
            if(_reentered)throw new InvalidOperationException("Reentrant rebind.");}
         // The entity cache is written first; the state cache is re-read afterwards so that a
         // change caused by that write is detected before the state is written.
         foreach(var item in _stats){
            if(!item.Matches(item.Entity,item.State))throw new InvalidOperationException("Stats cache changed.");
            attempted=true;item.Component._playerEntityCache=replacement;
            if(!Same(item.Component._playerStateCache,item.State))throw new InvalidOperationException("Stats state changed.");
            item.Component._playerStateCache=state;}
         foreach(var item in _voices)item.Apply(state,ref attempted);
         // LocalPlayer globals are written last, after all component caches, and each one is
         // checked against the captured original just before it is replaced.
         if(!Same(TheForest.Utils.LocalPlayer.Entity,_original)||!Same(TheForest.Utils.LocalPlayer.State,_state))
            throw new InvalidOperationException("LocalPlayer globals changed.");
         attempted=true;TheForest.Utils.LocalPlayer.Entity=replacement;
         if(!Same(TheForest.Utils.LocalPlayer.State,_state))throw new InvalidOperationException("LocalPlayer state changed.");
         TheForest.Utils.LocalPlayer.State=state;
         // Final readback with applied true: every cache must now hold the replacement entity and
         // state, and the retirement must still hold.
         if(_reentered||!MatchesRetired()||!MatchesReplacement(replacement,expectedNewNetworkId,out var wrote)||
            !Same(wrote,state)||!MatchesCaches(true,replacement,state,out detail,true)){
            detail="Cache writes were attempted but retained identities/readback could not be confirmed.";return BoltMigrationMutationResult.Unconfirmed;}
         detail="Captured caches rebound and exact rig identities retained. Subscriptions/coroutines and full migration remain unresolved.";
         return BoltMigrationMutationResult.Applied;
      }catch(Exception ex){
         // Any exception after the first write reports Unconfirmed, and earlier values are left as
         // they are.
         detail="Rig rebind "+(attempted?"unconfirmed after attempted writes":"rejected before writes")+
            " ("+ex.GetType().Name+"). Unexpected values were not rolled back.";
         return attempted?BoltMigrationMutationResult.Unconfirmed:BoltMigrationMutationResult.Rejected;}
      finally{_busy=false;}
   }
   /// <summary>
   /// Each slot reads its object immediately and throws if it is missing or destroyed, so one
   /// missing rig object aborts the whole capture.
   /// </summary>
   void CaptureRig(){
      _rig.Add(new("LocalPlayer instance",()=>TheForest.Utils.LocalPlayer._instance));
      _rig.Add(new("root",()=>TheForest.Utils.LocalPlayer.GameObject));
      _rig.Add(new("transform",()=>TheForest.Utils.LocalPlayer.Transform));
      _rig.Add(new("player base",()=>TheForest.Utils.LocalPlayer.PlayerBase));
      _rig.Add(new("camera",()=>TheForest.Utils.LocalPlayer.MainCam));
      _rig.Add(new("camera transform",()=>TheForest.Utils.LocalPlayer.MainCamTr));
      _rig.Add(new("inventory camera",()=>TheForest.Utils.LocalPlayer.InventoryCam));
      _rig.Add(new("first person controller",()=>TheForest.Utils.LocalPlayer.FpCharacter));
      _rig.Add(new("inventory",()=>TheForest.Utils.LocalPlayer.Inventory));
      _rig.Add(new("stats",()=>TheForest.Utils.LocalPlayer.Stats));
      _rig.Add(new("rigidbody",()=>TheForest.Utils.LocalPlayer.Rigidbody));
      // The controller rigidbody slot reads through this FpCharacter instance; a later swap of the
      // character itself is caught by the first person controller slot.
      var character=TheForest.Utils.LocalPlayer.FpCharacter;
      _rig.Add(new("controller rigidbody",()=>character._rigidbody));
      _rig.Add(new("animator",()=>TheForest.Utils.LocalPlayer.Animator));
      _rig.Add(new("animation control",()=>TheForest.Utils.LocalPlayer.AnimControl));
      _rig.Add(new("camera input rotator",()=>TheForest.Utils.LocalPlayer.CamRotator));
      _rig.Add(new("main input rotator",()=>TheForest.Utils.LocalPlayer.MainRotator));
      _rig.Add(new("script setup",()=>TheForest.Utils.LocalPlayer.ScriptSetup));
      _rig.Add(new("original Bolt component",()=>_original));
      // Requires the controller's rigidbody to be the same object as LocalPlayer.Rigidbody.
      if(!Same(character._rigidbody,TheForest.Utils.LocalPlayer.Rigidbody))throw new InvalidOperationException("Local body bindings disagree.");
   }
   /// <summary>
   /// True only while running as a client, not a server, with the captured server connection, UDP
   /// connection, user token and socket all still live, linked to each other, connected, and not
   /// shut down.
   /// </summary>
   bool MatchesRun()=>BoltNetwork.isRunning&&BoltNetwork.isClient&&!BoltNetwork.isServer&&Live(_server)&&Live(_transport)&&
      Live(_socket)&&Same(BoltNetwork.server,_server)&&_server.ConnectionId==_connectionId&&Same(_server._udp,_transport)&&
      _transport.ConnectionId==_connectionId&&_transport.State==UdpKit.UdpConnectionState.Connected&&
      Same(_transport.UserToken,_server)&&Same(_transport.Socket,_socket)&&Same(BoltCore._udpSocket,_socket)&&
      _socket.State!=UdpKit.UdpSocketState.Shutdown;
   /// <summary>
   /// The original must still be attached, owned, locally sourced and registered under its id in
   /// both the Bolt and core registries, and must hold the captured state. LocalPlayer must still
   /// point at the original and at the captured root.
   /// </summary>
   bool MatchesOriginal()=>MatchesRun()&&OriginalNetworkId!=0&&Alive(_original)&&_original.isAttached&&_original.isOwner&&
      _original.source==null&&Live(_attachment)&&_attachment.IsAttached&&_attachment.IsOwner&&_attachment.Source==null&&
      Same(_original._entity,_attachment)&&Same(_attachment.UnityObject,_original)&&
      _original.networkId.PackedValue==OriginalNetworkId&&_attachment.NetworkId.PackedValue==OriginalNetworkId&&
      _original.prefabId==BoltPrefabs.PlayerNetwork&&_original.serializerGuid==_serializer&&
      Same(BoltNetwork.FindEntity(new(OriginalNetworkId)),_original)&&Same(BoltCore.FindEntity(new(OriginalNetworkId)),_attachment)&&
      Live(_state)&&Same(_attachment.Serializer,_state)&&Same(_original.GetState<IPlayerState>(),_state)&&
      Same(TheForest.Utils.LocalPlayer.Entity,_original)&&Same(TheForest.Utils.LocalPlayer.State,_state)&&
      Same(TheForest.Utils.LocalPlayer.GameObject,Root)&&Same(_original.gameObject,Root);
   /// <summary>
   /// Detached means the wrapper survives on the same root with its inner entity cleared. The inner
   /// entity stays live but unattached under the old id, and neither registry finds that id.
   /// </summary>
   bool MatchesRetired()=>MatchesRun()&&Alive(_original)&&Same(_original.gameObject,Root)&&_original._entity==null&&
      !_original.isAttached&&Live(_attachment)&&!_attachment.IsAttached&&_attachment.NetworkId.PackedValue==OriginalNetworkId&&
      BoltCore.FindEntity(new(OriginalNetworkId))==null&&BoltNetwork.FindEntity(new(OriginalNetworkId))==null;
   /// <summary>
   /// The replacement must differ from the original in id, object and GameObject. It must be
   /// attached, not owned, under local control, sourced from the captured server, of the same
   /// prefab and serializer, and registered under id.
   /// </summary>
   bool MatchesReplacement(BoltEntity replacement,ulong id,out IPlayerState state){
      state=null;if(!MatchesRun()||id==0||id==OriginalNetworkId||!Alive(replacement)||Same(replacement,_original)||
         Same(replacement.gameObject,Root)||!replacement.isAttached||replacement.isOwner||!replacement.hasControl||
         replacement.prefabId!=BoltPrefabs.PlayerNetwork||replacement.serializerGuid!=_serializer||
         replacement.networkId.PackedValue!=id||!Same(replacement.source,_server)||
         !Same(BoltNetwork.FindEntity(new(id)),replacement))return false;
      var entity=replacement._entity;
      if(!Live(entity)||!entity.IsAttached||entity.IsOwner||!entity.HasControl||entity.NetworkId.PackedValue!=id||
         entity.PrefabId!=BoltPrefabs.PlayerNetwork||!Same(entity.UnityObject,replacement)||!Same(entity.Source,_server)||
         !Same(replacement.controller,entity.Controller)||!Same(BoltCore.FindEntity(new(id)),entity))return false;
      state=replacement.GetState<IPlayerState>();
      // A missing serializer makes Same return false here, because Live(state) has already
      // required a non-null state.
      var serializer=entity.Serializer?.TryCast<Bolt.NetworkState>();
      return Live(state)&&!Same(state,_state)&&Same(serializer,state)&&Same(serializer.Entity,entity);}
   /// <summary>
   /// Rescans all candidates and fails if an owner that was not captured now references the old
   /// entity, the old state or the old id.
   /// </summary>
   bool MatchesCachePopulation(out string detail){
      Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Bolt.EntityBehaviour>behaviours=
         Resources.FindObjectsOfTypeAll<Bolt.EntityBehaviour>();
      Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<PlayerStats>stats=
         Resources.FindObjectsOfTypeAll<PlayerStats>();
      Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<CoopSteamVoicePlayer>voices=
         Resources.FindObjectsOfTypeAll<CoopSteamVoicePlayer>();
      // Live on the returned arrays fails when the rediscovery call returned nothing usable.
      if(!Live(behaviours)||!Live(stats)||!Live(voices)){detail="Retained player cache rediscovery is unavailable.";return false;}
      var known=new HashSet<nint>();
      foreach(var cache in _behaviours)known.Add(cache.Component.Pointer);
      foreach(var component in behaviours)
         if(Alive(component)&&!known.Contains(component.Pointer)&&
            (Same(component._entity,_original)||(component._entity is null&&Same(component.GetComponentInParent<BoltEntity>(true),_original)))){
            detail="An uncaptured behaviour acquired the retained player's old entity.";return false;}
      known.Clear();foreach(var cache in _stats)known.Add(cache.Component.Pointer);
      foreach(var component in stats)
         if(Alive(component)&&!known.Contains(component.Pointer)&&
            (Same(component,TheForest.Utils.LocalPlayer.Stats)||Same(component._playerEntityCache,_original)||
             Same(component._playerStateCache,_state))){
            detail="An uncaptured stats owner acquired the retained player's old entity/state.";return false;}
      // Voice owners are matched by owner pointer, not by buffer pointer.
      known.Clear();foreach(var voice in _voices)known.Add(voice.OwnerPointer);
      foreach(var component in voices)
         if(Alive(component)&&!known.Contains(component.Pointer)&&
            (HasOriginalVoiceReference(component._fmodSoundDictionary2D)||
             HasOriginalVoiceReference(component._fmodSoundDictionary3D))){
            detail="An uncaptured voice owner acquired the retained player's old identity.";return false;}
      detail="No uncaptured retained-player cache owner was found.";return true;}
   /// <summary>
   /// A null table counts as no reference. A collected table throws, which TryRebind reports as
   /// Rejected because no write has happened yet.
   /// </summary>
   bool HasOriginalVoiceReference(Il2CppSystem.Collections.Generic.Dictionary<ulong,FmodVoiceBuffer>table){
      if(table==null)return false;
      if(!Live(table))throw new InvalidOperationException("A voice table is unavailable.");
      var entries=table.GetEnumerator();
      while(entries.MoveNext()){
         var entry=entries.Current;
         if(entry.Key==OriginalNetworkId||Same(entry.Value?._PlayerState_k__BackingField,_state))return true;}
      return false;}
   /// <summary>
   /// applied selects between captured values and replacement values, and retired makes voice
   /// tables expect their detach removals.
   /// </summary>
   bool MatchesCaches(bool applied,BoltEntity replacement,IPlayerState state,out string detail,bool retired=false){
      foreach(var item in _rig)if(!item.Matches()){detail="Retained "+item.Name+" identity/parent changed.";return false;}
      if(!Same(TheForest.Utils.LocalPlayer.Entity,applied?replacement:_original)||
         !Same(TheForest.Utils.LocalPlayer.State,applied?state:_state)){
         detail="LocalPlayer entity/state changed unexpectedly.";return false;}
      foreach(var item in _behaviours)if(!item.Matches(applied?replacement:item.Expected)){
         detail="A captured behaviour identity/entity cache changed.";return false;}
      foreach(var item in _stats)if(!item.Matches(applied?replacement:item.Entity,applied?state:item.State)){
         detail="A captured stats identity/entity/state cache changed.";return false;}
      foreach(var item in _voices)if(!item.Matches(applied,retired,state)){
         detail="A captured voice owner, table membership or state cache changed.";return false;}
      detail="All captured cache expectations and retained rig identities match.";return true;}
   static bool Live(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase value)=>
      value!=null&&!value.WasCollected&&value.Pointer!=IntPtr.Zero;
   /// <summary>
   /// Adds Unity's object truth test, which is false for destroyed objects even when the wrapper is
   /// still live.
   /// </summary>
   static bool Alive(UnityEngine.Object value)=>Live(value)&&value;
   /// <summary>
   /// Null matches only null. Otherwise both wrappers must be live and wrap the same native
   /// pointer, so two managed wrappers of one object count as the same.
   /// </summary>
   static bool Same(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase left,
      Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase right)=>
      left==null?right==null:Live(left)&&Live(right)&&left.Pointer==right.Pointer;
   /// <summary>
   /// Snapshot of one rig object: its instance id, its owning GameObject, and that object's
   /// transform and parent.
   /// </summary>
   sealed class ObjectSlot{
      internal readonly string Name;
      readonly Func<UnityEngine.Object>_read;readonly UnityEngine.Object _value;readonly int _instanceId;
      readonly UnityEngine.GameObject _owner;readonly Transform _transform;readonly Transform _parent;
      internal ObjectSlot(string name,Func<UnityEngine.Object>read){Name=name;_read=read;_value=read();
         if(!Alive(_value))throw new InvalidOperationException("Missing retained "+name+".");
         // Only GameObjects and Components have an owner; any other object type leaves _owner null
         // and throws.
         _instanceId=_value.GetInstanceID();_owner=_value.TryCast<UnityEngine.GameObject>()??
            _value.TryCast<UnityEngine.Component>()?.gameObject;
         if(!Alive(_owner))throw new InvalidOperationException("Missing owner of "+name+".");
         _transform=_owner.transform;_parent=_transform.parent;}
      /// <summary>
      /// Also re-runs the reader, so the slot fails if the global or field now points at a
      /// different object.
      /// </summary>
      internal bool Matches()=>Alive(_value)&&_value.GetInstanceID()==_instanceId&&Same(_read(),_value)&&
         Alive(_owner)&&Alive(_transform)&&Same(_owner.transform,_transform)&&Same(_transform.parent,_parent)&&
         Same(_value.TryCast<UnityEngine.GameObject>()??_value.TryCast<UnityEngine.Component>()?.gameObject,_owner);
   }
   /// <summary>
   /// Expected is the entity the behaviour held at capture, which may be null when the behaviour
   /// was found through its parent.
   /// </summary>
   sealed class BehaviourCache{
      internal readonly Bolt.EntityBehaviour Component;internal readonly BoltEntity Expected;
      readonly ObjectSlot _life;
      internal BehaviourCache(Bolt.EntityBehaviour component,BoltEntity expected){Component=component;
         Expected=expected;_life=new("behaviour",()=>component);}
      internal bool Matches(BoltEntity expected)=>_life.Matches()&&Same(Component._entity,expected);
   }
   /// <summary>
   /// Entity and State are the caches found at capture and may be null.
   /// </summary>
   sealed class StatsCache{
      internal readonly PlayerStats Component;internal readonly BoltEntity Entity;
      internal readonly IPlayerState State;readonly ObjectSlot _life;
      internal StatsCache(PlayerStats component,BoltEntity entity,IPlayerState state){Component=component;
         Entity=entity;State=state;_life=new("stats",()=>component);}
      internal bool Matches(BoltEntity entity,IPlayerState state)=>_life.Matches()&&
         Same(Component._playerEntityCache,entity)&&Same(Component._playerStateCache,state);
   }
   /// <summary>
   /// _singleton records whether this owner was the static instance at capture; Matches requires
   /// that to stay unchanged.
   /// </summary>
   sealed class VoiceCaches{
      readonly CoopSteamVoicePlayer _owner;readonly ObjectSlot _life;readonly VoiceTableCache _twoD,_threeD;
      readonly bool _singleton;
      internal nint OwnerPointer=>_owner.Pointer;
      internal VoiceCaches(CoopSteamVoicePlayer owner,IPlayerState oldState,ulong oldId){_owner=owner;
         _life=new("voice player",()=>owner);_singleton=Same(owner,CoopSteamVoicePlayer._instance);
         _twoD=new(owner._fmodSoundDictionary2D,oldState,oldId,_singleton);
         _threeD=new(owner._fmodSoundDictionary3D,oldState,oldId,_singleton);}
      internal bool Matches(bool applied,bool retired,IPlayerState state)=>_life.Matches()&&
         _singleton==Same(_owner,CoopSteamVoicePlayer._instance)&&
         _twoD.Matches(_owner._fmodSoundDictionary2D,applied,retired,state)&&
         _threeD.Matches(_owner._fmodSoundDictionary3D,applied,retired,state);
      /// <summary>
      /// The 3D table is claimed only if the 2D table claimed without conflict.
      /// </summary>
      internal bool TryClaimBuffers(Dictionary<nint,VoiceClaim>owners)=>
         _twoD.TryClaimBuffers(owners,_owner.Pointer)&&_threeD.TryClaimBuffers(owners,_owner.Pointer);
      /// <summary>
      /// Voice writes expect the retired, pre-apply picture: removed entries absent and every other
      /// buffer still holding its captured state.
      /// </summary>
      internal void Apply(IPlayerState state,ref bool attempted){
         if(!Matches(false,true,state))throw new InvalidOperationException("Voice caches changed.");
         _twoD.Apply(state,ref attempted);_threeD.Apply(state,ref attempted);}
   }
   /// <summary>
   /// Snapshot of one voice table's entries, with each entry's buffer and the state that buffer
   /// pointed at.
   /// </summary>
   sealed class VoiceTableCache{
      readonly Il2CppSystem.Collections.Generic.Dictionary<ulong,FmodVoiceBuffer>_table;
      readonly List<VoiceEntry>_entries=new();
      internal VoiceTableCache(Il2CppSystem.Collections.Generic.Dictionary<ulong,FmodVoiceBuffer>table,
         IPlayerState oldState,ulong oldId,bool singleton){_table=table;if(table==null)return;
         var entries=table.GetEnumerator();while(entries.MoveNext()){var entry=entries.Current;
            var buffer=entry.Value;var state=buffer?._PlayerState_k__BackingField;
            // Only buffers whose state was the original player's state are rewritten later.
            var replace=Same(state,oldState);
            // Only the singleton owner's entry keyed by the original id is expected to disappear
            // when the original detaches.
            _entries.Add(new(entry.Key,buffer,state,replace,singleton&&entry.Key==oldId));}}
      internal bool Matches(Il2CppSystem.Collections.Generic.Dictionary<ulong,FmodVoiceBuffer>current,
         bool applied,bool retired,IPlayerState state){
         if(!Same(current,_table))return false;if(_table==null)return true;
         var expected=_entries.Count;
         // Example: three captured entries, one removed on detach, checked with retired true: the
         // table must now hold exactly two.
         if(retired)foreach(var entry in _entries)if(entry.RemovedOnDetach)expected--;
         if(_table.Count!=expected)return false;
         foreach(var entry in _entries){
            if(retired&&entry.RemovedOnDetach){
               // A removed entry must be absent from the table, and its buffer must be collected
               // or disposed.
               if(_table.ContainsKey(entry.Key)||(Live(entry.Buffer)&&!entry.Buffer._disposed))return false;
               continue;}
            // Outside the retired check, a buffer expected to be removed on detach must still be
            // live.
            if(entry.RemovedOnDetach&&!Live(entry.Buffer))return false;
            // The expected state is the new state for replaced entries after apply, and the
            // captured state in every other case.
            if(!_table.TryGetValue(entry.Key,out var buffer)||!Same(buffer,entry.Buffer)||(buffer!=null&&(buffer._disposed||
               !Same(buffer._PlayerState_k__BackingField,applied&&entry.Replace?state:entry.State))))return false;}
         return true;}
      internal bool TryClaimBuffers(Dictionary<nint,VoiceClaim>owners,nint owner){
         foreach(var entry in _entries)if(Live(entry.Buffer)){var claim=new VoiceClaim(owner,entry.RemovedOnDetach);
            // Record struct equality compares both owner and removal flag, so either one differing
            // is a conflict.
            if(owners.TryGetValue(entry.Buffer.Pointer,out var existing)&&existing!=claim)return false;
            owners[entry.Buffer.Pointer]=claim;}
         return true;}
      internal void Apply(IPlayerState state,ref bool attempted){
         // Writes only entries marked for replacement that were not removed on detach; a buffer
         // that already holds the new state is skipped.
         foreach(var entry in _entries)if(entry.Replace&&!entry.RemovedOnDetach){
            if(!_table.TryGetValue(entry.Key,out var buffer)||!Same(buffer,entry.Buffer))
               throw new InvalidOperationException("Voice table changed.");
            if(Same(buffer._PlayerState_k__BackingField,state))continue;
            // Capture read the old identity from this same reference. Refusing a null/aliased
            // value prevents writing when identity has already become ambiguous.
            if(!Same(buffer._PlayerState_k__BackingField,entry.State))throw new InvalidOperationException("Voice buffer state changed.");
            attempted=true;buffer.PlayerState=state;}}
   }
   /// <summary>
   /// One captured table entry. Replace marks buffers that held the old state; RemovedOnDetach
   /// marks the singleton's old-id entry.
   /// </summary>
   readonly record struct VoiceEntry(ulong Key,FmodVoiceBuffer Buffer,IPlayerState State,bool Replace,bool RemovedOnDetach);
   /// <summary>
   /// Owner pointer and removal flag claimed for one buffer; equal claims from repeated listings
   /// are allowed.
   /// </summary>
   readonly record struct VoiceClaim(nint Owner,bool RemovedOnDetach);
}
