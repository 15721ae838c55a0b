// Stand-in for the game's own part of the process: the engine's first scene change, frames, a dedicated server's world, console and chat lines, and the quit, played through the engine stand-in by name.
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GameHost;

/// <summary>
/// What the game does once the native host returns from Doorstop.Entrypoint.Start: the engine
/// loads its first scene (the active scene changes), runs frames, takes console lines (status, mods)
/// and a chat line, and quits. The engine and game stand-ins are reached by name, so the copies the bootstrap
/// loaded from the game folder are the ones that run, as in the game.
/// </summary>
public static partial class GamePlay
{
    public static readonly string[] Scenes = { "SonsTitleScene", "SonsMain" };
    public const int Frames = 120;
    public const float FrameTime = 1f / 60f;

    /// <summary>With the admin's host token, a dedicated server also takes a command over its TCP channel.</summary>
    public static void Run(string? token = null)
    {
        Type sceneManager = EngineType("UnityEngine.CoreModule", "UnityEngine.SceneManagement.SceneManager");
        Type loop = EngineType("UnityEngine.CoreModule", "UnityEngine.PlayerLoopHost");
        Type debug = EngineType("UnityEngine.CoreModule", "UnityEngine.Debug");

        // The engine reports the version the game folder was built with.
        EngineType("UnityEngine.CoreModule", "UnityEngine.Application").GetProperty("unityVersion")!.SetValue(null, GameFolder.UnityVersion);
        Call(sceneManager, "SetBuildScenes", new object[] { Scenes });
        // The game's scenes hold the game's objects: they come to exist as each scene loads.
        PropertyInfo content = sceneManager.GetProperty("SceneContent")!;
        content.SetValue(null, EngineType("Assembly-CSharp", "Sons.Loading+SonsSceneManager").GetMethod("LoadContent")!.CreateDelegate(content.PropertyType));
        StartAudio();
        NativeSceneChange();
        Call(sceneManager, "LoadScene", Scenes[0]);
        object active = Call(sceneManager, "GetActiveScene")!;
        Console.WriteLine("GameHost: first scene change: active scene " + active.GetType().GetProperty("name")!.GetValue(active));

        for (int frame = 0; frame < Frames; frame++)
        {
            Call(loop, "FixedStep");
            Call(loop, "Frame", FrameTime);
            Call(loop, "Gui");
        }
        Console.WriteLine("GameHost: ran " + Frames + " frames");

        Call(debug, "Log", (object)"GameHost: the game writes a log line.");
        object? saves = Environment.GetCommandLineArgs().Contains("--server") ? HostWorld(sceneManager, loop) : null;
        ConsoleLine("status", loop);
        ConsoleLine("mods", loop);
        string? port = Environment.GetEnvironmentVariable("DORTELIO_HOST_PORT");
        if (token != null && port != null) TcpLine("status", int.Parse(port), token, loop);
        if (saves != null && token != null && port != null)
        {
            TcpLine("save", int.Parse(port), token, loop);
            string archive = Path.Combine((string)Field(saves, "_saveDirectory")!, "SaveData.zip");
            Console.WriteLine("GameHost: world save " + (File.Exists(archive) ? "written: " + archive : "not written"));
        }
        ChatLine("hello from the host");

        Call(loop, "Quit");
        Console.WriteLine("GameHost: quit");
    }

    /// <summary>
    /// The dedicated server hosts its world, as the game's server does: Bolt runs as the server, the
    /// main scene loads with its clock (replicated by an owned network receiver), weather (clouds,
    /// rain types, seasons, an owned publisher), players' roles, save manager and autosave, the
    /// world's setup (a multiplayer save) and its save folder. Returns the save manager.
    /// </summary>
    private static object HostWorld(Type sceneManager, Type loop)
    {
        Type bolt = EngineType("bolt", "BoltNetwork");
        bolt.GetField("isRunning")!.SetValue(null, true);
        bolt.GetField("isServer")!.SetValue(null, true);
        Type server = EngineType("Assembly-CSharp", "Sons.Multiplayer.GameServerManager");
        server.GetProperty("IsDedicatedServer")!.SetValue(null, true);
        server.GetProperty("HasDedicatedState")!.SetValue(null, true);
        Call(sceneManager, "LoadScene", Scenes[1]);

