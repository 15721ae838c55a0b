using Dortelio.Sons;

namespace NativeModFixture;

/// <summary>
/// On a dedicated server's initialized world, the fixture mod asks for heavy rain and reads the
/// weather's transition back, then stores a player's role and reads it back; it writes the results
/// to rules.log beside it.
/// </summary>
internal static class WorldRules
{
    private const ulong Player = 76561198000000001;

    internal static void Run()
    {
        ServerWeatherStatus rain = ServerWeather.RequestPrecipitation(Precipitation.Heavy);
        string weather = ServerWeather.TryReadTransition(out PrecipitationTransitionSnapshot? transition, out ServerWeatherStatus read)
            ? transition!.PendingPrecipitation + " " + transition.Weather.CloudState : read.ToString();
        StoredRoleChangeResult stored = ServerRoles.SetStoredRole(Player, null, GameRole.Admin);
        string role = ServerRoles.TryRead(Player, out StoredRoleSnapshot? snapshot, out StoredRoleReadStatus status) ? snapshot!.StoredRole.ToString()! : status.ToString();
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(typeof(WorldRules).Assembly.Location)!, "rules.log"),
            $"rain: {rain}\nweather: {weather}\nrole: {stored.Status}\nstored: {role}\n");
    }
}
