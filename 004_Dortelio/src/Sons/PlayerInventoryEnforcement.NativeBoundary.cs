/*
 * Checks native inventory methods before they are hooked, and records which wrapper objects and
 * crafting or flashlight state later checks compare against. AddBoundaryTarget resolves a method
 * with AccessTools and passes it through QualifyBoundary and NativeBodyIdentity, which throw on
 * any mismatch. It adds the method, with its prefix and finalizer, to the plan only after that
 * check passes. The static dictionaries, list, weak table and tick constants are shared by every
 * instance of the class. The nested classes keep native pointers captured earlier so they can be
 * compared with the current ones.
 */
namespace Dortelio.Sons;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using TheForest.Utils;
using global::Sons.Crafting;
using global::Sons.Inventory;
using global::Sons.Items.Core;
using global::Sons.Weapon;

public sealed partial class PlayerInventoryEnforcement : IDisposable
{
    /// <summary>
    /// Builds the identity array in a fixed order. Fixed roots come first. Then, for each item id
    /// in ascending order, come its collection, its unique set, its database item and each instance
    /// with its module list and modules. Occupied equipment slots and clothing hookups follow. Two
    /// calls produce arrays that match position by position only while nothing has changed. The
    /// same instance is listed twice if it is both unique and equipped.
    /// </summary>
    private Il2CppObjectBase[] ReadArmourUnchangedIdentities()
    {
        // The clothing system is read once, so the root entries and the hookup loop use the same
        // object.
        var clothing = LocalPlayer.ClothingSystem;
        var identities = new List<Il2CppObjectBase>
        {
            LocalPlayer.GameObject,
            _inventory,
            _manager,
            _manager._itemsMap,
            _inventory._equipmentSlots,
            _inventory._equipmentSlotsNext,
            _inventory._equipmentSlotsIds,
            clothing,
            clothing._clothingHookupData,
            LocalPlayer.Stats._armourSystem,
        };

        // Adds an instance, then its module list, then each module in list order. Every instance
        // therefore takes one plus one plus the module count entries.
        void Instance(ItemInstance item)
        {
            identities.Add(item);
            identities.Add(item._modules);
            foreach (var module in item._modules)
            {
                identities.Add(module);
            }
        }

        // The keys are copied into a managed list so they can be sorted. The order then does not
        // depend on how the dictionary enumerates. For example, keys 7 and 3 are always visited as
        // 3 then 7.
        var itemIds = new List<int>();
        foreach (var itemId in _manager._itemsMap.Keys)
        {
            itemIds.Add(itemId);
        }

        itemIds.Sort();
        foreach (var itemId in itemIds)
        {
            var items = _manager._itemsMap[itemId];
            var unique = items.UniqueInstances;
            identities.Add(items);
            identities.Add(unique);
            identities.Add(ItemDatabaseManager.ItemById(itemId));
            // A null unique set is still added above as a null entry, which keeps later positions
            // aligned; only its instances are skipped.
            if (unique is not null)
            {
                foreach (var instance in unique)
                {
                    Instance(instance);
                }
            }
        }

        // Empty slots add nothing, so the array length reflects only occupied slots.
        foreach (var slot in _inventory._equipmentSlots)
        {
            if (slot is not null)
            {
                Instance(slot);
            }
        }

        foreach (var hookup in clothing._clothingHookupData)
        {
            identities.Add(hookup);
            // A hookup is always recorded, but its piece and its instance are added only when
            // present.
            if (hookup.ClothingPiece != null)
            {
                identities.Add(hookup.ClothingPiece);
            }

            if (hookup.ItemInstance is not null)
            {
                Instance(hookup.ItemInstance);
            }
        }

        return identities.ToArray();
    }