        object clock = NewObject("TimeOfDay", "Sons.Environment.TimeOfDayHolder");
        SetField(clock, "_timeOfDay", Activator.CreateInstance(EngineType("Assembly-CSharp", "TimeOfDay"), 1, 8, 0, 0, 0));
        object receiver = AddComponent(clock, "Assembly-CSharp", "Sons.Construction.NetworkTimeOfDay");
        object entity = AddComponent(clock, "bolt", "BoltEntity");
        SetField(entity, "isAttached", true);
        SetField(entity, "isOwner", true);
        SetField(receiver, "entity", entity);
        Type stateType = EngineType("Assembly-CSharp", "Sons.Interfaces.ITimeOfDayState");
        receiver.GetType().BaseType!.GetField("state", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!
            .SetValue(receiver, Activator.CreateInstance(stateType));
        Type behaviour = EngineType("UnityEngine.CoreModule", "UnityEngine.MonoBehaviour");
        object connections = Activator.CreateInstance(EngineType("Il2Cppmscorlib", "Il2CppSystem.Collections.Generic.List`1").MakeGenericType(behaviour))!;
        connections.GetType().GetMethod("Add")!.Invoke(connections, new[] { receiver });
        clock.GetType().GetField("_connections")!.SetValue(null, connections);

        // The weather with its cloud manager, rain types and the start time of its last rain (none yet), the
        // seasons, and the weather replicated by an owned server publisher (the wind manager's receiver).
        object weather = NewObject("Weather", "TheForest.World.WeatherSystem");
        weather.GetType().GetProperty("Instance")!.SetValue(null, weather);
        SetField(weather, "_cloudManager", AddComponent(weather, "UnityEngine.CoreModule", "UnityEngine.MonoBehaviour"));
        SetField(weather, "_rainStartTime", Activator.CreateInstance(EngineType("Assembly-CSharp", "TimeOfDay")));
        weather.GetType().GetField("_rainTypesCache")!.SetValue(null, Activator.CreateInstance(EngineType("UnityEngine.CoreModule", "UnityEngine.ScriptableObject")));
        object seasons = NewObject("Seasons", "Sons.Atmosphere.SeasonsManager");
        seasons.GetType().GetProperty("Instance")!.SetValue(null, seasons);
        object publisher = AddComponent(weather, "Assembly-CSharp", "NetworkWeather");
        object weatherEntity = AddComponent(publisher, "bolt", "BoltEntity");
        SetField(weatherEntity, "isAttached", true);
        SetField(weatherEntity, "isOwner", true);
        SetField(publisher, "entity", weatherEntity);
        SetField(publisher, "_isServer", true);
        publisher.GetType().BaseType!.GetField("state", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!
            .SetValue(publisher, Activator.CreateInstance(EngineType("Assembly-CSharp", "Sons.Interfaces.IWeatherState")));
        object receivers = Activator.CreateInstance(connections.GetType())!;
        receivers.GetType().GetMethod("Add")!.Invoke(receivers, new[] { publisher });
        EngineType("Assembly-CSharp", "Sons.Atmosphere.WindManager").GetProperty("Receivers")!.SetValue(null, receivers);

        // The players' roles the server keeps (none stored yet), and the world's setup: a multiplayer save, no cheats.
        object roles = NewObject("PlayerRoles", "MultiplayerPlayerRoles");
        SetField(roles, "_playerRoleData", Activator.CreateInstance(EngineType("Assembly-CSharp", "MultiplayerPlayerRoleData")));
        Type setup = EngineType("Assembly-CSharp", "Sons.Gameplay.GameSetup.GameSetupManager");
        object multiplayer = Enum.Parse(EngineType("Assembly-CSharp", "Sons.Save.SaveGameType"), "Multiplayer");
        setup.GetField("WorldSaveGameType")!.SetValue(null, multiplayer);
        setup.GetField("WorldMultiplayerCheats")!.SetValue(null, false);

        object saves = NewObject("SaveGameManager", "Sons.Save.SaveGameManager");
        SetField(saves, "_saveDirectory", Path.Combine(Environment.CurrentDirectory, "Saves", "Multiplayer", "1"));
        saves.GetType().GetField("_setupSavePaths")!.SetValue(null, true);
        saves.GetType().GetField("_activeSaveGameType")!.SetValue(null, multiplayer);
        object autosave = AddComponent(saves, "Assembly-CSharp", "DedicatedServerAutosave");
        SetField(autosave, "_timer", Activator.CreateInstance(EngineType("Il2Cppmscorlib", "Il2CppSystem.Object")));
        Call(loop, "Frame", FrameTime);
        Console.WriteLine("GameHost: world hosted: scene " + Scenes[1] + ", clock at " + new TimeSpan((long)Field(Field(clock, "_timeOfDay")!, "Ticks")!));
        return saves;
    }

    /// <summary>A new GameObject in the active scene with the game's component of that type.</summary>
    private static object NewObject(string name, string type)
    {
        object gameObject = Activator.CreateInstance(EngineType("UnityEngine.CoreModule", "UnityEngine.GameObject"), name)!;
        return gameObject.GetType().GetMethod("AddComponent", new[] { typeof(Type) })!
            .Invoke(gameObject, new object[] { EngineType("Assembly-CSharp", type) })!;
    }

    private static object AddComponent(object component, string assembly, string type)
    {
        object gameObject = component.GetType().GetProperty("gameObject")!.GetValue(component)!;
        return gameObject.GetType().GetMethod("AddComponent", new[] { typeof(Type) })!.Invoke(gameObject, new object[] { EngineType(assembly, type) })!;
    }

    private static object? Field(object target, string name) =>
        (object?)target.GetType().GetField(name)?.GetValue(target) ?? target.GetType().GetProperty(name)!.GetValue(target);

    private static void SetField(object target, string name, object? value)
    {
        FieldInfo? field = target.GetType().GetField(name);
        if (field != null) field.SetValue(target, value);
        else target.GetType().GetProperty(name)!.SetValue(target, value);
    }

    /// <summary>
    /// The engine's side of a scene change: it invokes SceneManager.Internal_ActiveSceneChanged
    /// through the game's il2cpp_runtime_invoke export, where a loader can hook its start. A
    /// GameAssembly that is no loadable native library gets no call.
    /// </summary>
    private static unsafe void NativeSceneChange()
    {
        string suffix = OperatingSystem.IsWindows() ? "dll" : OperatingSystem.IsMacOS() ? "dylib" : "so";
        if (!NativeLibrary.TryLoad(Path.Combine(Environment.CurrentDirectory, "GameAssembly." + suffix), out IntPtr runtime)) return;
        var classFromName = (delegate* unmanaged[Cdecl]<IntPtr, byte*, byte*, IntPtr>)NativeLibrary.GetExport(runtime, "il2cpp_class_from_name");
        var methodFromName = (delegate* unmanaged[Cdecl]<IntPtr, byte*, int, IntPtr>)NativeLibrary.GetExport(runtime, "il2cpp_class_get_method_from_name");
        var invoke = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, void**, IntPtr*, IntPtr>)NativeLibrary.GetExport(runtime, "il2cpp_runtime_invoke");
        IntPtr method;
        fixed (byte* ns = "UnityEngine.SceneManagement"u8, type = "SceneManager"u8, name = "Internal_ActiveSceneChanged"u8)
            method = methodFromName(classFromName(IntPtr.Zero, ns, type), name, 2);
        IntPtr exception = IntPtr.Zero;
        invoke(method, IntPtr.Zero, null, &exception);
    }

