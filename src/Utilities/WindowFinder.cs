using System;
using System.Runtime.InteropServices;

namespace RemixOSPlayer.Utilities
{
    class WindowFinder
    {
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public static bool Find(string title)
        {
            return FindWindow(null, title) != IntPtr.Zero;
        }
    }
}
