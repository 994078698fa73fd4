using System;
using System.Collections;
using System.Collections.Generic;
using System.Resources;

namespace CustomerFWU2Point5
{
    /// <summary>
    /// Device entries of the firmware resource file, keyed by name and device index, such as
    /// VID1 or DevFW1. A missing entry throws KeyNotFoundException.
    /// </summary>
    public class UpdateInfo
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly Dictionary<int, string[]> devFWLines = new Dictionary<int, string[]>();

        public UpdateInfo(string resfile)
        {
            CurDevIndex = -1;
            using (ResourceSet rs = new ResourceSet(resfile))
            {
                foreach (DictionaryEntry entry in rs)
                {
                    if (entry.Value is string)
                    {
                        values[(string)entry.Key] = (string)entry.Value;
                    }
                }
            }
        }

        /// <summary>
        /// -1 until a device is chosen.
        /// </summary>
        public int CurDevIndex { get; set; }

        public string GetProductName(int devIndex)
        {
            return GetValue("ProductName", devIndex);
        }

        public string GetVID(int devIndex)
        {
            return GetValue("VID", devIndex);
        }

        public string GetPID(int devIndex)
        {
            return GetValue("PID", devIndex);
        }

        public string GetBLVID(int devIndex)
        {
            return GetValue("BLVID", devIndex);
        }

        public string GetBLPID(int devIndex)
        {
            return GetValue("BLPID", devIndex);
        }

        /// <summary>
        /// 2 is HEX firmware.
        /// </summary>
        public int GetDevFWType(int devIndex)
        {
            return Convert.ToInt32(GetValue("DevFWType", devIndex));
        }

        public uint GetDevFWLineNum(int devIndex)
        {
            return (uint)GetDevFWLines(devIndex).Length;
        }

        /// <summary>
        /// One Intel HEX record of the device firmware.
        /// </summary>
        public string GetDevFWLine(int devIndex, int line)
        {
            return GetDevFWLines(devIndex)[line];
        }

        private string[] GetDevFWLines(int devIndex)
        {
            string[] lines;
            if (!devFWLines.TryGetValue(devIndex, out lines))
            {
                lines = GetValue("DevFW", devIndex).Split(
                    new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                devFWLines[devIndex] = lines;
            }
            return lines;
        }

        private string GetValue(string name, int devIndex)
        {
            return values[name + devIndex];
        }
    }
}
