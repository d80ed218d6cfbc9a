/*
 * At module load, stores the app's base directory and process id in environment variables, then
 * calls a native export so the loader brings in the Windows App Runtime before other code in this
 * assembly runs.
 */
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    // global:: because inside Microsoft.Windows a plain "System" means Microsoft.Windows.System.
    using global::System.Runtime.CompilerServices;

    internal class AutoInitialize
    {
        /// <summary>
        /// The runtime calls this once, before any other code in this module is accessed.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System;
    using global::System.Globalization;
    using global::System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        /// <summary>Does nothing itself; calling it makes the loader bring in the Windows App Runtime.</summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }

    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // Both variables are set before the native call below, so they are already in place
            // when the DLL is loaded.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            // Invariant culture keeps the id as plain digits whatever the user's locale.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
