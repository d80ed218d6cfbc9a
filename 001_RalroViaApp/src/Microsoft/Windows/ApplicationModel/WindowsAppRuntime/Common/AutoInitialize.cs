namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    using System;
    using System.Globalization;
    using System.Runtime.CompilerServices;

    internal class AutoInitialize
    {
        /// <summary>
        /// Runs once when the module loads, before any app code touches Windows App SDK types.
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
    using System;
    using System.Globalization;

    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // The runtime reads these variables while loading, so both must be set before the
            // EnsureIsLoaded call below.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