    /// <summary>
    /// A command typed into the Dortelio console: it goes into the console hub's queue, where the
    /// loader's console takes it on a frame once the loader runs and answers as "Host".
    /// </summary>
    private static void ConsoleLine(string line, Type loop)
    {
        Type? hub = Loaded("Dortelio.Diagnostics")?.GetType("Dortelio.Diagnostics.ConsoleHub");
        if (hub == null)
        {
            Console.WriteLine("GameHost: console line \"" + line + "\" not sent: the console hub is not loaded");
            return;
        }
        MethodInfo read = hub.GetMethod("Read")!;
        object snapshot = read.Invoke(null, new object[] { long.MaxValue, 1 })!;
        long after = (long)snapshot.GetType().GetProperty("LastId")!.GetValue(snapshot)!;
        object?[] arguments = { line, false, null };
        bool queued = (bool)hub.GetMethod("TrySubmit", new[] { typeof(string), typeof(bool), typeof(string).MakeByRefType() })!
            .Invoke(null, arguments)!;
        Console.WriteLine("GameHost: console line \"" + line + "\": " + (queued ? "queued" : "refused") + Detail(arguments[2] as string));
        for (int frame = 0; queued && frame < Frames * 5; frame++)
        {
            Call(loop, "Frame", FrameTime);
            snapshot = read.Invoke(null, new object[] { after, 256 })!;
            object? answer = ((Array)snapshot.GetType().GetProperty("Entries")!.GetValue(snapshot)!).Cast<object>()
                .FirstOrDefault(entry => (string?)entry.GetType().GetProperty("Source")!.GetValue(entry) == "Host");
            if (answer == null) { Thread.Sleep(10); continue; }
            Console.WriteLine("GameHost: console answered: " + answer.GetType().GetProperty("Message")!.GetValue(answer));
            return;
        }
    }

