using System;

namespace RemixOSPlayer.Utilities
{
    class Utility
    {
        public static string getCurrentInstalledPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
