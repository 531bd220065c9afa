using System.Reflection;

namespace System.Windows.Forms
{
    /// <summary>
    /// .NET Framework has no DPI mode setting; only the mode ApplicationConfiguration asks for.
    /// </summary>
    internal enum HighDpiMode { PerMonitorV2 }
    internal static class ApplicationCompatibility
    {
        extension(Application)
        {
            /// <summary>
            /// No such setting exists here, so it reports that nothing was set.
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}

namespace AshenSpire.Launcher
{
    internal static class EnvironmentCompatibility
    {
        extension(Environment)
        {
            /// <summary>
            /// Under Mono the process is mono itself, so the launcher's own path is its entry
            /// assembly's; this wins over Polyfill's for the launcher's namespace.
            /// </summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }
    }
}
