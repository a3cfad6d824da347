using System;
using System.Runtime.InteropServices;

namespace SolvaRo.Setup
{
    /// <summary>The few user32 calls that bring another setup's window forward.</summary>
    static class Native
    {
        /// <summary>
        /// CharSet.Unicode binds to FindWindowW, so a title with non-ASCII characters is compared
        /// as written.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr window);

        /// <summary>
        /// Lets the given process take the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int processId);
    }
}
