// Stand-in for Assembly-CSharp (Sons.Gameplay.GameSetup.GameSetupManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.GameSetup
{
    public partial class GameSetupManager : global::Il2CppSystem.Object
    {
        public GameSetupManager(nint pointer) : base(pointer) { }
        public GameSetupManager() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Sons.Gameplay.GameSetup.SurvivalSetting GetConsumableEffectsSetting() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static uint? GetSelectedSaveId() {  return SelectedSaveId; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GameLoadedFromSave() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Sons.Save.SaveGameType GetSaveGameType() => WorldSaveGameType;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Sons.Gameplay.GameSetup.SurvivalSetting GetColdPenaltiesSetting() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Sons.Gameplay.GameSetup.SurvivalSetting GetStatRegenerationPenaltySetting() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object GetSetting(string arg0, bool arg1) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetCreativeModeSetting() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void SetCreativeModeSetting(bool arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Sons.Gameplay.GameSetup.SurvivalSetting GetPlayerStatsDamageSetting() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Sons.Gameplay.GameSetup.PvpDamageSetting GetPvpDamageSetting() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetPlayersGodModeSetting() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Sons.Gameplay.GameSetup.LowNormalHighSetting GetVailEnemyDamageSetting() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Sons.Gameplay.GameSetup.LowNormalHighSetting GetVailEnemyHealthSetting() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetPlayersTriggerTrapsSetting() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool GetMultiplayerCheatsSetting() => WorldMultiplayerCheats;
    }
}
