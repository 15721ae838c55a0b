// Stand-in for Assembly-CSharp (TheForest.DebugConsole: cheats, console block, commands): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest
{
    public partial class DebugConsole
    {
        public static bool CheatsAllowed;

        public bool BlockConsole;

        /// <summary>The commands sent, in order.</summary>
        public readonly global::System.Collections.Generic.List<string> SentCommands = new();

        public static void SetCheatsAllowed(bool allowed) => CheatsAllowed = allowed;

        public void SetBlockConsole(bool block) => BlockConsole = block;

        public void SendCommand(string command) => SentCommands.Add(command);
    }
}