    /// <summary>
    /// An admin's command over the host's TCP channel on 127.0.0.1: the token line first, then the
    /// command; the loader runs it on a frame and answers on the channel.
    /// </summary>
    private static void TcpLine(string line, int port, string token, Type loop)
    {
        using var client = new TcpClient("127.0.0.1", port);
        using var reader = new StreamReader(client.GetStream());
        using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        writer.WriteLine(token);
        Console.WriteLine("GameHost: TCP channel: " + reader.ReadLine());
        writer.WriteLine("#host " + line);
        Task<string?> answer = reader.ReadLineAsync();
        for (int frame = 0; !answer.Wait(10) && frame < Frames * 5; frame++) Call(loop, "Frame", FrameTime);
        Console.WriteLine("GameHost: TCP answered: " + (answer.IsCompleted ? answer.Result : "nothing"));
    }

    /// <summary>A chat line the local player sends through the game's chat box; then the other end's events arrive.</summary>
    private static void ChatLine(string line)
    {
        Type chatBox = EngineType("Assembly-CSharp", "TheForest.UI.Multiplayer.ChatBox");
        object chat = Activator.CreateInstance(chatBox)!;
        chatBox.GetMethod("SendLine", new[] { typeof(string) })!.Invoke(chat, new object[] { line });
        Console.WriteLine("GameHost: chat line \"" + line + "\" sent");
        ReceiveEvents();
    }

    private static Assembly? Loaded(string name) =>
        AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name);

    /// <summary>The loaded assembly, or the one the process's resolvers find (the game folder's).</summary>
    private static Type EngineType(string assembly, string type) =>
        (Loaded(assembly) ?? Assembly.Load(new AssemblyName(assembly))).GetType(type, throwOnError: true)!;

    private static object? Call(Type type, string name, params object[] arguments)
    {
        MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, arguments.Select(argument => argument.GetType()).ToArray())
            ?? type.GetMethods(BindingFlags.Public | BindingFlags.Static).First(candidate => candidate.Name == name
                && candidate.GetParameters().Length == arguments.Length
                && candidate.GetParameters().Zip(arguments).All(pair => pair.First.ParameterType.IsInstanceOfType(pair.Second)));
        return DoorstopHost.Invoke(method, arguments);
    }

    private static string Detail(string? text) => string.IsNullOrEmpty(text) ? "" : " (" + text + ")";
}