    private static int _worldBoundaryFailureLoad = -1;
    /// <summary>
    /// Keyed by native pointer and static, so every enforcement instance shares these entries.
    /// </summary>
    private static readonly Dictionary<nint, HeldOnlySource> HeldSourceGuards = new();
    private static readonly Dictionary<nint, HeldRoutine> HeldRoutines = new();
    private static readonly List<PlayerInventoryEnforcement> Active = [];
    /// <summary>
    /// A ConditionalWeakTable does not keep its PlayerBridge keys alive, so an entry disappears
    /// once its bridge is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerBridge, PlayerInventoryEnforcement> Used = [];
    /// <summary>
    /// Derived from the Stopwatch tick rate, so these are fixed durations whatever the timer
    /// resolution. At 10,000,000 ticks per second, the retry delay is 2,000,000 ticks (0.2 s) and
    /// the timeout is 80,000,000 ticks (8 s).
    /// </summary>
    private static readonly long RetryTicks = Stopwatch.Frequency / 5;
    private static readonly long TimeoutTicks = Stopwatch.Frequency * 8;

    /// <summary>
    /// Each row holds the expected managed return type, the entry offset from GameAssembly.dll's
    /// base, the number of body bytes to hash, and the uppercase hex SHA-256. Convert.ToHexString
    /// produces uppercase output, so the fingerprints must be stored in uppercase to compare equal.
    /// </summary>
    private static readonly (Type, int, int, string)[] NativeBoundaries =
    [
        (typeof(bool), 52318240, 704, "F4C15BE9562106F14DBAD77BB3F86C4EB77ECA6273ADBE9C211038D4E1D01808"),
        (typeof(bool), 52318944, 32, "C54728299D4AE53AAC8AC375F745CAC4428A8E73B453CCBBE4971679CB484158"),
        (typeof(bool), 52318976, 976, "DE89C13542DE63F6B574FEB01B340C31F786BB3CDBE3E281A4BCB55049E7A971"),
        (typeof(int), 52319952, 336, "A099880667963699F2FB5F2E40E49E737990DBCE11091B72EF3C75EA053C34A2"),
        (typeof(bool), 52320288, 448, "78536BAB81A9D6847BD84CB16C74BCB947CB5F2D729DB36926A8F8801598CA0A"),
        (typeof(void), 52320736, 480, "EFDD34D4CD6C6A439E23562607699278430F3F7DBEC7E94C1F7A4BB2DCB5D4C6"),
        (typeof(void), 52321216, 256, "3702EA4140064EA87DEEAF0E0C84E41D3E6F0F15C215F5BC28883D966BDF74C5"),
        (typeof(void), 52317760, 480, "17C244AA821F37D655AE48B80BEA31E2F0DF75AD782AF75F11944543F0AE7B03"),
        (typeof(void), 52324048, 2704, "6F6B312DB2B4EE6A556D508FAF1A2197C775EE14CEB760A6F46E42EDAEEFE8AF"),
        (typeof(bool), 51270864, 3088, "789E7C200F40CF8D728506C159E308E9922C0C4F3D9101B4D48317E705CB94DF"),
        (typeof(bool), 51274480, 1152, "C381BF36F788C7A3F2A5558785D79346B44B0F35732355471DEDB649474C899B"),
        (typeof(bool), 51290656, 288, "2BE77EF9C7BD8F6DB31E6220CCF8183388A41DD66C4180C7AD5302F0B076FE80"),
        (typeof(bool), 51290944, 1520, "DAAB6A1607A48E83D977DF155301CFD6FBCB82CB683A835A54A569CCDF2B141B"),
        (typeof(bool), 51310608, 704, "B1A56EEA9D49592F8B0EDDCDE354238BA98EAD2962003518E11D1E72A5B2D313"),
        (typeof(void), 51293168, 1952, "440C20D0C58EA77C92384C5235DC042D852EC5874C80F0126AC9C243FE901419"),
        (typeof(void), 51277888, 352, "04D9D26087A1DEEFE2FA1593DB4CFA24A05AE724A6106EBEF6BE39D4525BA53B"),
        (typeof(void), 51278240, 224, "A35C1CC88C93C829300D5906F105DF181A6C4B32EAABC2C08F05E8CD316349EE"),
        (typeof(void), 51307792, 1264, "C2D3F6C869A2EA3E5D406CBC8BD11C9C55C583D1790622A19F57007E66E11E06"),
        (typeof(void), 51316160, 3136, "78D32949FE3BC8F41E446740C211E277EE5E629E53273385381D73078EFF81EC"),
        (typeof(void), 54905248, 1600, "FE1C91488FE00CC81B3932E375C930EE80D99D0E043776C04EDC12B77A7614B7"),
        (typeof(void), 52348544, 224, "C35E72CC60DF8B1F56AC07EB01F5A52597242222A48BDB2947E1D5CB094BD0C1"),
        (typeof(void), 52372848, 368, "E106BA84FA08FD79FDE39ED9665E3E1A3FDB645A2DB7DE0E63E58D38020CDEB9"),
        (typeof(void), 52373216, 528, "A765E422E5CB09169CED03B884DFF9C753C84AFE0068FCA62CEF5487A949A149"),
        (typeof(void), 52373744, 256, "B256978BB4CC5A981AC5BB9301696B29F300464D998814072394816BB6BAB175"),
        (typeof(void), 52349632, 2000, "E2AC846B5BB89C9FFFAC801B3352D482351236A7F745E300E308ACADFB000DDA"),
        (typeof(void), 52351632, 208, "DCC7813213B1A42045A3655E64337D4613BA02F9BA55BFF12F45B22BE2A2D8B4"),
        (typeof(void), 52352304, 160, "57C2481D0ECD86942BDC2235FAF95F27CA7AB35C63381198679314714B3DC4B2"),
        (typeof(bool), 52230544, 864, "C61C04A481EB3CCE41391C34A246528ABFB35DDC58FB7A867E0A849FA8A16A7B"),
        (typeof(void), 51032704, 480, "7AB4840299662B8EAFC260D79EC0FEF04DC95D7321A99BCAF12DC5B6DEB885A7"),
        (typeof(void), 51036480, 512, "00C73C89FF3CC75788637E9D22810C9104574C7A0A267AE0DDA88C0E3F276071"),
        (typeof(void), 51033184, 736, "913B7703BC1C33E8306851B5C79A9A0ECF0A5A0897A5FC01B66C63E479710B06"),
        (typeof(void), 52231408, 576, "8DE6277E6D97A262FD6C8009EC1EEA42851A4EF22BFAD1A063306A3A50319977"),
    ];

