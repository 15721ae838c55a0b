// Stand-in for the game's own part of the process: the events that reach it over Bolt, a joined client's heals and chat lines on a dedicated server (the server's on a client), dispatched on the game thread.

namespace GameHost;

public static partial class GamePlay
{
    /// <summary>
    /// What the other end of the connection raises, as Bolt hands it to the game: on a dedicated server a
    /// client joins (Bolt lists its connection, the game registers its Steam id); then two heals (items 1 and
    /// 2) and three chat lines, the last a /command, each dispatched through Bolt's event dispatcher on this,
    /// the game thread.
    /// </summary>
    private static void ReceiveEvents()
    {
        bool server = (bool)EngineType("bolt", "BoltNetwork").GetField("isServer")!.GetValue(null)!;
        object connection = Activator.CreateInstance(EngineType("bolt", "BoltConnection"))!;
        SetField(connection, "ConnectionId", 1u);
        object udp = Activator.CreateInstance(EngineType("bolt", "UdpKit.UdpConnection"))!;
        SetField(udp, "IsServer", server);
        SetField(connection, "_udp", udp);
        if (server)
        {
            object connections = EngineType("bolt", "BoltCore").GetField("_connections")!.GetValue(null)!;
            connections.GetType().GetMethod("AddLast")!.Invoke(connections, new[] { connection });
            object steamId = Activator.CreateInstance(EngineType("com.rlabrecque.steamworks.net", "Steamworks.CSteamID"))!;
            SetField(steamId, "m_SteamID", 76561190000000001UL);
            EngineType("Assembly-CSharp", "Sons.Multiplayer.GameServerManager").GetMethod("RegisterClient")!.Invoke(null, new[] { connection, steamId });
        }
        string from = server ? "client" : "server";
        foreach (int item in new[] { 1, 2 })
            Dispatch(NewEvent("PlayerHealed", connection, ("HealingItemId", item)), from + " heals with item " + item);
        foreach (string line in new[] { "hello from the " + from, "please refuse this", "/fixture.echo ping" })
            Dispatch(NewEvent("ChatEvent", connection, ("Message", line)), from + " chat line \"" + line + "\"");
    }

    private static object NewEvent(string type, object raisedBy, (string Name, object Value) field)
    {
        object raised = Activator.CreateInstance(EngineType("Assembly-CSharp", type))!;
        SetField(raised, "RaisedBy", raisedBy);
        SetField(raised, field.Name, field.Value);
        return raised;
    }

    private static void Dispatch(object raised, string what)
    {
        Type dispatcher = EngineType("bolt", "Bolt.EventDispatcher");
        DoorstopHost.Invoke(dispatcher.GetMethod("Dispatch", new[] { EngineType("bolt", "Bolt.Event") })!, raised);
        Console.WriteLine("GameHost: " + what + " dispatched");
    }
}
