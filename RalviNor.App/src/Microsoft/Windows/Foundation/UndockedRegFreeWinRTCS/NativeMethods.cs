/*
 * Exposes one native entry point from the Windows App Runtime library.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling binds only the exact name, with no A or W suffixed lookup.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImportAttribute("Microsoft.WindowsAppRuntime.dll", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