    /// <summary>
    /// Looks up a boundary by its row in NativeBoundaries; an index outside the table throws
    /// IndexOutOfRangeException.
    /// </summary>
    private static void QualifyBoundary(System.Reflection.MethodInfo method, int index)
        => QualifyBoundary(method, NativeBoundaries[index], false);

    /// <summary>
    /// Requires the managed return type and then the native entry and body identity. Any mismatch
    /// throws before a patch exists. A factory boundary (an iterator's creating method) is
    /// qualified the same way.
    /// </summary>
    private static void QualifyBoundary(System.Reflection.MethodInfo method, (Type Result, int Rva, int Length, string Hash) boundary, bool factory = false)
    {
        // AccessTools.Method yields null when no match exists. That case and a wrong return type
        // both end in MissingMethodException, before any native memory is read.
        if (method == null || method.ReturnType != boundary.Result)
            throw new MissingMethodException("Inventory native boundary is absent or its signature differs.");
        NativeBodyIdentity.AssertEntry(method, new NativeBodyIdentity.Expected((uint)boundary.Rva, boundary.Length, boundary.Hash));
    }

    /// <summary>
    /// A generated method's native identity: its method-info entry must sit at GameAssembly.dll's
    /// base plus the expected rva, and the SHA-256 of the expected number of body bytes from that
    /// entry must equal the fingerprint. A detoured or moved body fails.
    /// </summary>
    private static class NativeBodyIdentity
    {
        internal readonly record struct Expected(uint Rva, int Length, string Fingerprint);

