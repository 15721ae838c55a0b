/*
 * Ensures the BepInEx ConsoleManager has a console driver bound, resolving types through the
 * caller's loadRequiredType delegate and reaching members only by reflection. Initialize reads the
 * Driver property and keeps an existing driver. Otherwise it picks a driver type by platform,
 * constructs it, calls its Initialize(bool, bool) and sets it. Afterwards it samples console flags
 * and writers into a ConsoleManagerInitializationState and sends its Detail to trace. Missing
 * members, unsupported platforms and driver initialization failures throw out of Initialize; only
 * the final flag and writer probes fall back to false or null.
 */
using System;
using System.IO;
using System.Reflection;

namespace Dortelio.Bootstrap
{
    // Sets up the compatibility console manager without calling
    // ConsoleManager.Initialize(): if no console driver is already bound,
    // create the platform driver, initialize it with AlreadyActive false and
    // the managed encoder forced, and bind it to ConsoleManager.Driver. This
    // prevents Console.ReadLine and console stream wrappers from observing a
    // null driver.
    internal static class ConsoleManagerInitializer
    {
        /// <summary>
        /// Passed positionally to the driver's Initialize(bool, bool) and also copied into the
        /// state, so the report matches what was requested.
        /// </summary>
        const bool AlreadyActive = false;
        const bool UseManagedEncoder = true;
        /// <summary>
        /// Together these identify the Windows driver that ResolveDriverType loads and that
        /// DriverSolmeRelOwned checks for.
        /// </summary>
        const string OwnedDriverAssembly = "Dortelio.Preloader";
        const string OwnedDriverType = "Dortelio.Preloader.WindowsConsoleDriver";

        internal static ConsoleManagerInitializationState Initialize(
            Func<string, string, Type> loadRequiredType,
            Action<string>? trace)
        {
            if (loadRequiredType is null)
                throw new ArgumentNullException(nameof(loadRequiredType));

            var state = new ConsoleManagerInitializationState
            {
                SolmeRelOwned = true,
                BepInExConsoleManagerInitializeUsed = false,
                AlreadyActiveRequested = AlreadyActive,
                UseManagedEncoder = UseManagedEncoder,
                Platform = GetPlatformName()
            };
            // ConsoleEnabled is sampled before any driver work; a missing property or a null value
            // reads as false instead of throwing.
            Type consoleManager = loadRequiredType("BepInEx.Core", "BepInEx.ConsoleManager");
            state.ConsoleManagerType = consoleManager.FullName ?? "";
            state.ConsoleEnabled = TryGetStaticBool(consoleManager, "ConsoleEnabled");

            // The lookup includes non-public properties; a missing Driver throws before any state
            // changes.
            PropertyInfo driverProperty = consoleManager.GetProperty("Driver",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingMemberException(consoleManager.FullName, "Driver");
            object? existingDriver = driverProperty.GetValue(null);
            state.ExistingDriverType = existingDriver?.GetType().FullName ?? "";

            object driver;
            if (existingDriver is not null) {
                // Reuse the already bound driver; do not replace it and do not
                // call BepInEx's ConsoleManager initializer.
                driver = existingDriver;
                state.DriverReused = true;
                state.DriverInitialized = true;
                state.DriverBound = true;
            } else {
                Type driverType = ResolveDriverType(loadRequiredType, state.Platform);
                state.DriverType = driverType.FullName ?? "";
                // A non-public static setter is accepted; only a missing setter or an instance
                // setter is refused.
                MethodInfo? setter = driverProperty.GetSetMethod(true);
                if (setter is null || !setter.IsStatic)
                    throw new MissingMethodException(consoleManager.FullName, "set_Driver");
                // Checking assignability before construction means no driver instance is created
                // when the property could not hold it.
                if (!driverProperty.PropertyType.IsAssignableFrom(driverType))
                    throw new InvalidOperationException(
                        "Console driver " + driverType.AssemblyQualifiedName +
                        " is not assignable to " + driverProperty.PropertyType.AssemblyQualifiedName + ".");

                driver = CreateDriver(driverType);
                // Initialize must take exactly (bool, bool) and may be non-public; it is looked up
                // on the runtime type of the created instance.
                MethodInfo? initialize = driver.GetType().GetMethod("Initialize",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(bool), typeof(bool) }, null);
                if (initialize is null)
                    throw new MissingMethodException(driver.GetType().FullName, "Initialize");

                // The driver is initialized before it is bound, so on this path
                // ConsoleManager.Driver never exposes an uninitialized instance.
                initialize.Invoke(driver, new object[] { AlreadyActive, UseManagedEncoder });
                state.DriverInitialized = true;
                setter.Invoke(null, new[] { driver });
                // Reading the property back and comparing references confirms the setter stored
                // this exact instance; otherwise Initialize throws.
                state.DriverBound = driverProperty.GetValue(null) == driver;
                if (!state.DriverBound)
                    throw new InvalidOperationException("ConsoleManager.Driver did not retain the initialized console driver.");
            }

            // On the reuse path DriverType is still empty here, so it takes the existing driver's
            // type name.
            if (string.IsNullOrWhiteSpace(state.DriverType))
                state.DriverType = driver.GetType().FullName ?? "";
            // Both the full type name and the assembly simple name must match, so a same-named
            // type from another assembly does not count.
            state.DriverSolmeRelOwned = driver.GetType().FullName == OwnedDriverType
                && driver.GetType().Assembly.GetName().Name == OwnedDriverAssembly;
            // These probes run after binding and never throw; a missing or failing property
            // reports false or unavailable.
            state.ConsoleActive = TryGetStaticBool(consoleManager, "ConsoleActive");
            state.StandardOutAvailable = TryGetStaticTextWriter(consoleManager, "StandardOutStream") is not null;
            state.ConsoleOutAvailable = TryGetStaticTextWriter(consoleManager, "ConsoleStream") is not null;
            state.Detail = state.DriverReused
                ? "Dortelio reused the existing ConsoleManager compatibility driver without calling BepInEx ConsoleManager.Initialize."
                : "Dortelio created, initialized, and bound the ConsoleManager compatibility driver without calling BepInEx ConsoleManager.Initialize.";
            trace?.Invoke("Dortelio console manager initialized: " + state.Detail);
            return state;
        }

