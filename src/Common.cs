using System;
using System.IO;

namespace CustomerFWU2Point5
{
    public static class Common
    {
        /// <summary>
        /// Full path of the firmware resource file beside the executable.
        /// </summary>
        public static string resfile = Path.Combine(
            AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Firmware.resources");

        /// <summary>
        /// Null until the start reads the resource file.
        /// </summary>
        public static UpdateInfo updateInfo;
    }
}
