using System;
using System.IO;
using System.Text.Json.Nodes;
using BepInEx;
using Sons.Environment;
using Sons.Gameplay.GameSetup;
using Sons.Multiplayer;

namespace Dortelio.Loader
{
    /// <summary>
    /// What the server host tells about its world: the save slot, the game day and the player
    /// limit. Game objects are read only in Tick, on the Unity driver thread; the other members
    /// read what the last Tick kept, so the save checks can use them from a background task.
    /// </summary>
    internal static class HostWorld
    {
        private static volatile string _activeSlot;
        private static int _day = -1;
        private static int _maxPlayers;

        /// <summary>The slot of the world in play, or null before one is known.</summary>
        internal static string ActiveSlot => _activeSlot;

        /// <summary>The game day, or null while no clock is readable.</summary>
        internal static int? Day
        {
            get
            {
                int day = System.Threading.Volatile.Read(ref _day);
                return day < 0 ? null : day;
            }
        }

        internal static void Tick()
        {
            try
            {
                uint? saveId = GameSetupManager.GetSelectedSaveId();
                if (saveId.HasValue)
                {
                    _activeSlot = saveId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { }

            try
            {
                int day = -1;
                if (TimeOfDayHolder.TryGetInstance(out var holder) && holder != null && holder._timeOfDay != null)
                {
                    day = new TimeSpan(holder._timeOfDay.Ticks).Days;
                }
                System.Threading.Volatile.Write(ref _day, day);
            }
            catch (Exception) { }

            try
            {
                System.Threading.Volatile.Write(ref _maxPlayers, GameServerManager.MaxPlayers);
            }
            catch (Exception) { }
        }

        /// <summary>The player limit the server was set up with, or 0 when unknown.</summary>
        internal static int ConfiguredMaxPlayers() => System.Threading.Volatile.Read(ref _maxPlayers);

        /// <summary>A save directory is named after its slot, so the slot is the directory's own name.</summary>
        internal static string SlotOf(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return null;
            }

            string name = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return string.IsNullOrEmpty(name) ? null : name;
        }

        /// <summary>The directory as shown to admins: relative to the game folder when inside it.</summary>
        internal static string GamePath(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return directory;
            }

            string root = Paths.GameRootPath;
            if (!string.IsNullOrWhiteSpace(root))
            {
                string relative = Path.GetRelativePath(root, directory);
                if (!relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative))
                {
                    return relative.Replace('\\', '/');
                }
            }

            return directory.Replace('\\', '/');
        }

        /// <summary>The bytes of every file under the directory, or null when it cannot be read.</summary>
        internal static long? DirectorySize(string directory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    return null;
                }

                long total = 0;
                foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                {
                    total += new FileInfo(file).Length;
                }

                return total;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static JsonNode Snapshot() => new JsonObject
        {
            ["slot"] = ActiveSlot,
            ["day"] = Day,
            ["maxPlayers"] = ConfiguredMaxPlayers()
        };
    }
}