        static Type ResolveDriverType(Func<string, string, Type> loadRequiredType, string platform)
        {
            // Platform values come from GetPlatformName; an unrecognized OS carries its full
            // OSDescription here, which then appears in the exception message.
            if (string.Equals(platform, "windows", StringComparison.OrdinalIgnoreCase))
                return loadRequiredType(OwnedDriverAssembly, OwnedDriverType);
            if (string.Equals(platform, "linux", StringComparison.OrdinalIgnoreCase)
                || string.Equals(platform, "macos", StringComparison.OrdinalIgnoreCase))
                return loadRequiredType("BepInEx.Core", "BepInEx.Unix.LinuxConsoleDriver");
            throw new PlatformNotSupportedException("Dortelio console manager could not select a compatibility console driver for platform " + platform + ".");
        }

        static object CreateDriver(Type driverType)
        {
            // Only a parameterless constructor is accepted, public or not.
            ConstructorInfo? constructor = driverType.GetConstructor(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (constructor is null)
                throw new MissingMethodException(driverType.FullName, ".ctor");
            return constructor.Invoke(Array.Empty<object>());
        }

        static bool TryGetStaticBool(Type type, string propertyName)
        {
            // Convert.ToBoolean turns a null property value into false, and any lookup or
            // conversion error also yields false.
            try { return Convert.ToBoolean(GetStaticProperty(type, propertyName)); }
            catch { return false; }
        }

        static TextWriter? TryGetStaticTextWriter(Type type, string propertyName)
        {
            try { return GetStaticProperty(type, propertyName) as TextWriter; }
            catch { return null; }
        }

        /// <summary>
        /// Shared by both probes; it throws for a missing property, which the callers catch.
        /// </summary>
        static object? GetStaticProperty(Type type, string propertyName)
        {
            PropertyInfo? property = type.GetProperty(propertyName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (property is null)
                throw new MissingMemberException(type.FullName, propertyName);
            return property.GetValue(null);
        }

        /// <summary>
        /// Returns lowercase windows, linux or macos, which ResolveDriverType matches; any other OS
        /// returns the raw OS description.
        /// </summary>
        static string GetPlatformName()
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                return "windows";
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                return "linux";
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                return "macos";
            return System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        }
    }

    /// <summary>
    /// Returned only after Initialize succeeds, so its flags describe a completed run.
    /// </summary>
    internal sealed class ConsoleManagerInitializationState
    {
        internal bool SolmeRelOwned { get; set; }
        internal bool BepInExConsoleManagerInitializeUsed { get; set; }
        internal bool AlreadyActiveRequested { get; set; }
        internal bool UseManagedEncoder { get; set; }
        internal bool ConsoleEnabled { get; set; }
        internal bool ConsoleActive { get; set; }
        internal bool DriverInitialized { get; set; }
        internal bool DriverBound { get; set; }
        internal bool DriverReused { get; set; }
        internal bool DriverSolmeRelOwned { get; set; }
        internal bool StandardOutAvailable { get; set; }
        internal bool ConsoleOutAvailable { get; set; }
        internal string Platform { get; set; } = "";
        internal string ConsoleManagerType { get; set; } = "";
        internal string ExistingDriverType { get; set; } = "";
        internal string DriverType { get; set; } = "";
        internal string Detail { get; set; } = "";
    }
}