        internal static void AssertEntry(System.Reflection.MethodInfo method, Expected expected)
        {
            // Reads the static field that the interop generator keeps for the method's native
            // method-info pointer. If there is no field or its value is null, the pattern test
            // below fails.
            object info = Il2CppInterop.Common.Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method)?.GetValue(null);
            if (info is not nint methodInfo || methodInfo == 0)
                throw new InvalidOperationException("Native method information missing: " + method.Name);
            // The first pointer-sized word of the method info is treated as the native entry
            // address.
            nint entry = Marshal.ReadIntPtr(methodInfo);
            // GetModuleHandle returns 0 when the module is not loaded, which fails the check
            // below.
            nint game = GetModuleHandle("GameAssembly.dll");
            // Because || short-circuits, the body is hashed only when the address already matches.
            // With the first table row, the entry must equal base + 52318240, and then the SHA-256
            // of 704 bytes from that address must equal the stored hex.
            if (game == 0 || entry != game + (nint)expected.Rva ||
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ReadNativeMemory(entry, expected.Length))) != expected.Fingerprint)
                throw new InvalidOperationException("Native inventory boundary differs or is already patched: " + method.Name);
        }
    }

    /// <summary>The hook plan AddBoundaryTarget fills: each qualified method with its prefix and finalizer.</summary>
    private struct et
    {
        /// <summary>
        /// The struct leaves this list null by default, so a caller must create the list before the
        /// first AddBoundaryTarget call or Add throws.
        /// </summary>
        internal List<(System.Reflection.MethodInfo Method, string Prefix, string Finalizer)> targets;
    }

    /// <summary>
    /// Copies the bytes into a managed array so SHA256.HashData can hash them. The length is taken
    /// as given.
    /// </summary>
    private static byte[] ReadNativeMemory(nint address, int length)
    {
        var bytes = new byte[length];
        Marshal.Copy(address, bytes, 0, length);
        return bytes;
    }

    /// <summary>
    /// Binds the Unicode entry point explicitly, so the module name is passed as UTF-16.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string name);

    private static void AddBoundaryTarget(
        Type owner,
        string name,
        Type[] args,
        Type result,
        int rva,
        int length,
        string hash,
        string prefix,
        [Optional, DefaultParameterValue(null)] string finalizer,
        ref et plan)
    {
        // Matches the exact parameter types, with no generic arguments.
        var method = AccessTools.Method(owner, name, args, null);
        QualifyBoundary(method, (result, rva, length, hash), false);
        // Reached only when qualification did not throw, so the plan holds only methods that
        // passed the check.
        plan.targets.Add((method, prefix, finalizer));
    }

    private sealed class CraftMatItem
    {
        internal readonly bool Result;
        internal PlayerInventoryEnforcement.SourceItem Source;
        internal ItemInstance Native;
        internal bool Debited;
        internal bool Placed;
        internal string Modules;
        internal PlayerInventoryModuleState ModuleState;
        internal CraftingResultLayoutItem Layout;
        private nint _moduleList;
        private nint[] _moduleIdentities;

        public CraftMatItem(PlayerInventoryEnforcement.SourceItem source, ItemInstance native, bool result)
        {
            Source = source;
            Native = native;
            Result = result;
        }

        /// <summary>
        /// The module-pointer check runs first and, through short-circuiting, protects the costlier
        /// comparisons. With no source instance, the native item must have an empty module list.
        /// Otherwise it must be the same pointer and match the baseline entry. The JSON comparison
        /// is skipped while Modules is null.
        /// </summary>
        internal bool Current()
        {
            return Native is not null
                && !Native.WasCollected
                && Native._itemID == Source.Entry.ItemId
                && ModuleIdentitiesCurrent()
                && (Source.Instance is null
                    ? Native._modules is not null && Native._modules.Count == 0
                    : Native.Pointer == Source.Instance.Pointer && PlayerInventoryBaseline.MatchesInstance(Source.Entry, Native))
                && (Modules is null || PlayerInventoryBaseline.JsonEqual(Modules, PlayerInventoryBaseline.CaptureModules(Native)))
                && ModuleState == PlayerInventoryBaseline.CaptureModuleState(Native);
        }

        /// <summary>
        /// Must run before Current can succeed, because ModuleIdentitiesCurrent returns false while
        /// no identities are stored. It records the list pointer and each module pointer, then the
        /// JSON and state snapshots. It finishes with a self-check, so a capture that is already
        /// stale throws instead of being kept.
        /// </summary>
        internal void Capture()
        {
            if (Native is null || Native.WasCollected || Native._modules is null || Native._modules.WasCollected)
            {
                throw new InvalidOperationException("Mat instance modules are unavailable.");
            }

            _moduleList = Native._modules.Pointer;
            _moduleIdentities = new nint[Native._modules.Count];
            for (var index = 0; index < _moduleIdentities.Length; index++)
            {
                var module = Native._modules[index];
                if (module is null || module.WasCollected)
                {
                    throw new InvalidOperationException("Mat module identity is unavailable.");
                }

                _moduleIdentities[index] = module.Pointer;
            }

            Modules = PlayerInventoryBaseline.CaptureModules(Native);
            ModuleState = PlayerInventoryBaseline.CaptureModuleState(Native);
            if (!Current())
            {
                throw new InvalidOperationException("Mat instance no longer matches its exact account key.");
            }
        }

        /// <summary>
        /// Fails on a replaced list object, a changed count, or any module whose pointer differs at
        /// its index. For example, two captured modules reordered in place fail at index 0.
        /// </summary>
        private bool ModuleIdentitiesCurrent()
        {
            if (Native._modules is null || Native._modules.WasCollected || Native._modules.Pointer != _moduleList
                || _moduleIdentities is null || Native._modules.Count != _moduleIdentities.Length)
            {
                return false;
            }

            for (var index = 0; index < _moduleIdentities.Length; index++)
            {
                var module = Native._modules[index];
                if (module is null || module.WasCollected || module.Pointer != _moduleIdentities[index])
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// StoredIndex starts at -1, which no list position can be, and both permits start true until
    /// code elsewhere clears them.
    /// </summary>
    private sealed class CraftMatTransfer(CraftMatItem item, bool adding, int depth)
    {
        internal readonly CraftMatItem Item = item;
        internal readonly bool Adding = adding;
        internal readonly int Depth = depth;
        internal int StoredIndex = -1;
        internal bool InventoryPermit = true;
        internal bool ManagerPermit = true;
        internal bool Removed;
        internal bool ManagerObserved;
        internal bool InventoryObserved;
        internal bool ZeroObserved;
        internal bool ZeroEntered;
    }

    private record struct CraftCompletionState(
        PlayerInventoryEnforcement Owner,
        bool Ran,
        bool Busy);

    private sealed class CraftEffectTransfer
    {
        internal readonly CraftEffectFrame Frame;
        internal readonly CraftCounter[] Rows;
        internal readonly bool[] Received;
        internal int ReceivedCount;
        internal CraftEffectsSnapshot Effects;

        /// <summary>
        /// The copy made with `with` clears Offset and Rows before it is stored. Both arrays are
        /// sized to Total: a Total of 3 gives three empty rows and three false flags, with
        /// ReceivedCount at 0. A negative Total throws when the arrays are created.
        /// </summary>
        public CraftEffectTransfer(CraftEffectFrame frame)
        {
            frame = frame with { Offset = 0,
            Rows = null };
            Frame = frame;
            Rows = new CraftCounter[frame.Total];
            Received = new bool[frame.Total];
        }
    }

    private readonly record struct FlashlightUpdateScope(
        PlayerInventoryEnforcement Guard,
        nint Module,
        float Threshold,
        bool Entered);

    private sealed class SourceFlashlightPower
    {
        internal readonly ItemInstance Item;
        internal readonly VolumeContainerItemInstanceModule Module;
        internal readonly FlashlightPowerCapture Capture;
        internal readonly nint Data;
        internal readonly nint Callback;
        internal float Charge;
        internal ulong Revision;
        internal FlashlightController Controller;

        /// <summary>
        /// The pointers of the data object and the OnVolumeChanged callback are fixed at
        /// construction, and 0 is stored when either is absent. Charge starts from the captured
        /// value but can change later, and Revision starts at 0.
        /// </summary>
        public SourceFlashlightPower(
            ItemInstance item,
            VolumeContainerItemInstanceModule module,
            FlashlightPowerCapture capture,
            FlashlightController controller)
        {
            Item = item;
            Module = module;
            Capture = capture;
            Data = module._data?.Pointer ?? 0;
            Callback = module.OnVolumeChanged?.Pointer ?? 0;
            Charge = capture.Charge;
            Controller = controller;
        }
    }
}
